/*
 * Builds the positive location event for a captured city. It passes translated name, title and
 * text and a fixed picture to the base, then replaces the base's Priority of 26 with 2.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal class CityCapturedEventMessage : PositiveEventMessage
    {
        public CityCapturedEventMessage(SPos pos)
            : base(
            TextManager.Translate("EV City Captured Msg Name"), pos, TextManager.Translate("EV City Captured Title"), TextManager.Translate("EV City Captured Msg"), 
            "OE_Event_CityCaptured_01")
        {
            Priority = 2;
        }

        protected CityCapturedEventMessage()
        {
        }
    }
}
