/*
 * A parent check in front of an action. Setup stores the action, shows a message and asks for a
 * random product. ClickConfirm runs the action only when the typed answer matches. A wrong answer
 * plays an error sound and swaps in a new question, so retries never face the same sum twice. A
 * right answer may also record in Settings that the gate was passed, then closes the popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupParentalGate : PopupBase
    {
        [SerializeField] private Text txtMessage;
        [SerializeField] private Text txtQuestion;
        [SerializeField] private InputField inputAnswer;

        private Action callback;
        private bool validateParentalGate;
        private int answer;

        public void Setup(Action callback, string strMessageKey, bool validateParentalGate)
        {
            this.callback = callback;
            this.validateParentalGate = validateParentalGate;
            // A null or empty key falls back to the default message key.
            txtMessage.text = StringTable.GetText(string.IsNullOrEmpty(strMessageKey) ? "parental_gate_message" : strMessageKey);
            NewQuestion();
        }

        // An adult check a small child can't pass by tapping: the product of two numbers from 3 to 9, typed in.
        private void NewQuestion()
        {
            int a = UnityEngine.Random.Range(3, 10);
            int b = UnityEngine.Random.Range(3, 10);
            answer = a * b;
            txtQuestion.text = string.Format("{0} x {1} = ?", a, b);
            inputAnswer.text = string.Empty;
        }

        public void ClickConfirm()
        {
            if (!Ready)
            {
                return;
            }

            // Compared as text after trimming, so stray spaces still pass; for "7 x 8 = ?" only
            // "56" is accepted.
            if (inputAnswer.text.Trim() != answer.ToString())
            {
                SoundManager.SfxButtonError();
                NewQuestion();
                return;
            }

            if (validateParentalGate)
            {
                Settings.ParentalGateValidated = true;
            }

            if (callback != null)
            {
                callback();
                // Cleared after running, so one popup runs the action at most once.
                callback = null;
            }

            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }
    }
}
