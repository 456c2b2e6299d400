/*
 * Defines the data types that the tech tree layout works with. ItemEntry holds one technology's
 * grid cell, its dependency edges and the Link segments that will be drawn from it. Link is one
 * line segment whose integer fields use a half-step grid, where an item in column c sits at x = 2c
 * and one in row r at y = 2r, and which is converted to screen positions through TechScreen.
 * Channel reserves a vertical or horizontal routing strip in the same half-step grid. Its static
 * lists are cleared at the start of ArrangeItems and filled by CreateLinks.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
	partial class TechDisplayFormatter
	{
		/// <summary>
		/// BuildDependencyLists fills dependsOn and dependents, and the layout steps set row and
		/// col. Each link step appends its segments to links.
		/// </summary>
		public class ItemEntry
		{
			public Technology item;
			public int row, col;
			/// <summary>
			/// distantConnections holds the dependents that could not get a straight link. It stays
			/// null when there are none, and later steps use that null as the test.
			/// distanctConnectionPositions is a parallel array at the same index: 0 means the
			/// centre of the dependent, -n is the nth left attachment and +n is the nth right one.
			/// </summary>
			public List<ItemEntry> distantConnections;
			public int[] distanctConnectionPositions;
			public bool useLeftChannel;
			public bool hasStraightDownLink;
			public bool centerConnectionUsed;
			public int numLeftConnections;
			public int numRightConnections;
			/// <summary>
			/// firstLinkRow and lastLinkRow give the smallest and largest row among the item itself
			/// and its distant dependents.
			/// </summary>
			public int firstLinkRow, lastLinkRow;
			public Technology determingPreReq;

			public List<ItemEntry> dependsOn = new List<ItemEntry>();
			public List<ItemEntry> dependents = new List<ItemEntry>();
			public List<Link> links = new List<Link>();

			public ItemEntry(Technology ti)
			{
				item = ti;
			}

			/// <summary>
			/// Takes the first prerequisite in the given branch whose static requirements the
			/// player meets, and stores null if none qualifies. BuildDependencyLists instead stores
			/// the first met prerequisite from any branch.
			/// </summary>
			internal void FindDeterminingPrereq(Technology.Branch TechBranch, CoreGame.Players.Player Player)
			{
				Technology pr = null;

				foreach (Technology preReq in item.PrerequisiteTech)
				{
					if (preReq.TechBranch != TechBranch)
						continue;

					if (!preReq.StaticRequirements.Met(Player))
						continue;

					pr = preReq;
					break;
				}

				determingPreReq = pr;
			}

			/// <summary>
			/// Used as the grouping test in SetItemPositions, so entries on one level fall into
			/// groups that have equal numbers of dependents.
			/// </summary>
			public static bool Match(ItemEntry x, ItemEntry y)
			{
				if (x.dependents.Count == y.dependents.Count)
					return true;
				return false;
			}
		}

		public class Link
		{
			public int xMin, xMax, yMin, yMax;
			public Direction direction;

			public int offset;

			public Vector2 startPos;
			public Vector2 endPos;

			/// <summary>
			/// Makes a vertical link in the start item's column, from the start's row to the end's
			/// row. For example, rows 1 and 3 give y from 2 to 6.
			/// </summary>
			public Link(ItemEntry start, ItemEntry end)
			{
				xMax = xMin = start.col * 2;
				yMin = start.row * 2;
				yMax = end.row * 2;
				direction = Direction.Vertical;

				// store stuff out
				EnsureOrdering();
				CreateStartAndEnd(0, 0);
			}

			/// <summary>
			/// len is measured in half-grid units along dir, and offset shifts the whole segment
			/// across it. A horizontal link shifts in y and a vertical link shifts in x.
			/// </summary>
			public Link(ItemEntry start, Direction dir,
				int len, int offset)
			{
				xMin = start.col * 2;
				yMin = start.row * 2;
				if (dir == Direction.Horizontal)
				{
					yMax = yMin;
					xMax = xMin + len;
				}
				else
				{
					xMax = xMin;
					yMax = yMin + len;
				}

				this.offset = offset;

				direction = dir;
				EnsureOrdering();
				int xOff = 0;
				int yOff = 0;
				if (dir == Direction.Horizontal)
				{
					yOff = offset;
				}
				else
				{
					xOff = offset;
				}

				CreateStartAndEnd(xOff, yOff);
			}

			/// <summary>
			/// Same as the constructor above, but the start is given directly as half-grid
			/// coordinates rather than taken from an entry.
			/// </summary>
			public Link(int startX, int startY,
				Direction dir, int len, int offset)
			{
				xMin = startX;
				yMin = startY;
				if (dir == Direction.Horizontal)
				{
					yMax = yMin;
					xMax = xMin + len;
				}
				else
				{
					xMax = xMin;
					yMax = yMin + len;
				}

				this.offset = offset;

				direction = dir;
				EnsureOrdering();

				int xOff = 0;
				int yOff = 0;
				if (dir == Direction.Horizontal)
				{
					yOff = offset;
				}
				else
				{
					xOff = offset;
				}

				CreateStartAndEnd(xOff, yOff);
			}

			/// <summary>
			/// Takes screen coordinates that are already computed, so the integer grid fields and
			/// offset keep their default of zero.
			/// </summary>
			public Link(float x1, float x2, float y1, float y2, Direction dir)
			{
				direction = dir;
				startPos = new Vector2(x1, y1);
				endPos = new Vector2(x2, y2);
			}

			/// <summary>
			/// Lets a negative len, or an end above the start, still produce min ≤ max. The start
			/// position is therefore always the top or left end.
			/// </summary>
			void EnsureOrdering()
			{
				if (yMax < yMin)
					Utils.Swap(ref yMin, ref yMax);

				if (xMax < xMin)
					Utils.Swap(ref xMin, ref xMax);
			}
			void CreateStartAndEnd(int xOffset, int yOffset)
			{
				float x1 = TechScreen.GetXPos(xMin, xOffset);
				float x2 = TechScreen.GetXPos(xMax, xOffset);
				float y1 = TechScreen.GetYPos(yMin, yOffset);
				float y2 = TechScreen.GetYPos(yMax, yOffset);
				startPos = new Vector2(x1, y1);
				endPos = new Vector2(x2, y2);
			}

			public enum Direction
			{
				Vertical,
				Horizontal
			}
		}

		/// <summary>
		/// A channel covers columns col1..col2 and rows col1..row2 in half-grid units. Vertical
		/// channels have col1 == col2, and horizontal ones have row1 == row2. item is the entry
		/// whose distant links the channel carries.
		/// </summary>
		class Channel
		{
			public int col1, col2, row1, row2;
			public ItemEntry item;
			public int leftConnectionPos, rightConnectionPos;

			public Channel(ItemEntry it, int x1, int x2, int y1, int y2)
			{
				col1 = x1;
				col2 = x2;
				row1 = y1;
				row2 = y2;
				item = it;
			}

			/// <summary>
			/// int.MaxValue marks an offset that has not been allocated yet. The allocation loops
			/// in the formatter test for this value.
			/// </summary>
			public int offset = int.MaxValue;

			public static List<Channel> VerticalChannels = new List<Channel>();

			public static List<Channel> HorizontalChannels = new List<Channel>();

			/// <summary>
			/// Both ends are inclusive, so rows 3..5 give 3.
			/// </summary>
			public int NumRows
			{
				get
				{
					return 1 + row2 - row1;
				}
			}
			public int NumCols
			{
				get
				{
					return 1 + col2 - col1;
				}
			}

			/// <summary>
			/// Counts the channels in the list that lie on column col and share at least one row
			/// with row1..row2.
			/// </summary>
			public static int ChannelCountVContention(List<Channel> channels, int col,
				int row1, int row2)
			{
				int count = 0;
				foreach (Channel ch in channels)
				{
					if (ch.OverlapsVertically(col, row1, row2))
					{
						count++;
					}
				}

				return count;
			}

			/// <summary>
			/// The ranges are inclusive, so channels that only touch end to end, such as rows 2..4
			/// and 4..6, count as overlapping.
			/// </summary>
			public bool OverlapsVertically(int x, int y1, int y2)
			{
				if (col1 != x)
				{
					return false;
				}
				if (row1 > y2 || row2 < y1)
				{
					return false;
				}

				return true;
			}


			public bool OverlapsHorizontally(int x1, int x2, int y)
			{
				if (row1 != y)
				{
					return false;
				}
				if (col1 > x2 || col2 < x1)
				{
					return false;
				}

				return true;
			}
		}
	}
}
