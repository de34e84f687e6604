/*
 * Drives the popup manager's popups the way their callers do. Each test calls a Show method with
 * callbacks that append a tag to the shared calls list, waits with Shown until the popup is
 * current and Ready, presses a named button with Click, and then checks which callbacks ran.
 * AssertClosed then checks that the manager is idle, the popup is destroyed and no engine
 * exception was logged. The constructor turns the parental gate setting on, so every test starts
 * with it enabled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Rallavio;
using Rallavio.Communication.Model;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class PopupTests : GameTest
    {
        readonly PopupManager manager;
        /// <summary>
        /// Callbacks append here in the order they fire. The theory joins the list with commas, so
        /// no callback reads as an empty string and two callbacks would show a comma.
        /// </summary>
        readonly List<string> calls = new List<string>();

        public PopupTests()
        {
            StartToStore();
            manager = Scene.PopupManager;
            Settings.ParentalGateEnabled = true;
        }

        PopupBase Shown()
        {
            // Waits for Ready as well as a current popup, since the tests click buttons straight
            // after; the manager must also report busy while the popup is up.
            Assert.True(RunUntil(() => manager.currentPopup != null && manager.currentPopup.Ready));
            Assert.True(manager.IsBusy);
            return manager.currentPopup;
        }

        static void Click(PopupBase popup, string button)
        {
            // Passing true includes inactive buttons, and First fails the test if no button has
            // that name.
            popup.GetComponentsInChildren<Button>(true).First(b => b.name == button).OnPointerClick(null);
        }

        void AssertClosed(PopupBase popup)
        {
            // popup == null uses Unity's overloaded equality, so it turns true only once the
            // popup's object has been destroyed.
            Assert.True(RunUntil(() => !manager.IsBusy && popup == null));
            Assert.Empty(EngineHost.Exceptions);
        }

        // Each popup is shown as its caller shows it; a button answers the caller and closes the popup.
        [Theory]
        [InlineData("reset", "BtnConfirm", "yes")]
        [InlineData("reset", "BtnClose", "")]
        [InlineData("unlock", "BtnConfirm", "yes")]
        [InlineData("unlock", "BtnClose", "no")]
        [InlineData("yesno", "BtnConfirm", "yes")]
        [InlineData("yesno", "BtnClose", "no")]
        [InlineData("share", "BtnConfirm", "True /data/shot.png")]
        [InlineData("share", "BtnClose", "False /data/shot.png")]
        [InlineData("override", "BtnConfirm", "yes fb-user")]
        [InlineData("override", "BtnClose", "no")]
        public void ButtonAnswersTheCallerAndCloses(string popup, string button, string expected)
        {
            switch (popup)
            {
                // Reset takes null and only a confirm callback, so closing it adds nothing and its
                // expected answer is empty.
                case "reset": manager.ShowResetPopup(null, () => calls.Add("yes")); break;
                case "unlock": manager.ShowUnlockModel(() => calls.Add("yes"), () => calls.Add("no")); break;
                case "yesno": manager.ShowYesNoMessage("Delete", "Sure?", () => calls.Add("yes"), () => calls.Add("no")); break;
                // The share callback gets a bool and the path, so a confirm reads True followed by
                // the path and a close reads False followed by the path.
                case "share": manager.ShowPopupShareInGallery((share, path) => calls.Add(share + " " + path), "/data/shot.png"); break;
                case "override": manager.ShowOverrideUserData(new UserData { UserId = "fb-user" }, u => calls.Add("yes " + u.UserId), () => calls.Add("no")); break;
            }
            PopupBase shown = Shown();
            if (popup == "yesno") Assert.Equal("Sure?", shown.GetComponentsInChildren<Text>().First(t => t.name == "txtMessage").text);

            Click(shown, button);

            Assert.Equal(expected, string.Join(",", calls));
            AssertClosed(shown);
        }

        [Fact]
        public void ParentalGateValidatesOnlyOnTheRightAnswer()
        {
            manager.ShowParentalGate(() => calls.Add("gate"), string.Empty, true);
            PopupBase gate = Shown();
            InputField input = gate.GetComponentInChildren<InputField>();
            // An answer of 0 is taken as wrong here: confirming neither validates nor calls back,
            // and only the close button ends the gate.
            input.text = "0";
            Click(gate, "BtnConfirm");
            Assert.False(Settings.ParentalGateValidated);
            Click(gate, "BtnClose");
            AssertClosed(gate);
            Assert.False(Settings.ParentalGateValidated);
            Assert.Empty(calls);

            manager.ShowParentalGate(() => calls.Add("gate"));
            gate = Shown();
            // Answers with the product of the first two numbers in the question; a question
            // holding 6 and 7 gets 42.
            string question = gate.GetComponentsInChildren<Text>().First(t => t.name == "txtQuestion").text;
            int[] numbers = Regex.Matches(question, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
            gate.GetComponentInChildren<InputField>().text = (numbers[0] * numbers[1]).ToString();
            Click(gate, "BtnConfirm");
            Assert.True(Settings.ParentalGateValidated);
            Assert.Equal(new[] { "gate" }, calls);
            AssertClosed(gate);
        }

        [Fact]
        public void LoadingRunsItsActionOnceShown()
        {
            PopupLoading loading = manager.ShowPopupLoading(() => calls.Add("shown"));
            // The action does not run when the popup is asked for, only once it is shown.
            Assert.Empty(calls);
            Shown();
            Assert.Equal(new[] { "shown" }, calls);
            loading.ClickClose();
            AssertClosed(loading);
            // Closing does not run the action a second time.
            Assert.Single(calls);
        }

        [Fact]
        public void WelcomeTipsStepThroughTheirContentAndTurnThemselvesOff()
        {
            Settings.ShowTipsWelcome = true;
            manager.ShowWelcomeTips();
            TipWelcome tip = (TipWelcome)Shown();
            List<Sprite> content = tip.contentList;
            Image image = tip.GetComponentsInChildren<Image>().First(i => i.name == "imgContent");
            Assert.Same(content[0], image.sprite);
            Click(tip, "BtnNext");
            Assert.Same(content[1], image.sprite);
            Click(tip, "BtnPrev");
            // Prev from the second item goes to the first and then wraps round to the last.
            Click(tip, "BtnPrev");
            Assert.Same(content[content.Count - 1], image.sprite);

            Click(tip, "Toggle");
            Assert.False(Settings.ShowTipsWelcome);
            Click(tip, "BtnClose");
            // One step after the close the tip is still active while it fades, so its destruction
            // comes later.
            Step();
            Assert.True(tip != null && tip.gameObject.activeSelf, "the tip up front fades out");
            AssertClosed(tip);
            Assert.Empty(manager.GetComponentsInChildren<TipWelcome>());
        }
    }
}
