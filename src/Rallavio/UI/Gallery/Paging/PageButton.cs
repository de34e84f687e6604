/*
 * A numbered page link. Setup binds it to a PagingManager and takes the Text on the same object,
 * SetPageNumber stores and displays the number, and a click passes that number to the manager's
 * OnClickPage.
 */
using Rallavio.Communication;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Paging 
{	
	public class PageButton : MonoBehaviour
	{
		[SerializeField] PagingManager pagingManager;
		[SerializeField] internal int pageNumber;
		[SerializeField] internal Text textField;

		/// <summary>
		/// Needs Setup or a serialized manager first; with pagingManager null, reading this throws
		/// a NullReferenceException.
		/// </summary>
		public bool Selected
		{
			get { return pagingManager.Page == pageNumber; }
		}

		public void Setup(PagingManager manager)
		{
			pagingManager = manager;
			textField = GetComponent<Text>();
		}

		public void SetPageNumber(int page)
		{
			pageNumber = page;
			textField.text = page.ToString();
		}

		public void OnClick()
		{
			// Clicks made before a manager is assigned are ignored.
			if (pagingManager != null)
			{
				pagingManager.OnClickPage(pageNumber);
			}
		}
	}
}
