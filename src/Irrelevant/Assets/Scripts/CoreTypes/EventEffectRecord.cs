using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;

//This record is used to store events that will modify everything from food 
//supply, to combat effectiveness, to research cost until it has expired.
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public class EventEffectRecord
	{
        public RandomEvent Event;

		public EventEffectType Effect;
		public int StartTurn;
		public float Parameter;
		public int Duration;

		public EventEffectRecord (RandomEvent ev, EventEffectType effect, float param, int duration)
		{
			Event = ev;
			Effect = effect;
			Parameter = param;
			Duration = duration;
			// The start turn is taken from the game clock when the record is built, so a record
			// created ahead of time begins counting from its construction turn.
			StartTurn = GameController.CurrentTurn;
		}


		public bool IsExpired ()
		{
			// Expiry needs the elapsed turns to exceed Duration, so the effect is still active on
			// turn StartTurn + Duration. For example, StartTurn 10 with Duration 3 expires from
			// turn 14.
			return (GameController.CurrentTurn - StartTurn > Duration);
		}
	}
}
