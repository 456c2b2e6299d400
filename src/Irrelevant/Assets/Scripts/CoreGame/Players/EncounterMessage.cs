/*
 * Lists an encounter as a location message that remembers only the encounter's hex. When it is
 * opened on the game or settlement screen, it looks up the encounter and the leader of the stack
 * in that hex again and shows the encounter's details for that leader.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal class EncounterMessage : LocationMessage
    {
        public EncounterMessage(MapEncounterInstance mei)
            : base(TextManager.Translate("ENC Event Message Name"), mei.EncounterType.EventIconName, mei.Hex)
        {
            CategoryColor = UISettings.Instance.ListMessageEncounter;
            Priority = 5;
        }

        protected EncounterMessage()
        {
        }

        public override void OnDoubleClick()
        {
            // Double-clicks on any other screen are ignored.
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Display();
            }
        }

        public override void Display()
        {
            MapEncounterInstance mei = MapEncounterInstance.GetEncounterInHex(Position);
            if (mei == null)
            {
                return;
            }

            // The panel needs both the encounter and a stack leader in the same hex. If either is
            // missing, the method returns before anything opens or is recorded.
            Leader leader = null;
            UnitStack stack = UnitStack.GetStackAt(Position);
            if (stack != null)
            {
                leader = Leader.StackLeader(stack);
            }
            if (leader == null)
            {
                return;
            }

			EncounterDetailsPanel.Open(mei, leader);
            Assets.Scripts.HelpAndAdvice.TriggerHelper.MessageOpened(this);
            Achievement.OnEncounterOpened(mei.EncounterType);
        }
    }
}
