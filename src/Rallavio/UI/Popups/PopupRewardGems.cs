/*
 * Shows a gem reward as "+N". OnShow copies the popup's show flag into the static Visible, so
 * other code can ask whether it is open.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupRewardGems : PopupBase
    {
        public static bool Visible { get; private set; }

        [SerializeField] private Text txtGems;

        public void Setup(int gemsAmount)
        {
            txtGems.text = "+" + gemsAmount;
        }

        protected override void OnShow()
        {
            base.OnShow();
            Visible = show;
        }
    }
}
