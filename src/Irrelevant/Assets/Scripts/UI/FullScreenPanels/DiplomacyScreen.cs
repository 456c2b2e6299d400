/*
 * Runs the full-screen diplomacy summary for the current player: a sorted, scrollable list of
 * known factions, a detail panel for the selected one, and a button that opens a negotiation with
 * it. All state is static and is built lazily on the first UIManager.ScreenOpening event that
 * targets the Diplomacy screen, through Initialize, which loads the prefabs, finds widgets,
 * translates labels and hooks the button. Each opening rebuilds the list from Player.Players,
 * restores the previous selection through lastSelectedPlayer, and fills the detail text and status
 * lines. Switching to any other screen hides the panels and hands the list items back to their
 * pool. The nested DiplomacyListItem draws one row and forwards clicks back into
 * SetSelectedFaction and OpenNegotiation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels {
	/// <summary>
	/// Every member is static, so one set of panels and one selection are shared by every opening
	/// of the screen.
	/// </summary>
	static class DiplomacyScreen {


		/// <summary>
		/// Set once Initialize has loaded and wired the prefab panels; the ScreenOpening handler
		/// checks it so the prefabs are loaded only once.
		/// </summary>
		static bool initialized;
		/// <summary>
		/// True between an opening of the Diplomacy screen and the next switch to another screen,
		/// so the close branch of the handler runs only when the panels are actually showing.
		/// </summary>
		static bool open;

		static GameObject titlePanel;
		static GameObject centerPanel;
		static GameObject bottomButtonPanel;

		static UIButton negotiateButton;
		
		static GameObject factionPanel;
		static GameObject scrollPanel;
		static UILabel selectedFactionTitle;
		static UILabel selectedFactionText;

		/// <summary>
		/// Parallel to statusLineItems: index i holds the caption of status line i, and the item at
		/// the same index holds its value. Both lists start with two template labels and grow in
		/// AddStatusLine.
		/// </summary>
		static List<UILabel> statusLineLabels = new List<UILabel>();
		static List<UILabel> statusLineItems = new List<UILabel>();

		static Vector3 factionListInitialPos;
		static Vector3 factionListOffset;

		static DiplomacyListItem selectedListItem;

		// when the player goes back and forth between turn summaries and diplomacy screen,
		// we mait as well remember the last selected faction
		static Player lastSelectedPlayer;

		/// <summary>
		/// Prefab row that DiplomacyListItem.Allocate clones for each faction; it comes from a
		/// template panel that is never attached to the HUD.
		/// </summary>
		static GameObject factionListTemplate;
		static UITable factionListTable;

		
		/// <summary>
		/// Number of status lines filled since the last ClearStatusPanel, which is also the index
		/// AddStatusLine writes next.
		/// </summary>
		static int numStatusLines;



		/// <summary>
		/// Only subscribes to screen changes; the panels themselves are built later, on the first
		/// opening of this screen.
		/// </summary>
		public static void Start() {
			LinkToEvents();
		}

		/// <summary>
		/// The guard skips the screen change, the closing of the stack and leader displays and the
		/// reset of lastSelectedPlayer while the screen is already showing.
		/// </summary>
		public static void Open() {
			if (!open) {
				UIManager.ChangeScreen(UIManager.Screen.Diplomacy);
				StackDisplay.Close();
				LeaderDisplay.Close();

				// With no remembered player, the next build of the list ends with no faction
				// selected.
				lastSelectedPlayer = null;
			}
		}

		public static void LinkToEvents() {
			UIManager.ScreenOpening += UIManager_ScreenOpening;
		}


		/// <summary>
		/// The order matters: FindComponents searches inside the panels LoadPrefabPanels attached,
		/// TranslateText writes to labels inside them, and AddEventHandlers needs the
		/// negotiateButton FindComponents found.
		/// </summary>
		static void Initialize() {
			LoadPrefabPanels();
			FindComponents();
			TranslateText();
			AddEventHandlers();

			EdictItem.LoadTemplate();

			initialized = true;
		}

		/// <summary>
		/// The title panel anchors top-centre and the other two centre-centre; the returned
		/// GameObjects are kept so later steps can search inside them.
		/// </summary>
		static void LoadPrefabPanels() {
			var titlePanelPath = "UI/Panels/UI_FullScreenDiplomacySummary/Panel_TopTitleDiplomacy";
			titlePanel = CreateHUD.LoadAndAttachPanel(titlePanelPath, CreateHUD.anchor_TC);

			var centerPanelPath = "UI/Panels/UI_FullScreenDiplomacySummary/Panel_CenterDiplomacyBG";
			centerPanel = CreateHUD.LoadAndAttachPanel(centerPanelPath, CreateHUD.anchor_CC);

			var buttonsPanelPath = "UI/Panels/UI_FullScreenDiplomacySummary/Panel_DiplomacyTradeButton";
			bottomButtonPanel = CreateHUD.LoadAndAttachPanel(buttonsPanelPath, CreateHUD.anchor_CC);

			//these templates don't get attached
			var factionListPanelPath = "UI/Panels/UI_DiplomacyFactionButtonTemplate/Panel_FactionButtonTemplate";
			// Only the row child of the template panel is kept, as the source that list items are
			// cloned from.
			var factionListPanel = CreateHUD.LoadTemplatePanel(factionListPanelPath);
			factionListTemplate = factionListPanel.GetChildByName("Dummy_DiplomacyFactionButtonTemplate");
		}


		/// <summary>
		/// Needs LoadPrefabPanels to have run first, since every lookup here searches inside
		/// centerPanel or bottomButtonPanel.
		/// </summary>
		static void FindComponents() {
			negotiateButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button IssueEdict");

			factionPanel = centerPanel.GetChildByName("Description Scroll Panel");

			scrollPanel = centerPanel.GetChildByName("DiplomacySummary Scroll Panel");
			factionListTable = scrollPanel.GetComponentInChild<UITable>();
			// The table scale is forced to one before any rows are added to it.
			factionListTable.transform.localScale = Vector3.one;

			InitFactionDetailsPanel();

			//find the initial pos for the list and the offset between one element and the next
			//then destroy these things because they are no longer needed
			var p1 = scrollPanel.gameObject.GetChildByName("Button_PositionAvailable_01");
			var p2 = scrollPanel.gameObject.GetChildByName("Button_PositionAvailable_02");

			// The two placeholder buttons give the first row position and the step from one row to
			// the next, read before they are hidden.
			factionListInitialPos = p1.transform.localPosition;
			factionListOffset = p2.transform.localPosition - factionListInitialPos;
			// Hidden rather than destroyed; ClearFactionList, called right after, then releases or
			// destroys every child of the list table, so the table starts empty.
			p1.SetActive(false);
			p2.SetActive(false);

			//get rid of the scroll list template stuff
			ClearFactionList();
		}

		/// <summary>
		/// Registers the two template status lines that AddStatusLine later clones; at least two
		/// entries must exist, since their spacing sets where new lines go.
		/// </summary>
		static void InitFactionDetailsPanel() {
			selectedFactionText = factionPanel.GetComponentInChild<UILabel>("Label (Faction Description)");
			selectedFactionTitle = factionPanel.GetComponentInChild<UILabel>("Label (Faction Name)");

			statusLineLabels.Add(centerPanel.GetComponentInChild<UILabel>("Label (Status1)"));
			statusLineLabels.Add(centerPanel.GetComponentInChild<UILabel>("Label (Status2)"));

			statusLineItems.Add(centerPanel.GetComponentInChild<UILabel>("Label (Status Line1)"));
			statusLineItems.Add(centerPanel.GetComponentInChild<UILabel>("Label (Status Line2)"));
		}


		/// <summary>
		/// Fills the fixed captions once at initialization; the per-faction text is written later
		/// by SetSelectedFaction.
		/// </summary>
		static void TranslateText() {
			var label = titlePanel.GetComponentInChild<UILabel>("Label (Diplomacy)");
			label.text = TextManager.Translate("UI Diplomacy Summary");

			label = bottomButtonPanel.GetComponentInChild<UILabel>();
			label.text = TextManager.Translate("UI Open Negotiation");

			label = centerPanel.GetComponentInChild<UILabel>("Label (Allies)");
			label.text = TextManager.Translate("UI Diplomacy Label Allies");

			label = centerPanel.GetComponentInChild<UILabel>("Label (Enemies)");
			label.text = TextManager.Translate("UI Diplomacy Label Enemies");

			label = centerPanel.GetComponentInChild<UILabel>("Label (Faction)");
			label.text = TextManager.Translate("UI Diplomacy Label Faction");

			label = centerPanel.GetComponentInChild<UILabel>("Label (Relationship)");
			label.text = TextManager.Translate("UI Diplomacy Label Relationship");

			label = centerPanel.GetComponentInChild<UILabel>("Label (Status Title)");
			label.text = TextManager.Translate("UI Diplomacy Label Status Panel Title");
		}

		/// <summary>
		/// The click handler only acts when a list item is selected.
		/// </summary>
		static void AddEventHandlers() {
			EventListenerEx.Get(negotiateButton.gameObject).onClick += NegotiateButtonHandler;
		}


		

		/// <summary>
		/// Runs on every screen change: it builds the screen when Diplomacy is about to open and
		/// tears it down when another screen replaces it while this one is open.
		/// </summary>
		static void UIManager_ScreenOpening(UIManager.Screen next) {
			if (next == UIManager.Screen.Diplomacy) {
				// Lazy setup, so the prefabs are loaded the first time the player opens diplomacy
				// and not at game start.
				if (!initialized) {
					Initialize();
				}

				EnablePanels(true);

				// The list is rebuilt on each opening, so relationships that changed since the
				// last visit are shown as they are now.
				CreateFactionList(GameController.CurrentPlayer);
				DiplomacyListItem selectedFaction = null;
				// If the remembered player is no longer in the rebuilt list, GetListItemForPlayer
				// returns null and SetSelectedFaction clears the selection.
				if (lastSelectedPlayer != null) {
					selectedFaction = GetListItemForPlayer(lastSelectedPlayer);
				}
				SetSelectedFaction(selectedFaction);

				FullScreenCommon.SetStandardBackgroundPicture();

				open = true;
			} else if (open) {
				EnablePanels(false);
				ClearFactionList();

				open = false;
			}
		}

		/// <summary>
		/// Does nothing while no row is selected; the button itself is enabled or disabled by
		/// SetSelectedFaction.
		/// </summary>
		static void NegotiateButtonHandler(GameObject go) {
			if (selectedListItem != null) {
				Sound2D.PlayUI("OpenNegotiation");
				OpenNegotiation(selectedListItem);
			}
		}

		/// <summary>
		/// Moves the highlight, fills the title, description and status lines for the new item, and
		/// records its player in lastSelectedPlayer; passing null clears the texts, hides the
		/// negotiate button panel and forgets the player.
		/// </summary>
		static void SetSelectedFaction(DiplomacyListItem fli) {
			// The previous item loses its highlight first so that only one row ever shows the
			// selected sprite.
			if (selectedListItem != null)
				selectedListItem.SetSelected(false);

			selectedListItem = fli;

			ClearStatusPanel();
			if (selectedListItem != null) {
				selectedListItem.SetSelected(true);

				selectedFactionTitle.text = selectedListItem.Faction.Faction.FullName;
				selectedFactionText.text = GetFactionText(selectedListItem.Faction);

				SetStatusPanel(selectedListItem);
				
				// The panel is shown for any selected faction, but the button is only clickable
				// when DipHelper.CanTalkTo allows contact.
				NGUITools.SetActive(bottomButtonPanel, true);
				negotiateButton.isEnabled = DipHelper.CanTalkTo(GameController.CurrentPlayer, selectedListItem.Faction);

				lastSelectedPlayer = selectedListItem.Faction;
			} else {
				selectedFactionTitle.text = string.Empty;
				selectedFactionText.text = string.Empty;
				
				NGUITools.SetActive(bottomButtonPanel, false);
				lastSelectedPlayer = null;
			}
		}




		/// <summary>
		/// Builds the description text: the relationship line, then a reason line when contact is
		/// refused, then up to three blocks of obligations (shared ones, ours only, theirs only),
		/// each under a coloured header.
		/// </summary>
		static string GetFactionText(Player otherPlayer) {
			var sb = new StringBuilder();
			var uiPlayer = GameController.CurrentPlayer;


			var relationshipText = GetRelationshipText(otherPlayer);
			sb.Append(TextManager.Translate("UI Diplomacy Label Relationship") + " : " + relationshipText);


			// When contact is refused the reason is chosen in order: peasant rebels, noble rebels,
			// at war with the current player, then a general refusal.
			if (!DipHelper.CanTalkTo(uiPlayer, otherPlayer)) {
				string reason = null;

				if (otherPlayer.Faction.IsPeasantRebel) {
					reason = TextManager.Translate("UI No Contact with peasant rebels");
				} else if (otherPlayer.Faction.IsNobleRebel) {
					reason = TextManager.Translate("UI No contact with noble rebels");
				} else if (uiPlayer.Relations.AtWar(otherPlayer)) {
					reason = TextManager.Translate("UI Faction refuses peace negotiation");
				} else {
					reason = TextManager.Translate("UI Faction refuses contact");
				}

				if (reason != null)
					sb.Append("\n\n" + reason);
			}


			// Stays null while no obligation block has been written; each later block checks it to
			// decide whether to open with an extra newline.
			string obligationsText = null;

			// Obligations the current player owes the other player; entries with a reciprocal
			// obligation are moved out of this list, so it ends up holding only one-sided
			// obligations.
			var powerList = uiPlayer.Relations.GetObligationsTo(otherPlayer);
			if (powerList.Count > 0) {
				var sharedList = new List<ObligationBase>(powerList.Count);
				// The loop walks a copy because powerList is changed inside it, and changing a
				// list inside its own foreach would throw.
				var checkList = new List<ObligationBase>(powerList);
				foreach (var o1 in checkList) {
					if (o1.RecipricalObligation == null)
						continue;

					// Removed before the filters below so that a reciprocal obligation never
					// appears again under our obligations, even when it is skipped from the shared
					// block.
					powerList.Remove(o1);

					//don't display something like "we'll defend them against others (keep peace 30 turns)"
					//since the keep peace has ran out but the defend remains to cancel on EOT
					var keepPeace = o1 as ObligationKeepPeace;
					// A keep-peace obligation is shown only when its TurnsLeft is at least the
					// player's TurnsToKeepPeace with this faction; for example 5 turns left
					// against an overall 10 is skipped, while 10 against 10 is shown.
					if (keepPeace != null && keepPeace.TurnsLeft < uiPlayer.Relations.TurnsToKeepPeace(otherPlayer))
						continue;

					//if this is a defensive alliance, remove it if there's another defensive alliance obligation with longer remaining turns
					var alliance = o1 as ObligationDefensiveAlliance;
					if (alliance != null) {
						// Reciprocal obligations met earlier are already gone from powerList, so
						// with two alliances of 10 and 20 turns, the 10-turn one is skipped
						// because the 20-turn one is still present, and the 20-turn one is then
						// shown because the 10-turn one has been removed.
						if (powerList.Exists(x => x is ObligationDefensiveAlliance && ((x as ObligationDefensiveAlliance).TurnsLeft > alliance.TurnsLeft && alliance != x)))
							continue;
					}

					if (o1.DoNotDisplay)
						continue;

					sharedList.Add(o1);
				}

				// The shared block opens with a blank line before its coloured header, and each
				// obligation goes on its own line under it.
				if (sharedList.Count > 0) {
					var header2 = TextManager.Translate("UI Shared Obligations");
					obligationsText = "\n\n" + header2.WrapTextInColor(UISettings.Instance.ObligationHeaderColor);

					foreach (var o in sharedList) {
						obligationsText += "\n" + o.Text;
					}
				}

				// Hidden entries are dropped only after the shared pass, so the count below covers
				// displayable one-sided obligations only.
				powerList.RemoveAll(x => x.DoNotDisplay);

				if (powerList.Count > 0) {
					// Whether or not a block came before, the header below ends up preceded by two
					// newlines.
					if (obligationsText == null) {
						obligationsText = "\n";
					}

					var header2 = TextManager.Translate("UI Our Obligations");
					obligationsText += "\n" + header2.WrapTextInColor(UISettings.Instance.ObligationHeaderColor);
					foreach (var o in powerList) {
						obligationsText += "\n" + o.Text;
					}
				}
			}

			// Obligations the other player owes the current player; reciprocal ones are dropped
			// because the shared block has already shown them from our side.
			var theirList = otherPlayer.Relations.GetObligationsTo(uiPlayer);
			theirList.RemoveAll(x => x.RecipricalObligation != null);
			theirList.RemoveAll(x => x.DoNotDisplay);

			if (theirList.Count > 0) {
				if (obligationsText == null) {
					obligationsText = "\n";
				}

				var header2 = TextManager.Translate("UI Their Obligations");
				obligationsText += "\n" + header2.WrapTextInColor(UISettings.Instance.ObligationHeaderColor);

				foreach (var o in theirList) {
					obligationsText += "\n" + o.Text;
				}
			}

			if (obligationsText != null)
				sb.Append(obligationsText);


			return sb.ToString();
		}


		/// <summary>
		/// returns a description of the overall  diplomatic state such as:
		/// we are rivals
		/// we are allies
		/// we are peace partners
		/// they are our overlord
		/// etc.
		/// </summary>
		static string GetRelationshipText(Player otherPlayer) {
			// Checks are made in a fixed priority order and the first match wins: war, direct
			// vassal, indirect vassal, overlord, their emperor, our emperor, an active keep-peace
			// term, and otherwise no relations.
			string text;

			var uiPlayer = GameController.CurrentPlayer;

			//checking if we're at war is the first priority
			if (uiPlayer.Relations.AtWar(otherPlayer)) {
				text = TextManager.Translate("UI Relations Status War");
			} else if (otherPlayer.Relations.OverlordIndex == uiPlayer.Index) {
				text = TextManager.Translate("UI Relations Status Vassal");
			} else if (otherPlayer.Relations.IsDirectOrIndirectVassalOf(uiPlayer)) {
				text = TextManager.Translate("UI Relations Status Vassals Vassal");
			} else if (uiPlayer.Relations.IsDirectOrIndirectVassalOf(otherPlayer)) {
				text = TextManager.Translate("UI Relations Status Overlord");
			} else if (otherPlayer.Relations.RecognizedEmperorIndex == uiPlayer.Index) {
				text = TextManager.Translate("UI Relations Status We are Emperor");
			} else if (uiPlayer.Relations.RecognizedEmperorIndex == otherPlayer.Index) {
				text = TextManager.Translate("UI Relations Status They are Emperor");
			} else if (uiPlayer.Relations.TurnsToKeepPeace(otherPlayer) > 0) {
				text = TextManager.Translate("UI Relations Status Neutral");
			} else {
				text = TextManager.Translate("UI Relations Status No Relations");
			}

			return text;
		}



		/// <summary>
		/// Lists every active, non-bandit player other than UIPlayer that UIPlayer knows, sorted by
		/// GetSortPos, as pooled rows in the table.
		/// </summary>
		static void CreateFactionList(Player UIPlayer) {
			ClearFactionList();

			// The scroll view is reset before clearing and again after Reposition, so the list is
			// shown from its top once the new rows are laid out.
			scrollPanel.GetComponent<UIScrollView>().ResetPosition();

			var factionList = new List<Player>();
			foreach (var player in Player.Players) {
				if (player == UIPlayer)
					continue;

				// Inactive players and bandit factions never get a row, even when they are known.
				if (!player.Active || player.Faction.IsBandit)
					continue;

				if (!UIPlayer.Relations.Known(player))
					continue;

				factionList.Add(player);
			}

			// Sorted ascending, so smaller sort keys, such as the player's own overlords, appear
			// at the top of the list.
			factionList.Sort(SortPlayers);

			//create the list UI elements, attcah them to the table as children, and set their contents
			foreach (var player in factionList) {
				var fli = DiplomacyListItem.Allocate(factionListTemplate, factionListTable);
				fli.SetDetails(player, UIPlayer);
			}

			// The table lays out its rows here, once all of them have been added.
			factionListTable.Reposition();

			scrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		/// <summary>
		/// Plain three-way comparison of the two keys, written out with if tests rather than
		/// subtracting them.
		/// </summary>
		static int SortPlayers(Player p1, Player p2) {
			var pos1 = GetSortPos(p1);
			var pos2 = GetSortPos(p2);

			if (pos1 < pos2)
				return -1;
			if (pos1 == pos2)
				return 0;

			return 1;
		}

		/// <summary>
		/// sorts "category" of relationship is higher pos != "closer" to player
		/// </summary>
		static int GetSortPos(Player p) {
			// Key is p.Index + 65536 * category, so category decides the order and Index breaks
			// ties while indices stay below 65536; for example a war enemy with Index 3 gets 3 +
			// 65536 * 100 = 6553603.
			int sortPos = 0;

			Player player = GameController.CurrentPlayer;

			// When the player is a vassal of p, the category is how many overlords sit above the
			// player's direct overlord; with player under A and A under B it is 1, and every
			// overlord in that chain gets that same value.
			if (player.Relations.IsDirectOrIndirectVassalOf(p)) {
				sortPos = 0;
				// Reached only when the player is a direct or indirect vassal of p, so
				// OverlordIndex is a valid index into Player.Players here.
				var overlord = Player.Players[player.Relations.OverlordIndex];
				while (overlord.Relations.OverlordIndex != -1) {
					sortPos++;
					overlord = Player.Players[overlord.Relations.OverlordIndex];
				}
			} else if (player.Relations.RecognizedEmperorIndex == p.Index) {
				sortPos = 20;
			} else if (p.Relations.OverlordIndex == player.Index) {
				sortPos = 30;
			} else if (player.Relations.IsDirectOrIndirectOverlordOf(p)) {
				sortPos = 50;
			} else if (player.Relations.AtWar(p)) {
				sortPos = 100;
			} else if (player.Relations.IsAlliedDefensively(p)) {
				sortPos = 150;
			} else if (player.Relations.HasNonAggressionPact(p)) {
				sortPos = 160;
			} else {
				sortPos = 200;
			}

			// The category steps leave room for vassal chain counts from 0 to 19 before the
			// recognized emperor at 20.
			return p.Index + (65536 * sortPos);
		}

		/// <summary>
		/// Pooled rows are released so that they can be allocated again; any other child, such as
		/// prefab placeholders, is destroyed.
		/// </summary>
		static void ClearFactionList() {
			var list = factionListTable.gameObject.GetListOfChildren(false);
			foreach (var go in list) {
				DiplomacyListItem fli = go.GetComponent<DiplomacyListItem>();
				if (fli != null) {
					fli.Release();
				} else {
					UnityEngine.Object.Destroy(go);
				}
			}
		}

		/// <summary>
		/// Linear search of the table's children; returns null when no row belongs to the given
		/// player.
		/// </summary>
		static DiplomacyListItem GetListItemForPlayer(Player p) {
			var list = factionListTable.gameObject.GetListOfChildren(false);
			foreach (var go in list) {
				DiplomacyListItem fli = go.GetComponent<DiplomacyListItem>();
				if (fli != null && fli.Faction == p) {
					return fli;
				}
			}

			return null;
		}

		/// <summary>
		/// Hides every status caption and value, including clones made by AddStatusLine, and
		/// restarts the fill count at zero; the cloned lines are kept for reuse.
		/// </summary>
		static void ClearStatusPanel() {
			//reset them all
			foreach (var item in statusLineItems) {
				NGUITools.SetActive(item.gameObject, false);
			}
			foreach (var item in statusLineLabels) {
				NGUITools.SetActive(item.gameObject, false);
			}

			numStatusLines = 0;
		}


		/// <summary>
		/// Writes the next free status line and shows it, cloning a new caption and value when
		/// every existing line is already in use.
		/// </summary>
		static void AddStatusLine(string label, string item) {
			//dynamically duplicate new labels
			if (numStatusLines >= statusLineLabels.Count) {
				// The step between the first two template captions places each clone; with
				// numStatusLines 2 a clone lands at template 0 plus two steps, one step below
				// template 1.
				var offset = statusLineLabels[1].transform.localPosition - statusLineLabels[0].transform.localPosition;

				//label
				var go = statusLineLabels[0].gameObject;
				var panelGo = go.transform.parent.gameObject;
				var labelGo = NGUITools.AddChild(panelGo, go);
				// Clones are spaced from the position of template 0, so line n always sits n steps
				// from the first line.
				var pos = go.transform.localPosition + offset*numStatusLines;
				labelGo.transform.localPosition = pos;
				statusLineLabels.Add(labelGo.GetComponent<UILabel>());

				//item
				go = statusLineItems[0].gameObject;
				panelGo = go.transform.parent.gameObject;
				var newGo = NGUITools.AddChild(panelGo, go);
				pos = go.transform.localPosition + offset*numStatusLines;
				newGo.transform.localPosition = pos;

				var newLabel = newGo.GetComponent<UILabel>();
				statusLineItems.Add(newLabel);

				// All four anchors of the new value label follow the new caption, so the value
				// moves with its caption.
				newLabel.bottomAnchor.target = labelGo.transform;
				newLabel.topAnchor.target = labelGo.transform;
				newLabel.leftAnchor.target = labelGo.transform;
				newLabel.rightAnchor.target = labelGo.transform;
			}

			statusLineLabels[numStatusLines].text = label;
			statusLineItems[numStatusLines].text = item;

			NGUITools.SetActive(statusLineLabels[numStatusLines].gameObject, true);
			NGUITools.SetActive(statusLineItems[numStatusLines].gameObject, true);

			numStatusLines++;
		}



		/// <summary>
		/// Fills the status panel in order: attitude, turns at war or peace (when a count is
		/// known), then power, wealth and stability.
		/// </summary>
		static void SetStatusPanel(DiplomacyListItem selectedFaction) {
			var otherPlayer = selectedFaction.Faction;
			var uiPlayer = GameController.CurrentPlayer;

			//first figure out what the "disposition" status is
			var statusText = string.Empty;

			//OK the range seems to be [-1;1] but to test play with.
			var liking = otherPlayer.AIPlayer.AIRelations.GetLiking(uiPlayer);
			// Thresholds of plus and minus 0.3: a liking of 0.3 counts as friendly, -0.3 as
			// unfriendly, and -0.29 as neutral.
			if (liking >= 0.3f)
				statusText = "UI Currently Friendly";
			else if (liking <= -0.3f)
				statusText = "UI Currently Unfriendly";
			else
				statusText = "UI Currently Neutral";


			var label = TextManager.Translate("UI Current Attitude") + ": ";
			AddStatusLine(label, TextManager.Translate(statusText));

			//now for how long the player has been at war/neutral
			//use a string but if it's empty, it won't be displayed.
			string statusLabel = null;
			// statusLabel stays null only when the players are at war and no war record exists;
			// then no turn line is added.
			int numTurns = 0;
			
			if (uiPlayer.Relations.AtWar(otherPlayer)) {
				var war = uiPlayer.Relations.GetWarRecord(otherPlayer);

				// Turns at war are counted from the war's StartTurn; turns at peace are counted
				// from when the last war finished.
				if (war != null) {
					numTurns = GameController.CurrentTurn - war.StartTurn;
					statusLabel = "UI At War Turns";
				} 
			} else {
				statusLabel = "UI At Peace Turns";
				var war = uiPlayer.Relations.GetLastWarRecord(otherPlayer);
				if (war != null) {
					numTurns = GameController.CurrentTurn - war.TurnFinished;
				} else {
					// With no recorded war, the peace count is the whole game so far, the current
					// turn number.
					numTurns = GameController.CurrentTurn;
				}
			}

			if (statusLabel != null) {
				// Counts of 0 and 1 both show the single-turn text; larger counts show the number
				// followed by the translated unit.
				var value = numTurns <= 1 ? TextManager.Translate("UI Status One Turn") : numTurns.ToString() + " " + TextManager.Translate("UI Status Num Turns");
				AddStatusLine(TextManager.Translate(statusLabel), value);
			}




			// These three lines go after the attitude and turn lines, so AddStatusLine places them
			// in that order.
			SetPowerStatus(uiPlayer, otherPlayer);
			SetWealthStatus(uiPlayer, otherPlayer);
			SetStabilityStatus(uiPlayer, otherPlayer);
		}

		/// <summary>
		/// Rates the other player as in civil war, unstable, mostly stable or stable, from active
		/// rebels against its faction and from the share of its population in restless settlements.
		/// </summary>
		static void SetStabilityStatus(Player uiPlayer, Player otherPlayer) {
			//evaluation criteria is ratio of discontends to all population

			var status = "DIP Status Stable";

			//significant rebels against the player
			var civilWar = Player.Players.Exists(x => x.Faction.RebellionAgainst == otherPlayer.Faction && x.Active);

			// Any active player whose faction rebels against this faction sets civil war, and no
			// population share is computed then.
			if (civilWar) {
				status = "DIP Status Civil War";
			} else {
				var totalPop = 0;
				var totalImmediateUnrestPop = 0; //unrest pop that immediately causes problems incl. blocked taxes
				var totalPopAtRisk = 0;  //pop that could start a rebellion

				// A settlement's whole population counts as at risk whenever its peasant or noble
				// unrest passes the rule thresholds; both totals can include the same settlement.
				foreach (var settlement in Settlement.OfPlayer(otherPlayer)) {
					var pop = settlement.PopManager.TotalPopulation;
					totalPop += pop;

					var unrestManager = settlement.Unrest;
					if (unrestManager.PeasantUnrest >= SettlementRules.MinPeaantUnrestToBlockTaxes || unrestManager.NobleUnrest >= SettlementRules.MinNobleUnrestToBlockTaxes) {
						totalImmediateUnrestPop += pop;
					}

					if (unrestManager.PeasantUnrest > SettlementRules.MinPeasantUnrestForNewRevolt || unrestManager.NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt) {
						totalPopAtRisk += pop;
					}
				}

				// With no population the shares are never computed and the status stays stable, so
				// there is no division by zero.
				if (totalPop > 0) {
					var immediateUnrest = (float)totalImmediateUnrestPop / totalPop;
					var risk = (float)totalPopAtRisk / totalPop;

					// With 1000 people, 300 in tax-blocking unrest and 50 at risk gives 0.3 and
					// 0.05, which is mostly stable; 250 at risk gives 0.25, which is unstable.
					if (immediateUnrest > 0.5f || risk > 0.2f) {
						status = "DIP Status Unstable";
					} else if (immediateUnrest > 0.2f || risk > 0.1f) {
						status = "DIP Status Mostly Stable";
					}
				}

			}

			var label = TextManager.Translate("DIP Status Stability Label");
			AddStatusLine(label, TextManager.Translate(status));
		}


		/// <summary>
		/// Buckets the other player's treasury: below 200 is poor, above 3000 is wealthy, and 200
		/// through 3000 is adequate.
		/// </summary>
		static void SetWealthStatus(Player uiPlayer, Player otherPlayer) {
			//We need to define for ourselves what the range is considered "normal" and if a powerful enough nation is "poor"

			var status = "DIP Status Adequate";

			if (otherPlayer.Money < 200)
				status = "DIP Status Poor";
			else if (otherPlayer.Money > 3000)
				status = "DIP Status Wealthy";

			var label = TextManager.Translate("DIP Status Wealth Label");
			AddStatusLine(label, TextManager.Translate(status));
		}


		/// <summary>
		/// compares other and ui player's power stats
		/// </summary>
		static void SetPowerStatus(Player uiPlayer, Player otherPlayer) {
			// Compares the latest recorded military strength of both players as ratios.
			var uiPower = uiPlayer.Stats.GetLatestValue(StatsRecorder.Stat.MilitaryStrength);
			var otherPower = otherPlayer.Stats.GetLatestValue(StatsRecorder.Stat.MilitaryStrength);

			// With our power 100, the other player's 250 is much stronger, 140 stronger, 40 much
			// weaker, 70 weaker and 100 equal; when both are zero every test fails and they show
			// as equal.
			var status = otherPower > 2 * uiPower ? "DIP Status Much Stronger" : otherPower > 1.3f * uiPower ? "DIP Status Stronger" :
				uiPower > 2 * otherPower ? "DIP Status Much Weaker" : uiPower > 1.3f * otherPower ? "DIP Status Weaker" : "DIP Status Power Equal";

			var label = TextManager.Translate("DIP Status Power Label");
			AddStatusLine(label, TextManager.Translate(status));
		}

		
		/// <summary>
		/// Shows or hides the title and center panels.
		/// </summary>
		static void EnablePanels(bool toggle) {
			NGUITools.SetActive(titlePanel, toggle);
			NGUITools.SetActive(centerPanel, toggle);
			// The bottom button panel is hidden here for both values; SetSelectedFaction shows it
			// again once a faction is selected.
			NGUITools.SetActive(bottomButtonPanel, false);
		}


		/// <summary>
		/// Hands the row's player to the negotiation screen; the callers check DipHelper.CanTalkTo
		/// or rely on the button being enabled beforehand.
		/// </summary>
		static void OpenNegotiation(DiplomacyListItem fac) {
			NegotiationScreen.OpenForPlayerAINegotiation(fac.Faction);
		}






		/// <summary>
		/// One pooled row of the faction list: name, large faction symbol, overlord or emperor
		/// symbol, relationship gradient and icon, and pageable grids of ally and enemy symbols
		/// laid out in rows of four.
		/// </summary>
		class DiplomacyListItem : ExpandableListItem {
			private const int MAX_ENEMIES = 8;
			private const int MAX_ALLIES = 8;
			private const int ICONS_PER_ROW = 4;

			/// <summary>
			/// The player this row currently shows, set by SetDetails; the screen compares it to
			/// find a row and to check double-clicks.
			/// </summary>
			public Player Faction;
			UILabel factionName;
			UIButton backgroundButton;
			UISprite selectedSprite;
			GameObject factionSymbolObject;
			GameObject overlordFactionSymbol;


			GameObject enemyGradient;
			GameObject allyGradient;
			GameObject neutralGradient;
			GameObject overlordGradient;
			GameObject emperorGradient;

			GameObject neutralIcon;
			GameObject atWarIcon;
			GameObject allyIcon;

			GameObject allyPageLeft;
			GameObject allyPageRight;
			GameObject enemyPageLeft;
			GameObject enemyPageRight;

			//have to dynamically create symbols
			//first position is the same for both
			Vector3 firstAllyPos;
			/// <summary>
			/// The X step moves one column along a row and the Y step moves down to the second row;
			/// both are read from placeholder sprites in FindComponents.
			/// </summary>
			Vector3 allyOffsetX; //offset for x position
			Vector3 allyOffsetY; //offset for y position

			Vector3 firstEnemyPos;
			Vector3 enemyOffsetX; //offset for x position
			Vector3 enemyOffsetY; //offset for y position

			/// <summary>
			/// Zero-based pages of the ally and enemy grids, reset to zero by SetDetails whenever
			/// the row is reused.
			/// </summary>
			int currentEnemyPage;
			int currentAllyPage;

			int numAllyPages;
			int numEnemyPages;

			/// <summary>
			/// Lazily created symbol objects, one per grid slot, cached across pages and reuses and
			/// hidden when not needed.
			/// </summary>
			GameObject[] enemyTemplates;
			GameObject[] allyTemplates;

			
			public DiplomacyListItem() {
			}

			/// <summary>
			/// Cached so that every Allocate call passes the same delegate instead of making a new
			/// one.
			/// </summary>
			static CreateScriptDelegate createScript;

			/// <summary>
			/// Gets a row from the ExpandableListItem pool built on the template under the table;
			/// CreateScript adds this component to newly made objects.
			/// </summary>
			public static DiplomacyListItem Allocate(GameObject template, UITable table) {
				if (createScript == null)
					createScript = CreateScript;

				return AllocateInternal(template, table, createScript) as DiplomacyListItem;
			}

			
			/// <summary>
			/// Fills the whole row for one player, resetting everything a previous use may have
			/// left, so a released row can be reused for a different player.
			/// </summary>
			public void SetDetails(Player faction, Player UIFaction) {
				Faction = faction;
				factionName.text = faction.Faction.FullName;

				FactionSymbolTemplate.CustomizeLarge(factionSymbolObject, faction.SymbolSet, faction == GameController.CurrentPlayer);
				FactionSymbolTemplate.EnableRelationshipHighlight(factionSymbolObject, faction, GameController.CurrentPlayer, true);
				FactionSymbolTemplate.SetStandardTooltip(factionSymbolObject, faction);
				
				//the rest of the stuff that could change, like background color for relationship status
				SetSelected(false);

				//set some stuff to default state because it's gonna change
				//current page for cycling icon thingies corresponding to allies and enemies
				//this stuff is put in a list because population count can change
				currentEnemyPage = currentAllyPage = 0;
				// Pages are reset before the grids are rebuilt, since a reused row may still hold
				// the page of its previous player.
				SetEnemyIcons();
				SetAllyIcons();

				//make sure this is cleared from nonuse / reuse of these objects
				if (UIFaction.Relations.AtWar(faction)) {
					// Gradient and icon follow one priority: war, then our overlord, then our
					// recognized emperor, then defensive ally, then a keep-peace term, then
					// neutral.
					SetGradient(enemyGradient);
					SetIcon(atWarIcon);
				} else if (UIFaction.Relations.OverlordIndex == faction.Index) {
					SetGradient(overlordGradient);
					SetIcon(allyIcon);
				} else if (UIFaction.Relations.RecognizedEmperorIndex == faction.Index) {
					SetGradient(emperorGradient);
					if (UIFaction.Relations.IsAlliedDefensively(faction))
						SetIcon(allyIcon);
					else
						SetIcon(neutralIcon);
				} else if (UIFaction.Relations.IsAlliedDefensively(faction)) {
					SetGradient(allyGradient);
					SetIcon(allyIcon);
				} else if (UIFaction.Relations.TurnsToKeepPeace(faction) > 0) {
					SetGradient(neutralGradient);
					SetIcon(allyIcon);
				} else {
					SetGradient(neutralGradient);
					SetIcon(neutralIcon);
				}

				// The small symbol shows the faction's overlord, or its recognized emperor when it
				// has none, and is hidden when it has neither.
				if (faction.Relations.OverlordIndex != -1) {
					var overlord = Player.Players[faction.Relations.OverlordIndex];
					FactionSymbolTemplate.CustomizeSmall(overlordFactionSymbol, overlord.SymbolSet, overlord == GameController.CurrentPlayer);
					FactionSymbolTemplate.SetStandardTooltip(overlordFactionSymbol, overlord);
					FactionSymbolTemplate.EnableRelationshipHighlight(overlordFactionSymbol, overlord, faction, true);

					NGUITools.SetActive(overlordFactionSymbol, true);
				} else if (faction.Relations.RecognizedEmperorIndex != -1) {
					var emperor = Player.Players[faction.Relations.RecognizedEmperorIndex];

					FactionSymbolTemplate.CustomizeSmall(overlordFactionSymbol, emperor.SymbolSet, emperor == GameController.CurrentPlayer);
					FactionSymbolTemplate.SetStandardTooltip(overlordFactionSymbol, emperor);
					FactionSymbolTemplate.EnableRelationshipHighlight(overlordFactionSymbol, emperor, faction, true);

					NGUITools.SetActive(overlordFactionSymbol, true);
				} else {
					NGUITools.SetActive(overlordFactionSymbol, false);
				}
			}

			/// <summary>
			/// Only toggles the highlight sprite; SetSelectedFaction makes sure that at most one
			/// row has it on.
			/// </summary>
			public void SetSelected(bool state) {
				NGUITools.SetActive(selectedSprite.gameObject, state);
			}



			
			protected override void InitComponents() {
				base.InitComponents();
				
			}

			/// <summary>
			/// Finds the row's widgets, measures the ally and enemy grids from placeholder sprites,
			/// creates the symbol objects, hooks the handlers, and then destroys the placeholders.
			/// </summary>
			protected override void FindComponents() {
				base.FindComponents();

				factionName = GameObject.GetComponentInChild<UILabel>("Label (Faction)");
				backgroundButton = GameObject.GetComponentInChild<UIButton>("ButtonBG");
				selectedSprite = GameObject.GetComponentInChild<UISprite>("ButtonSelected");

				neutralIcon = GameObject.GetChildByName("Sprite (RelationshipNeutral)");
				atWarIcon = GameObject.GetChildByName("Sprite (RelationshipAtWar)");
				allyIcon = GameObject.GetChildByName("Sprite (RelationshipAlly)");

				enemyGradient = GameObject.GetChildByName("Sprite (GradientAtWar)");
				allyGradient = GameObject.GetChildByName("Sprite (GradientAlly)");
				neutralGradient = GameObject.GetChildByName("Sprite (GradientNeutral)");
				overlordGradient = GameObject.GetChildByName("Sprite (GradientOverlord)");
				emperorGradient = GameObject.GetChildByName("Sprite (GradientEmperor)");
 
				allyPageLeft = GameObject.GetChildByName("Button_Page_AlliesLeft");
				allyPageRight = GameObject.GetChildByName("Button_Page_AlliesRight");
				enemyPageLeft = GameObject.GetChildByName("Button_Page_EnemiesLeft");
				enemyPageRight = GameObject.GetChildByName("Button_Page_EnemiesRight");


				// Positions 01 and 02 give the column step and 05 gives the row step; they are
				// read here, before DestoryUnneededItems removes those sprites.
				var ap = GameObject.GetComponentInChild<UISprite>("Sprite (Allies Position 01)");
				var ap2 = GameObject.GetComponentInChild<UISprite>("Sprite (Allies Position 02)");
				var ap3 = GameObject.GetComponentInChild<UISprite>("Sprite (Allies Position 05)"); //5 is the first position of the second row
				firstAllyPos = ap.transform.localPosition;
				allyOffsetX = ap2.transform.localPosition - firstAllyPos;
				allyOffsetY = ap3.transform.localPosition - firstAllyPos;


				//same for enemy
				var ep = GameObject.GetComponentInChild<UISprite>("Sprite (Enemy Position 01)");
				var ep2 = GameObject.GetComponentInChild<UISprite>("Sprite (Enemy Position 02)");
				var ep3 = GameObject.GetComponentInChild<UISprite>("Sprite (Enemy Position 05)"); //they get roughly evenly distributed I hope
				firstEnemyPos = ep.transform.localPosition;
				enemyOffsetX = ep2.transform.localPosition - firstEnemyPos;
				enemyOffsetY = ep3.transform.localPosition - firstEnemyPos;

				//get the spot where the faction symbol thingy should go and put it there
				var fsp = GameObject.GetComponentInChild<UISprite>("Sprite (factionSymbol Position)");
				// The large symbol replaces its placeholder sprite, which is then hidden; without
				// the placeholder no large symbol is created.
				if (fsp != null) {
					factionSymbolObject = FactionSymbolTemplate.Create(GameObject, fsp.transform.localPosition, true);

					// Making the symbol a drag panel lets a drag that starts on it scroll the
					// list.
					NGUIUtils.MakeDragPanel(factionSymbolObject, NGUITools.FindInParents<UIScrollView>(gameObject));
					NGUITools.SetActive(fsp.gameObject, false);
				}

				//we need to create this one dynamically since the TGA size may vary depending on overlord
				var overlordSpot = GameObject.GetChildByName("Sprite (Overlord)").transform;
				// Created once per row at the placeholder's position and customized per player in
				// SetDetails.
				overlordFactionSymbol = FactionSymbolTemplate.Create(GameObject, overlordSpot.localPosition, false);
				NGUIUtils.MakeDragPanel(overlordFactionSymbol, NGUITools.FindInParents<UIScrollView>(gameObject));

				NGUITools.SetActive(overlordSpot.gameObject, false);



				// A single click selects this row; a double click also tries to open a
				// negotiation.
				EventListenerEx.Get(backgroundButton.gameObject).onClick += BackgroundClickHandler;
				EventListenerEx.Get(backgroundButton.gameObject).onDoubleClick += BackgroundDoubleClickHandler;

				EventListenerEx.Get(allyPageLeft).onClick += AllyPageLeftHandler;
				EventListenerEx.Get(allyPageRight).onClick += AllyPageRightHandler;
				EventListenerEx.Get(enemyPageLeft).onClick += EnemyPageLeftHandler;
				EventListenerEx.Get(enemyPageRight).onClick += EnemyPageRightHandler;

				

				// Must run after the grid measurements above have been read from these sprites.
				DestoryUnneededItems();
			}

			/// <summary>
			/// Destroys the five ally and five enemy placeholder sprites, since real symbols are
			/// created at computed positions instead.
			/// </summary>
			void DestoryUnneededItems() {
				//destroy enemy and ally
				var go = GameObject.GetChildByName("Sprite (Allies Position 01)");
				UnityEngine.Object.Destroy(go);
				go = GameObject.GetChildByName("Sprite (Allies Position 02)");
				UnityEngine.Object.Destroy(go);
				go = GameObject.GetChildByName("Sprite (Allies Position 03)");
				UnityEngine.Object.Destroy(go);
				go = GameObject.GetChildByName("Sprite (Allies Position 04)");
				UnityEngine.Object.Destroy(go);
				go = GameObject.GetChildByName("Sprite (Allies Position 05)");
				UnityEngine.Object.Destroy(go);

				var ego = GameObject.GetChildByName("Sprite (Enemy Position 01)");
				UnityEngine.Object.Destroy(ego);
				ego = GameObject.GetChildByName("Sprite (Enemy Position 02)");
				UnityEngine.Object.Destroy(ego);
				ego = GameObject.GetChildByName("Sprite (Enemy Position 03)");
				UnityEngine.Object.Destroy(ego);
				ego = GameObject.GetChildByName("Sprite (Enemy Position 04)");
				UnityEngine.Object.Destroy(ego);
				ego = GameObject.GetChildByName("Sprite (Enemy Position 05)");
				UnityEngine.Object.Destroy(ego);
			}




			/// <summary>
			/// Routes through the screen's static selection so that the previous row loses its
			/// highlight.
			/// </summary>
			void BackgroundClickHandler(GameObject go) {
				Sound2D.PlayUI("DefaultButton");
				SetSelectedFaction(this);
			}

			/// <summary>
			/// Opens a negotiation only when this row is the selected one and contact is allowed;
			/// any other double click plays the cancel sound.
			/// </summary>
			void BackgroundDoubleClickHandler(GameObject go) {
				if (selectedListItem.Faction == Faction && DipHelper.CanTalkTo(GameController.CurrentPlayer, selectedListItem.Faction)) {
					Sound2D.PlayUI("OpenNegotiation");
					OpenNegotiation(selectedListItem);
				} else {
					Sound2D.PlayUI("Cancel");
				}
			}

			/// <summary>
			/// The page handlers keep the page within 0 and the page count minus one; a click past
			/// either end does nothing and plays no sound.
			/// </summary>
			void AllyPageLeftHandler(GameObject go) {
				if (currentAllyPage != 0) {
					Sound2D.PlayUI("DefaultButton");
					currentAllyPage--;
					SetAllyIcons();
				}
			}

			void AllyPageRightHandler(GameObject go) {
				if (currentAllyPage < numAllyPages - 1) {
					Sound2D.PlayUI("DefaultButton");
					currentAllyPage++;
					SetAllyIcons();
				}
			}

			void EnemyPageLeftHandler(GameObject go) {
				if (currentEnemyPage != 0) {
					Sound2D.PlayUI("DefaultButton");
					currentEnemyPage--;
					SetEnemyIcons();
				}
			}

			void EnemyPageRightHandler(GameObject go) {
				if (currentEnemyPage < numEnemyPages - 1) {
					Sound2D.PlayUI("DefaultButton");
					currentEnemyPage++;
					SetEnemyIcons();
				}
			}

			/// <summary>
			/// Factory handed to the pool, adding a fresh DiplomacyListItem to each newly created
			/// row object.
			/// </summary>
			static ExpandableListItem CreateScript(GameObject go) {
				return go.AddComponent<DiplomacyListItem>();
			}

			/// <summary>
			/// Shows the given player in grid slot i, which must be below MAX_ENEMIES; the caller
			/// passes the index within the current page, so that always holds.
			/// </summary>
			void AddEnemyIcon(Player player, int i) {
				//These need to be created dynamically because we don't know the number of enemies
				if (enemyTemplates == null)
					enemyTemplates = new GameObject[MAX_ENEMIES];
				// Slot objects are built the first time a slot is used and then kept, so paging
				// only changes what they show.
				if (enemyTemplates[i] == null) {
					//create a new FactionSymbolTemplate, first position it, then copy the size and position
					//of the "enemy gradient" panel as a child to the parent of this
					var offset = firstEnemyPos + enemyOffsetX * (i % ICONS_PER_ROW);
					// Slot 5, for example, lands in column 5 % 4 = 1 of the second row.
					if (i >= ICONS_PER_ROW) {
						offset += enemyOffsetY;
					}

					var go = FactionSymbolTemplate.Create(gameObject, offset, false);
					NGUIUtils.MakeDragPanel(go, NGUITools.FindInParents<UIScrollView>(gameObject));
					enemyTemplates[i] = go;
				}

				// Reactivated on every call because ClearEnemyIcons hides all slots before a page
				// is drawn.
				NGUITools.SetActive(enemyTemplates[i], true);
				FactionSymbolTemplate.CustomizeSmall(enemyTemplates[i], player.SymbolSet, player == GameController.CurrentPlayer);
				FactionSymbolTemplate.SetStandardTooltip(enemyTemplates[i], player);
				FactionSymbolTemplate.EnableRelationshipHighlight(enemyTemplates[i], player, GameController.CurrentPlayer, false);
			}

			/// <summary>
			/// Same layout and caching as AddEnemyIcon, using the ally grid measurements and
			/// templates.
			/// </summary>
			void AddAllyIcon(Player player, int i) {
				//These need to be created dynamically because we don't know the number of allies
				if (allyTemplates == null)
					allyTemplates = new GameObject[MAX_ALLIES];
				if (allyTemplates[i] == null) {
					//create a new FactionSymbolTemplate, first position it, then copy the size and position
					//of the "ally gradient" panel as a child to the parent of this
					var offset = firstAllyPos + allyOffsetX * (i % ICONS_PER_ROW);
					if (i >= ICONS_PER_ROW) {
						offset += allyOffsetY;
					}
					var go = FactionSymbolTemplate.Create(gameObject, offset, false);
					NGUIUtils.MakeDragPanel(go, NGUITools.FindInParents<UIScrollView>(gameObject));
					allyTemplates[i] = go;
				}

				NGUITools.SetActive(allyTemplates[i], true);
				FactionSymbolTemplate.CustomizeSmall(allyTemplates[i], player.SymbolSet, player == GameController.CurrentPlayer);
				FactionSymbolTemplate.SetStandardTooltip(allyTemplates[i], player);
				FactionSymbolTemplate.EnableRelationshipHighlight(allyTemplates[i], player, GameController.CurrentPlayer, false);
			}

			/// <summary>
			/// Hides every created slot; slots that were never created are skipped, and nothing
			/// happens before the first icon is added.
			/// </summary>
			void ClearEnemyIcons() {
				if (enemyTemplates != null) {
					for (int j = 0; j < MAX_ENEMIES; j++) {
						if (enemyTemplates[j] != null)
							NGUITools.SetActive(enemyTemplates[j], false);
					}
				}
			}

			void ClearAllyIcons() {
				if (allyTemplates != null) {
					for (int j = 0; j < MAX_ALLIES; j++) {
						if (allyTemplates[j] != null)
							NGUITools.SetActive(allyTemplates[j], false);
					}
				}
			}



			/// <summary>
			/// Hides all ally slots, then shows the allies on the current page and updates the
			/// paging buttons.
			/// </summary>
			void SetAllyIcons() {
				ClearAllyIcons();

				var allyList = Faction.Relations.GetAllyList();

				int numPerPage = MAX_ENEMIES;

				numAllyPages = allyList.Count.DivideRoundingUp(numPerPage);

				//figure out which icons to display
				int startIndex = numPerPage * currentAllyPage;
				// For 11 allies on page 1, startIndex is 8 and endIndex is min(10, 15) = 10, so
				// slots 0 to 2 are filled; with no allies endIndex is -1 and the loop does not
				// run.
				int endIndex = Math.Min(allyList.Count - 1, startIndex + numPerPage - 1);

				for (int j = startIndex; j <= endIndex; j++) {
					AddAllyIcon(allyList[j], j - startIndex);
				}

				// The arrows are shown only when the list does not fit on one page.
				var enablePageButtons = allyList.Count > numPerPage;
				NGUITools.SetActive(allyPageLeft, enablePageButtons);
				NGUITools.SetActive(allyPageRight, enablePageButtons);

				SetAllyPageButtonState();
			}

			/// <summary>
			/// Same paging as SetAllyIcons, using the enemy list, slots and buttons.
			/// </summary>
			void SetEnemyIcons() {
				ClearEnemyIcons();

				var enemyList = Faction.Relations.GetEnemyList();

				int numPerPage = MAX_ENEMIES;

				numEnemyPages = enemyList.Count.DivideRoundingUp(numPerPage);

				//figure out which icons to display
				int startIndex = numPerPage * currentEnemyPage;
				// Clamps the last index to the list end, so a short last page fills only its first
				// slots.
				int endIndex = Math.Min(enemyList.Count - 1, startIndex + numPerPage - 1);

				for (int i = startIndex; i <= endIndex; i++) {
					AddEnemyIcon(enemyList[i], i - startIndex);
				}

				var enablePageButtons = enemyList.Count > numPerPage;
				NGUITools.SetActive(enemyPageLeft, enablePageButtons);
				NGUITools.SetActive(enemyPageRight, enablePageButtons);

				SetEnemyPageButtonState();
			}


			/// <summary>
			/// Disables left on the first page and right on the last page; with no pages at all,
			/// both are disabled.
			/// </summary>
			void SetEnemyPageButtonState() {
				//left is easy
				var leftButton = enemyPageLeft.GetComponent<UIButton>();

				if (currentEnemyPage == 0) {
					leftButton.isEnabled = false;
				} else if (!leftButton.isEnabled) {
					leftButton.isEnabled = true;
				}

				// True only when a page exists after the current one.
				var enableRight = currentEnemyPage < numEnemyPages - 1;
				var rightBUtton = enemyPageRight.GetComponent<UIButton>();

				if (!enableRight) {
					rightBUtton.isEnabled = false;
				} else if (!rightBUtton.isEnabled) {
					rightBUtton.isEnabled = true;
				}
			}

			void SetAllyPageButtonState() {
				//left is easy
				var leftButton = allyPageLeft.GetComponent<UIButton>();

				if (currentAllyPage == 0) {
					leftButton.isEnabled = false;
				} else if (!leftButton.isEnabled) {
					leftButton.isEnabled = true;
				}

				var enableRight = currentAllyPage < numAllyPages - 1;
				var rightBUtton = allyPageRight.GetComponent<UIButton>();

				if (!enableRight) {
					rightBUtton.isEnabled = false;
				} else if (rightBUtton.state == UIButtonColor.State.Disabled) {
					rightBUtton.isEnabled = true;
				}
			}


			/// <summary>
			/// Activates only the gradient passed in and hides the other four; any other value
			/// hides all of them.
			/// </summary>
			void SetGradient(GameObject gradient) {
				NGUITools.SetActive(enemyGradient, enemyGradient == gradient);
				NGUITools.SetActive(neutralGradient, neutralGradient == gradient);
				NGUITools.SetActive(allyGradient, allyGradient == gradient);
				NGUITools.SetActive(overlordGradient, overlordGradient == gradient);
				NGUITools.SetActive(emperorGradient, emperorGradient == gradient);
			}

			/// <summary>
			/// Activates only the icon passed in and hides the other two.
			/// </summary>
			void SetIcon(GameObject icon) {
				NGUITools.SetActive(atWarIcon, atWarIcon == icon);
				NGUITools.SetActive(neutralIcon, neutralIcon == icon);
				NGUITools.SetActive(allyIcon, allyIcon == icon);
			}
		}
	}
}
