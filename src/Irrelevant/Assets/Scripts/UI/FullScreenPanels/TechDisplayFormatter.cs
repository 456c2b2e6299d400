/*
 * Lays out one branch of the tech tree on a grid and routes the connector lines between the techs.
 * ArrangeItems must run before CreateLinks. It collects the in-branch techs whose static
 * requirements the player meets, plus their met prerequisites from other branches, links them into
 * a dependency graph, and places each level into at most two rows of seven columns. It then shifts
 * single-child parents above their child and puts the other-branch prerequisites in column 7.
 * CreateLinks draws straight links where it can and routes the remaining edges through vertical
 * and horizontal channels on a half-step grid. It spreads overlapping channels apart with offsets
 * and stores the resulting Link segments on each ItemEntry. The steps share state through items,
 * foreignItems, itemsWithDistantConnections and the static Channel lists.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
	partial class TechDisplayFormatter
	{
		/// <summary>
		/// Sits one past the last in-branch column (0..6), so prerequisites from other branches
		/// form their own column at the right.
		/// </summary>
		const int FOREIGN_COL = 7;
		const int MAX_COLS = 7;

		/// <summary>
		/// Middle of the seven in-branch columns.
		/// </summary>
		const int CENTER_COL = 3;

		//Inputs
		public Technology.Branch TechBranch;
		public Player Player;


		public List<ItemEntry> items = new List<ItemEntry>();
		List<ItemEntry> foreignItems = new List<ItemEntry>();

		// map from level to list of items
		List<List<ItemEntry>> itemsByLevel;
		List<ItemEntry> itemsWithDistantConnections;

		public TechDisplayFormatter(Technology.Branch branch, Player p)
		{
			TechBranch = branch;
			Player = p;
		}


		/// <summary>
		/// BuildDependencyLists needs both entry lists that InitItems fills. The foreign steps come
		/// last because a foreign item's row is derived from the final rows of its dependents.
		/// After AddForeignItemRow, items also contains the foreign entries, so the link steps
		/// treat them like the rest.
		/// </summary>
		public void ArrangeItems()
		{
			Channel.HorizontalChannels.Clear();
			Channel.VerticalChannels.Clear();

			InitItems();
			BuildDependencyLists();

			//Layout items within the grid
			SetItemPositions();
			MoveParentsUnderChildren();
			SortForeignItems();
			AddForeignItemRow();
		}


		/// <summary>
		/// DoSimpleLinks decides which dependents are distant. SetDistantLinkData gives the row
		/// spans the channels need. Horizontal channels read the columns of the vertical ones. Both
		/// offset passes must finish before any channel becomes a line.
		/// </summary>
		public void CreateLinks()
		{
			DoSimpleLinks();

			SetDistantLinkData();

			CreateVerticalChannels();
			CreateHorizontalChannels();

			AllocateVerticalChannelOffsets();
			AllocateHorizontalChannelOffsets();

			CreateChannelLines();
			ConnectDistantLinksToChannels();

		}

		/// <summary>
		/// A foreign prerequisite shared by several in-branch items is added once, because of the
		/// Contains check. Foreign prerequisites whose static requirements are unmet are left out.
		/// </summary>
		void InitItems()
		{
			List<Technology> allItems = new List<Technology>();
			List<Technology> allForeignPreReqs = new List<Technology>();
			//First compile a list of all items
			foreach (Technology item in Technology.Items)
			{
				if (item.TechBranch != TechBranch) continue;
				if (!item.StaticRequirements.Met(Player)) continue;
				allItems.Add(item);

				// add their prereqs
				foreach (Technology preReq in item.PrerequisiteTech)
				{
					if (preReq.TechBranch == TechBranch) continue; //Its one of our items
					if (!preReq.StaticRequirements.Met(Player)) continue;
					if (!allForeignPreReqs.Contains(preReq))
						allForeignPreReqs.Add(preReq);
				}
			}

			///// Now actually add the items in properly
			foreach (Technology item in allItems)
			{
				AddItemEntry(item);
			}

			foreach (Technology foreignItem in allForeignPreReqs)
			{
				AddForeignItem(foreignItem);
			}
		}

		void AddItemEntry(Technology ti)
		{
			ItemEntry ite = new ItemEntry(ti);
			items.Add(ite);
		}
		void AddForeignItem(Technology ti)
		{
			ItemEntry ite = new ItemEntry(ti);
			foreignItems.Add(ite);
		}

		void SortForeignItems()
		{
			// Orders the entries by ascending Level. List.Sort is not stable, so entries with the
			// same level may swap places.
			foreignItems.Sort(delegate(ItemEntry x, ItemEntry y)
				{
					if (x.item.Level < y.item.Level) return -1;
					else if (x.item.Level == y.item.Level) return 0;
					return 1;
				}
				);
		}

		/// <summary>
		/// Puts each foreign item one row above its highest dependent, clamped to 0. If that row is
		/// taken, it searches upward first and then downward. For example, dependents on rows 3 and
		/// 5 give row 2; if row 2 is used and row 1 is free, the item goes to row 1.
		/// </summary>
		void AddForeignItemRow()
		{
			int maxRow = 0;
			foreach (ItemEntry item in items)
			{
				if (item.row > maxRow)
					maxRow = item.row;
			}

			// There are enough slots for every in-branch row and for one row per foreign item.
			int numSlots = Math.Max(maxRow + 1, foreignItems.Count);
			bool[] slotUsed = new bool[numSlots];

			// now each foreign item has at least one dependent
			foreach (ItemEntry foreignItem in foreignItems)
			{
				int minRow = int.MaxValue;
				// row = dependent row - 1
				foreach (ItemEntry dependent in foreignItem.dependents)
				{
					if (dependent.row - 1 < minRow)
						minRow = dependent.row - 1;
				}
				if (minRow < 0)
					minRow = 0;

				int actualRow = minRow;

				if (slotUsed[actualRow])
				{
					for (int i = minRow - 1; i >= 0; i--)
					{
						if (!slotUsed[i])
						{
							actualRow = i;
							break;
						}
					}

					if (slotUsed[actualRow])
					{
						for (int i = minRow + 1; ; i++)
						{
							if (!slotUsed[i])
							{
								actualRow = i;
								break;
							}
						}
					}
				}
				slotUsed[actualRow] = true;

				foreignItem.col = FOREIGN_COL;
				foreignItem.row = actualRow;
				items.Add(foreignItem);
			}
		}


		/// <summary>
		/// Each non-empty level gets a block of one or two rows, and slotsUsed is indexed as
		/// [column, row within level]. firstRowInLevel advances only by the rows actually used. For
		/// example, a level whose items fill relative rows 0 and 1 starts the next level two rows
		/// lower, while empty levels take no rows.
		/// </summary>
		public void SetItemPositions()
		{
			ArrangeItemsIntoLevels();

			int firstRowInLevel = 0;
			for (int level = 0; level < itemsByLevel.Count; level++)
			{
				if (itemsByLevel[level].Count == 0)
					continue;

				// layout one level worth of items
				bool[,] slotsUsed = new bool[7, 2];

				// Divide this level into separate priority lists
				List<List<ItemEntry>> prioritisedLists = Utils.Group(itemsByLevel[level], ItemEntry.Match);
				// Process most urgent groups first
				prioritisedLists.Sort(SortPriorityGroups);
				// for each priority group
				foreach (List<ItemEntry> processList in prioritisedLists)
				{
					// The groups are placed in order of most dependents first, so those entries
					// claim the preferred slots before the others.
					AssignSlotsToEqualPriorityItems(processList, slotsUsed, firstRowInLevel);
				}

				int maxRow = 0;
				foreach (ItemEntry item in itemsByLevel[level])
				{
					int adjRow = item.row - firstRowInLevel;
					if (adjRow > maxRow)
						maxRow = adjRow;
				}

				firstRowInLevel += maxRow + 1;
			}

		}

		/// <summary>
		/// Sorts in descending order of dependent count. Comparing only the first entry is enough,
		/// because Match puts entries with equal counts into the same group.
		/// </summary>
		static int SortPriorityGroups(List<ItemEntry> set1, List<ItemEntry> set2)
		{
			int p1 = set1[0].dependents.Count;
			int p2 = set2[0].dependents.Count;
			if (p1 > p2) return -1;
			else if (p1 == p2) return 0;
			return 1;

		}

		/// <summary>
		/// There are exactly 20 level buckets, so a Level outside 0..19 makes the indexer throw.
		/// </summary>
		void ArrangeItemsIntoLevels()
		{
			itemsByLevel = new List<List<ItemEntry>>();
			for (int i = 0; i < 20; i++)
				itemsByLevel.Add(new List<ItemEntry>());

			foreach (ItemEntry item in items)
			{
				itemsByLevel[item.item.Level].Add(item);
			}
		}

		/// <summary>
		/// At this point items holds only in-branch entries, and foreign prerequisites are looked
		/// up in foreignItems. determingPreReq becomes the first prerequisite whose requirements
		/// are met, and it may come from another branch.
		/// </summary>
		void BuildDependencyLists()
		{

			foreach (ItemEntry ite in items)
			{
				Technology ti = ite.item;
				bool firstPreReq = true;

				foreach (Technology preReq in ti.PrerequisiteTech)
				{
					if (!preReq.StaticRequirements.Met(Player))
						continue;

					ItemEntry preReqEntry;
					if (preReq.TechBranch == ti.TechBranch)
					{
						preReqEntry = items.Find(
							delegate(ItemEntry x)
							{
							return x.item == preReq;
							}
							);
					}
					else
					{
						preReqEntry = foreignItems.Find(
							delegate(ItemEntry x)
							{
							return x.item == preReq;
							}
							);
					}


					preReqEntry.dependents.Add(ite);
					ite.dependsOn.Add(preReqEntry);

					if (firstPreReq)
					{
						ite.determingPreReq = preReq;
						firstPreReq = false;
					}
				}
			}
		}



		/// <summary>
		/// A single entry goes straight to its best slot. With several entries, each pass places
		/// the first entry whose best slot costs no more than currentlyAllowedDist, and the
		/// allowance rises only when a pass places nothing, so closer fits are placed first. The
		/// break after Remove is required, because changing the list during foreach throws. When no
		/// free slot is left, the method logs and abandons the remaining entries.
		/// </summary>
		void AssignSlotsToEqualPriorityItems(List<ItemEntry> toPlace, bool[,] slotsUsed, int firstRow)
		{
			if (toPlace.Count == 1)
			{
				int r, c, dist;
				GetPreferredSlot(toPlace[0], slotsUsed, firstRow, out r, out c, out dist);
				if (r == -1)
				{
					MyDebug.Error("Resources", "Unable to layout tech " + toPlace[0].item.ID);
					return;
				}
				AssignItemToSlot(toPlace[0], slotsUsed, firstRow, r, c);
				return;
			}

			List<ItemEntry> processing = new List<ItemEntry>(toPlace);

			int currentlyAllowedDist = 0;

			while (processing.Count != 0)
			{
				// try to put children of most dependants into free slots
				bool placed = false;

				foreach (ItemEntry item in processing)
				{
					int r, c, dist;
					GetPreferredSlot(item, slotsUsed, firstRow, out r, out c, out dist);
					if (r == -1)
					{
						MyDebug.Error("Resources", "Unable to layout tech " + item.item.ID);
						return;
					}

					if (dist <= currentlyAllowedDist)
					{
						AssignItemToSlot(item, slotsUsed, firstRow, r, c);
						processing.Remove(item);
						placed = true;
						break;
					}
				}

				if (!placed)
				{
					currentlyAllowedDist++;
				}
			}
		}

		/// <summary>
		/// Chooses up to two desired columns, excluded columns, and then the free slot with the
		/// lowest cost. The cost is 3 × row within the level plus the distance to the nearer
		/// desired column, so row 1 wins only when row 0 would be three or more columns off. If
		/// every slot is used, row and col are -1 and dist is int.MaxValue.
		/// </summary>
		void GetPreferredSlot(
			ItemEntry item, bool[,] slotsUsed, int firstLevelRow,
			out int row, out int col, out int dist)
		{
			int ddesCol;
			int descCol2;
			int exclude1 = -1;
			int exclude2 = -1;
			if (item.determingPreReq == null)
			{
				// With no determining prerequisite, an entry with several dependents aims for the
				// centre. Otherwise it aims for either edge, and it moves to the right edge when
				// any descendant has a foreign prerequisite, which brings it nearer column 7.
				if (item.dependents.Count > 1)
				{
					ddesCol = descCol2 = CENTER_COL; //Center
				}
				else
				{
					ddesCol = 0;
					descCol2 = 6;
					if (DependentHasForeignPreReq(item))
					{
						ddesCol = 6;
					}
				}
			}
			else
			{
				ItemEntry ri = items.Find(
					delegate(ItemEntry x)
					{
					return x.item == item.determingPreReq;
					}
				  );

				if (ri != null)
				{
					// The entry sits directly below its prerequisite when the levels are adjacent
					// or nothing in that column lies between them. In that case only row 1 of that
					// column is excluded.
					if (item.item.Level == item.determingPreReq.Level + 1 || CanConnectStraight(ri.row, firstLevelRow, ri.col))
					{
						ddesCol = descCol2 = ri.col;
						exclude2 = ri.col;
					}
					else
					{
						// Otherwise it aims one column to either side and excludes the
						// prerequisite's column in both rows. For example, a prerequisite in
						// column 0 gives targets 2 and 1, and one in column 6 gives targets 5 and
						// 5.
						ddesCol = ri.col - 1;
						if (ddesCol < 0) ddesCol = 2;
						descCol2 = ri.col + 1;
						if (descCol2 >= MAX_COLS) descCol2 = 5;
						if (HasForeignReq(item) || DependentHasForeignPreReq(item))
						{
							descCol2 = 6;
						}

						exclude1 = exclude2 = ri.col;
					}
				}
				else
				{
					ri = foreignItems.Find(
						delegate(ItemEntry x)
						{
							return x.item == item.determingPreReq;
						}
					  );
					ddesCol = descCol2 = 6;
				}
			}
			// search the array
			int rowToUse = -1;
			int colToUse = -1;
			int minDist = int.MaxValue;
			for (int i = 0; i <= 1; i++)
			{
				for (int j = 0; j < MAX_COLS; j++)
				{
					if (slotsUsed[j, i])
						continue;

					if ((i == 0 && j == exclude1) || (i == 1 && j == exclude2))
						continue;

					int d1 = i * 3 + Math.Abs(j - ddesCol);
					int d2 = i * 3 + Math.Abs(j - descCol2);
					int d = Math.Min(d1, d2);
					if (d < minDist)
					{
						minDist = d;
						rowToUse = i;
						colToUse = j;
					}
				}
			}
			row = rowToUse;
			col = colToUse;
			dist = minDist;
		}

		/// <summary>
		/// Counts any prerequisite outside the branch, whether or not its static requirements are
		/// met.
		/// </summary>
		bool HasForeignReq(ItemEntry item)
		{
			foreach (Technology preReq in item.item.PrerequisiteTech)
			{
				if (preReq.TechBranch != TechBranch)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Recurses through all descendants, and it visits a shared descendant once for every path
		/// that reaches it.
		/// </summary>
		bool DependentHasForeignPreReq(ItemEntry item)
		{
			foreach (ItemEntry ite in item.dependents)
			{
				if (HasForeignReq(ite))
					return true;
				if (DependentHasForeignPreReq(ite))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true when no item in column col lies strictly between row1 and row2. For
		/// example, rows 1 and 4 are blocked by an item in row 2 or 3 of that column.
		/// </summary>
		bool CanConnectStraight(int row1, int row2, int col)
		{
			foreach (ItemEntry ti in items)
			{
				if (ti.col != col)
					continue;
				if (ti.row <= row1)
					continue;
				if (ti.row >= row2)
					continue;
				return false;
			}
			return true;
		}

		void AssignItemToSlot(ItemEntry item, bool[,] slotsUsed, int firstRow, int r, int c)
		{
			item.row = firstRow + r;
			item.col = c;
			// A row-0 slot taken by an entry that has dependents also marks the slot below it as
			// used, so nothing in that level is placed under it.
			slotsUsed[c, r] = true;
			if (r == 0 && item.dependents.Count > 0)
				slotsUsed[c, r + 1] = true;
		}

		/// <summary>
		/// An entry with exactly one dependent, directly one row below, moves into the dependent's
		/// column if that cell is empty. The loop repeats until nothing moves, because one move can
		/// free a cell for another entry.
		/// </summary>
		void MoveParentsUnderChildren()
		{
			bool changed = true;
			while (changed)
			{
				changed = false;
				foreach (ItemEntry it in items)
				{
					if (it.dependents.Count == 1) // only child - might have other parents tho!
					{
						if (it.row == it.dependents[0].row - 1)
						{
							int dCol = it.dependents[0].col;
							if (it.col != dCol)
							{
								bool occupied = items.Exists(
									delegate(ItemEntry x)
									{
									return x.row == it.row && x.col == dCol;
									});
								if (!occupied)
								{
									it.col = dCol;
									changed = true;
								}

							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A dependent in the same column joins with a straight link when it is on the next row or
		/// the column between them is clear. hasStraightDownLink later suppresses the stub in
		/// ConnectDistantLinksToChannels. centerConnectionUsed pushes later links to the side
		/// attachments. Every other dependent becomes a distant connection.
		/// </summary>
		void DoSimpleLinks()
		{
			// pretty easy links first...
			foreach (ItemEntry it in items)
			{
				foreach (ItemEntry der in it.dependents)
				{
					if (der.col == it.col)
					{
						if (der.row == it.row + 1 || CanConnectStraight(it.row, der.row, it.col))
						{
							// simple straight link
							Link lnk = new Link(it, der);
							it.links.Add(lnk);
							it.hasStraightDownLink = true;
							der.centerConnectionUsed = true;
							continue;
						}
					}

					// other dependent is either far away or diagonal
					if (it.distantConnections == null)
						it.distantConnections = new List<ItemEntry>();
					it.distantConnections.Add(der);
				}
			}
		}

		void SetDistantLinkData()
		{
			// calc link ranges
			itemsWithDistantConnections = new List<ItemEntry>();
			foreach (ItemEntry ind in items)
			{
				if (ind.distantConnections != null)
					itemsWithDistantConnections.Add(ind);
			}
			foreach (ItemEntry item in itemsWithDistantConnections)
			{
				item.firstLinkRow = item.row;
				item.lastLinkRow = item.row;
				foreach (ItemEntry der in item.distantConnections)
				{
					if (der.row < item.firstLinkRow)
						item.firstLinkRow = der.row;
					if (der.row > item.lastLinkRow)
						item.lastLinkRow = der.row;
				}
			}
		}


		/// <summary>
		/// An entry needs a vertical channel unless all its distant dependents are on the next row;
		/// in that case a horizontal channel just below it is enough. The channel goes at x = 2·col
		/// − 1 on the left or 2·col + 1 on the right.
		/// </summary>
		void CreateVerticalChannels()
		{
			bool[] processed = new bool[itemsWithDistantConnections.Count];
			bool canPlace = true;
			bool stage2 = false;

			bool firstIteration = true;
			while (canPlace)
			{
				bool removedT3 = false;
				for (int i = 0; i < itemsWithDistantConnections.Count; i++)
				{
					ItemEntry it = itemsWithDistantConnections[i];
					if (processed[i]) continue;
					canPlace = true;

					bool addT3 = (it.lastLinkRow != it.row + 1);
					if (addT3)
					{
						bool forceL = false;
						if (it.col > 0)
						{
							// forceL is set when the entry is not in column 0 and has a dependent
							// at or left of its column. forceR is set only for in-branch entries
							// with a dependent at or right of it, so foreign entries can only be
							// forced left.
							bool respond = it.distantConnections.Exists(
								delegate(ItemEntry x)
								{
									return x.col <= it.col;
								});
							forceL = respond;
						}

						bool forceR = false;
						if (it.item.TechBranch == TechBranch)
						{
							bool respond = it.distantConnections.Exists(
								delegate(ItemEntry x)
								{
									return x.col >= it.col;
								});

							forceR = respond;
						}

						// For example, an entry in row 2 with dependents in rows 4 and 6 gets y
						// from 4 to 11, which ends at the half row above the last dependent.
						int minY = it.firstLinkRow * 2; // t2
						int maxY = it.lastLinkRow * 2 - 1;  // b3
						if (it.lastLinkRow <= it.row) // want to connect at top
						{
							maxY = it.row * 2; // t2
							if (it.firstLinkRow <= it.row) // last link row is the above row
							{
								minY = it.firstLinkRow * 2 - 1; 	// b1
							}
						}


						if (forceR && !forceL)
						{
							int col = it.col * 2 + 1;
							Channel.VerticalChannels.Add(new Channel(it, col, col, minY, maxY));
							processed[i] = true;
							it.useLeftChannel = false;
							removedT3 = true;
						}
						else if (forceL && !forceR)
						{
							int col = it.col * 2 - 1;
							Channel.VerticalChannels.Add(new Channel(it, col, col, minY, maxY));
							processed[i] = true;
							it.useLeftChannel = true;
							removedT3 = true;
						}
						else if (!firstIteration)
						{
							int lcount = Channel.ChannelCountVContention(Channel.VerticalChannels, it.col * 2 - 1, minY, maxY);
							int rcount = Channel.ChannelCountVContention(Channel.VerticalChannels, it.col * 2 + 1, minY, maxY);
							if (lcount != rcount)
							{
								int col = it.col * 2;
								if (lcount < rcount)
								{
									col--;
									it.useLeftChannel = true;
								}
								else
								{
									col++;
									it.useLeftChannel = false;
								}
								Channel.VerticalChannels.Add(new Channel(it, col, col, minY, maxY));
								processed[i] = true;
								removedT3 = true;
							}
							else if (stage2)
							{
								// very rare - same number of distant connections to and on each side
								// place on side that has least column dependencies on it

								int lc = Utils.Count(it.distantConnections, delegate(ItemEntry x) { return x.col < it.col; });
								int rc = Utils.Count(it.distantConnections, delegate(ItemEntry x) { return x.col > it.col; });
								int col = it.col * 2;
								if (lc > rc)
								{
									col--;
									it.useLeftChannel = true;
								}
								else
								{
									it.useLeftChannel = false;
									col++;
								}
								Channel.VerticalChannels.Add(new Channel(it, col, col, minY, maxY));
								processed[i] = true;
								removedT3 = true;
							}
						}
					}
				}

				firstIteration = false;

				if (stage2)
					break;

				if (!removedT3)
				{
					stage2 = true;
				}
			}
		}

		/// <summary>
		/// For each unassigned channel, this gathers the channels in the same column with
		/// overlapping rows, and that group includes the channel itself, so a count of 1 means it
		/// is alone. Tallest channels are placed first. Each takes the first offset that no group
		/// member holds, stepping from 0 by +1 for left-channel entries and -1 otherwise. For
		/// example, three overlapping left channels get 0, 1 and 2.
		/// </summary>
		void AllocateVerticalChannelOffsets()
		{
			// clash: vertcal channel at same X,  (and overlapping rows)
			// 			resolve with no-offset or +/-2

			foreach (Channel ch in Channel.VerticalChannels)
			{
				if (ch.offset != int.MaxValue) continue;
				List<Channel> oVerticals = new List<Channel>();

				// find other channels that overlap me
				foreach (Channel chCheck in Channel.VerticalChannels)
				{
					if (ch.OverlapsVertically(chCheck.col1, chCheck.row1, chCheck.row2))
					{
						oVerticals.Add(chCheck);
					}
				}

				if (oVerticals.Count == 1)
				{
					ch.offset = 0;
					continue;
				}
				int multiplier;

				// place channel with most overlapping channels first
				oVerticals.Sort(
					delegate(Channel x, Channel y)
					{
						if (x.NumRows < y.NumRows) return 1;
						else if (x.NumRows == y.NumRows) return 0;
						return -1;
					}
				);

				foreach (Channel chToPlace in oVerticals)
				{
					if (chToPlace.offset != int.MaxValue) continue;

					// find if 0 offset is occupied
					multiplier = chToPlace.item.useLeftChannel ? 1 : -1; // preferred direction
					int trialOffset = 0;
					while (chToPlace.offset == int.MaxValue)
					{
						if (!oVerticals.Exists(
							delegate(Channel x)
							{
							return x.offset == trialOffset;
							}))
						{
							chToPlace.offset = trialOffset;
						}
						else
						{
							trialOffset += multiplier;
						}
					}
				}
			}
		}

		/// <summary>
		/// For every row in an entry's span that has distant dependents, this makes one channel at
		/// the half row above that row. It runs from xAvoid, which is the entry's column or its
		/// vertical channel, out to the farthest dependent on each side. For example, a channel at
		/// x = 7 with dependents in columns 1 and 5 on row 5 covers x 2..10 at y = 9.
		/// </summary>
		void CreateHorizontalChannels()
		{
			// work out connecting points at top and bottom of each entry
			// create channels for horizontal lines, and save where they connect
			ClaimConnectionPositions();
			// clash: horizontal channe at same Y (and overlapping Xs)
			// 			resolve with no-offset or +/-1

			foreach (ItemEntry t2 in itemsWithDistantConnections)
			{
				ItemEntry it = t2;
				int xAvoid = it.col * 2;
				Channel vCh = Channel.VerticalChannels.Find(
					delegate(Channel x)
					{
						return x.item == it;
					}
				  );
				if (vCh != null) // create a channel from x to the xAvoid.VerticalChannels channel
				{
					xAvoid = vCh.col1;
				}
				for (int row = it.firstLinkRow; row <= it.lastLinkRow; row++)
				{
					// create connecting channel for everything on this row
					List<ItemEntry> createX = new List<ItemEntry>();
					int minX = xAvoid;
					int maxX = xAvoid;
					ItemEntry minIt = null;
					ItemEntry maxIt = null;
					foreach (ItemEntry der in it.distantConnections)
					{
						if (der.row != row)
							continue;
						int destChannelX = der.col * 2;
						if (destChannelX < minX)
						{
							minX = destChannelX;
							minIt = der;
						}
						if (destChannelX > maxX)
						{
							maxX = destChannelX;
							maxIt = der;
						}
						createX.Add(der);
					}
					if (createX.Count == 0)
						continue;

					Channel hChan = new Channel(it, minX, maxX, row * 2 - 1, row * 2 - 1);
					Channel.HorizontalChannels.Add(hChan);

					// The end positions come from the outermost dependents. A dependent lying
					// exactly at xAvoid leaves that end's position at 0.
					if (minIt != null)
					{
						int index = it.distantConnections.IndexOf(minIt);
						hChan.leftConnectionPos = it.distanctConnectionPositions[index];
					}
					if (maxIt != null)
					{
						int index = it.distantConnections.IndexOf(maxIt);
						hChan.rightConnectionPos = it.distanctConnectionPositions[index];
					}

				}
			}
		}

		/// <summary>
		/// Decides where each distant link attaches on its dependent. A dependent with one parent
		/// always takes the centre. One with two parents and a free centre gets a side matching
		/// where the parent sits, or the other side if that one is already used. Any other
		/// dependent takes the centre if it is free, and otherwise the less-used side. For example,
		/// with one left and no right attachment, the next link gets +1.
		/// </summary>
		void ClaimConnectionPositions()
		{
			foreach (ItemEntry it in itemsWithDistantConnections)
			{
				it.distanctConnectionPositions = new int[it.distantConnections.Count];

				for (int i = 0; i < it.distantConnections.Count; i++)
				{
					ItemEntry other = it.distantConnections[i];
					if (other.dependsOn.Count == 1) // only connects to 1 parent
					{
						other.centerConnectionUsed = true;
						it.distanctConnectionPositions[i] = 0;
						continue;
					}

					bool isLeft = false;

					if (other.dependsOn.Count == 2 && !other.centerConnectionUsed) //Connects to 2 parents, neither is in the center
					{
						isLeft = it.col < other.col;

						if (isLeft)
						{
							if (other.numLeftConnections != 0) isLeft = false; // left side already has connection
						}
						else
						{
							if (other.numRightConnections != 0) isLeft = true; // right side already has connection
						}
					}
					else
					{
						if (!other.centerConnectionUsed)
						{
							other.centerConnectionUsed = true;
							it.distanctConnectionPositions[i] = 0;
							continue;
						}

						// we can make it left or right
						// but we want to balance it all out
						if (other.numLeftConnections == other.numRightConnections)
						{
							isLeft = it.col < other.col; // if it comes from further right, itll look better
						}
						else
						{
							isLeft = other.numLeftConnections < other.numRightConnections; // try to balance it
						}
					}

					if (isLeft)
					{
						other.numLeftConnections++;
						it.distanctConnectionPositions[i] = -other.numLeftConnections;
					}
					else
					{
						other.numRightConnections++;
						it.distanctConnectionPositions[i] = other.numRightConnections;
					}
				}
			}
		}

		/// <summary>
		/// Groups channels the same way as the vertical pass, but sorts them widest first. Each
		/// channel tries offsets in the order 0, 1, -1, 2, -2 and takes the first one no
		/// overlapping channel holds.
		/// </summary>
		void AllocateHorizontalChannelOffsets()
		{
			foreach (Channel ch in Channel.HorizontalChannels)
			{
				if (ch.offset != int.MaxValue) continue;
				List<Channel> oHorizontals = new List<Channel>();

				// find other channels that overlap me
				foreach (Channel chCheck in Channel.HorizontalChannels)
				{
					if (ch.OverlapsHorizontally(chCheck.col1, chCheck.col2, chCheck.row1))
					{
						oHorizontals.Add(chCheck);
					}
				}

				if (oHorizontals.Count == 1)
				{
					ch.offset = 0;
					continue;
				}

				// place channel with most overlapping channels first
				oHorizontals.Sort(
					delegate(Channel x, Channel y)
					{
						if (x.NumCols < y.NumCols) return 1;
						else if (x.NumCols == y.NumCols) return 0;
						return -1;
					}
				  );


				foreach (Channel chToPlace in oHorizontals)
				{
					if (chToPlace.offset != int.MaxValue) continue;
					// find if 0 offset is occupied
					int trialOffset = 0;
					while (chToPlace.offset == int.MaxValue)
					{
						if (!oHorizontals.Exists(
							delegate(Channel x)
							{
								return x.offset == trialOffset;
							}))
						{
							chToPlace.offset = trialOffset;
							break;
						}

						trialOffset = -trialOffset;
						if (!oHorizontals.Exists(
							delegate(Channel x)
							{
								return x.offset == trialOffset;
							}))
						{
							chToPlace.offset = trialOffset;
							break;
						}

						trialOffset = -trialOffset;
						trialOffset += 1;
					}
				}
			}
		}

		/// <summary>
		/// Each vertical channel becomes a Link at its offset x. Its ends use the offset y of the
		/// same entry's horizontal channel on its first or last row when one exists, and the
		/// unoffset row otherwise. Each horizontal channel's ends snap to the entry's vertical
		/// channel when one shares that column. Otherwise they use the saved dependent attachment
		/// positions.
		/// </summary>
		void CreateChannelLines()
		{
			foreach (Channel ch in Channel.VerticalChannels)
			{
				float x = TechScreen.GetXPos(ch.col1, ch.offset);
				Channel hCh = Channel.HorizontalChannels.Find(
					delegate(Channel it)
					{
						return it.item == ch.item && it.row1 == ch.row1;
					}
				  );
				float y1;
				if (hCh != null)
				{
					y1 = TechScreen.GetYPos(hCh.row1, hCh.offset);
				}
				else
				{
					y1 = TechScreen.GetYPos(ch.row1, 0);
				}
				Channel otherCh = Channel.HorizontalChannels.Find(
					delegate(Channel it)
					{
						return it.item == ch.item && it.row1 == ch.row2;
					}
				  );
				float y2;
				if (otherCh != null)
				{
					y2 = TechScreen.GetYPos(otherCh.row1, otherCh.offset);
				}
				else
				{
					y2 = TechScreen.GetYPos(ch.row2, 0);
				}

				int height = ch.row2 - ch.row1;
				Link l = new Link(x, x, y1, y2, Link.Direction.Vertical); // OnX() to OnX() is vertical visually
				ch.item.links.Add(l);
			}

			foreach (Channel ch in Channel.HorizontalChannels)
			{
				float y = TechScreen.GetYPos(ch.row1, ch.offset);
				Channel vChLeft = Channel.VerticalChannels.Find(
					delegate(Channel it)
					{
						return it.item == ch.item && it.col1 == ch.col1;
					}
				  );
				float x1;
				if (vChLeft != null)
				{
					x1 = TechScreen.GetXPos(vChLeft.col1, vChLeft.offset);
				}
				else
				{
					x1 = TechScreen.GetXPos(ch.col1, 0, ch.leftConnectionPos);
				}
				Channel vChRight = Channel.VerticalChannels.Find(
					delegate(Channel it)
					{
						return it.item == ch.item && it.col1 == ch.col2;
					}
				  );
				float x2;
				if (vChRight != null)
				{
					x2 = TechScreen.GetXPos(vChRight.col1, vChRight.offset);
				}
				else
				{
					x2 = TechScreen.GetXPos(ch.col2, 0, ch.rightConnectionPos);
				}

				Link l = new Link(x1, x2, y, y, Link.Direction.Horizontal);
				ch.item.links.Add(l);
			}
		}

		/// <summary>
		/// An entry with a vertical channel gets a horizontal stub at its own row, from its centre
		/// to the channel. Without one, and without a straight link that already crosses the half
		/// row below it in this column, it gets a vertical stub down to the channel at half row
		/// 2·row + 1. For example, row 2 gives 5.
		/// </summary>
		void ConnectDistantLinksToChannels()
		{
			foreach (ItemEntry it in itemsWithDistantConnections)
			{
				Channel vert = Channel.VerticalChannels.Find(
					delegate(Channel x)
					{
						return x.item == it;
					}
				  );

				if (vert != null)
				{
					// its a short wide link
					float thalfY = TechScreen.GetYPos(it.row * 2, 0);
					float toX = TechScreen.GetXPos(it.col * 2, 0);
					float fromX = TechScreen.GetXPos(vert.col1, vert.offset);

					float leftX = toX;
					float rightX = fromX;
					if (fromX < toX)
					{
						leftX = fromX;
						rightX = toX;
					}
					Link l = new Link(leftX, rightX, thalfY, thalfY, Link.Direction.Horizontal);
					it.links.Add(l);
				}
				else if(!it.hasStraightDownLink) // adjust the connection to the h-channel
				{
					int halfRow = it.row * 2 + 1;
					Channel hch = Channel.HorizontalChannels.Find(
						delegate(Channel x)
						{
							return x.item == it && x.row1 == halfRow;
						}
					  );
					if (hch != null)
					{
						float x1 = TechScreen.GetXPos(it.col * 2, 0);
						float y1 = TechScreen.GetYPos(it.row * 2, 0);
						float y2 = TechScreen.GetYPos(hch.row1, hch.offset);
						Link l = new Link(x1, x1, y1, y2, Link.Direction.Vertical);
						it.links.Add(l);

					}
				}
				// connect the destinations to their horizontal channels
				for (int i = 0; i < it.distantConnections.Count; i++)
				{
					ItemEntry connectTo = it.distantConnections[i];
					int connectionPos = it.distanctConnectionPositions[i];
					float connectionX = TechScreen.GetXPos(connectTo.col * 2, 0, connectionPos);
					int halfRow = connectTo.row * 2 - 1;
					Channel hch = Channel.HorizontalChannels.Find(
						delegate(Channel x)
						{
							return x.item == it && x.row1 == halfRow;
						}
					  );

					if (hch != null)
					{
						float y1 = TechScreen.GetYPos(connectTo.row * 2, 0);
						float y2 = TechScreen.GetYPos(hch.row1, hch.offset);
						Link l = new Link(connectionX, connectionX, y2, y1, Link.Direction.Vertical);
						it.links.Add(l);
					}
				}
			}
		}
	}
}
