/*
 * A faction hint in the message list that opens a panel with its stored title and text. It opens
 * on a single click as well as a double click, but only from the game or settlement screen.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal class HintMessage : EventMessage
    {
        protected string msgText;
        protected string msgTitle;

        public HintMessage(string msgName, string title, string msgText)
            : base(msgName, "G_Icon_List_EventFactionHint_01")
        {
            CategoryColor = UISettings.Instance.ListMessageNews;

            this.msgText = msgText;
            msgTitle = title;
            // Hints get priority 1, against 5 for encounters and 26 for positive events.
            Priority = 1;
        }

        protected HintMessage()
        {
        }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Display();
            }
        }

        public override void OnClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Display();
                // Display has already notified the help trigger, so a single click reports this
                // message to it a second time.
                Assets.Scripts.HelpAndAdvice.TriggerHelper.MessageOpened(this);
            }
        }

        /// <summary>
        /// Shows the stored title and text and tells the help trigger the message was opened.
        /// </summary>
        public override void Display()
        {
			HintMessagePanel.Open(msgTitle, msgText);		
			Assets.Scripts.HelpAndAdvice.TriggerHelper.MessageOpened(this);
        }
    }
}
