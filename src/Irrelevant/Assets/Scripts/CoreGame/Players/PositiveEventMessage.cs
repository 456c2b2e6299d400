/*
 * Base type for good-news location events. It holds a title and text that are already translated,
 * plus a picture name, and on display shows them with the event's location in the event panel.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal class PositiveEventMessage : LocationMessage
    {
        protected string msgTitle;
        protected string msgText;
        protected string picName;

        /// <summary>
        /// Title and text are stored as given, with no translation here, so callers must pass
        /// translated strings, as the city-capture event does.
        /// </summary>
        public PositiveEventMessage(string name, SPos pos, string translatedMsgTitle, string translatedMsgText, string picName)
            : base(name, "G_Icon_List_EventMessage_01", pos)
        {
            CategoryColor = UISettings.Instance.ListMessageNews;
            // Subtypes may overwrite this default after the base constructor runs. The
            // city-capture event sets it to 2.
            Priority = 26;

            msgText = translatedMsgText;
            msgTitle = translatedMsgTitle;
            this.picName = picName;
        }

        protected PositiveEventMessage()
        {
        }

        /// <summary>
        /// Responds only on the game or settlement screen.
        /// </summary>
        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Display();
            }
        }

        public override void Display()
        {
            // Opens the panel first and then notifies the help trigger that this message was
            // opened.
            EventMessagePanel.Open(picName, msgTitle, msgText, LocationName, Position);
		
			Assets.Scripts.HelpAndAdvice.TriggerHelper.MessageOpened(this);
        }
    }
}
