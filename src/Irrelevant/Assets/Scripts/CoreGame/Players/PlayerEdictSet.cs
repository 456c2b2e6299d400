/*
 * Tracks which edicts a player has issued or cancelled and turns them into the player's summed
 * stat modifiers. Three lists hold issued edicts, their issue turns and the leader ID at issue
 * time, all sharing one index. Issuing or cancelling changes those lists, then calls UpdateEffects
 * to rebuild every stat field from scratch and has the unrest manager refresh. Cancelling after
 * the issue turn leaves a record whose cancel effects keep applying for a while. UpdateForNewTurn
 * must run each turn to clear the flag, drop expired records, expire timed edicts and recompute.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using Neutronium;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.Panels;


namespace Irrelevant.Assets.Scripts.CoreGame.Players {
	/// <summary>
	/// Stat fields are outputs only: UpdateEffects overwrites them all, so values written elsewhere
	/// are lost on the next recompute.
	/// </summary>
	public class PlayerEdictSet {
		public Player Player;
		public int Authority;
		public int Culture;
		public int PeasantUnrest;
		public int NobleUnrest;
		public int PeasantHappiness;
		public int NobleHappiness;
		public int BattleMorale;
		public float MilitiaSkill;
		public float Trade;
		public float MilitiaAvailability;
		public float FoodProduction;
		public int Era;
		public int NumLeaders;
		public float CollectAgricultureTax;
		public float SpecialPopulationTax;
		public float TaxCollectionRate;
		public int Income;
		
		/// <summary>
		/// IssuedEdicts, turnIssued and leaderIDWhenIssued are parallel lists and must be added to
		/// and removed from at the same index together.
		/// </summary>
		public List<Edict> IssuedEdicts = new List<Edict>();
		List<int> turnIssued = new List<int>();
		List<int> leaderIDWhenIssued = new List<int>();
		List<CancelledEdictRecord> cancelledEdicts = new List<CancelledEdictRecord>();
		
		public PlayerEdictSet(Player p) {
			Player = p;
			UpdateEffects();
		}
		
		private PlayerEdictSet() { }
		
		public bool IssuedEdictThisTurn {
			get; private set;
		}
		public void IssueEdict (Edict ed)
		{
			// Issuing an already issued edict only logs an error; no cost is charged and no state
			// changes.
			if (!IssuedEdicts.Contains(ed))
			{
				IssuedEdicts.Add(ed);
				// The issue turn drives expiry, per-turn scaling and whether a later cancel
				// refunds the cost.
				turnIssued.Add(GameController.CurrentTurn);
				
				Leader leader = Leader.GetFactionLeader(Player);
				if (leader != null)
				{
					leaderIDWhenIssued.Add(leader.UniqueID);
				}
				else
				{
					// -1 marks "no faction leader" so the leader list stays aligned with
					// IssuedEdicts.
					leaderIDWhenIssued.Add(-1);
				}
				
				IssuedEdictThisTurn = true;
				
				if (ed.Cost != 0)
				{
					Player.SpendMoney(ExpenseSummary.Category.Edicts, ed.Cost);
				}
				//Can only have at most one one immediate income effect per edict.
				Edict.Effect income_effect = ed.Effects.Find(
					x => x.EffectType == EdictEffectType.ImmediateIncome);
				// Only the first ImmediateIncome effect found is paid out, once, at issue time;
				// UpdateForEffect has no case for it.
				if (income_effect != null)
				{
					Player.AddMoney(IncomeSummary.Source.Unknown, (int)income_effect.Value);
				}
				
				if (ed.CancelsEdicts.Count > 0)
				{
					// Runs after this edict is added, and each CancelEdict it triggers recomputes
					// effects on its own.
					CancelEdictsFromNewEdict(ed);
				}
				
				UpdateEffects();
				CoreGame.Settlements.UnrestManager.UpdateForEdicts (Player);
				// Era only ever moves forward here, so cancelling an AdvanceEra edict does not
				// lower CurrentEra.
				if(Player.CurrentEra < Era)
					Player.CurrentEra = Era;
				
				if(Player == GameController.CurrentPlayer)
				{
					CreateHUD.UpdateMoneyDisplay(Player);
					CreateHUD.UpdateFactionStatsDisplay(Player);
					ShowIssueMessage(ed);
				}
									
			}
			else
			{	
				MyDebug.Error("Edicts", "Attempt to issue edict twice");
			}
		}
		
		public void CancelEdict(Edict ed)
		{
			// The index is read before removal because the three parallel lists are trimmed at
			// that same position.
			int edict_index = IssuedEdicts.IndexOf(ed);
			if (edict_index != -1)
			{
				int turn_issued = GetTurnIssued(ed);
				int leaderIDWhenIssued = this.leaderIDWhenIssued[edict_index];
				
				IssuedEdicts.RemoveAt(edict_index);
				turnIssued.RemoveAt(edict_index);
				this.leaderIDWhenIssued.RemoveAt(edict_index);
				
				
				// Cancelling on the issue turn is a full undo: the cost is refunded by spending
				// its negative and no cancellation record is kept, so CancelEffects never apply.
				if (turn_issued == GameController.CurrentTurn)
				{
					// Clearing the flag lets the player issue another edict this turn.
					IssuedEdictThisTurn = false;
					if (ed.Cost != 0)
					{
						Player.SpendMoney(ExpenseSummary.Category.Edicts, -ed.Cost);
					}
				}
				else
				{
					//Cancellation record is useful only when it says what is the leader index when effects end.
					Leader leader = Leader.GetFactionLeader(Player);
					int leaderID = leader != null?leader.UniqueID:-1;
					// The record's turn is the cancel turn, so CancelEffects are timed from
					// cancellation, not from issue.
					CancelledEdictRecord cel = new CancelledEdictRecord(ed,GameController.CurrentTurn, leaderID);
					cancelledEdicts.Add(cel);
				}
				// Runs after the removal so the cancelled edict's own effects are gone from the
				// totals.
				UpdateEffects();
				CoreGame.Settlements.UnrestManager.UpdateForEdicts (Player);
				
				if (ed.Effects.Exists(x => x.EffectType == EdictEffectType.AddLeader))
				{
					GameHelper.RemoveLeaderFromEdict(Player, ed);
				}

				
				if(Player == GameController.CurrentPlayer)
				{
					CreateHUD.UpdateMoneyDisplay(Player);
					CreateHUD.UpdateFactionStatsDisplay(Player);
				}
			}
			else
			{
				MyDebug.Error("Edicts", "Attempting to cancel and edict that has not been issued");
			}
		}
		
		public bool CanCancel (Edict ed)
		{
			//Can't cancel not issued edict.
			int edict_index = IssuedEdicts.IndexOf(ed);
			if(edict_index == -1)
			{
				MyDebug.Warning("Edicts", "Asking if non issued edict may be cancelled " +ed.ID);
				return false;
			}
			
			//If the edict was set to be uncancellable.
			if(!ed.MayBeCancellled)
				return false;
			
			//If this is one that can cancelled only next turn.
			if (ed.NumTurns != 0 && turnIssued[edict_index] != GameController.CurrentTurn)
				return false;
			
			//If some other issued edict depends on this edict
			foreach(Edict issued_ed in IssuedEdicts)
			{
				// An edict that another issued edict lists in a RequireEdict requirement cannot be
				// removed while that edict stands.
				if (issued_ed.Requirements.Exists(
					x => x is RequireEdict && (x as RequireEdict).Item == ed))
				{
					return false;
				}
			}
			
			return true;
		}
		public int GetTurnIssued(Edict ed)
		{
			int edict_index = IssuedEdicts.IndexOf(ed);
			if(edict_index != -1)
			{
				return turnIssued[edict_index];
			}
			else
			{
				MyDebug.Error("Edicts", "Attempting to get issue turn of edict that is not on issued list");
				// Returns -1 for an edict that is not issued, after logging an error.
				return -1;
			}
		}
		public void UpdateForNewTurn()
		{
			IssuedEdictThisTurn = false;
			// Old records are cleared before timed edicts expire, so records created by this
			// turn's expiries are kept.
			RemoveExpiredCancellationRecords();
			RemoveExpiredEdicts();
			UpdateEffects();
		}
		public int GetCostOfEdicts ()
		{
			int cost = 0;
			for(int i = 0; i < IssuedEdicts.Count; i++)
			{
				Edict e = IssuedEdicts[i];
				foreach(Edict.Effect eff in e.Effects)
				{
					// Counts per-turn Cost effects whose Turns is 0 or no more than the turns
					// since issue. For example, issued on turn 5 and read on turn 8 gives 3 turns:
					// Turns 2 counts, Turns 4 does not.
					if (eff.EffectType == EdictEffectType.Cost && eff.PerTurn)
					{
						int turn_issued = turnIssued[i];
						int num_turns = GameController.CurrentTurn-turn_issued;
						if (eff.Turns == 0 || eff.Turns <= num_turns)
							cost += (int)eff.Value;
					}
				}
			}
			return cost;
		}
		public List<Edict> GetAvailableEdicts()
		{
			List<Edict> available_edicts = new List<Edict> ();
			foreach(Edict ed in Edict.Edicts)
			{
				if (IssuedEdicts.Contains(ed))
				{
					continue;
				}
				// An edict with a live cancellation record cannot be issued again until that
				// record expires.
				if(cancelledEdicts.Exists(x => x.Edict == ed))
				{
					continue;
				}
				if (!ed.Requirements.Met(Player))
				{
					continue;
				}
				if (!ed.StaticRequirements.Met(Player))
				{
					continue;
				}
				//If in cancels list of any of the issued edicts
				if (IssuedEdicts.Exists
				    (x => x.CancelsEdicts.Exists(y => y == ed.ID)))
				{
					continue;
				}
				available_edicts.Add(ed);
			}
			return available_edicts;
		}
		
		public List<Pair<Edict, float>> GetEdictsWithEffect (EdictEffectType effect)
		{
			List<Pair<Edict, float>> issued_edicts_with_effect = new List<Pair<Edict, float>>();
			for(int i = 0; i < IssuedEdicts.Count; i++)
			{
				Edict e = IssuedEdicts[i];
				int turn_issued = turnIssued[i];
				float value = 0;
				bool create_pair = false;
				
				foreach(Edict.Effect eff in e.Effects)
				{
					float effective_value;
					// Sums every matching effect of one edict that is active this turn, so one
					// edict gives one pair even with several matching effects.
					if (eff.EffectType == effect && GetEffectiveValueOfEffect(eff, turn_issued, out effective_value))
					{
						value += effective_value;
						create_pair = true;
					}
				}
				if (create_pair)
				{
					issued_edicts_with_effect.Add(new Pair<Edict, float>(e, value));
				}
			}
			return issued_edicts_with_effect;
		}
		public float GetCancelledEdictEffect (EdictEffectType effect)
		{
			float result = 0;
			foreach(CancelledEdictRecord cel in cancelledEdicts)
			{
				// Each record adds only the value of its first cancel effect of this type.
				result += cel.GetEffect(effect);
			}
			return result;
		}
		#region Private or serialization related
		public void OnDeserialized()
		{
			// Fills in lists that a saved game did not contain; missing leader IDs become -1 for
			// every issued edict so the parallel lists match in length.
			if (cancelledEdicts == null)
			{
				cancelledEdicts = new List<CancelledEdictRecord>();
			}
			if (leaderIDWhenIssued == null)
			{				
				leaderIDWhenIssued = new List<int>(IssuedEdicts.Count);
				for(int i=0; i!=IssuedEdicts.Count; ++i)
				{
					leaderIDWhenIssued.Add(-1);
				}
			}
		}
		public void UpdateEffects ()
		{
			//Group by effect and sum up.
			Authority = Culture = 0;
			PeasantHappiness = NobleHappiness = 0;
			PeasantUnrest = NobleUnrest = 0;
			BattleMorale = 0;
			MilitiaSkill = 1;
			Trade = MilitiaAvailability = FoodProduction = 1;
			CollectAgricultureTax = SpecialPopulationTax = 0;
			TaxCollectionRate = 1;
			Era = NumLeaders = 0;
			Income = 0;
			
			for(int i = 0; i < IssuedEdicts.Count; i++)
			{
				Edict e = IssuedEdicts[i];
				int turn_issued = turnIssued[i];
				
				foreach(Edict.Effect eff in e.Effects)
				{
					float effective_value;
					// Effects that are not active yet or have run out are skipped.
					bool valid_for_this_turn = GetEffectiveValueOfEffect(eff, turn_issued, out effective_value);
					if (!valid_for_this_turn)
					{
						continue;
					}
					UpdateForEffect(eff, effective_value);
				}
			}
			
			//Cancelled effect still act even for one turn after they have been cancelled.
			foreach(CancelledEdictRecord cel in cancelledEdicts)
			{
				Edict e = cel.Edict;
				int turn_cancelled = cel.TurnCancelled;
				{
					foreach(Edict.Effect eff in e.CancelEffects)
					{
						float effective_value;
						// The cancel turn is passed as the issue turn, so cancel effects start,
						// scale and expire counting from cancellation.
						bool valid_for_this_turn = GetEffectiveValueOfEffect(eff, turn_cancelled, out effective_value);
						if (!valid_for_this_turn)
						{
							continue;
						}
						UpdateForEffect(eff, effective_value);
					}
				}
			}
		}
		private void UpdateForEffect (Edict.Effect eff, float effectiveValue)
		{
				switch(eff.EffectType)
				{
				case EdictEffectType.Authority:
					Authority+= (int)effectiveValue;				
					break;
				case EdictEffectType.BattleMorale:
					BattleMorale+= (int)effectiveValue;
					break;
				case EdictEffectType.Cost:
					//This is taken care of at the time of turn change.
					break;
				case EdictEffectType.Culture:
					Culture += (int)effectiveValue;
					break;
				case EdictEffectType.FoodProduction:
					FoodProduction *= effectiveValue;
					break;
				case EdictEffectType.MilitiaAvailability:
					MilitiaAvailability *= effectiveValue;
				break;
				case EdictEffectType.MilitiaSkill:				
					MilitiaSkill += effectiveValue;
					break;
				case EdictEffectType.NobleUnrest:
					// The sign of the raw value picks the field: a negative value such as -3 adds
					// 3 to happiness instead of lowering unrest.
					if(eff.Value < 0)
					{
						NobleHappiness -= (int)effectiveValue;
					}
					else
					{
						NobleUnrest += (int)effectiveValue;
					}
					
					break;
				case EdictEffectType.PeasantUnrest:
					if(eff.Value < 0)
					{
						PeasantHappiness -= (int)effectiveValue;						
					}
					else
					{
						PeasantUnrest += (int)effectiveValue;
					}
					break;
				case EdictEffectType.Trade:
					Trade *= effectiveValue;
					break;
				case EdictEffectType.CollectAgricultureTax:
					CollectAgricultureTax += effectiveValue;
					break;
				case EdictEffectType.AddLeader:
					
					NumLeaders++;
					break;
				case EdictEffectType.AdvanceEra:
					// AdvanceEra assigns instead of adding, so if several edicts carry it the last
					// one in list order wins.
					Era = (int)eff.Value;
					break;
				case EdictEffectType.SpecialPopulationTax:
					// These cases use the raw value, so per-turn scaling does not change them.
					SpecialPopulationTax += eff.Value;
					break;
				case EdictEffectType.TaxCollection:
					TaxCollectionRate *= eff.Value;
					break;
				case EdictEffectType.Recruitment:
					//This is now checked when it is spent in monstrum.
					break;
				case EdictEffectType.Income:
					Income += (int)eff.Value;
					break;
				}
		}
		
		
		
		void CancelEdictsFromNewEdict (Edict ed)
		{
			foreach(string id in ed.CancelsEdicts)
			{
				Edict e = Edict.GetFromID(id);
				if (e != null)
				{
					if (IssuedEdicts.Contains(e))
					{
						CancelEdict(e);
					}
				}
			}
		}
		void RemoveExpiredEdicts ()
		{
			List<Edict> obsolete_edicts = new List<Edict>();
			foreach(Edict ed in IssuedEdicts)
			{
				// Expired edicts are collected first and cancelled afterwards, since CancelEdict
				// removes from IssuedEdicts and that list cannot change during the foreach.
				if(ed.NumTurns > 0 && GameController.CurrentTurn - GetTurnIssued(ed) >= ed.NumTurns)
				{
					obsolete_edicts.Add(ed);
				}
			}
			foreach(Edict ed in obsolete_edicts)
			{
				// Expiry goes through CancelEdict, so unless expiry happens on the issue turn it
				// leaves a cancellation record and the edict's CancelEffects begin.
				CancelEdict(ed);
				if(Player == GameController.CurrentPlayer)
				{
					string name_of_the_message = TextManager.Translate("EDM Edict Expired Title");
					string text_of_the_message = TextManager.Translate("EDM Edict Expired Message");
					EdictMessage em = new EdictMessage(name_of_the_message,ed.ScreenName,text_of_the_message);
					Player.AddMessage(em);
				}
			}
			
		}
		void RemoveExpiredCancellationRecords ()
		{
			cancelledEdicts.RemoveAll(x=>x.AllEffectsExpired());
		}
		
		class CancelledEdictRecord 
		{
			public Edict Edict;
			public int TurnCancelled;
			public int LeaderIDWhenCancelled;
					
			public CancelledEdictRecord (Edict e, int t, int ldr)
			{
				Edict = e;
				TurnCancelled = t;
				LeaderIDWhenCancelled = ldr;
			}
			
			//To make xmlserialazible.
			private CancelledEdictRecord(){}
			/// <summary>
			/// An effect lasts while turns since cancellation is at most its Turns: with cancel on
			/// turn 10 and Turns 1, the record survives turn 11 and expires on turn 12. A record
			/// with no cancel effects expires at once.
			/// </summary>
			public bool AllEffectsExpired()
			{
				int turns_since_cacellation = GameController.CurrentTurn - TurnCancelled;
				foreach(Edict.Effect eff in Edict.CancelEffects)
				{
					if (turns_since_cacellation <= eff.Turns)
					{
						return false;
					}
				}
				return true;
			}
			
			internal float GetEffect (EdictEffectType effect)
			{
				foreach(Edict.Effect eff in Edict.CancelEffects)
				{
					if (eff.EffectType == effect)
					{
						if(GameController.CurrentTurn - TurnCancelled <= eff.Turns)
						{
							return eff.Value;
						}
						else
						{
							return 0;
						}
					}
				}
				return 0;				
			}
		}
		#endregion
		
		/// <summary>
		/// Turns 0 means no time limit. Effects not marked immediate start one turn after issue.
		/// Per-turn effects grow with age: Value 2, issued turn 3, read on turn 5 gives (1+2)*2 =
		/// 6.
		/// </summary>
		static bool GetEffectiveValueOfEffect(Edict.Effect eff, int turnIssued, out float effectiveValue)
		{
			effectiveValue = 0;							
			int num_turns = GameController.CurrentTurn-turnIssued;
			//First we check if the eff is still valid, that it lasting turns hasn't passed.
			if (eff.Turns > 0)
			{	
					
				if (num_turns > eff.Turns)
				{
					return false;
				}
			}
			if (num_turns == 0 && !eff.ImmediateEffect())
			{
				return false;
			}
			effectiveValue = eff.Value;
			if(eff.PerTurn)
			{
				effectiveValue = (1+num_turns)*eff.Value;
			}
			return true;
		}
		void ShowIssueMessage(Edict ed)
		{
			// Only edicts with a delayed effect show a popup, and a leader reason wins over a
			// militia reason when both apply.
			if (ed.AllEffectsImmediate())
			{
				return;
			}
			string edict_delay_reason = "EDM Generic Delayed Effect";
			string message_title = "EDM Edict Delay Title";
			if(ed.Effects.Exists(x=> x.EffectType == EdictEffectType.AddLeader))
			{
				edict_delay_reason = "EDM Leader Next Turn";
			}
			else if(ed.Effects.Exists(x=> x.EffectType == EdictEffectType.MilitiaAvailability
				&& x.Value > 1))
			{
				edict_delay_reason = "EDM Delayed Militia";
			}
			ConfirmationBox.OpenOk(TextManager.Translate(message_title), TextManager.Translate(edict_delay_reason), null)
				;
		}
	}
}
