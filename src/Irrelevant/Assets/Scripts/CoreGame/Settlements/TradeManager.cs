/*
 * Keeps each settlement's trade state: which goods it produces, needs, has available and passes
 * on, the routes to and from it, and the value of its exports and internal trade. UpdateTrade
 * recomputes every manager in fixed phases: it prunes destroyed routes, clears the lists, sets
 * supply and demand, adds onward goods, counts sources, prices exports and internal trade, then
 * marks the caches valid. Between full updates, handlers for capability, supply, route and
 * diplomacy changes edit the lists in place and clear IsUpToDate or InternalUpToDate, and the
 * getters recompute lazily. A route object is shared, so creating one adds it to the source's
 * OutgoingRoutes and to the destination's IncomingRoutes.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	/// <summary>
	/// Each settlement reaches its manager through Settlement.TradeManager. The static methods walk
	/// Settlement.Settlements or Settlement.OfPlayer to get at the other managers.
	/// </summary>
	public class TradeManager
	{
		public readonly Settlement Settlement;

		/// <summary>
		/// Goods this settlement demands. It is kept index-aligned with NumSources, so any change
		/// to it must be followed by CheckSupplyForDemand before GetDemand is called.
		/// </summary>
		public readonly List<TradeItem> ItemsRequired = new List<TradeItem>();
		/// <summary>
		/// Goods offered to outgoing routes: produced goods plus onward goods. Only the full update
		/// fills it, and CalculateExports prices exports from it.
		/// </summary>
		public readonly List<TradeItem> ItemsSupplied = new List<TradeItem>();
		/// <summary>
		/// Copied from ItemsSupplied in PostUpdate and then edited by the event handlers, so it
		/// reflects changes made since the last full update.
		/// </summary>
		public readonly List<TradeItem> ItemsCurrentlySupplied = new List<TradeItem>();
		/// <summary>
		/// Goods received on active incoming routes and passed on. GetValueOfExportingItem halves
		/// their export value.
		/// </summary>
		public readonly List<TradeItem> OnwardItems = new List<TradeItem>();
		/// <summary>
		/// Goods the settlement produces or can get over an incoming route that offers them.
		/// </summary>
		public readonly List<TradeItem> ItemsAvailable = new List<TradeItem>();
		/// <summary>
		/// Parallel to ItemsRequired: entry i counts the tradeable incoming routes that offer
		/// ItemsRequired[i]. GetDemand divides demand by it.
		/// </summary>
		public readonly List<int> NumSources = new List<int>();

		public readonly List<TradeRoute> IncomingRoutes = new List<TradeRoute>();
		public readonly List<TradeRoute> OutgoingRoutes = new List<TradeRoute>();
		/// <summary>
		/// Rebuilt by CalculateExports, with one record per item sold on each route. Getters return
		/// this same list instance.
		/// </summary>
		private readonly List<ExportRecord> Exports = new List<ExportRecord>();
		/// <summary>
		/// One record per produced item allowed in internal trade, each with a null destination.
		/// </summary>
		private readonly List<ExportRecord> InternalTrade = new List<ExportRecord>();

		/// <summary>
		/// Sum of the InternalTrade values. It is valid only while InternalUpToDate is true.
		/// </summary>
		private int TotalInternalTrade;

		public TradeManager(Settlement s)
		{
			Settlement = s;
		}

		private TradeManager()
		{ }

		/// <summary>
		/// One priced sale. The destination is held as a reference and also as an id, so the
		/// reference can be looked up again when it is missing.
		/// </summary>
		public class ExportRecord
		{
			public readonly TradeItem Item;
			public readonly int Value;

			/// <summary>
			/// NonSerialized leaves the reference out of serialized data. _DestinationID is kept so
			/// that Destination can restore it.
			/// </summary>
			[NonSerialized]
			private Settlement _Destination;
			private int _DestinationID;

			public ExportRecord(TradeItem item, int val, Settlement dest)
			{
				Item = item;
				Value = val;
				_Destination = dest;
				if (dest != null)
				{
					_DestinationID = dest.UniqueID;
				}
				else
				{
					// -1 marks a record without a destination, such as an internal trade record.
					// Destination then stays null and no lookup is tried.
					_DestinationID = -1;
				}
			}

			private ExportRecord()
			{ }

			public Settlement Destination
			{
				get
				{
					// The lookup is repeated on each access until Settlement.FindFromID returns a
					// non-null settlement.
					if (_Destination == null &&
						_DestinationID != -1)
					{
						_Destination = Settlement.FindFromID(_DestinationID, false);
					}
					return _Destination;
				}
			}
		}

		#region Properties

		/// <summary>
		/// Set only by CheckCapabilities, as the highest value over undamaged facilities. A value
		/// of 0 means this settlement cannot open land routes.
		/// </summary>
		public int TradeDistance { get; private set; }

		public int WaterTradeDistance { get; private set; }

		public int TradeLevel { get; private set; }

		public int WaterTradeLevel { get; private set; }

		public bool OnwardTrade { get; private set; }

		/// <summary>
		/// When false, GetExports and GetTotalExportValue call RecalculateExports first. PostUpdate
		/// and RecalculateExports set it back to true.
		/// </summary>
		public bool IsUpToDate { get; private set; }

		/// <summary>
		/// When false, GetInternalTrade and GetInternalTradeValue call RecalculateInternalTrade
		/// first.
		/// </summary>
		public bool InternalUpToDate { get; private set; }

		#endregion Properties

		#region Event Handling

		public void OnSettlementDestroyed()
		{
			// The loop runs over a copy, so it is unaffected if Destroy changes either route list.
			List<TradeRoute> allConnections = new List<TradeRoute>(IncomingRoutes);
			allConnections.AddRange(OutgoingRoutes);
			foreach (TradeRoute route in allConnections)
			{
				route.Destroy();
			}
		}

		/// <summary>
		/// Distances and levels are reset and then rebuilt as a running maximum over undamaged
		/// facilities. A lost or damaged building therefore lowers them. The later comparisons
		/// with the old values detect gains and losses.
		/// </summary>
		public void CheckCapabilities()
		{
			int oldDistance = TradeDistance;
			int oldWaterDistance = WaterTradeDistance;
			int oldLevel = TradeLevel;
			int oldWaterLevel = WaterTradeLevel;
			bool oldForwards = OnwardTrade;

			TradeDistance = 0;
			WaterTradeDistance = 0;
			TradeLevel = 0;
			WaterTradeLevel = 0;
			OnwardTrade = false;

			foreach (Facility fac in Settlement.Facilities)
			{
				if (fac.IsDamaged)
				{
					continue;
				}

				BuildingType type = fac.Type;

				int val = type.Level(CapabilityType.TradeDistance);
				if (val > TradeDistance)
				{
					TradeDistance = val;
				}

				int waterVal = type.Level(CapabilityType.WaterTradeDistance);
				if (waterVal > WaterTradeDistance)
				{
					WaterTradeDistance = waterVal;
				}

				// A facility's trade level goes to WaterTradeLevel when the same facility also
				// gives a water distance, and to TradeLevel otherwise. One building never raises
				// both.
				val = type.Level(CapabilityType.TradeLevel);
				if (val > 0)
				{
					// a building with a water trade distance gives a water trade level
					if (waterVal > 0)
					{
						if (val > WaterTradeLevel)
						{
							WaterTradeLevel = val;
						}
					}
					else if (val > 0 &&
						val > TradeLevel)
					{
						TradeLevel = val;
					}
				}

				if (type.Has(CapabilityType.OnwardTrade))
				{
					OnwardTrade = true;
				}
			}

			// A change in level can change which method (land or water) is preferred, so outgoing
			// routes are checked for rerouting.
			if (TradeLevel != oldLevel ||
				WaterTradeLevel != oldWaterLevel)
			{
				IsUpToDate = false;

				CheckAnyRoutesNeedToChangeMethod();
			}

			if (TradeDistance != oldDistance ||
				WaterTradeDistance != oldWaterDistance)
			{
				// The signs steer OnTradeDistanceChanged: a negative delta re-checks existing
				// routes of that kind, and a positive one searches for new routes. For example, a
				// land distance going from 8 to 5 gives landDelta -3.
				int landDelta = TradeDistance - oldDistance;
				int waterDelta = WaterTradeDistance - oldWaterDistance;
				OnTradeDistanceChanged(landDelta, waterDelta);

				// The water distance crossed zero in either direction, meaning a port was gained
				// or lost, so sources sending here may need to switch method.
				if ((WaterTradeDistance == 0 && oldWaterDistance != 0) ||
					(oldWaterDistance == 0 && WaterTradeDistance != 0))
				{
					CheckIncomingRoutesNeedToChangeMethod();
				}

				// An extra check if we just gained a port, because
				// otherwise it wouldn't be counted until we finish a building
				if (WaterTradeDistance > 0 &&
					oldWaterDistance == 0)
				{
					OnPortAdded(Settlement);
				}
			}

			if (OnwardTrade != oldForwards)
			{
				// Gaining onward trade adds goods available by trade to OnwardItems, and losing it
				// clears them. Either way, domestic destinations are notified.
				OnForwardingChanged();
			}
		}

		/// <summary>
		/// Applies a change in production without a full update. A produced item stops being
		/// required, becomes currently supplied and available, and stops being an onward item. An
		/// item no longer produced leaves ItemsCurrentlySupplied unless it is passed on, becomes
		/// required, and stays available only while an active incoming route offers it.
		/// </summary>
		public void OnItemsSuppliedChanged()
		{
			bool checkDemand = false;
			bool informWhoneeds = false;

			bool[] producedItems = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; ++i)
			{
				TradeItem item = TradeItem.Items[i];
				if (producedItems[i])
				{
					if (ItemsRequired.Contains(item))
					{
						ItemsRequired.Remove(item);
						checkDemand = false; // probably don't need to
					}

					if (!ItemsCurrentlySupplied.Contains(item))
					{
						ItemsCurrentlySupplied.Add(item);
						informWhoneeds = true;
					}

					if (!ItemsAvailable.Contains(item))
					{
						ItemsAvailable.Add(item);
					}

					if (OnwardItems.Contains(item))
					{
						OnwardItems.Remove(item);
						informWhoneeds = true;
					}
				}
				else
				{
					if (ItemsCurrentlySupplied.Contains(item))
					{
						if (!OnwardItems.Contains(item))
						{
							ItemsCurrentlySupplied.Remove(item);
							informWhoneeds = true;
						}
					}

					if (!ItemsRequired.Contains(item))
					{
						ItemsRequired.Add(item);
						checkDemand = true;
					}

					if (ItemsAvailable.Contains(item))
					{
						bool stillAvailableFromTrade = false;
						foreach (TradeRoute incRoute in IncomingRoutes)
						{
							if (incRoute.Active &&
								incRoute.ItemsSupplied.Contains(item))
							{
								stillAvailableFromTrade = true;
								break;
							}
						}

						if (!stillAvailableFromTrade)
						{
							ItemsAvailable.Remove(item);
						}
					}
				}
			}

			// ItemsRequired may have changed length, so NumSources is recounted to keep the two
			// lists aligned.
			CheckSupplyForDemand();

			IsUpToDate = InternalUpToDate = false;

			// Supply changed, so each domestic destination re-evaluates what it gets from this
			// settlement.
			if (informWhoneeds)
			{
				foreach (TradeRoute route in OutgoingRoutes)
				{
					if (route.IsDomestic)
					{
						route.Destination.IncomingItemsChanged(route);
					}
				}
			}

			// New demand appeared, so each domestic source is marked stale and reprices its
			// exports to this settlement.
			if (checkDemand)
			{
				foreach (TradeRoute incRoute in IncomingRoutes)
				{
					if (incRoute.IsDomestic)
					{
						incRoute.Source.OutgoingGoodsRequiredChanged(incRoute);
					}
				}
			}
		}

		public bool CheckNewOutgoingRoutes()
		{
			return CheckNewOutgoingRoutes(Settlement.Settlements);
		}

		public void RemoveIncomingRoute(TradeRoute tr)
		{
			// Only an active domestic route affected what this settlement had available, so only
			// its removal triggers the change handling.
			IncomingRoutes.Remove(tr);

			if (tr.Active &&
				tr.IsDomestic)
			{
				IncomingItemsChanged(tr);
			}
		}

		public void AddIncomingRoute(TradeRoute tr)
		{
			// The new route is added after IncomingItemsChanged runs. During that call it is
			// therefore neither notified nor counted among the sources.
			IncomingItemsChanged(tr);
			IncomingRoutes.Add(tr);
		}

		/// <summary>
		/// Not responsible for informing other routes
		/// </summary>
		/// <param name="tr"></param>
		public void RemoveOutgoingRoute(TradeRoute tr)
		{
			// Only active routes carried exports, so removing an inactive one leaves the cached
			// totals valid.
			if (tr.Active)
			{
				IsUpToDate = false;
			}
			OutgoingRoutes.Remove(tr);
		}

		public List<ExportRecord> GetExports()
		{
			if (!IsUpToDate)
			{
				RecalculateExports();
			}
			// Returns the live list. A later recalculation clears it and refills it.
			return Exports;
		}

		public int GetTotalExportValue()
		{
			if (!IsUpToDate)
			{
				RecalculateExports();
			}
			return TotalExportValue;
		}

		public List<ExportRecord> GetInternalTrade()
		{
			if (!InternalUpToDate)
			{
				RecalculateInternalTrade();
			}
			return InternalTrade;
		}

		public int GetInternalTradeValue()
		{
			if (!InternalUpToDate)
			{
				RecalculateInternalTrade();
			}
			return TotalInternalTrade;
		}

		/// <summary>
		/// Should be called if only people in the settlement have changed
		/// </summary>
		public void InvalidateInternalTrade()
		{
			InternalUpToDate = false;
		}

		private int TotalExportValue { get; set; }


		/// <summary>
		/// Sums the export and internal trade records for one item. Both getters may recalculate
		/// first. The int total is returned as a float.
		/// </summary>
		public float ValueOfTradeInItem(TradeItem ti)
		{
			int totalValue = 0;

			List<ExportRecord> exports = GetExports();
			foreach(var export in exports)
			{
				if (export.Item == ti)
				{
					totalValue += export.Value;
				}
			}

			List<ExportRecord> internalTrade = GetInternalTrade();
			foreach(var trade in internalTrade)
			{
				if (trade.Item == ti)
				{
					totalValue += trade.Value;
				}
			}

			return totalValue;
		}


		/// <summary>
		/// Estimates the value if this settlement produced newItem at prodLevel: export value on
		/// each tradeable outgoing route that requires the item, plus internal trade. As a side
		/// effect, it sets TradeVolume to 0 on every outgoing route.
		/// </summary>
		public float ValueOfAddingTradeItem(TradeItem newItem, int prodLevel)
		{
			float totalValue = 0;

			float efficiency = GetGlobalTradeEfficiency();

			float[] resourceBoosts = GetResourceBoostToItems();
			foreach (TradeRoute tr in OutgoingRoutes)
			{
				tr.TradeVolume = 0;
				if (!tr.CanTrade())
				{
					continue;
				}

				if (tr.ItemsRequired.Contains(newItem))
				{
					// Uses the same pricing as real exports, including any resource boost the
					// territory gives to this item.
					int val = GetValueOfExportingItem(efficiency,
							prodLevel,
							resourceBoosts[newItem.Index],
							tr,
							newItem);
					totalValue += val;
				}
			}

			// Follows the CalculateInternalTrade formula, but without the resource boost and using
			// prodLevel exactly as passed. For example, with Value 10, population 50, prodLevel 2
			// and efficiency 1: 10 × 50 × 0.004 = 2.
			if (newItem.AllowInternalTrade)
			{
				// The owner must have the capability, but its percentage is read from this
				// settlement's capabilities.
				if (Settlement.Owner.Capabilities.Has(CapabilityType.IncreaseInternalTrade))
				{
					efficiency *= 1 + (Settlement.Capabilities.Level(CapabilityType.IncreaseInternalTrade) / 100f);
				}

				float val = 0.002f;

				val *= prodLevel;

				float popSize = Settlement.PopManager.TotalPopulation;

				// The value is truncated to int before efficiency is applied, and again after it.
				int v = (int)(newItem.Value * popSize * val);
				v = (int)(v * efficiency);

				if (newItem.ValueBonusCapability != null)
				{
					int bonus = Settlement.Owner.Capabilities.Level(newItem.ValueBonusCapability);
					if (bonus != 0)
					{
						v += bonus * v / 100;
					}
				}

				totalValue += v;
			}

			return totalValue;
		}


		/// <summary>
		/// Sums the base Value of every item the settlement produces. Routes, demand and efficiency
		/// are ignored.
		/// </summary>
		public int ValueOfItemsProduced()
		{
			int val = 0;
			bool[] producedItems = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; ++i)
			{
				if (producedItems[i])
				{
					val += TradeItem.Items[i].Value;
				}
			}
			return val;
		}


		public bool OnwardTradeWouldBePossibleWithCapability()
		{
			return ExpectedValueOfAddingOnwardTrade() > 0;
		}


		/// <summary>
		/// Estimates what gaining onward trade would earn. For each incoming route, it considers
		/// every reachable trading destination that the source does not already serve and that
		/// lacks the item. Each item is priced from the destination's demand at half value. The
		/// result is 0 with no incoming routes.
		/// </summary>
		public int ExpectedValueOfAddingOnwardTrade()
		{
			if (IncomingRoutes.Count == 0)
			{
				return 0;
			}

			int val = 0;

			float efficiency = GetGlobalTradeEfficiency();

			int landRange = Settlement.Capabilities.Level(CapabilityType.TradeDistance);
			if (landRange == 0)
			{
				// With no land trade distance, a range of 12 is used for the estimate.
				landRange = 12;
			}

			// The list starts with the destinations of existing land routes, then adds settlements
			// reachable within range. Water targets are appended only when there is a water range.
			List<TradeManager> possibleDestinations = GetLandExportTargets(landRange);

			int waterRange = Settlement.Capabilities.Level(CapabilityType.WaterTradeDistance);
			List<TradeManager> possibleWaterDestinations = new List<TradeManager>();
			if (waterRange > 0)
			{
				possibleWaterDestinations = GetWaterExportTargets(waterRange);
				possibleDestinations.AddRange(possibleWaterDestinations);
			}

			for (int i = 0; i < IncomingRoutes.Count; ++i)
			{
				TradeRoute route = IncomingRoutes[i];

				List<TradeItem> sourceItems = route.Source.ItemsSupplied;

				for (int j = 0; j < possibleDestinations.Count; ++j)
				{
					TradeManager target = possibleDestinations[j];
					if (route.Source == target)
					{
						continue;
					}

					bool routeExists = route.Source.OutgoingRoutes.Exists(
						x => x.Destination == target);
					if (routeExists)
					{
						continue;
					}

					// Diplomacy is checked between this settlement's owner and the target's owner.
					if (target.Settlement != null &&
						!DipHelper.CanTrade(Settlement.Owner, target.Settlement.Owner))
					{
						continue;
					}

					bool[] targetItemsProduced = target.GetItemsProduced();

					foreach (TradeItem item in route.Source.ItemsSupplied)
					{
						// LocalItems is never passed on.
						if (item == TradeItem.LocalItems)
						{
							continue;
						}

						if (targetItemsProduced[item.Index])
						{
							continue;
						}

						// Water destinations are priced with WaterTradeLevel and the rest with
						// TradeLevel. For example, with Value 20, demand 40, level 2 and
						// efficiency 1: 20 × 40 × 0.002 × 2 × 0.5 = 1.6, which becomes 1. A level
						// of 0 yields 0.
						float prodLevel = possibleWaterDestinations.Contains(target)
							? WaterTradeLevel : TradeLevel;
						float boost = 1f; // resources may not count for calculations because they
									// may not exist in known part of map, or some other city may
									// cut off our trade route
						float other = 0.5f; // onward traded items are worth half
						float popSize = target.GetDemand(item);
						float itemVal = (item.Value * popSize * 0.002f)
							* prodLevel * boost * other * efficiency;

						val += (int)itemVal;
					}
				}
			}

			return val;
		}


		/// <summary>
		/// Returns 0 when the item is not required. Population counts fully up to 40; beyond that,
		/// half of (sqrt(extra) + extra) is added. For example, a population of 140 gives 40 + (10
		/// + 100) / 2 = 95. With 2 sources, the result is 47.5.
		/// </summary>
		public float GetDemand(TradeItem item)
		{
			int index = ItemsRequired.IndexOf(item);
			if (index == -1)
			{
				return 0;
			}

			float popSize = Settlement.PopManager.TotalPopulation;
			float demand = popSize;
			if (popSize > 40f)
			{
				float extra = popSize - 40f;
				demand = 40 + (int)((Mathf.Sqrt(extra) + extra) * 0.5f);
			}

			// divide demand by number of sources/routes
			int n = NumSources[index];
			if (n <= 1)
			{
				return demand;
			}
			return demand / n;
		}


		public override string ToString()
		{
			return Settlement.Name + " Incoming " + IncomingRoutes.Count + " Outgoing " + OutgoingRoutes.Count;
		}

		#endregion Event Handling

		#region Call Sequence

		/// <summary>
		/// Each phase runs for every manager before the next starts, because later phases read
		/// other settlements' state through routes.
		/// </summary>
		public static void UpdateTrade()
		{
			List<TradeManager> managers = new List<TradeManager>();
			foreach (Settlement set in Settlement.Settlements)
			{
				managers.Add(set.TradeManager);
			}

			// Destroyed routes are removed globally, and then stale references are removed from
			// every manager's lists.
			TradeRoute.RemoveDestroyedRoutes();

			foreach (TradeManager tm in managers)
			{
				tm.IncomingRoutes.RemoveAll(x => x.Destroyed);
				tm.OutgoingRoutes.RemoveAll(x => x.Destroyed);
			}

			foreach (TradeRoute route in TradeRoute.Routes)
			{
				route.MarkUntested();
			}

			foreach (TradeManager tm in managers)
			{
				tm.PrepareForUpdate();
			}


			foreach (TradeManager tm in managers)
			{
				// Supply and demand for all settlements are set before onward goods are added and
				// sources counted.
				tm.SetSupplyAndDemand();
			}


			foreach (TradeManager tm in managers)
			{
				// Reads route.Active, which the previous export pass set.
				tm.SetOnwardTradedItems();
			}

			foreach (TradeManager tm in managers)
			{
				tm.CheckSupplyForDemand();
			}


			foreach (TradeManager tm in managers)
			{
				// Runs only after every manager has final ItemsSupplied and NumSources, since
				// route demand comes from the destination.
				tm.CalculateExports();
				tm.CalculateInternalTrade();
			}

			foreach (TradeManager tm in managers)
			{
				tm.PostUpdate();
			}
		}

		#endregion Call Sequence

		#region Route Creation

		/// <summary>
		/// Only routes toward the new settlement are made here, over land within each sender's
		/// TradeDistance. Senders with neither land nor water distance are skipped.
		/// </summary>
		public static void OnSettlementAdded(Settlement newSet)
		{
			foreach (Settlement set in Settlement.Settlements)
			{
				if (set == newSet)
				{
					continue;
				}

				if (!DipHelper.CanTrade(set.Owner, newSet.Owner))
				{
					continue;
				}

				TradeManager tm = set.TradeManager;
				if (tm.TradeDistance == 0 &&
					tm.WaterTradeDistance == 0)
				{
					continue;
				}

				int maxDist = tm.TradeDistance;

				HexMovePath path = TradeRoute.GetRoutePath(set.Square, newSet.Square, maxDist,
					false, set.Owner);
				if (path != null)
				{
					// The route is registered on both sides, and the sender's exports are marked
					// stale.
					TradeRoute tr = new TradeRoute(set, newSet, path, false);
					set.TradeManager.OutgoingRoutes.Add(tr);
					newSet.TradeManager.AddIncomingRoute(tr);
					set.TradeManager.IsUpToDate = false;
				}
			}
		}

		/// <summary>
		/// Every other port settlement that can trade with newSet and has no route to it tries a
		/// water path. The path comes from GetPathToSettlement, which needs landing facilities at
		/// both ends.
		/// </summary>
		public static void OnPortAdded(Settlement newSet)
		{
			foreach (Settlement set in Settlement.Settlements)
			{
				if (set == newSet)
				{
					continue;
				}

				if (!DipHelper.CanTrade(set.Owner, newSet.Owner))
				{
					continue;
				}

				TradeManager tm = set.TradeManager;
				if (tm.WaterTradeDistance == 0)
				{
					continue;
				}

				if (tm.OutgoingRoutes.Exists(x => x.Destination == newSet.TradeManager))
				{
					continue;
				}

				int maxDist = tm.WaterTradeDistance;

				HexMovePath path = tm.GetPathToSettlement(newSet, true);
				if (path != null)
				{
					TradeRoute tr = new TradeRoute(set, newSet, path, true);
					set.TradeManager.OutgoingRoutes.Add(tr);
					newSet.TradeManager.AddIncomingRoute(tr);
					set.TradeManager.IsUpToDate = false;
				}
			}
		}

		#endregion Route Creation

		#region Start / End Trade With Player

		/// <summary>
		/// Only p1's settlements are walked, but both their outgoing routes to p2 and their
		/// incoming routes from p2 are gathered, so routes in both directions are destroyed.
		/// </summary>
		public static void OnTradeSuspended(Player p1, Player p2)
		{
			List<TradeRoute> toRemove = new List<TradeRoute>();

			foreach (Settlement s1 in Settlement.OfPlayer(p1))
			{
				TradeManager tm = s1.TradeManager;
				toRemove.Clear();

				foreach (TradeRoute route in tm.OutgoingRoutes)
				{
					if (route.Destination != null)
					{
						Settlement s2 = route.Destination.Settlement;
						if (s2.Owner == p2)
						{
							toRemove.Add(route);
							tm.IsUpToDate = false;
						}
					}
				}

				foreach (TradeRoute route in tm.IncomingRoutes)
				{
					if (route.Source != null)
					{
						Settlement s2 = route.Source.Settlement;
						if (s2.Owner == p2)
						{
							toRemove.Add(route);
							// Losing this route changes the p2 source's exports, so its cache is
							// marked stale.
							route.Source.IsUpToDate = false;
						}
					}
				}

				foreach (TradeRoute route in toRemove)
				{
					if (route.Source != null)
					{
						route.Source.IsUpToDate = false;
					}
					route.Destroy();
				}
			}

			// Destroyed routes are purged from the global list at once rather than waiting for
			// UpdateTrade.
			TradeRoute.RemoveDestroyedRoutes();
		}

		/// <summary>
		/// Searches both directions: p1's settlements toward p2's, and p2's toward p1's.
		/// </summary>
		public static void OnTradeResumed(Player p1, Player p2)
		{
			foreach (Settlement s1 in Settlement.OfPlayer(p1))
			{
				TradeManager tm = s1.TradeManager;
				if (tm.TradeDistance == 0 &&
					tm.WaterTradeDistance == 0)
				{
					continue;
				}
				if (tm.CheckNewOutgoingRoutes(Settlement.OfPlayer(p2)))
				{
					tm.IsUpToDate = false;
				}
			}

			foreach (Settlement s2 in Settlement.OfPlayer(p2))
			{
				TradeManager tm = s2.TradeManager;
				if (tm.TradeDistance == 0 &&
					tm.WaterTradeDistance == 0)
				{
					continue;
				}
				if (tm.CheckNewOutgoingRoutes(Settlement.OfPlayer(p1)))
				{
					tm.IsUpToDate = false;
				}
			}
		}

		#endregion Start / End Trade With Player

		#region Updating Routes

		/// <summary>
		/// ItemsCurrentlySupplied is not cleared here. It keeps the previous result until
		/// PostUpdate.
		/// </summary>
		private void PrepareForUpdate()
		{
			ItemsRequired.Clear();
			ItemsSupplied.Clear();
			ItemsAvailable.Clear();
			NumSources.Clear();
			OnwardItems.Clear();
			Exports.Clear();
			InternalTrade.Clear();

			TotalExportValue = 0;
			TotalInternalTrade = 0;
		}

		/// <summary>
		/// ItemsCurrentlySupplied is rebuilt here from ItemsSupplied on each full update. Between
		/// updates it changes only through the event handlers.
		/// </summary>
		private void PostUpdate()
		{
			ItemsCurrentlySupplied.Clear();
			ItemsCurrentlySupplied.AddRange(ItemsSupplied);
			IsUpToDate = InternalUpToDate = true;
		}

		private void SetSupplyAndDemand()
		{
			bool[] producedItems = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; ++i)
			{
				TradeItem item = TradeItem.Items[i];

				if (producedItems[i])
				{
					ItemsSupplied.Add(item);
					ItemsAvailable.Add(item);

					// Items flagged TradeEvenIfProduced are both supplied and required, so the
					// settlement can still import them.
					if (item.TradeEvenIfProduced)
					{
						ItemsRequired.Add(item);
					}
					// During an update the settlement either produces the good (and doesn't require)
					// ... or it imports goods from other settlements (and has to check match with suppliers)
				}
				else
				{
					ItemsRequired.Add(item);
				}
			}
		}

		/// <summary>
		/// If the capability has been gained, add goods that can be passed on
		/// </summary>
		private void SetOnwardTradedItems()
		{
			if (!OnwardTrade)
			{
				return;
			}

			foreach (TradeRoute route in IncomingRoutes)
			{
				if (route.Active)
				{
					foreach (TradeItem item in route.ItemsSupplied)
					{
						if (!ItemsSupplied.Contains(item))
						{
							ItemsSupplied.Add(item);
							OnwardItems.Add(item);
						}
					}
				}
			}
		}

		/// <summary>
		/// Check ask sell that the goods may (actually) be supplied
		/// </summary>
		private void CheckSupplyForDemand()
		{
			// With nothing required, NumSources is left unchanged. GetDemand returns 0 for every
			// item in that case, so the counts are never read.
			if (ItemsRequired.Count == 0)
			{
				return;
			}

			NumSources.Clear();
			for (int i = 0; i < ItemsRequired.Count; ++i)
			{
				NumSources.Add(0);
			}

			foreach (TradeRoute incRoute in IncomingRoutes)
			{
				// A route is counted only when it offers at least one required item and can trade.
				if (!incRoute.CanSupplyAnyItem(ItemsRequired))
				{
					continue;
				}

				if (!incRoute.CanTrade())
				{
					continue;
				}

				for (int i = 0; i < ItemsRequired.Count; ++i)
				{
					TradeItem item = ItemsRequired[i];

					if (!incRoute.ItemsSupplied.Contains(item))
					{
						continue;
					}

					// we can have multple sources for the same item
					NumSources[i]++;

					// don't check for required-ness, because we might require something
					// that the other settlement can supply
					if (!ItemsAvailable.Contains(item))
					{
						ItemsAvailable.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Computes the value per produced item allowed in internal trade as 0.002 × prodLevel × (1
		/// + boost) × population × Value × efficiency, plus the owner's bonus percentage. For
		/// example, with prodLevel 1, boost 0.5, population 100, Value 20 and efficiency 1, the
		/// value is 6. A 50% bonus makes it 9.
		/// </summary>
		private void CalculateInternalTrade()
		{
			TotalInternalTrade = 0;
			bool[] producedItems = GetItemsProduced();
			float[] resourceBoosts = GetResourceBoostToItems();
			float efficiency = GetGlobalTradeEfficiency();

			if (Settlement.Owner.Capabilities.Has(CapabilityType.IncreaseInternalTrade))
			{
				efficiency *= 1 + Settlement.Capabilities.Level(CapabilityType.IncreaseInternalTrade) / 100f;
			}

			for (int i = 0; i < producedItems.Length; ++i)
			{
				if (!producedItems[i])
				{
					continue;
				}

				TradeItem soldItem = TradeItem.Items[i];
				if (!soldItem.AllowInternalTrade)
				{
					continue;
				}

				float itemVal = 0.002f;

				int prodLevel = Settlement.Capabilities.Level(soldItem.ProductionCapability);
				if (prodLevel == 0)
				{
					// With no production capability level, the item still counts at level 1.
					prodLevel = 1;
				}
				itemVal *= prodLevel;

				if (resourceBoosts[i] != 0)
				{
					itemVal += itemVal * resourceBoosts[i];
				}

				float popSize = Settlement.PopManager.TotalPopulation;
				itemVal *= popSize;
				itemVal *= soldItem.Value;
				itemVal *= efficiency;

				if (soldItem.ValueBonusCapability != null)
				{
					int bonus = Settlement.Owner.Capabilities.Level(soldItem.ValueBonusCapability);
					if (bonus != 0)
					{
						itemVal += bonus * itemVal / 100;
					}
				}

				TotalInternalTrade += (int)itemVal;

				InternalTrade.Add(new ExportRecord(soldItem, (int)itemVal, null));
			}
		}

		/// <summary>
		/// Must be called after ItemsSupplied is known for all settlements - hence in
		/// an extra loop at the end of the update sequence
		/// </summary>
		private void CalculateExports()
		{
			// When nothing is supplied, the routes' TradeVolume and Active flags are left
			// unchanged.
			TotalExportValue = 0;

			if (ItemsSupplied.Count == 0)
			{
				return;
			}

			float efficiency = GetGlobalTradeEfficiency();
			float[] resourceBoosts = GetResourceBoostToItems();

			foreach (TradeRoute tr in OutgoingRoutes)
			{
				// A route becomes active only when it is tradeable and requires at least one
				// supplied item. Its TradeVolume is the sum of what it carries.
				bool active = false;
				tr.TradeVolume = 0;

				if (tr.CanTrade())
				{
					for (int i = 0; i < ItemsSupplied.Count; ++i)
					{
						TradeItem soldItem = ItemsSupplied[i];

						if (tr.ItemsRequired.Contains(soldItem))
						{
							int prodLevel = Settlement.Capabilities.Level(soldItem.ProductionCapability);
							if (prodLevel == 0)
							{
								prodLevel = 1;
							}
							int itemVal = GetValueOfExportingItem(efficiency,
								prodLevel,
								resourceBoosts[soldItem.Index],
								tr,
								soldItem);
							TotalExportValue += itemVal;
							tr.TradeVolume += itemVal;

							Exports.Add(new ExportRecord(soldItem, itemVal, tr.Destination.Settlement));
							active = true;
						}
					}
				}
				tr.Active = active;
			}
		}

		/// <summary>
		/// Computes level × prodLevel × 0.002 × route demand × Value, halved for onward goods,
		/// times efficiency, plus the bonus percentage and the resource modifier. For example, with
		/// level 3, prodLevel 1, demand 95 and Value 20, the value is 11.4, which becomes 11. An
		/// onward good would give 5. Level 0 gives 0.
		/// </summary>
		private int GetValueOfExportingItem(float efficiency, int prodLevel, float additionalModifier, TradeRoute tr, TradeItem soldItem)
		{
			float itemVal = tr.IsWaterRoute ? WaterTradeLevel : TradeLevel;
			itemVal *= prodLevel;
			itemVal *= 0.002f;

			float popSize = tr.GetDemand(soldItem);
			itemVal *= popSize;

			itemVal *= soldItem.Value;
			if (OnwardItems.Contains(soldItem))
			{
				itemVal *= 0.5f;
			}

			itemVal *= efficiency;

			if (soldItem.ValueBonusCapability != null)
			{
				int bonus = Settlement.Owner.Capabilities.Level(soldItem.ValueBonusCapability);
				if (bonus != 0)
				{
					itemVal += bonus * itemVal / 100f;
				}
			}

			if (additionalModifier != 0)
			{
				itemVal += itemVal * additionalModifier;
			}

			// Applies only to foreign routes with both players known. The item is worth 1.5 times
			// more when the sender's culture is higher, and 1.5 times less otherwise, including
			// when the two are equal.
			if (!tr.IsDomestic &&
				soldItem.ValueDependsOnCulture &&
				tr.Owner != null &&
				tr.Recipient != null)
			{
				// cultural differences make trade more lucrative for the
				// culturally dominant civ
				int cultureDifference = tr.Owner.GetCulture() - tr.Recipient.GetCulture();
				if (cultureDifference > 0)
				{
					itemVal *= 1.5f;
				}
				else
				{
					itemVal /= 1.5f;
				}
			}

			return (int)itemVal;
		}


		/// <summary>
		/// The edict rate times the difficulty income modifier, plus the IncreaseTrade level as a
		/// fraction. For example, 1 × 1.2 + 10 / 100 = 1.3.
		/// </summary>
		private float GetGlobalTradeEfficiency()
		{
			float eff = Settlement.Owner.Edicts.Trade;
			eff *= Difficulty.GetIncomeModifier(Settlement.Owner.IsHuman);

			if (Settlement.Owner.Capabilities.Has(CapabilityType.IncreaseTrade))
			{
				eff += Settlement.Owner.Capabilities.Level(CapabilityType.IncreaseTrade) / 100f;
			}
			return eff;
		}


		/// <summary>
		/// Indexed like TradeItem.Items. An item counts when a claimed trade resource maps to it or
		/// an undamaged facility has its production capability. This relies on
		/// TradeItem.ProductionCapabilities being parallel to TradeItem.Items.
		/// </summary>
		private bool[] GetItemsProduced()
		{
			bool[] items = new bool[TradeItem.Items.Count];
			foreach (MapResourceInstance res in Settlement.Territory.ClaimedResources)
			{
				if (res.Resource.UseType == MapResource.Use.Trade)
				{
					int itemIndex = TradeItem.Items.IndexOf(res.Resource.TradeItem);
					if (itemIndex != -1)
					{
						items[itemIndex] = true;
					}
				}
			}

			foreach (Facility fac in Settlement.Facilities)
			{
				if (fac.IsDamaged)
				{
					continue;
				}
				foreach (Capability cap in fac.Type.Capabilities)
				{
					int itemIndex = TradeItem.ProductionCapabilities.IndexOf(cap.Ability);
					if (itemIndex != -1)
					{
						items[itemIndex] = true;
					}
				}
			}
			return items;
		}


		/// <summary>
		/// Indexed like TradeItem.Items. A resource Value of 50 becomes 0.5, meaning +50%. When
		/// several resources boost one item, the last one read replaces the others instead of
		/// adding to them.
		/// </summary>
		private float[] GetResourceBoostToItems()
		{
			// resources that give an additional boost to item harvesting
			float[] extraValueForItems = new float[TradeItem.Items.Count];
			foreach (MapResourceInstance res in Settlement.Territory.ClaimedResources)
			{
				if (res.Resource.BoostedTradeItem != null)
				{
					int itemIndex = res.Resource.BoostedTradeItem.Index;
					extraValueForItems[itemIndex] = res.Resource.Value / 100f;
				}
			}

			return extraValueForItems;
		}

		#endregion Updating Routes

		#region Other Calculations (not in route update sequence)

		/// <summary>
		/// A water path needs a water distance and a landing facility at both ends. The sea leg
		/// runs between the facilities' squares, limited to WaterTradeDistance. Land legs to and
		/// from the facilities (limit 100) are attached when found; otherwise the sea leg is
		/// returned without them. A land path is limited to TradeDistance.
		/// </summary>
		private HexMovePath GetPathToSettlement(Settlement otherSet, bool byWater)
		{
			if (byWater)
			{
				if (WaterTradeDistance == 0)
				{
					return null;
				}

				if (otherSet.TradeManager.WaterTradeDistance == 0)
				{
					return null;
				}

				// it is assumed that any settlement with a port also has a dock, so this should be okay
				Facility fac = GetWaterTradeLandingPoint();
				if (fac == null)
				{
					return null;
				}

				Facility otherFac = otherSet.TradeManager.GetWaterTradeLandingPoint();
				if (otherFac == null)
				{
					return null;
				}

				HexMovePath path = TradeRoute.GetRoutePath(fac.ExtBuilding.Square, otherFac.ExtBuilding.Square,
						WaterTradeDistance, true, Settlement.Owner);
				if (path != null)
				{
					HexMovePath first = TradeRoute.GetRoutePathPart(Settlement.Square, fac.ExtBuilding.Square, 100, false, Settlement.Owner);
					if (first != null)
					{
						path = HexMovePath.Combine(first, path);
					}
					HexMovePath last = TradeRoute.GetRoutePathPart(otherFac.ExtBuilding.Square, otherSet.Square, 100, false, Settlement.Owner);
					if (last != null)
					{
						path = HexMovePath.Combine(path, last);
					}
				}
				return path;
			}
			else
			{
				if (TradeDistance == 0)
				{
					return null;
				}

				SPos pos = Settlement.Square;
				HexMovePath path = TradeRoute.GetRoutePath(pos, otherSet.Square, TradeDistance,
					false, Settlement.Owner);

				return path;
			}
		}

		private Facility GetWaterTradeLandingPoint()
		{
			// Picks the first undamaged facility that gives a water trade distance.
			return Settlement.Facilities.Find(x => !x.IsDamaged &&
				x.Type.Has(CapabilityType.WaterTradeDistance));
		}

		public bool CheckNewOutgoingRoutes(IEnumerable<Settlement> settlementsToCheck)
		{
			if (TradeDistance == 0 &&
				WaterTradeDistance == 0)
			{
				return false;
			}

			bool anyChange = false;

			SPos pos = Settlement.Square;
			foreach (Settlement set in settlementsToCheck)
			{
				if (set == Settlement)
				{
					continue;
				}

				if (!DipHelper.CanTrade(Settlement.Owner, set.Owner))
				{
					continue;
				}

				if (OutgoingRoutes.Exists(x => x.Destination.Settlement == set))
				{
					continue;
				}

				// A destination is skipped until its owner has explored this settlement's square.
				if (!set.Owner.Knowledge.Explored(pos))
				{
					continue;
				}

				HexMovePath path = null;
				bool byWater = false;

				// The method with the higher level is tried first, with ties going to water, and
				// the other method is tried only if no path is found.
				// CheckAnyRoutesNeedToChangeMethod sends ties to land instead.
				bool tryWater = WaterTradeLevel >= TradeLevel;
				path = GetPathToSettlement(set, tryWater);
				if (path != null)
				{
					byWater = tryWater;
				}
				else
				{
					byWater = !tryWater;
					path = GetPathToSettlement(set, byWater);
				}

				if (path != null)
				{
					TradeRoute tr = new TradeRoute(Settlement, set, path, byWater);
					OutgoingRoutes.Add(tr);
					set.TradeManager.AddIncomingRoute(tr);
					anyChange = true;
					IsUpToDate = false;
				}
			}

			return anyChange;
		}

		/// <summary>
		/// This manager has changed, possibly need to pass on some demand to
		/// the source settlement
		/// </summary>
		/// <param name="tr"></param>
		private void OutgoingGoodsRequiredChanged(TradeRoute tr)
		{
			// this signals a lazy update
			IsUpToDate = false;
		}

		/// <summary>
		/// Supply to this settlement has changed, so pass that info to destination
		/// </summary>
		/// <param name="changedRoute">The route where supply to it has changed</param>
		private void IncomingItemsChanged(TradeRoute changedRoute)
		{
			// this signals a lazy update
			IsUpToDate = false;

			// tell all sources we have a change
			foreach (TradeRoute tr in IncomingRoutes)
			{
				if (tr != changedRoute &&
					tr.Active &&
					tr.IsDomestic)
				{
					tr.Source.OutgoingGoodsRequiredChanged(tr);
				}
			}

			// if we can onward trade then pass on changes
			if (OnwardTrade)
			{
				bool anyChanged = RemoveUnavailableOnwardItems();
				if (anyChanged)
				{
					foreach (TradeRoute tr in OutgoingRoutes)
					{
						if (tr.Active && tr.IsDomestic)
						{
							tr.Destination.IncomingItemsChanged(tr);
						}
					}
				}
			}

			UpdateGoodsAvailable();
		}

		/// <summary>
		/// First reroutes for the current preferred method. Then, only for the kind whose distance
		/// dropped, it gathers routes failing IsLengthValid and destroys them after the loop. Any
		/// increase starts a search for new routes.
		/// </summary>
		private void OnTradeDistanceChanged(int landDistanceChange, int waterDistanceChange)
		{
			CheckAnyRoutesNeedToChangeMethod();

			List<TradeRoute> listToDestroy = null;
			bool canUndercut = landDistanceChange < 0;
			bool canWaterUndercut = waterDistanceChange < 0;
			foreach (TradeRoute route in OutgoingRoutes)
			{
				if ((route.IsWaterRoute && canWaterUndercut) ||
					(!route.IsWaterRoute && canUndercut))
				{
					if (!route.IsLengthValid())
					{
						if (listToDestroy == null)
						{
							listToDestroy = new List<TradeRoute>();
						}
						listToDestroy.Add(route);
					}
				}
			}

			if (listToDestroy != null)
			{
				foreach (TradeRoute route in listToDestroy)
				{
					if (route.Active)
					{
						IsUpToDate = false;
					}
					route.Destroy();
				}
			}

			if (landDistanceChange > 0 ||
				waterDistanceChange > 0)
			{
				CheckNewOutgoingRoutes();
			}
		}

		private void CheckAnyRoutesNeedToChangeMethod()
		{
			List<TradeRoute> toRemove = null;
			// Water counts as preferred only when its level is strictly higher. A route that finds
			// no path by the preferred method keeps its current one.
			bool newLevelIsWater = WaterTradeLevel > TradeLevel;
			foreach (TradeRoute route in OutgoingRoutes)
			{
				if (route.IsWaterRoute != newLevelIsWater &&
					route.Destination != null)
				{
					HexMovePath path = GetPathToSettlement(route.Destination.Settlement, newLevelIsWater);
					if (path != null)
					{
						route.ChangePath(path, newLevelIsWater);
					}
				}

				// sometimes a port or specific land trade might be lost
				if ((TradeDistance == 0 && !route.IsWaterRoute) ||
					(WaterTradeDistance == 0 && route.IsWaterRoute))
				{
					if (toRemove == null)
					{
						toRemove = new List<TradeRoute>();
					}
					toRemove.Add(route);
				}
			}

			if (toRemove != null)
			{
				foreach (TradeRoute route in toRemove)
				{
					if (route.Active)
					{
						IsUpToDate = false;
					}
					route.Destroy();
				}
			}
		}

		private void CheckIncomingRoutesNeedToChangeMethod()
		{
			foreach (TradeRoute route in IncomingRoutes)
			{
				if (route.Source == null)
				{
					continue;
				}

				// Each source decides from its own levels, and its path is built from the source's
				// side.
				bool expLevelIsWater = route.Source.WaterTradeLevel > route.Source.TradeLevel;
				if (route.IsWaterRoute != expLevelIsWater)
				{
					HexMovePath path = route.Source.GetPathToSettlement(Settlement, expLevelIsWater);
					if (path != null)
					{
						route.ChangePath(path, expLevelIsWater);
					}
				}
			}
		}

		private bool RemoveUnavailableOnwardItems()
		{
			if (OnwardItems.Count == 0)
			{
				return false;
			}

			List<TradeItem> toRemove = null;
			// Items are gathered first and removed after the loop, so OnwardItems is not changed
			// during enumeration.
			foreach (var tw in OnwardItems)
			{
				bool available = AvailableByTrade(tw);

				if (!available)
				{
					if (toRemove == null)
					{
						toRemove = new List<TradeItem>();
					}
					toRemove.Add(tw);
				}
			}

			if (toRemove != null)
			{
				foreach (var tr in toRemove)
				{
					OnwardItems.Remove(tr);
					ItemsCurrentlySupplied.Remove(tr);
				}
				return true;
			}
			return false;
		}

		private void UpdateGoodsAvailable()
		{
			// Rebuilt from scratch from current production and incoming routes.
			ItemsAvailable.Clear();
			bool[] producedItems = GetItemsProduced();
			for (int i = 0; i < TradeItem.Items.Count; ++i)
			{
				TradeItem item = TradeItem.Items[i];

				if (producedItems[i])
				{
					ItemsAvailable.Add(item);
				}
				else
				{
					if (AvailableByTrade(item))
					{
						ItemsAvailable.Add(item);
					}
				}
			}
		}

		private bool AvailableByTrade(TradeItem item)
		{
			foreach (var route in IncomingRoutes)
			{
				// A route counts when it is domestic or active, so an inactive domestic route
				// still makes its goods available.
				if (route.IsDomestic || route.Active)
				{
					if (route.ItemsSupplied.Contains(item))
					{
						return true;
					}
				}
			}
			return false;
		}

		private void OnForwardingChanged()
		{
			bool informOthers = false;

			if (OnwardTrade)
			{
				// Each item that is not yet supplied but can be got by trade becomes an onward
				// item.
				foreach (TradeItem item in TradeItem.Items)
				{
					if (!ItemsCurrentlySupplied.Contains(item))
					{
						if (AvailableByTrade(item))
						{
							OnwardItems.Add(item);
							ItemsCurrentlySupplied.Add(item);
							informOthers = true;
						}
					}
				}
			}
			else
			{
				// Other settlements are notified only if there were onward goods to lose.
				informOthers = OnwardItems.Count > 0;
				OnwardItems.Clear();
			}

			if (informOthers)
			{
				foreach (TradeRoute tr in OutgoingRoutes)
				{
					if (tr.Active && tr.IsDomestic)
					{
						tr.Destination.IncomingItemsChanged(tr);
					}
				}
			}
		}


		/// <summary>
		/// Used to calculate exports immediately after a change, when the full trade update
		/// process is not required, e.g. on city destruction
		/// </summary>
		private void RecalculateExports()
		{
			List<TradeManager> affected = new List<TradeManager>();
			foreach(var route in OutgoingRoutes)
			{
				if (route.Destination != null &&
					!affected.Contains(route.Destination))
				{
					affected.Add(route.Destination);
				}
			}

			// Destinations recount NumSources first, because export prices divide their demand by
			// it.
			foreach (var dest in affected)
			{
				dest.CheckSupplyForDemand();
			}

			Exports.Clear();
			CalculateExports();
			IsUpToDate = true;
		}

		/// <summary>
		/// Used to calculate exports immediately after a change, when the full trade update
		/// process is not required, e.g. on city destruction
		/// </summary>
		private void RecalculateInternalTrade()
		{
			InternalTrade.Clear();
			CalculateInternalTrade();
			InternalUpToDate = true;
		}

		#endregion Other Calculations (not in route update sequence)

		#region Utility

		/// <summary>
		/// Starts with the destinations of existing land routes, then adds each other settlement in
		/// range that has a land path within range. Diplomacy is left to the caller.
		/// </summary>
		private List<TradeManager> GetLandExportTargets(int range)
		{
			List<TradeManager> possibleDestinations = new List<TradeManager>();
			foreach (TradeRoute route in OutgoingRoutes)
			{
				if (!route.IsWaterRoute)
				{
					possibleDestinations.Add(route.Destination);
				}
			}

			List<Settlement> nearbyCities = Settlement.Map.GetAllInRange(Settlement.Square,
				range);

			foreach (Settlement s in nearbyCities)
			{
				if (s == Settlement)
				{
					continue;
				}

				if (possibleDestinations.Contains(s.TradeManager))
				{
					continue;
				}

				if (TradeRoute.GetRoutePath(Settlement.Square, s.Square, range,
					false, Settlement.Owner) != null)
				{
					possibleDestinations.Add(s.TradeManager);
				}
			}
			return possibleDestinations;
		}

		private List<TradeManager> GetWaterExportTargets(int range)
		{
			List<TradeManager> possibleDestinations = new List<TradeManager>();
			foreach (TradeRoute route in OutgoingRoutes)
			{
				if (route.IsWaterRoute)
				{
					possibleDestinations.Add(route.Destination);
				}
			}

			// Without an undamaged landing facility, only the existing water destinations are
			// returned.
			Facility fac = GetWaterTradeLandingPoint();
			if (fac == null)
			{
				return possibleDestinations;
			}

			List<Settlement> nearbyCities = Settlement.Map.GetAllInRange(Settlement.Square,
				range);

			foreach (Settlement s in nearbyCities)
			{
				if (s == Settlement)
				{
					continue;
				}

				if (possibleDestinations.Contains(s.TradeManager))
				{
					continue;
				}

				// A candidate must have water trade capability and its own landing facility. The
				// path is measured between the two facilities, limited to range.
				if (!s.Capabilities.Has(CapabilityType.WaterTradeDistance))
				{
					continue;
				}

				Facility otherFac = s.TradeManager.GetWaterTradeLandingPoint();
				if (otherFac == null)
				{
					continue;
				}

				if (TradeRoute.GetRoutePath(fac.ExtBuilding.Square, otherFac.ExtBuilding.Square,
					range, true, Settlement.Owner) != null)
				{
					possibleDestinations.Add(s.TradeManager);
				}
			}
			return possibleDestinations;
		}

		#endregion Utility
	}
}
