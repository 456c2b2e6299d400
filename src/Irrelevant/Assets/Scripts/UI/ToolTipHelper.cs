/*
 * Builds the heading and body text for a tooltip about whatever the cursor is over on the map: a
 * unit stack, a single unit, a sprite marker, a settlement avatar, or else the bare terrain
 * square. ShowMapItemToolTip is the only public entry point; it asks UIHelper for the object under
 * the mouse, dispatches on its runtime type to a private builder, and passes the result to
 * OETooltip. Each builder returns the body and sets the heading through an out parameter. Terrain
 * text is built only when no object is hit, and it appends any trade route lines from
 * GetTradeRouteToolTip. Wording and colors depend on GameController.CurrentPlayer, which can be
 * null; the settlement, stack, terrain and route builders each have a branch for that case.
 */
using System;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;

using Custom.NGUI;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
	static class ToolTipHelper
	{
		/// <summary>
		/// Update the information tooltip for the map, settlements, and army, then show it if not blocked.
		/// </summary>
		/// <param name="mousePosition">Mouse position in screen space.</param>
		/// <returns>True if any tooltip was displayed, false otherwise.</returns>
		/// <remarks>Called by UI Controller when the ToolTipTimer expires. The timer is time out in Update() if tooltips aren't blocked.</remarks>
		public static bool ShowMapItemToolTip (Vector2 mousePosition)
		{
			bool ret = false;
			string heading, text;

			object o = UIHelper.GetObjectAt (mousePosition);
			if (o != null) {

				if (o is UnitStack) {
					UnitStack st = o as UnitStack;
					text = GetStackToolTipText (st, out heading);
					// Both heading and body come from GetStackToolTipText, which colors the
					// heading by the current player's relationship to the stack's owner.
					OETooltip.Show (heading, text);
				}
				else if (o is GameUnit) {
					GameUnit gu = o as GameUnit;
					// Units use the overload that takes the unit type directly, so no text is
					// built here.
					OETooltip.Show (gu.UnitType);
				}
				else if (o is SpriteMarker) {
					SpriteMarker sp = o as SpriteMarker;
					text = GetSpriteMarkerToolTip (sp, out heading);
					OETooltip.Show (heading, text);
				}
				else if (o is SettlementAvatar) {
					SettlementAvatar sa = o as SettlementAvatar;
					text = GetSettlementTabToolTipText (sa, out heading);
					OETooltip.Show (heading, text);
				}
				else {
					// An object of any other type still shows a placeholder string and still
					// counts as a displayed tooltip.
					text = "### Unknown Object ###";
					OETooltip.ShowText (text);
				}
				// Any hit object returns true, even when the built body is empty.
				ret = true;
			}
			else if ((GameController.CurrentPhase == GameController.GamePhase.PlayerTurn ||
					 !GameController.InGame)) {
				// A null text means the square is off the map or hidden by fog of war, so nothing
				// is shown and the method returns false.
				text = GetToolTipForTerrain (out heading);
				if (text != null) {
					OETooltip.Show (heading, text);
					ret = true;
				}
			}
			return ret;
		}

		private static string GetSettlementTabToolTipText (SettlementAvatar sa, out string heading)
		{
			string ret = string.Empty;
			heading = string.Empty;

			Player sp = sa.Settlement.Owner;
			// Level 0 is a town, 1 is a city, and every other value, including negatives, falls to
			// the large city key.
			int size = sa.Settlement.SettlementDescription.Level;
			Player activePlayer = GameController.CurrentPlayer;

			// When both owner and current player are null, they compare equal and the
			// own-settlement branch is taken.
			if (sp == GameController.CurrentPlayer) {			// may be null at player select screen
				if (size == 0) {
					heading = "TT Your Town";
				}
				else if (size == 1) {
					heading = "TT Your City";
				}
				else {
					heading = "TT Your Large City";
				}
				heading = TextManager.Translate (heading);

				Color32 cLabel = GameTextHelper.GetColorForRelationship (activePlayer, sp);
				heading = GameTextHelper.WrapTextInColor (heading, cLabel);

				ret = TextManager.Translate ("TT Click of Tap to open");
			}
			else {
				string desc = null;
				if (size == 0) {
					desc = "TT Others Town";
				}
				else if (size == 1) {
					desc = "TT Others City";
				}
				else {
					desc = "TT Others Large City";
				}
				desc = TextManager.Translate (desc);

				// Active player may be null at player select screen
				if (activePlayer == null) {
					heading = desc;
				}
				else {

					string sRelations = GetRelationsText (sp, activePlayer);
					Color32 cLabel = GameTextHelper.GetColorForRelationship (activePlayer, sp);

					string s = "[b]" + sp.Faction.FullName + "[/b] (" + TextManager.Translate (sRelations) + ")";

					heading = desc + " " + GameTextHelper.WrapTextInColor (s, cLabel);
					// For other players' settlements the body stays empty, so only the heading
					// carries information.
					ret = string.Empty;
				}
			}
			return ret;
		}

		private static string GetSpriteMarkerToolTip (SpriteMarker sp, out string heading)
		{
			string text = null;
			heading = string.Empty;

			// Tag values not listed below fall to the default case and show a placeholder heading.
			UIHelper.SpriteMarkerTag tag = (UIHelper.SpriteMarkerTag)sp.tag;
			switch (tag) {
			case UIHelper.SpriteMarkerTag.battleInProgressTag:
				heading = TextManager.Translate ("TT Battle In Progress");
				text = string.Empty;
				break;

			case UIHelper.SpriteMarkerTag.battleLocationTag:
				heading = TextManager.Translate ("TT Battle Location Marker");
				text = TextManager.Translate ("TT Battle Location Marker Desc");
				break;

			case UIHelper.SpriteMarkerTag.foundSettlementsTag:
				heading = TextManager.Translate ("TT Found Settlement Marker");
				text = TextManager.Translate ("TT Found Settlement Marker Desc");
				break;

			case UIHelper.SpriteMarkerTag.resourceMarkersTag:
				// A resource marker with no resource in its hex logs an error and shows a
				// diagnostic heading instead of failing.
				MapResourceInstance mri = MapResourceInstance.GetResourceInHex (sp.hex);
				if (mri == null) {
					heading = "Sprite resource marker, but no resource in hex";
					text = string.Empty;
					MyDebug.Error ("UI", "Resource marker in hex, but no resource at " + sp.hex);
				}
				else {
					heading = mri.Resource.ScreenName;
					// The translation key is assembled from the resource ID; an ID of 5 gives the
					// key "MR 5 Desc", formatted with the resource value.
					text = TextManager.TranslateFormatted ("MR " + mri.Resource.ID + " Desc", mri.Resource.Value);
				}
				break;

			case UIHelper.SpriteMarkerTag.encounterMarkersTag:
				MapEncounterInstance mei = MapEncounterInstance.GetEncounterInHex (sp.hex);
				// If no encounter is found, the heading stays empty and the returned text stays
				// null.
				if (mei != null) {
					heading = TextManager.Translate ("TT Encounter Site");
					// A TurnFirstVisited of -1, or a first visit on the current turn, gets the
					// plain instructions with no countdown.
					if (mei.TurnFirstVisited == -1 || mei.TurnFirstVisited == GameController.CurrentTurn) {
						text = mei.EncounterType.ToolTipText + "\n\n" + TextManager.Translate ("TT Encounter Instructions");
					}
					else {
						// First visited on turn 10, persisting 5 turns, current turn 12: 10 + 5 -
						// 12 = 3 days left.
						int daysLeft = mei.TurnFirstVisited + mei.EncounterType.TurnsToPersistAfterVisit - GameController.CurrentTurn;

						text = mei.EncounterType.ToolTipText + "\n\n" + TextManager.TranslateFormatted ("TT Encounter Instructions 2", daysLeft);
					}
				}
				break;

			default:
				heading = "### Unknown Marker ###";
				text = string.Empty;
				break;
			}
			return text;
		}

		private static string GetStackToolTipText (UnitStack st, out string heading)
		{
			string text;
			// A null current player gives a plain, uncolored faction name as the heading.
			Player uiPlayer = GameController.CurrentPlayer;
			if (uiPlayer == null) {
				// At player select screen
				heading = st.Player.Faction.FullName;
			}
			else {
				Color32 cLabel = GameTextHelper.GetColorForRelationship (uiPlayer, st.Player);
				if (uiPlayer == st.Player) {
					if (st.InGarrison) {
						heading = TextManager.Translate ("TT Your Garrison");
					}
					else {
						heading = TextManager.Translate ("TT Your Army");
					}
					heading = GameTextHelper.WrapTextInColor (heading, cLabel);
				}
				else {
					string sRelations = GetRelationsText (st.Player, uiPlayer);
					string s = "[b]" + st.Player.Faction.FullName + "[/b] (" + TextManager.Translate (sRelations) + ")";
					heading = GameTextHelper.WrapTextInColor (s, cLabel);
				}
			}

			// A stack with no units reads as an empty garrison rather than an empty list.
			if (st.NumUnits == 0) {
				text = TextManager.Translate ("TT Empty Garrison");
			}
			else {
				// Create sets of the same units and show how many there are
				text = string.Empty;
				// Units whose types share a ScreenName are grouped, and each group becomes one
				// "name x count" line, with lines joined by newlines.
				List<List<GameUnit>> unitSets = Utils.Group<GameUnit> (st.Units, delegate (GameUnit x, GameUnit y) {
					return x.UnitType.ScreenName == y.UnitType.ScreenName;
				});


				foreach (List<GameUnit> set in unitSets) {
					GameUnit gu = set [0];

					if (text != string.Empty) {
						text += "\n";
					}

					text += gu.UnitType.ScreenName + " x " + set.Count.ToString ();
				}
			}
			return text;
		}

		private static string GetRelationsText (Player owningPlayer, Player player)
		{
			string ret = string.Empty;
			// Checks run in order and the first match wins, so a player both at war with and
			// overlord of the owner reads as an enemy. The keys describe the owner from the
			// player's side: if the player is overlord of the owner, the owner's army is a vassal
			// army.
			if (player.Relations.AtWar (owningPlayer))
				ret = "TT Enemy Army";
			else if (player.Relations.IsDirectOrIndirectOverlordOf (owningPlayer))
				ret = "TT Vassal Army";
			else if (player.Relations.IsDirectOrIndirectVassalOf (owningPlayer))
				ret = "TT Overlord Army";
			else if (player.Relations.RecognizedEmperorIndex == owningPlayer.Index)
				ret = "TT Emperor Army";
			else if (player.Relations.IsAlliedDefensively (owningPlayer))
				ret = "TT Friendly Army";
			else if (player.Relations.TurnsToKeepPeace (owningPlayer) == 0)
				ret = "TT Hostile Army";
			else
				ret = "TT Neutal Army";
			return ret;
		}

		/// <summary>
		/// Gets the tool tip for terrain.
		/// </summary>
		/// <returns>The tool tip for terrain.</returns>
		/// <param name="heading">Heading (out).</param>
		private static string GetToolTipForTerrain (out string heading)
		{
			heading = null;
			Player src = GameController.CurrentPlayer;
			SPos mouseSquare = UIHelper.GetMapSquareUnderCursor ();

			// Off-map squares return null, so the caller shows no terrain tooltip.
			if (!SMap.Current.OnMap (mouseSquare))
				return null;

			// Unexplored squares are hidden only when a current player exists and fog of war is
			// on.
			if (src != null && PlayerSettings.FogOfWar && !GameController.CurrentPlayer.Knowledge.Explored (mouseSquare))
				return null;

			TerrainType tt = SMap.Current.GetTerrain (mouseSquare);

			heading = tt.ScreenName;
			string text = string.Empty;

			if (!GameController.InGame) {
				// Outside a game, the square coordinates are appended; terrain named Plains at 12,
				// 7 reads "Plains   12 : 7".
				heading += "   " + mouseSquare.X.ToString () + " : " + mouseSquare.Y.ToString ();
			}

			// Water squares get no food or grazing lines but can still get trade route text.
			if (!tt.IsWater) {

				// A null player sees every line. Positive FoodProduction2 shows the amount;
				// otherwise the square is only marked farmable if a farm improvement is allowed.
				if (src == null || src.Capabilities.Has(CoreTypes.CapabilityType.Agriculture)) {
					if (tt.FoodProduction2 > 0) {
						text = string.Format (TextManager.Translate ("TT Basic Food"), tt.FoodProduction2);
					}
					else if (tt.AllowedImprovements.Exists (x => x.ImprovementType == TerrainImprovement.Type.Farm)) {
						text = TextManager.Translate ("TT Farmable");
					}
				}

				if (src == null || src.Capabilities.Has (CoreTypes.CapabilityType.Pastoralism)) {
					if (tt.Grazing > 0) {
						if (text != string.Empty) {
							text += "\n";
						}
						text += string.Format (TextManager.Translate ("TT Grazing"), tt.Grazing);
					}
				}
			}

			// Route text is added after a newline only when some terrain text already exists.
			string sTradeRoute = GetTradeRouteToolTip (src, mouseSquare);
			if (!string.IsNullOrEmpty (sTradeRoute)) {
				if (text != string.Empty) {
					text += "\n";
				}
				text += sTradeRoute;
			}
			return text;
		}

		private static string GetTradeRouteToolTip (Player uiPlayer, SPos mouseSquare)
		{
			// Determine if the mouse is over a route
			if (uiPlayer != null && !uiPlayer.Knowledge.Explored (mouseSquare))
				return null;

			if (!MapPatch.TradeRoutesEnabled || !TradeRoutePatch.TradeRoutesVisible)
				return null;

			// Patch data, keyed by the top-left square of the patch holding the mouse square,
			// rejects most squares before any per-route scan.
			RoutePatchData rpd = TradeRoute.GetPatchData (MapPatch.SquareToPatchTopLeft (mouseSquare));
			if (rpd == null)
				return null;

			if (!rpd.HexesWithRoute.Contains (mouseSquare))
				return null;

			List<TradeRoute> routesUnderMouse = new List<TradeRoute> ();
			foreach (TradeRoute tr in rpd.RoutesInPatch) {
				List<SPos> pathHexes = new List<SPos> (tr.RouteHexes);
				if (pathHexes.Contains (mouseSquare)) {
					routesUnderMouse.Add (tr);
				}
			}

			if (routesUnderMouse.Count == 0)
				return null;

			// A single route gets the blocked explanation appended. With several routes, each gets
			// one line and no explanation is added.
			if (routesUnderMouse.Count == 1) {
				TradeRoute tr = routesUnderMouse [0];
				string s = GetTTForOneTradeRoute (tr, uiPlayer);
				if (!tr.IsOpen) {
					s += "\n" + TextManager.Translate ("TT Blocked Trade Explanation");
				}
				return s;
			}

			string path = null;
			for (int i = 0; i < routesUnderMouse.Count; i++) {
				TradeRoute tr = routesUnderMouse [i];
				string s = GetTTForOneTradeRoute (tr, uiPlayer);
				if (i == 0) {
					path = s;
				}
				else {
					path += "\n" + s;
				}
			}
			return path;
		}

		private static string GetTTForOneTradeRoute (TradeRoute tr, Player uiPlayer)
		{
			// Blocked routes read the same no matter who owns them.
			if (!tr.IsOpen) {
				return TextManager.Translate ("TT Blocked Trade Route");
			}

			// A route whose source has no settlement reads as off-map trade. Routes owned by the
			// UI player are labeled by destination: none means off-map export, domestic means
			// domestic export, anything else means foreign export.
			if (tr.Source.Settlement != null) {
				if (tr.Source.Settlement.Owner == uiPlayer) {
					Settlement source = tr.Source.Settlement;

					if (tr.Destination.Settlement == null) {
						return TextManager.TranslateFormatted ("TT Off Map Export Route", source.Name, tr.TradeVolume);
					}
					else if (tr.IsDomestic) {
						return TextManager.TranslateFormatted ("TT Domestic Export Route", source.Name, tr.TradeVolume);
					}
					else {
						return TextManager.TranslateFormatted ("TT Foregin Export Route", source.Name, tr.TradeVolume);
					}
				}
				else {
					return TextManager.Translate ("TT Other Player Trade Route");
				}
			}
			return TextManager.Translate ("TT Off Map Trade Route");
		}
	}
}
