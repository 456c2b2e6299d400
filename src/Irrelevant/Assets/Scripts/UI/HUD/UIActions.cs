/// <summary>
/// Contains global UI event handling helper routines
/// </summary>
namespace Irrelevant.Assets.Scripts.UI.HUD
{
	using Irrelevant.Assets.Scripts.Sound;
	using Irrelevant.Assets.Scripts.UI.City;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.Settlements;
	/// <summary>
	/// Static helpers for settlement and stack permission checks; AllowMoveAll in PlayerSettings
	/// overrides ownership in both checks.
	/// </summary>
	internal static class UIActions
	{
		/// <summary>
		/// Attempts to open a screen to view a settlement, taking into account player permissions
		/// </summary>
		internal static bool AttemptToOpenSettlement(Settlement set)
		{
			// first check for potential viewing permission
			if (CanOpen(set))
			{
				// remove highlight
				StackUIManager.SelectStack(null);
				
				// play a sound
				if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
				{
					Sound2D.PlayUI("DefaultTab"); // generic tab click
				}
				else
				{
					Sound2D.PlayUI("OpenSettlementScreen");
				}

				// Passed as true only when coming from another screen, so switching between
				// settlements does not count as opening the city view afresh.
				bool isCityToggle = (UIManager.CurrentScreen != UIManager.Screen.Settlement);

				CityCommon.OpenForSettlement(set, isCityToggle);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns whether or not the current player can open a settlement's window for inspection
		/// </summary>
		public static bool CanOpen(Settlement set)
		{
			if (set == null)
			{
				return false;
			}

			// AllowMoveAll lets any player open any settlement, whoever owns it.
			if (PlayerSettings.Instance.AllowMoveAll)
			{
				return true;
			}
			
			return (set.Owner == GameController.CurrentPlayer);
		}

		/// <summary>
		/// Returns whether or not the current player can issue orders to a stack
		/// </summary>
		public static bool CanOrder(UnitStack st)
		{
			if (st == null)
			{
				return false;
			}
			
			// A stack with no units can never be ordered, even when AllowMoveAll is set, because
			// this check comes first.
			if(st.NumUnits == 0)
			{
				return false;
			}
			
			if (PlayerSettings.Instance.AllowMoveAll)
			{
				return true;
			}
			
			// Without AllowMoveAll, only the stack's own player may order it.
			return (st.Player == GameController.CurrentPlayer);
		}
	}
}
