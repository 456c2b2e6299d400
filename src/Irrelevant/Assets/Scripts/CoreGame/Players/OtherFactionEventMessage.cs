/*
 * A news item about another faction, tied to a map position. It keeps that faction's player index
 * and, when displayed, looks the player up again to open the faction news panel with the stored
 * picture, title and text.
 */
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal class OtherFactionEventMessage : LocationMessage
    {
        protected string msgText;
        protected string msgTitle;
        protected string pictureName;
        /// <summary>
        /// Only the index is kept, not the Player object. Display resolves it through
        /// Player.Players, so the index must still be valid there.
        /// </summary>
        protected int playerIndex;

        public OtherFactionEventMessage(string msgName, string title, string msgText, SPos pos, string pictureName,
            Player player)
            : base(msgName, "G_Icon_List_EventMessage_01", pos)
        {
            CategoryColor = UISettings.Instance.ListMessageNews;

            this.msgText = msgText;
            msgTitle = title;
            this.pictureName = pictureName;
            playerIndex = player.Index;
        }

        protected OtherFactionEventMessage()
        {
        }

        /// <summary>
        /// Double-clicks open the panel only from the game or settlement screen.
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
			Player player = Player.Players[playerIndex];
			// Passes the location name and position from the base, along with the player, to the
			// panel.
			FactionNewsPanel.Open(pictureName, msgTitle, msgText, LocationName, Position, player);
            Assets.Scripts.HelpAndAdvice.TriggerHelper.MessageOpened(this);
        }
    }
}
