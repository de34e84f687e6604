/*
 * Rotates its RectTransform in discrete 40-degree steps, about 24 per second, driven by real time
 * so it ignores time scale.
 */
using UnityEngine;

namespace Rallavio.UI.IAP
{
	public class IAPSlotDownloadAnim : MonoBehaviour {

		[SerializeField]
		private RectTransform rt;

		internal void Start() {
			rt = transform as RectTransform;
		}

		internal void Update() {
			if (rt != null) {
				rt.rotation = Quaternion.Euler(Vector3.back * (Mathf.Round(Time.realtimeSinceStartup * 24f % 9f) * (360f / 9f)));
			}
		}

	}
}
