/*
 * A per-settlement construction queue: only the item at index 0, the head, receives labour, and it
 * must be paid for before it can use any. Each QueueItem is one of three kinds: a building inside
 * the settlement (ImprovementType Num), an external building at a hex (ImprovementType Building),
 * or a terrain improvement at a hex. QueueItem decides payment, blocking, staleness and the effect
 * of completion. Update pushes one turn's labour through the head, drops finished or invalid items
 * and carries leftover labour to the next head. Remove, MoveItem and Clear reorder the queue and
 * keep the world's "hex under improvement" mark in step with the head.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	using System;
	using System.Collections.Generic;
	using Neutronium;
	using CoreTypes;
	using CoreGame.HexMovement;
	using Debugging;
	using CoreGame.Players;
	using CoreGame.Rules;
	using CoreGame.Diplomacy;
	using Terrain;
	using UI;
	using Rules;

	public class BuildingQueue
	{
		public const int MaxConstructionQueueItems = 8;

		/// <summary>
		/// One queue entry; for terrain improvements Building is null and Improvement holds the
		/// work to do, while internal buildings leave Pos at its default value.
		/// </summary>
		public class QueueItem
		{
			public BuildingType Building;
			public bool PaidFor;
			public bool Stalled; // True if there are insufficient funds to pay
			public float LabourNeeded;
			public float LabourSpent;
			public int Cost;

			public readonly TerrainImprovement.Type ImprovementType;
			public readonly TerrainType.ImprovementPotential Improvement;
			public readonly SPos Pos;

			public QueueItem(BuildingType bt, Settlement set)
			{
				Building = bt;
				Cost = bt.ConstructionCost;
				// Labour for a building is four per minimum turn, so MinTurns 3 needs 12 labour.
				LabourNeeded = bt.MinTurns * 4;
				// Num marks a building placed inside the settlement; the hex checks in
				// CanUpdateThisTurn and IsStillValid are skipped for it.
				ImprovementType = TerrainImprovement.Type.Num;
			}

			public QueueItem(BuildingType bt, SPos pos, Settlement set)
			{
				Building = bt;
				Pos = pos;
				Cost = bt.ConstructionCost;
				LabourNeeded = bt.MinTurns * 4;
				ImprovementType = TerrainImprovement.Type.Building;
			}

			public QueueItem(TerrainType.ImprovementPotential pi, SPos pos, Settlement set)
			{
				Building = null;
				Pos = pos;
				ImprovementType = pi.ImprovementType;
				Improvement = pi;
				// Improvements cost no money; their price is only the labour computed by
				// SettlementRules.
				Cost = 0;
				LabourNeeded = SettlementRules.GetLabourNeeded(pi, pos, set);
			}

			private QueueItem()
			{

			}

			public override string ToString()
			{
				string name = Building == null ? ImprovementType.ToString() : Building.ID;

				if(PaidFor)
				{
					return name + " (Paid)";
				}
				else
				{
					return name + " (Not Paid)";
				}
			}
		
			/// <summary>
			/// Outside a running game the item is marked paid without charging anyone; in game, an
			/// owner who can't afford it leaves PaidFor false and Stalled true, so Update retries
			/// on a later turn.
			/// </summary>
			public void PayForItem(Player owner)
			{
				if(GameController.InGame)
				{	
					if(owner.CanAfford(Cost))
					{
						owner.SpendMoney(ExpenseSummary.Category.Construction, Cost);
						PaidFor = true;
						Stalled = false;
					}
					else
					{
						Stalled = true;
					}

				}
				else
				{
					PaidFor = true;
				}
			}

			/// <summary>
			/// Returns -1 when no labour arrives; otherwise divides the labour still needed by the
			/// labour per turn through Utils.DivideRoundingUp.
			/// </summary>
			public int GetTurnsLeft(float labour)
			{
				if(labour == 0.0f)
				{
					return -1;
				}

				float labourLeft = LabourNeeded - LabourSpent;

				return Utils.DivideRoundingUp(labourLeft, labour);
			}

			/// <summary>
			/// Turmoil blocks every item; internal buildings are otherwise never blocked, while hex
			/// work stops when the terrain is temporarily changed or when the first unit stack on
			/// the hex belongs to another player whom DipHelper allows to loot this owner's
			/// countryside.
			/// </summary>
			internal bool CanUpdateThisTurn(Settlement set)
			{
				if(set.TurmoilTurnsLeft > 0)
				{
					return false;
				}
				if(ImprovementType == TerrainImprovement.Type.Num)
				{
					//Can build buildings, displaced units won't affect it
					return true;
				}
				if(GameWorldController.TerrainIsTemporarilyChanged(Pos))
				{
					return false;
				}
				if(UnitStack.Map[Pos])
				{
					var us = UnitStack.Map.GetFirst(Pos);
					if(us.Player != set.Owner &&
					   DipHelper.CanLootCountryside(us.Player, set.Owner))
					{
						return false;
					}
				}

				return true;
			}

			/// <summary>
			/// Returns false for work that no longer makes sense: a road already there, clearing no
			/// longer allowed, an external building already on the hex when this one is no upgrade,
			/// or a hex controlled by another settlement. Update drops such items without calling
			/// OnCompleted.
			/// </summary>
			internal bool IsStillValid(Settlement set)
			{
				if(ImprovementType == TerrainImprovement.Type.Num)
				{
					return true;
				}
				else if(ImprovementType == TerrainImprovement.Type.Road)
				{
					if(RoadNetwork.Map[Pos])
					{
						return false;
					}
				}
				else if(ImprovementType == TerrainImprovement.Type.Clearing)
				{
					if(TerrainImprovement.GetImprovementAllowed(Pos, set.Owner, 
						TerrainImprovement.Type.Clearing, set) == null)
					{
						return false;
					}
				}
				else if(ImprovementType == TerrainImprovement.Type.Building)
				{
					//Check for stale construction queue items
					if(Settlement.ExternalBuildingMap[Pos] && Building.UpgradeTo == null)
					{
						return false;
					}
				}

				int sid = ControlMap.SettlementID(Pos);
				if(sid != -1 && sid != set.UniqueID)
				{
					//Terrain is under the control of another settlement.
					return false;
				}

				return true;
			}

			/// <summary>
			/// Called after the item has left the queue; an internal upgrade that can't be placed,
			/// or a new internal building with no space, is dropped with no effect. Messages and
			/// achievements are raised only for the current player's settlements.
			/// </summary>
			internal void OnCompleted(Settlement Settlement)
			{
				if(ImprovementType == TerrainImprovement.Type.Num)
				{
					if(Building.UpgradeTo != null)
					{
						if(Settlement.CanPlaceUpgrade(Building))
						{
							Settlement.UpgradeBuilding(Building);
	
							if(Settlement.Owner == GameController.CurrentPlayer)
							{
								ConstructionCompleteMessage scm = new ConstructionCompleteMessage(Settlement, Building);
								GameController.CurrentPlayer.AddMessage(scm);
								Achievement.OnPlayerConstructsBuilding(Building);
							}
						}
					}
					else if(Settlement.HasSpaceForBuilding(Building, false))
					{
						Settlement.AddBuilding(Building);

						if(Settlement.Owner == GameController.CurrentPlayer)
						{
							ConstructionCompleteMessage scm = new ConstructionCompleteMessage(Settlement, Building);
							GameController.CurrentPlayer.AddMessage(scm);
							Achievement.OnPlayerConstructsBuilding(Building);
						}
					}
				}
				else if(ImprovementType == TerrainImprovement.Type.Building)
				{
					if(Building.UpgradeTo != null)
					{
						Settlement.UpgradeBuilding(Building, Pos);
	
						if(Settlement.Owner == GameController.CurrentPlayer)
						{
							ConstructionCompleteMessage scm = new ConstructionCompleteMessage(Settlement, Building);
							GameController.CurrentPlayer.AddMessage(scm);
							Achievement.OnPlayerConstructsBuilding(Building);
						}
					}
					else
					{
						Settlement.AddExternalBuilding(Building, Pos);
						
						if(Settlement.Owner == GameController.CurrentPlayer)
						{
							ConstructionCompleteMessage scm = new ConstructionCompleteMessage(Settlement, Building);
							GameController.CurrentPlayer.AddMessage(scm);
							Achievement.OnPlayerConstructsBuilding(Building);
						}
					}
				}
				else
				{

					Settlement.AddExternalImprovement(Pos, Improvement);
					
					// Work on this hex is finished, so its mark is cleared.
					GameWorldController.MarkHexUnderImprovement(Pos, false);

					if(Settlement.Owner == GameController.CurrentPlayer)
					{
						ImprovementCompleteMessage msg = new ImprovementCompleteMessage(Settlement, ImprovementType, Pos);
						GameController.CurrentPlayer.AddMessage(msg);
					}
				}
			}
		}
		public readonly Settlement Settlement;
		/// <summary>
		/// Index 0 is the head: the only item that is paid for, receives labour and has its hex
		/// marked as under improvement.
		/// </summary>
		public readonly List<QueueItem> Items;
		/// <summary>
		/// Enforced only by the asserts in AddToQueue; zero means no limit.
		/// </summary>
		public readonly int MaxItems;

		public BuildingQueue(Settlement s, int maxItems)
		{
			Settlement = s;
			MaxItems = maxItems;
			if(maxItems == 0)
			{
				//Represents unlimited queue capacity
				Items = new List<QueueItem>();
			}
			else
			{
				Items = new List<QueueItem>(maxItems);
			}
		}

		public void AddToQueue(BuildingType bt)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);
			
			// An item added to an empty queue becomes the head and is paid at once; otherwise it
			// waits unpaid until it reaches the front.
			QueueItem qi = new QueueItem(bt, Settlement);
			
			if(Items.Count == 0)
			{
				qi.PayForItem(Settlement.Owner);
			}

			Items.Add(qi);
		}

		public void AddToQueue(BuildingType bt, SPos pos)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);

			QueueItem qi = new QueueItem(bt, pos, Settlement);
			
			if(Items.Count == 0)
			{
				qi.PayForItem(Settlement.Owner);
			}
			
			Items.Add(qi);
		}

		public void AddToQueue(TerrainType.ImprovementPotential im, SPos pos)
		{
			MyDebug.Assert(MaxItems == 0 || Items.Count < MaxItems, "Settlements", "Attempting to add to full building queue at " + Settlement.Name);
			
			QueueItem qi = new QueueItem(im, pos, Settlement);
			
			if(Items.Count == 0)
			{
				qi.PayForItem(Settlement.Owner);
				// An improvement that starts as head marks its hex straight away.
				GameWorldController.MarkHexUnderImprovement(pos, true);
			}

			Items.Add(qi);
		}
			
		/// <summary>
		/// Example: labour 10 and a head needing 12 with 5 spent leaves 7; 10 &gt;= 7, so the head
		/// completes and 3 carries over. If the next head needs 8, it gets LabourSpent 3 and the
		/// loop stops.
		/// </summary>
		public void Update(float labour)
		{
			if(Items.Count == 0)
			{
				return;
			}

			while(true)
			{
				QueueItem head = Items[0];

				if(!head.PaidFor)
				{
					PayForHeadItem();
					if(!head.PaidFor)
					{
						break; //Still can't pay for head item
					}
				}

				float labourLeft = head.LabourNeeded - head.LabourSpent;

				bool stillValid = head.IsStillValid(Settlement);
				if(!stillValid)
				{
					// An invalid head counts as needing no labour, so it is removed without using
					// any.
					labourLeft = 0;
				}

				// Validity is checked first so that invalid items are dropped even while their hex
				// is blocked.
				if(stillValid && !head.CanUpdateThisTurn(Settlement))
				{
					break; //Construction is blocked
				}

				if(labour >= labourLeft)
				{
					labour -= labourLeft;
					// Removing before OnCompleted and PayForHeadItem lets the payment step see the
					// new head.
					Items.Remove(head);

					if(stillValid)
					{
						head.OnCompleted(Settlement);
					}

					PayForHeadItem();

					// When the loop stops here, the labour still left is not kept for later turns.
					if(Items.Count == 0 || Items[0].Stalled)
					{
						break; //Either no more work left, or not enough gold to afford next item
					}
				}
				else
				{
					head.LabourSpent += labour;
					break;
				}
			}
		}

		/// <summary>
		/// The refund is given only for a paid item with no labour spent; a negative SpendMoney
		/// returns the cost. index is taken before removal, so index 0 means the head was removed
		/// and its hex mark must be cleared.
		/// </summary>
		public void Remove(QueueItem qi, bool refundAllowed)
		{
			int index = Items.IndexOf(qi);
			if(index == -1)
			{
				MyDebug.Error("Settlement", "Attempting to remove building queue item that is not in queue " + qi);	
				return;
			}
			
			Items.RemoveAt(index);

			if(refundAllowed && qi.PaidFor && qi.LabourSpent == 0)
			{
				Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -qi.Cost);
			}
			
			PayForHeadItem();

			if(index == 0 && qi.ImprovementType != TerrainImprovement.Type.Num)
			{
				GameWorldController.MarkHexUnderImprovement(qi.Pos, false);
			}
		}
		
		public void MoveItem(QueueItem qi, int newPos, bool refundAllowed)
		{
			int index = Items.IndexOf(qi);
			if(index == -1)
			{
				return;
			}

			if(index == newPos)
			{
				return;
			}

			Items.Remove(qi);

			//The 'new position' will be used as if the item was already removed from its old spot in the queue,
			//so we need to correct the position here if moving down the queue
			if(newPos > index)
			{
				// newPos is counted before removal: moving the item at 1 to newPos 3 inserts it at
				// 2, right after the item that was at 2.
				Items.Insert(newPos - 1, qi);
			}
			else
			{
				Items.Insert(newPos, qi);
			}

			// The old head's hex is unmarked; PayForHeadItem marks the new head's hex once it is
			// paid.
			if(index == 0 && qi.ImprovementType != TerrainImprovement.Type.Num)
			{
				GameWorldController.MarkHexUnderImprovement(qi.Pos, false);
			}

			// When the item moves to the front, the former head now sits at index 1 and is
			// refunded and unpaid if untouched, so only the new head holds payment.
			if(newPos == 0)
			{
				QueueItem newHead = Items[1];
				if(newHead.PaidFor && newHead.LabourSpent == 0 && refundAllowed)
				{
					Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -newHead.Cost);
					newHead.PaidFor = false;
				}
				PayForHeadItem();
			}
			else
			{
				// An item moved off the front is refunded and unpaid if untouched, and will be
				// charged again when it returns to the head.
				if(refundAllowed && qi.PaidFor && qi.LabourSpent == 0)
				{
					Settlement.Owner.SpendMoney(ExpenseSummary.Category.Construction, -qi.Cost);
					qi.PaidFor = false;
				}
				PayForHeadItem();
			}
		}

		/// <summary>
		/// No refunds are given; only the head's hex is unmarked because only the head's hex is
		/// ever marked.
		/// </summary>
		public void Clear()
		{
			if(Items.Count > 0)
			{
				var head = Items[0];
				if(head.ImprovementType != TerrainImprovement.Type.Num)
				{
					GameWorldController.MarkHexUnderImprovement(head.Pos, false);
				}
				Items.Clear();
			}
		}

		public bool QueuedForHex(SPos hex)
		{
			return Items.Exists(x => x.Pos == hex);
		}

		/// <summary>
		/// Charges the head if it is unpaid and, once it is paid, marks its hex as under
		/// improvement.
		/// </summary>
		private void PayForHeadItem()
		{
			if(Items.Count == 0)
			{
				return;
			}

			if(!Items[0].PaidFor)
			{
				Items[0].PayForItem(Settlement.Owner);
			}

			if(Items[0].PaidFor)
			{
				MarkHeadImprovementAsActive();
			}
		}

		private void MarkHeadImprovementAsActive()
		{
			// Internal buildings have no hex, and a hex already marked is left as it is.
			if(Items[0].ImprovementType != TerrainImprovement.Type.Num &&
			   !GameWorldController.IsUnderImprovement(Items[0].Pos))
			{
				GameWorldController.MarkHexUnderImprovement(Items[0].Pos, true);
			}
		}
	}
}
