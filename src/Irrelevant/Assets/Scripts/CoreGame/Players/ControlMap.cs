/*
 * Records, per map hex, the owning player, the owning settlement and whether the hex lies on a
 * border, in three flat arrays indexed by y * width + x. InitForNewGame must run first: it caches
 * the map size and marks every hex unowned (player 0xFF, settlement -1). The SetControl and
 * SetNoControl overloads change ownership and keep border bits correct for the changed hexes and
 * their neighbours, using UpdateBorderStatus to recompute a neighbour that may have stopped being
 * a border. The query methods read the arrays directly, mapping the unowned markers to -1 or null,
 * and walk a hex's six neighbours with odd rows shifted one column to the right.
 */
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using System.Collections;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	/// <summary>
	/// Static class to record ownership of each square on the map.
	/// </summary>
	static class ControlMap
	{
		/// <summary>
		/// Owner player index per hex as a byte, 0xFF meaning unowned, so player indices must stay
		/// below 255 to be told apart.
		/// </summary>
		private static byte[] playerMap = null;
		/// <summary>
		/// Settlement UniqueID per hex, -1 meaning none.
		/// </summary>
		private static int[] settlementMap = null;
		/// <summary>
		/// Set for owned hexes that touch an unowned hex, another player's hex or another
		/// settlement's hex; unowned hexes keep it false.
		/// </summary>
		private static BitArray borderMap = null;

		private static int width;
		private static int height;

		public static void InitForNewGame()
		{
			// Called at the level of every square, so make direct references and minimise function calls
			width = SMap.Current.Width;
			height = SMap.Current.Height;
			playerMap = new byte[width * height];
			settlementMap = new int[width * height];
			borderMap = new BitArray(width * height);
			for (int i = 0; i < playerMap.Length; i++) {
				playerMap[i] = 0xFF;
				settlementMap[i] = -1;
			}
		}

		/// <summary>
		/// Example: a hex joining settlement 7 of player 2 next to a hex of settlement 9 of player
		/// 2 marks both as borders; a neighbour already in settlement 7 is rechecked, since this
		/// hex may have been its last outside contact.
		/// </summary>
		public static void SetControl(Settlement st, SPos pos)
		{
			int idx = pos.Y * width + pos.X;
			byte pix = (byte)st.Owner.Index;
			playerMap[idx] = pix;
			int six = st.UniqueID;
			settlementMap[idx] = six;

			bool isBorder = false;

			// Need set all neighbours _and_ do a border check
			foreach (SPos n in pos.Neighbours(width, height)) {
				int idx2 = n.Y * width + n.X;
				byte oPx = playerMap[idx2];
				if (oPx == 0xFF) {
					isBorder = true;
				} else if (oPx == pix) {
					if (settlementMap[idx2] != six) {
						borderMap[idx2] = true;
						isBorder = true;
					} else {
						UpdateBorderStatus(n);
					}
				} else {
					borderMap[idx2] = true;
					isBorder = true;
				}
			}

			// Only the neighbour scan result counts for this hex.
			borderMap[idx] = isBorder;
		}

		/// <summary>
		/// Writes ownership for every position before any border check, so hexes inside the set see
		/// each other as same-settlement neighbours instead of unowned ones. positions is
		/// enumerated twice and must yield the same hexes both times.
		/// </summary>
		public static void SetControl(Settlement st, IEnumerable<SPos> positions)
		{
			foreach (SPos pos in positions) {
				int idx = pos.Y * width + pos.X;
				byte pix = (byte)st.Owner.Index;
				playerMap[idx] = pix;
				int six = st.UniqueID;
				settlementMap[idx] = six;
			}

			foreach (SPos pos in positions) {
				bool isBorder = false;
				int idx = pos.Y * width + pos.X;
				// Need set all neighbours _and_ do a border check
				foreach (SPos n in pos.Neighbours(width, height)) {
					int idx2 = n.Y * width + n.X;
					byte oPx = playerMap[idx2];
					if (oPx == 0xFF) {
						isBorder = true;
					} else if (oPx == st.Owner.Index) {
						if (settlementMap[idx2] != st.UniqueID) {
							borderMap[idx2] = true;
							isBorder = true;
						} else {
							UpdateBorderStatus(n);
						}
					} else {
						borderMap[idx2] = true;
						isBorder = true;
					}
				}
				borderMap[idx] = isBorder;
			}
		}

		/// <summary>
		/// The cleared hex is never a border; every owned neighbour now touches an unowned hex and
		/// so becomes one.
		/// </summary>
		public static void SetNoControl (SPos pos)
		{
			int idx = pos.Y * width + pos.X;
			playerMap[idx] = 0xFF;
			settlementMap[idx] = -1;
			borderMap[idx] = false;

			foreach (SPos n in pos.Neighbours(width, height)) {
				int idx2 = n.Y * width + n.X;
				if (playerMap[idx2] != 0xff) {
					borderMap[idx2] = true;
				}
			}
		}

		/// <summary>
		/// Two passes as in the batch SetControl: every hex is cleared first, so the neighbour pass
		/// marks none of them as a border.
		/// </summary>
		public static void SetNoControl(IEnumerable<SPos> positions)
		{
			foreach (SPos pos in positions) {
				int idx = pos.Y * width + pos.X;
				playerMap[idx] = 0xFF;
				settlementMap[idx] = -1;
				borderMap[idx] = false;
			}

			foreach (SPos pos in positions) {
				// Need set all neighbours _and_ do a border check
				foreach (SPos n in pos.Neighbours(width, height)) {
					int idx2 = n.Y * width + n.X;
					if (playerMap[idx2] != 0xff) {
						borderMap[idx2] = true;
					}
				}
			}
		}

		/// <summary>
		/// Converts the 0xFF marker to -1 for callers.
		/// </summary>
		public static int OwnerIndex (SPos pos)
		{
			byte result = playerMap[pos.Y * width + pos.X];
			return (result == 0xFF)? -1 : result;
		}

		public static int SettlementID(SPos pos)
		{
			int result = settlementMap[pos.Y * width + pos.X];
			return (result == -1) ? -1 : result;
		}

		/// <summary>
		/// Looks the settlement up by the stored ID; returns null for an unowned hex.
		/// </summary>
		public static Settlement ControllingSettlement(SPos pos)
		{
			int result = settlementMap[pos.Y * width + pos.X];
			return (result == -1) ? null : Settlement.FindFromID(result, false);
		}

		public static bool IsBorder(SPos pos)
		{
			return borderMap[pos.Y * width + pos.X];
		}

		/// <summary>
		/// Uses the stored border bit as a quick reject, then returns true if any on-map neighbour
		/// has a different player value, unowned included; off-map positions are ignored, so the
		/// map edge is not an external border.
		/// </summary>
		public static bool HasExternalBorder(SPos pos)
		{
			if (!borderMap[pos.Y * width + pos.X]) {
				return false;
			}

			byte pix = playerMap[pos.Y * width + pos.X];

			SMap m = SMap.Current;
			// See if any adjacent hex belongs to another player
			bool ow = ((pos.Y & 1) == 1);
			SPos adj = ow ? new SPos(pos.X, pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
			if (m.OnMap(adj) && (playerMap[adj.Y * width + adj.X] != pix)) {
				return true;
			}
			adj = ow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X, pos.Y + 1);
			if (m.OnMap(adj) && (playerMap[adj.Y * width + adj.X] != pix)) {
				return true;
			}
			adj = new SPos(pos.X + 1, pos.Y);
			if (m.OnMap(adj) && (playerMap[adj.Y * width + adj.X] != pix)) {
				return true;
			}
			adj = ow ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X, pos.Y - 1);
			if (m.OnMap(adj) && (playerMap[adj.Y * width + adj.X] != pix)) {
				return true;
			}
			adj = ow ? new SPos(pos.X, pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
			if (m.OnMap(adj) && (playerMap[adj.Y * width + adj.X] != pix)) {
				return true;
			}
			adj = new SPos(pos.X - 1, pos.Y);
			if (m.OnMap(adj) && playerMap[adj.Y * width + adj.X] != pix) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Like HasExternalBorder, but true only for a neighbour owned by the same player under a
		/// different settlement.
		/// </summary>
		public static bool HasInternalBorder(SPos pos)
		{
			if (!borderMap[pos.Y * width + pos.X]) {
				return false;
			}

			byte pix = playerMap[pos.Y * width + pos.X];
			int six = settlementMap[pos.Y * width + pos.X];

			SMap m = SMap.Current;
			// See if any adjacent hex belongs to another settlement of the same player
			bool ow = ((pos.Y & 1) == 1);
			SPos adj = ow ? new SPos(pos.X, pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = ow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X, pos.Y + 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = new SPos(pos.X + 1, pos.Y);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = ow ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X, pos.Y - 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = ow ? new SPos(pos.X, pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = new SPos(pos.X - 1, pos.Y);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Checks only three of the six directions, the two neighbours in row Y + 1 and the one at
		/// X + 1, so a boundary between two settlements is reported from one side only and each
		/// segment is drawn once.
		/// </summary>
		public static bool HasInternalBorderToDraw(SPos pos)
		{
			// Only draw border segments on our NW border, which avoids having to do too much 
			// terrain dependent stuff to make a good looking border

			if (!borderMap[pos.Y * width + pos.X]) {
				return false;
			}

			byte pix = playerMap[pos.Y * width + pos.X];
			int six = settlementMap[pos.Y * width + pos.X];

			SMap m = SMap.Current;
			bool ow = ((pos.Y & 1) == 1);
			SPos adj = ow ? new SPos(pos.X, pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = ow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X, pos.Y + 1);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}
			adj = new SPos(pos.X + 1, pos.Y);
			if (m.OnMap(adj) && (settlementMap[adj.Y * width + adj.X] != six) && playerMap[adj.Y * width + adj.X] == pix) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Recomputes the bit from scratch and stops at the first neighbour that is unowned, owned
		/// by another player, or in another settlement.
		/// </summary>
		private static void  UpdateBorderStatus(SPos pos)
		{
			// After setting or unsetting hex we need to update borders of any neighbour of the same player as set it
			byte pix = playerMap[pos.Y * width + pos.X];
			int six = settlementMap[pos.Y * width + pos.X];

			bool border = false;

			foreach (SPos n in pos.Neighbours(width, height)) {
				int idx2 = n.Y * width + n.X;
				byte opix = playerMap[idx2];
				if (opix == 0xFF || opix != pix) {
					border = true;
					break;
				}
				if (settlementMap[idx2] != six) {
					border = true;
					break;
				}
			}

			borderMap[pos.Y * width + pos.X] = border;
		}

	}
}
