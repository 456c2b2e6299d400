/*
 * Drives one full-screen diplomacy screen in four modes: a trade proposal the player builds for a
 * computer faction, a yes/no question, a one-way message, and a computer proposal the player
 * accepts, declines or counters. Each Open method stores its mode and data in static fields and
 * then changes screen. UIManager_ScreenOpening then builds the panels on first use, fills the
 * faction header and shows only what that mode needs; on a later screen change it hides them and
 * sets AIOfferResolved. In trade mode, clicking a side-list item copies it into currentNegotiation
 * and the centre table, and each edit re-runs item enabling, the propose button and the bead
 * balance.
 */
using System.Collections.Generic;
using System.Linq;
using Custom.NGUI;
using Neutronium;

using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels {
    // Several versions of a negotiation screen
    // For interacting with AI: PlayerInitiated
    // For yes/no questions from the and other people: 
    // For messages from AI without player response
    // For AI offers with a yes/no response
    internal static class NegotiationScreen {
        /// <summary>
        /// Count of bead sprites in the balance panel; bead indices run 0 to 9. The value is also
        /// passed to the amount spinners' increment and decrement helpers.
        /// </summary>
        private const int NUM_BEADS = 10;

        /// <summary>
        /// Cleared by OpenForThreadedAIOfferToPlayer and set again when the screen closes. Being
        /// volatile, a read from another thread sees the latest write.
        /// </summary>
        public static volatile bool AIOfferResolved;
        /// <summary>
        /// Filled by the accept, reject and counter handlers when answering a computer proposal,
        /// and reset to null when a threaded offer opens.
        /// </summary>
        public static CoreGame.Diplomacy.Response LastResponse;
        public static CoreGame.Diplomacy.Negotiation LastCompletedNegotiation;

        /// <summary>
        /// Negotiation is the player building a proposal, YesNo a question with a callback, Message
        /// text only, and AIProposal a computer offer answered with the response buttons.
        /// </summary>
        private enum Mode {
            Negotiation,
            YesNo,
            Message,
            AIProposal
        }

        /// <summary>
        /// Called with the player's yes or no. A non-null return replaces the speech bubble text;
        /// null keeps the current text.
        /// </summary>
        public delegate string QuestionResponseHandler(bool accepted);

        #region Panel instances
        /// <summary>
        /// initialized gates the one-time panel build in Initialize. open stops a second open from
        /// rebuilding the screen, and lets closing act only once.
        /// </summary>
        private static bool initialized;
        private static bool open;

        /// <summary>
        /// Prefab panels loaded once by LoadPrefabPanels and kept for the rest of the game;
        /// EnablePanels and the mode logic only toggle their active state.
        /// </summary>
        private static GameObject titlePanel;
        private static GameObject balancePanel;
        private static GameObject offerPanel;
        private static GameObject tradeItemsSlidingPanel;
        private static GameObject speechPanel;
        private static GameObject offerButtonPanel;
        private static GameObject responseButtonPanel;
        private static GameObject newOfferButtonPanel;

        // Top panel elements
        private static UILabel otherFactionLabel;
        /// <summary>
        /// The relationship word (hostile, friendly or neutral) chosen in SetNonPlayerData.
        /// </summary>
        private static UILabel otherFactionRelationshipLabel;
        private static UISprite otherFactionPositionSprite;
        private static GameObject otherFactionTopSymbol;

        // Values for trade
        private static GameObject offerItemsScrollPanel;
        private static GameObject demandItemsScrollPanel;
        private static UITable offerItemsTable;
        private static UITable demandItemsTable;

        // Trade items for discussion
        private static GameObject tradeItemsScrollPanel;
        private static UITable tradeItemsTable;
        private static UILabel tradeWeOfferLabel;
        private static UILabel tradeTheyOffLabel;
        private static NegotiationHeaderItem demandTradeHeader;
        private static NegotiationHeaderItem offerTradeHeader;
        private static GameObject otherFactionOfferSymbol;
        private static GameObject ourFactionOfferSymbol;

        // General messages
        private static GameObject messagePanel;
        private static UILabel msgPlayerName;
        private static UILabel msgTitleLabel;
        private static UILabel msgBodyLabel;

        /// <summary>
        /// Buttons inside responseButtonPanel. The counter button is hidden for yes/no questions
        /// and shown for computer proposals.
        /// </summary>
        private static UIButton counterOfferButton;
        private static UIButton rejectButton;        // Reject
        private static UIButton acceptButton;        // Accept

        // Template objects
        private static GameObject offerItemTemplate;
        /// <summary>
        /// Template rows cloned for the side lists (items and category headings) and for the centre
        /// trade table (items and offer/demand headers).
        /// </summary>
        private static GameObject offerHeadingTemplate;
        private static GameObject tradeItemTemplate;
        private static GameObject tradeHeaderTemplate;
        #endregion

        // Sate for this screen instance
        private static CoreGame.Players.Player nonPlayerFaction;
        /// <summary>
        /// The mode and the speech, message and handler fields below are written by the Open
        /// methods before the screen change, because UIManager_ScreenOpening reads them to build
        /// the screen.
        /// </summary>
        private static Mode currentMode;
        private static string speechBubbleText;
        private static string messageText;
        private static string messageTitle;
        private static QuestionResponseHandler responseHandler;
        private static CoreGame.Players.Player targetPlayer;

        // Active negotiation
        private static Negotiation currentNegotiation;
        /// <summary>
        /// How many beads are currently slid to the right, from 0 to NUM_BEADS. ChangeBeadSprites
        /// moves only the difference between this and the new count.
        /// </summary>
        private static int currentBeadsToRight = 0;
        private static UISprite[] beadSprites = new UISprite[NUM_BEADS];

        /// <summary>
        /// Rows in the left (offer) and right (demand) side lists, kept so EnableDisableItems can
        /// re-check each one after the negotiation changes.
        /// </summary>
        private static List<PotentialOfferItem> offerItems = new List<PotentialOfferItem>();
        private static List<PotentialOfferItem> demandItems = new List<PotentialOfferItem>();


        /// <summary>
        /// Hooks the screen-change event. Nothing in this class opens correctly until this has run.
        /// </summary>
        public static void Start() {
            LinkToEvents();
        }

        /// <summary>
        /// Ignored while the screen is already open. Unlike the other Open methods, it sends the
        /// player back to the diplomacy screen on close rather than to the screen that was showing.
        /// </summary>
        public static void OpenForPlayerAINegotiation(CoreGame.Players.Player otherPlayer) {
            if (!open) {
                FullScreenCommon.OneTimeNextScreen = UIManager.Screen.Diplomacy;

                // The question and message fields are nulled so text left over from an earlier
                // message mode cannot appear in a trade.
                nonPlayerFaction = otherPlayer;
                currentMode = Mode.Negotiation;

                speechBubbleText = null;
                messageTitle = null;
                messageText = null;
                responseHandler = null;
                targetPlayer = null;

                // This change reaches UIManager_ScreenOpening, which builds the trade view for
                // Mode.Negotiation.
                UIManager.ChangeScreen(UIManager.Screen.Negotiation);

                StackDisplay.Close();
                LeaderDisplay.Close();

                // Shown for the current player and the other faction; OpenForAIOfferToPlayer
                // passes the proposer and the listener instead.
                DipHelper.ShowContacted(GameController.CurrentPlayer, otherPlayer);
            }
        }

        /// <summary>
        /// Has no open guard. The handler runs when the player presses accept or reject, and its
        /// return becomes the speech text.
        /// </summary>
        public static void OpenForYesNoOffer(CoreGame.Players.Player sendingPlayer, string translatedSpeech, string translatedTitle, string translatedMsg,
                                             CoreGame.Players.Player pTarget, QuestionResponseHandler handler) {
            // Closing returns to whatever screen was showing when the question arrived.
            FullScreenCommon.OneTimeNextScreen = UIManager.CurrentScreen;

            nonPlayerFaction = sendingPlayer;
            currentMode = Mode.YesNo;
            speechBubbleText = translatedSpeech;
            messageTitle = translatedTitle;
            messageText = translatedMsg;
            responseHandler = handler;
            targetPlayer = pTarget;

            UIManager.ChangeScreen(UIManager.Screen.Negotiation);

            StackDisplay.Close();
            LeaderDisplay.Close();
        }

        /// <summary>
        /// Same as OpenForYesNoOffer, but the handler is cleared and no response buttons are shown.
        /// The player can only read and close.
        /// </summary>
        public static void OpenForMessage(CoreGame.Players.Player sendingPlayer, string translatedSpeech, string translatedTitle, string translatedMsg, CoreGame.Players.Player pTarget) {
            FullScreenCommon.OneTimeNextScreen = UIManager.CurrentScreen;

            nonPlayerFaction = sendingPlayer;
            currentMode = Mode.Message;
            speechBubbleText = translatedSpeech;
            messageTitle = translatedTitle;
            messageText = translatedMsg;
            targetPlayer = pTarget;
            responseHandler = null;

            UIManager.ChangeScreen(UIManager.Screen.Negotiation);

            StackDisplay.Close();
            LeaderDisplay.Close();

            DipHelper.ShowContacted(GameController.CurrentPlayer, sendingPlayer);
        }


        /// <summary>
        /// Takes object so it can be queued through AppController.InvokeOnMainThread. The argument
        /// must be a Negotiation: the 'as' cast gives null otherwise, and Proposer access then
        /// throws.
        /// </summary>
        public static void OpenForAIOfferToPlayer(object negObject) {
            var negotiation = negObject as Negotiation;

            // The proposer is the computer faction shown, and currentNegotiation becomes the offer
            // that the accept, reject and counter buttons act on.
            FullScreenCommon.OneTimeNextScreen = UIManager.CurrentScreen;

            nonPlayerFaction = negotiation.Proposer;
            currentMode = Mode.AIProposal;
            currentNegotiation = negotiation;

            UIManager.ChangeScreen(UIManager.Screen.Negotiation);

            StackDisplay.Close();
            LeaderDisplay.Close();

            DipHelper.ShowContacted(negotiation.Proposer, negotiation.Listener);
        }

        /// <summary>
        /// Entry point for code off the main thread. The shared result fields are reset here,
        /// before the open is queued, so a reader does not see the previous offer's answer.
        /// </summary>
        public static void OpenForThreadedAIOfferToPlayer(Negotiation neg) {
            AIOfferResolved = false;
            LastResponse = null;
            LastCompletedNegotiation = null;

            // Defers the real open to the main thread; the caller returns straight away.
            AppController.InvokeOnMainThread(OpenForAIOfferToPlayer, neg);
        }

        /// <summary>
        /// Safe to call only once. Each call adds another subscription, so the open and close logic
        /// would run twice per screen change.
        /// </summary>
        public static void LinkToEvents() {
            UIManager.ScreenOpening += UIManager_ScreenOpening;

        }

        #region Lazy Initialization

        /// <summary>
        /// Order matters: FindComponents searches the panels that LoadPrefabPanels attaches,
        /// TranslateText writes to labels FindComponents found, and AddEventHandlers wires buttons
        /// found there too.
        /// </summary>
        private static void Initialize() {
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();

            initialized = true;
        }

        /// <summary>
        /// Resolves every widget by child name under the loaded panels. The placeholder faction
        /// sprites are replaced by live symbol objects at the same positions and then hidden.
        /// </summary>
        private static void FindComponents() {
            otherFactionLabel = ObjectHelper.GetComponentInChild<UILabel>(titlePanel, "Label (Faction)", true);
            otherFactionRelationshipLabel = ObjectHelper.GetComponentInChild<UILabel>(titlePanel, "Label (Status)", true);

            otherFactionPositionSprite = ObjectHelper.GetComponentInChild<UISprite>(titlePanel, "Sprite (FactionSymbol)", true);
            // Built at the placeholder sprite's local position. The anchors copied below keep it
            // following the same layout as the sprite it replaces.
            otherFactionTopSymbol = FactionSymbolTemplate.Create(titlePanel, otherFactionPositionSprite.transform.localPosition, true);
            // Make sure it's using the same layout relationships as the other symbols
            UIWidget otherSymbolWidget = otherFactionTopSymbol.AddComponent<UIWidget>();
            otherSymbolWidget.leftAnchor = otherFactionPositionSprite.leftAnchor;
            otherSymbolWidget.rightAnchor = otherFactionPositionSprite.rightAnchor;
            otherSymbolWidget.topAnchor = otherFactionPositionSprite.topAnchor;
            otherSymbolWidget.bottomAnchor = otherFactionPositionSprite.bottomAnchor;

            // The placeholder is hidden only after its position and anchors have been copied.
            NGUITools.SetActive(otherFactionPositionSprite.gameObject, false);

            // The two side lists: the left holds what the player can offer, the right what can be
            // demanded.
            offerItemsScrollPanel = ObjectHelper.GetChildByName(tradeItemsSlidingPanel, "Trade Scroll SidePanel Left", true);
            demandItemsScrollPanel = ObjectHelper.GetChildByName(tradeItemsSlidingPanel, "Trade Scroll SidePanel Right", true);
            offerItemsTable = ObjectHelper.GetComponentInChild<UITable>(offerItemsScrollPanel, true);
            demandItemsTable = ObjectHelper.GetComponentInChild<UITable>(demandItemsScrollPanel, true);

            tradeItemsScrollPanel = ObjectHelper.GetChildByName(offerPanel, "Trade Scroll Panel", true);
            tradeItemsTable = ObjectHelper.GetComponentInChild<UITable>(tradeItemsScrollPanel, true);
            // Alphabetic sorting orders rows by GameObject name. ShowTradeItems and AddItemToOffer
            // rely on this with their A, B, C and D prefixes.
            tradeItemsTable.sorting = UITable.Sorting.Alphabetic;

            tradeWeOfferLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsTable.gameObject, "Label (We Give)", true);
            // Detached from the table so the ClearTable call at the end, which destroys the
            // table's plain children, leaves these labels alive for TranslateText.
            tradeWeOfferLabel.transform.parent = null;
            tradeTheyOffLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsTable.gameObject, "Label (They Give)", true);
            tradeTheyOffLabel.transform.parent = null;

            UISprite theirSymbol = ObjectHelper.GetComponentInChild<UISprite>(offerPanel, "Sprite (FactionSymbolThem)", true);
            UISprite ourSymbol = ObjectHelper.GetComponentInChild<UISprite>(offerPanel, "Sprite (FactionSymbolYou)", true);

            // Live symbol objects created at the two placeholder positions in the offer panel;
            // SetNonPlayerData and ShowMessage customize them later.
            otherFactionOfferSymbol = FactionSymbolTemplate.Create(offerPanel, theirSymbol.transform.localPosition, true);
            ourFactionOfferSymbol = FactionSymbolTemplate.Create(offerPanel, ourSymbol.transform.localPosition, true);

            NGUITools.SetActive(ourSymbol.gameObject, false);
            NGUITools.SetActive(theirSymbol.gameObject, false);

            acceptButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Accept", true);
            rejectButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Decline", true);
            counterOfferButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Counter", true);

            // One sprite per bead, index 0 to 9 matching the sprite name order. ChangeBeadSprites
            // and ResetBeads index this array.
            beadSprites[0] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_01", true);
            beadSprites[1] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_02", true);
            beadSprites[2] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_03", true);
            beadSprites[3] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_04", true);
            beadSprites[4] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_05", true);
            beadSprites[5] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_06", true);
            beadSprites[6] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_07", true);
            beadSprites[7] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_08", true);
            beadSprites[8] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_09", true);
            beadSprites[9] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_10", true);

            messagePanel = ObjectHelper.GetChildByName(offerPanel, "Text Panel", true);
            msgPlayerName = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Player Name", true);
            msgTitleLabel = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Message Title", true);
            msgBodyLabel = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Message Text", true);

            // Clears the rows present in the prefab at design time. destroy is true so plain
            // children are destroyed, not just detached as in later clears.
            ClearTable(offerItemsTable, true);
            ClearTable(demandItemsTable, true);
            ClearTable(tradeItemsTable, true);
        }

        /// <summary>
        /// Each panel comes from the same diplomacy prefab and is attached with its own screen
        /// anchor: bottom, top or centre.
        /// </summary>
        private static void LoadPrefabPanels() {
            const string DIP_TRADE = "UI/Panels/UI_FullScreenDiplomacyTrade";

            balancePanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_BottomTradeBalance", CreateHUD.anchor_BC);
            titlePanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TopTitleTrade", CreateHUD.anchor_TC);
            offerPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeCenter", CreateHUD.anchor_BC);
            tradeItemsSlidingPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeSide", CreateHUD.anchor_BC);
            speechPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeSpeechBox", CreateHUD.anchor_CC);
            offerButtonPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeProposeButton", CreateHUD.anchor_BC);
            responseButtonPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeCounterOfferButton", CreateHUD.anchor_BC);
            newOfferButtonPanel = CreateHUD.LoadAndAttachPanel(DIP_TRADE, "Panel_TradeNewOfferButton", CreateHUD.anchor_BC);

            const string OFFER_ITEMS_TEMPLATE = "UI/Panels/UI_FullScreenDiplomacyTradeItems_Template/Panel_TradeItemsSegment";

            // Each template panel is loaded once, and only the named child row is kept as the
            // clone source for the list items.
            GameObject template = CreateHUD.LoadTemplatePanel(OFFER_ITEMS_TEMPLATE);
            offerItemTemplate = ObjectHelper.GetChildByName(template, "Dummy TradeItemsSegment", true);

            const string OFFER_HEADING_TEMPLATE = "UI/Panels/UI_FullScreenDiplomacyTradeItems_Template/Panel_TradeItemsTitleSegment";

            template = CreateHUD.LoadTemplatePanel(OFFER_HEADING_TEMPLATE);
            offerHeadingTemplate = ObjectHelper.GetChildByName(template, "Dummy TradeItemsTitleSegment", true);

            const string DIP_ITEM = "UI/Panels/UI_DiplomacyOfferItems_Template/Panel_OfferItemsTemplate";

            template = CreateHUD.LoadTemplatePanel(DIP_ITEM);
            tradeItemTemplate = ObjectHelper.GetChildByName(template, "Dummy_OfferItemsTemplate", true);

            const string DIP_HEADER = "UI/Panels/UI_DiplomacyOfferItems_Template/Panel_OfferWeOrTheyTemplate";

            template = CreateHUD.LoadTemplatePanel(DIP_HEADER);
            tradeHeaderTemplate = ObjectHelper.GetChildByName(template, "Dummy_OfferWeOrTheyTemplate", true);
        }

        /// <summary>
        /// Fills the fixed labels once. Rows and headers built later get their text when they are
        /// allocated.
        /// </summary>
        private static void TranslateText() {
            UILabel label = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsSlidingPanel, "Label (Give)", true);
            label.text = TextManager.Translate("NEG Offer Items");
            label = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsSlidingPanel, "Label (They Give)", true);
            label.text = TextManager.Translate("NEG Demand Items");
            label = ObjectHelper.GetComponentInChild<UILabel>(offerButtonPanel, "Label (Propose)", true);
            label.text = TextManager.Translate("NEG Propose");
            label = ObjectHelper.GetComponentInChild<UILabel>(newOfferButtonPanel, "Label (NewOffer)", true);
            label.text = TextManager.Translate("NEG New Proposal");

            // These labels were detached in FindComponents and keep the text set here.
            tradeWeOfferLabel.text = TextManager.Translate("NEG Trade We Offer");
            tradeTheyOffLabel.text = TextManager.Translate("NEG Trade They Offer");
        }

        /// <summary>
        /// Propose and new-offer belong to trade mode. Accept, reject and counter are shared by
        /// yes/no questions and computer proposals; the handlers branch on currentMode.
        /// </summary>
        private static void AddEventHandlers() {
            UIButton proposeButton = ObjectHelper.GetComponentInChild<UIButton>(offerButtonPanel, "Image Button Propose", true);
            EventListenerEx.Get(proposeButton.gameObject).onClick += ProposeButtonHandler;
            UIButton newOfferButton = ObjectHelper.GetComponentInChild<UIButton>(newOfferButtonPanel, "Image Button NewOffer", true);
            EventListenerEx.Get(newOfferButton.gameObject).onClick += NewOfferButtonHandler;

            EventListenerEx.Get(acceptButton.gameObject).onClick += AcceptOfferButtonHandler;
            EventListenerEx.Get(rejectButton.gameObject).onClick += RejectOfferButtonHandler;
            EventListenerEx.Get(counterOfferButton.gameObject).onClick += CounterOfferButtonHandler;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles every screen change. A change to the negotiation screen builds and shows this
        /// screen if it is not open; any other change closes it if open.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next) {
            // Tested against UIManager.NextScreen rather than the argument; the closing branch
            // uses the argument.
            if (UIManager.NextScreen == UIManager.Screen.Negotiation) {
                if (!open) {
                    // The panels are loaded only on the first open, so the startup cost is paid
                    // only when diplomacy is used.
                    if (!initialized)
                        Initialize();

                    // Faction header and picture first, then EnablePanels resets every optional
                    // panel to hidden before the mode shows its own.
                    SetNonPlayerData();
                    EnablePanels(true);
                    switch (currentMode) {
                        // A fresh proposal with the player as proposer, greeted by the other
                        // faction.
                        case Mode.Negotiation:
                            InitForNewOffer();
                            string greeting = DipSpeech.GetGreetings(nonPlayerFaction, GameController.CurrentPlayer);
                            SetSpeechText(greeting);
                            break;

                        // The close button stays disabled until YesNoResoloved re-enables it, so
                        // the player must answer.
                        case Mode.YesNo:
                            ShowMessage();
                            EnableYesNo();
                            FullScreenCommon.EnableCloseButton(false);

                            SetSpeechText(speechBubbleText);
                            break;

                        case Mode.Message:
                            ShowMessage();
                            SetSpeechText(speechBubbleText);
                            break;

                        // EnableYesNo hides the counter button, so it is turned back on
                        // afterwards; the order of these two calls matters.
                        case Mode.AIProposal:
                            SetOfferDetails();

                            SetSpeechText(currentNegotiation.Message);
                            EnableYesNo();
                            NGUITools.SetActive(counterOfferButton.gameObject, true);
                            FullScreenCommon.EnableCloseButton(false);
                            break;
                    }

                    // The map stays off while the screen is open; it is turned back on only when
                    // closing to the game or settlement screen.
                    UIManager.MapDisplayEnabled = false;
                    open = true;
                }
            } else {
                // Any close, however it happens, marks a pending computer offer as resolved, so a
                // thread waiting on AIOfferResolved is released even if the player never answered.
                if (open) {
                    EnablePanels(false);
                    if (next == UIManager.Screen.Game || next == UIManager.Screen.Settlement)
                        UIManager.MapDisplayEnabled = true;

                    open = false;
                    AIOfferResolved = true;
                }
            }
        }

        /// <summary>
        /// Sends the built proposal to the other faction's AI and acts on its answer. Each branch
        /// hides the proposal panels at the end, leaving the speech bubble with the reply.
        /// </summary>
        private static void ProposeButtonHandler(GameObject go) {
            // Sending/presenting the response
            CoreGame.Diplomacy.Response res = nonPlayerFaction.AIPlayer.AIRelations.RespondToOffer(currentNegotiation);

            // The AI's reply text is shown whatever the answer.
            SetSpeechText(res.Message);

            // Accepted: the deal is concluded, the lists are emptied and the side panel slides
            // away; the new-offer button lets the player start over.
            if (res.Answer == CoreGame.Diplomacy.Response.ResponseType.Accept) {
                Sound2D.PlayUI("Diplomatic Offer Accepted");
                currentNegotiation.Conclude(true);
                // The new-offer button is shown here and after a decline, but not after End, which
                // leaves the player only the close button.
                NGUITools.SetActive(newOfferButtonPanel, true);
                ClearOfferAndItems();
                SlideOfferItemsOff();
                currentNegotiation = null;

                // Concluding can move money and stats, so the HUD is refreshed after an accepted
                // deal.
                CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
                CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);
            } else if (res.Answer == CoreGame.Diplomacy.Response.ResponseType.Decline || res.Answer == CoreGame.Diplomacy.Response.ResponseType.End) {
                Sound2D.PlayUI("Diplomatic Offer Rejected");
                currentNegotiation.Conclude(false);
                if (res.Answer != CoreGame.Diplomacy.Response.ResponseType.End)
                    NGUITools.SetActive(newOfferButtonPanel, true);
                ClearOfferAndItems();
                SlideOfferItemsOff();
                currentNegotiation = null;
            } else { // res == Response.ResponseType.Counter
                // A counter: the computer's version becomes the negotiation on the table and the
                // response buttons appear, so the accept, reject and counter handlers act on it
                // next.
                Sound2D.PlayUI("Diplomatic Offer Countered");

                NGUITools.SetActive(responseButtonPanel, true);
                ClearOfferAndItems();
                SlideOfferItemsOff();
                // The response buttons now answer the computer's counter-offer.
                currentMode = Mode.AIProposal;
                currentNegotiation = res.CounterOffer;
            }

            // Runs for all three answers: the proposal view and balance stay hidden until a new
            // offer or counter rebuilds them.
            NGUITools.SetActive(offerButtonPanel, false);
            NGUITools.SetActive(offerPanel, false);
            NGUITools.SetActive(balancePanel, false);
        }

        /// <summary>
        /// Starts a fresh proposal after an accepted or declined one, with a different greeting
        /// than the first open.
        /// </summary>
        private static void NewOfferButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");

            NGUITools.SetActive(newOfferButtonPanel, false);
            InitForNewOffer();

            string greeting = DipSpeech.GetNewOfferText(nonPlayerFaction, GameController.CurrentPlayer);
            SetSpeechText(greeting);
        }

        /// <summary>
        /// The same button answers a yes/no question or a computer proposal. In any other mode a
        /// click does nothing.
        /// </summary>
        private static void AcceptOfferButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");

            // The handler may be null; the speech bubble then keeps its text.
            if (currentMode == Mode.YesNo) {
                string s = null;
                if (responseHandler != null)
                    s = responseHandler(true);

                YesNoResoloved(s);
            } else if (currentMode == Mode.AIProposal) {
                // The answer is stored before Conclude, so the shared fields are set whether or
                // not concluding changes the negotiation.
                LastResponse = new CoreGame.Diplomacy.Response(CoreGame.Diplomacy.Response.ResponseType.Accept, string.Empty);
                LastCompletedNegotiation = currentNegotiation;
                
                currentNegotiation.Conclude(true);

                CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
                CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);

                // currentNegotiation is still the concluded offer here and is not cleared, so the
                // reply text can be built from it.
                OnAIOfferResoloved(DipSpeech.ResponseToAcceptedOff(currentNegotiation));
            }
        }

        /// <summary>
        /// Mirrors AcceptOfferButtonHandler with a false answer. Declining changes nothing, so the
        /// HUD is not refreshed.
        /// </summary>
        private static void RejectOfferButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");

            if (currentMode == Mode.YesNo) {
                string s = null;
                if (responseHandler != null)
                    s = responseHandler(false);

                YesNoResoloved(s);
            } else if (currentMode == Mode.AIProposal) {
                // Only the answer type differs from the accept path; the reply text comes from the
                // declined-offer speech.
                LastResponse = new CoreGame.Diplomacy.Response(CoreGame.Diplomacy.Response.ResponseType.Decline, string.Empty);
                LastCompletedNegotiation = currentNegotiation;
                currentNegotiation.Conclude(false);

                OnAIOfferResoloved(DipSpeech.ResponseToDeclinedOffer(currentNegotiation));
            }
        }

        /// <summary>
        /// The counter-offer is the offer on the table with the sides swapped. The thread that sent
        /// a computer offer reads it as the answer. The player then changes it as a new offer and
        /// proposes it, and the computer answers it as any proposal.
        /// </summary>
        private static void CounterOfferButtonHandler(GameObject go) {
            // Shown only in AIProposal mode, so currentNegotiation is the computer's offer here.
            Sound2D.PlayUI("DefaultButton");

            // The counter is built before anything is cleared, because the copy needs the offer
            // that is still on the table.
            Negotiation counter = new Negotiation(currentNegotiation);
            LastResponse = new CoreGame.Diplomacy.Response(counter, string.Empty);
            LastCompletedNegotiation = currentNegotiation;
            // Closes the offer round, enabling the close button and hiding the response buttons,
            // before the screen switches into trade editing.
            OnAIOfferResoloved(DipSpeech.GetNewOfferText(nonPlayerFaction, GameController.CurrentPlayer));

            // The mode is switched before UpdateDealBalance runs at the end, because the balance
            // is shown only in Negotiation mode.
            currentMode = Mode.Negotiation;
            SlideOfferItemsOn();
            // Clearing drops the old rows and resets the header fields, so ShowTradeItems below
            // makes new headers.
            ClearOfferAndItems();
            // The counter must be current before the side lists are built, because SetOfferItems
            // and SetDemandItems read currentNegotiation.
            currentNegotiation = counter;
            SetOfferItems();
            SetDemandItems();

            // The player now proposes, so the items given sit under the offer heading, as
            // AddItemToOffer places them.
            ShowTradeItems(counter.ItemsOffered, counter.ItemsDemanded, true);

            // Runs after both side lists and the trade table are filled, so items already in the
            // counter can disable their conflicting rows.
            EnableDisableItems();
            NGUITools.SetActive(offerPanel, true);
            // The propose button appears only when the counter still has items.
            NGUITools.SetActive(offerButtonPanel, counter.HasItems);
            UpdateDealBalance();
        }
        #endregion

        #region Table management
        /// <summary>
        /// ExpandableListItem rows are released through their scripts. Plain children are destroyed
        /// when destroy is true and otherwise only unparented, which removes them from the table's
        /// layout.
        /// </summary>
        private static void ClearTable(UITable table, bool destroy) {
            // The children are listed first and then removed, so the loop does not walk a
            // hierarchy it is changing.
            var trash = ObjectHelper.GetListOfChildren(table.gameObject, false);

            foreach (GameObject child in trash) {
                ExpandableListItem script = child.GetComponent<ExpandableListItem>();

                if (script != null)
                    script.Release();   // The item scripts know how to recycle their GameObjects
                else if (destroy)
                    UnityEngine.Object.Destroy(child);
                else
                    child.transform.parent = null;
            }
        }
        #endregion

        #region Trade Setup

        /// <summary>
        /// Shows a computer proposal in the centre table in place of any message, with the balance
        /// hidden because the mode is AIProposal.
        /// </summary>
        private static void SetOfferDetails() {
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(tradeItemsTable.gameObject, true);

            // Plain children are only detached, not destroyed.
            ClearTable(tradeItemsTable, false);

            Negotiation nt = currentNegotiation;

            // When the computer proposes, its demands are what the player gives. For that reason
            // ItemsDemanded appears under the player's offer heading, with the A and B names, and
            // the reverse for ItemsOffered. Items in a computer proposal are shown read-only. The
            // amount spinners, input and delete button are hidden.
            ShowTradeItems(nt.ItemsDemanded, nt.ItemsOffered, false);

            // UpdateDealBalance runs in AIProposal mode, so it hides the balance panel and moves
            // the beads back to zero.
            NGUITools.SetActive(offerPanel, true);

            UpdateDealBalance();
        }

        /// <summary>
        /// Lays out the trade table: the items given under the offer heading (A, B names), the items
        /// asked for under the demand heading (C, D names); a heading only where it has items.
        /// </summary>
        private static void ShowTradeItems(IEnumerable<NegotiationItem> given, IEnumerable<NegotiationItem> asked, bool editable) {
            // Each section gets its heading only if it has items. The names make alphabetic
            // sorting place A before B before C before D, so each heading sits above its rows and
            // the offer section comes first.
            if (given.Any()) {
                offerTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                offerTradeHeader.SetText(TextManager.Translate("NEG Offer Items"));
                // The header is also kept in offerTradeHeader, so a later AddItemToOffer adds to
                // this section without making a second heading.
                offerTradeHeader.GameObject.name = "A Negotiation Header";

                foreach (NegotiationItem nit in given) {
                    ActualOfferItem actualOfferItem = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
                    actualOfferItem.SetDetails(nit, editable);
                    // All items in a section share one name, so the sort keeps them after their
                    // heading and before the next section.
                    actualOfferItem.GameObject.name = "B Negotiation Item";
                }
            }

            // editable decides whether the amount spinner, input and delete button show; see
            // ActualOfferItem.SetDetails.
            if (asked.Any()) {
                demandTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                demandTradeHeader.SetText(TextManager.Translate("NEG Demand Items"));
                demandTradeHeader.GameObject.name = "C Negotiation Header";

                foreach (NegotiationItem nit in asked) {
                    ActualOfferItem actualOfferItem = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
                    actualOfferItem.SetDetails(nit, editable);
                    actualOfferItem.GameObject.name = "D Negotiation Item";
                }
            }
        }

        /// <summary>
        /// Builds an empty proposal from the current player to the other faction and fills both
        /// side lists with what each side could put in it.
        /// </summary>
        private static void InitForNewOffer() {
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(tradeItemsTable.gameObject, true);

            SlideOfferItemsOn();
            // Old rows are cleared before the new negotiation exists; the lists below read the new
            // one.
            ClearOfferAndItems();
            // The current player is the proposer, which UpdateDealBalance uses to decide whether
            // to flip the bead balance.
            currentNegotiation = new Negotiation(GameController.CurrentPlayer, nonPlayerFaction);
            SetOfferItems();
            SetDemandItems();
            // Enabling needs both lists filled and currentNegotiation set, so it comes last.
            EnableDisableItems();

            NGUITools.SetActive(offerPanel, true);

            UpdateDealBalance();
        }

        /// <summary>
        /// Empties the three tables and both row lists. Header fields are nulled so the next added
        /// item creates its section heading again.
        /// </summary>
        private static void ClearOfferAndItems() {
            ClearTable(offerItemsTable, false);
            ClearTable(demandItemsTable, false);

            ClearTable(tradeItemsTable, false);

            // The header objects were released with the trade table; these references would
            // otherwise point at rows no longer in the table.
            offerTradeHeader = null;
            demandTradeHeader = null;

            offerItems.Clear();
            demandItems.Clear();
        }
        
        /// <summary>
        /// The local demandItems shadows the static list of the same name, which is reached as
        /// NegotiationScreen.demandItems. That list is not cleared here; callers empty it through
        /// ClearOfferAndItems first.
        /// </summary>
        private static void SetDemandItems() {
            // In case there are more than can be seen at once
            UIScrollView scrollView = demandItemsScrollPanel.GetComponent<UIScrollView>();
            scrollView.ResetPosition();

            // Prep the items to be ordered into headings
            List<OfferItemBase> demandItems = OfferHelper.GetDemandableItems(currentNegotiation);
            // categories[i] is the category of item i, so both loops below can test by index.
            List<OfferCategories> categories = new List<OfferCategories>(demandItems.Count);

            foreach (var oi in demandItems)
                categories.Add(GetCategory(oi));

            // Start with the non-categorized items
            for (int i = 0; i < demandItems.Count; i++) {
                // Items of no category come first, without a heading. Example: categories None,
                // Payments, None give items 0 and 2 first, then a Payments heading with item 1.
                if (categories[i] != OfferCategories.None) continue;
                PotentialOfferItem pi = AddOfferItemToTable(demandItems[i], null, demandItemsTable);
                NegotiationScreen.demandItems.Add(pi);
            }

            // Now add the others with headings
            for (OfferCategories heading = OfferCategories.First; heading < OfferCategories.Num; heading++) {
                // Are there any items in this category?
                if (!categories.Contains(heading))
                    continue;

                // Make the heading
                PotentialOfferItem pi = PotentialOfferItem.Allocate(offerHeadingTemplate, demandItemsTable);
                // A heading is made only for a category that has at least one item, and is filled
                // right away with every item of that category.
                pi.SetDetails(TextManager.Translate(GetHeaderName(heading)));

                for (int i = 0; i < demandItems.Count; i++) {
                    if (categories[i] != heading) continue;
                    PotentialOfferItem item = AddOfferItemToTable(demandItems[i], pi, demandItemsTable);
                    NegotiationScreen.demandItems.Add(item);
                }
            }

            // Reposition lays out the new rows, and the scroll view is reset again so the list
            // starts at its top.
            demandItemsTable.Reposition();
            demandItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Same layout as SetDemandItems for the left list: uncategorized items first, then one
        /// heading per category in enum order with its items.
        /// </summary>
        private static void SetOfferItems() {
            // In case there are more than can be seen at once
            offerItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            // Cleared here as well as by ClearOfferAndItems.
            offerItems.Clear();

            // Prep the items to be ordered into headings
            List<OfferItemBase> offerItemss = OfferHelper.GetOfferableableItems(currentNegotiation, true);
            // Example: categories Payments, Agreements, Payments give a Payments heading with
            // items 0 and 2, then an Agreements heading with item 1.
            List<OfferCategories> categories = new List<OfferCategories>(offerItemss.Count);

            foreach (var oi in offerItemss)
                categories.Add(GetCategory(oi));

            // Start with the non-categorized items
            for (int i = 0; i < offerItemss.Count; i++) {
                if (categories[i] != OfferCategories.None) continue;
                PotentialOfferItem pi = AddOfferItemToTable(offerItemss[i], null, offerItemsTable);
                offerItems.Add(pi);
            }

            // Now add the others with headings
            for (OfferCategories heading = OfferCategories.First; heading < OfferCategories.Num; heading++) {
                // Are there any items in this category?
                if (!categories.Contains(heading))
                    continue;

                // Make the heading
                PotentialOfferItem pi = PotentialOfferItem.Allocate(offerHeadingTemplate, offerItemsTable);
                pi.SetDetails(TextManager.Translate(GetHeaderName(heading)));

                for (int i = 0; i < offerItemss.Count; i++) {
                    if (categories[i] != heading) continue;
                    PotentialOfferItem item = AddOfferItemToTable(offerItemss[i], pi, offerItemsTable);
                    offerItems.Add(item);
                }
            }

            // Lays out the new rows, then scrolls back to the top.
            offerItemsTable.Reposition();
            offerItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Heading order in the side lists follows this enum. First aliases Peace, so a loop from
        /// First to before Num covers the five real categories and skips None.
        /// </summary>
        private enum OfferCategories {
            None,
            First,
            Peace = First,
            Payments,
            Information,
            Agreements,
            Declarations,
            /// <summary>
            /// Count sentinel that ends the heading loops; never a real category.
            /// </summary>
            Num
        }

        /// <summary>
        /// Type tests run in order and the first match wins. Any other item type falls to None and
        /// is listed without a heading at the top.
        /// </summary>
        private static OfferCategories GetCategory(OfferItemBase di) {
            if (di is OfferSinglePayment || di is OfferRegularPayment) return OfferCategories.Payments;

            if (di is OfferNonAggression) return OfferCategories.Agreements;
            if (di is OfferDefensiveAlliance) return OfferCategories.Agreements;
            if (di is OfferAttackPlayer) return OfferCategories.Agreements;
            if (di is OfferRecognizeEmperor) return OfferCategories.Agreements;
            if (di is OfferBecomeVassal) return OfferCategories.Agreements;

            if (di is OfferDeclareWar) return OfferCategories.Declarations;

            if (di is OfferRevealCapital) return OfferCategories.Information;

            if (di is OfferPeace) return OfferCategories.Peace;

            // Also reached for any item type added to the game but not listed above.
            return OfferCategories.None;
        }

        /// <summary>
        /// Returns a TextManager key, not display text; callers translate it.
        /// </summary>
        private static string GetHeaderName(OfferCategories cat) {
            switch (cat) {
                // None and Num never reach here from the heading loops, which run from First to
                // before Num.
                default:                    return "Unknown Heading";
                case OfferCategories.Agreements: return "DIP Header Agreements";
                case OfferCategories.Declarations: return "DIP Header Declarations";
                case OfferCategories.Payments: return "DIP Header Payments";
                case OfferCategories.Peace: return "DIP Header Peace";
                case OfferCategories.Information: return "DIP Header Information";
            }
        }

        /// <summary>
        /// Every item row gets its text and starts enabled. With a heading given, the row is also
        /// added to that heading's items.
        /// </summary>
        private static PotentialOfferItem AddOfferItemToTable(OfferItemBase it, PotentialOfferItem header, UITable table) {
            PotentialOfferItem pi = PotentialOfferItem.Allocate(offerItemTemplate, table);
            pi.SetDetails(it);

            if (header != null)
                header.AddItem(pi);

            return pi;
        }

        #endregion


        /// <summary>
        /// Re-checks every side-list row against the current negotiation, offer rows with false and
        /// demand rows with true. A disabled row is dimmed and ignores clicks.
        /// </summary>
        private static void EnableDisableItems() {
            foreach (PotentialOfferItem item in offerItems) {
                OfferItemBase oi = item.OfferItem;
                // Runs after each add or remove, so items that no longer fit the deal gray out at
                // once.
                var enabled = oi.ShouldBeEnabled(currentNegotiation, false);
                item.SetEnabled(enabled);
            }

            foreach (PotentialOfferItem item in demandItems) {
                OfferItemBase oi = item.OfferItem;
                var enabled = oi.ShouldBeEnabled(currentNegotiation, true);
                item.SetEnabled(enabled);
            }
        }
        

        /// <summary>
        /// Called from a side-list click. A new NegotiationItem comes from the clicked template,
        /// and if the negotiation refuses it nothing is shown or added.
        /// </summary>
        private static void AddItemToOffer(PotentialOfferItem pi) {
            NegotiationItem nit = pi.OfferItem.GetItemInstance();
            if (!nit.AllowedInOffer(currentNegotiation, pi.OfferItem.IsDemand))
                return;

            // Create the visual prototype
            ActualOfferItem actualOfferItem = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
            // Shown with the default editable true, so a player's own item gets its spinner and
            // delete button.
            actualOfferItem.SetDetails(nit);

            // The name ties the row to its section for alphabetic sorting: D lands after the C
            // demand heading, B after the A offer heading.
            if (pi.OfferItem.IsDemand)
                actualOfferItem.GameObject.name = "D Negotiation Item";
            else
                actualOfferItem.GameObject.name = "B Negotiation Item";

            if (pi.OfferItem.IsDemand) {
                // The heading is made only with the first item of its section and reused until
                // ClearOfferAndItems resets it.
                if (demandTradeHeader == null) {
                    demandTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                    demandTradeHeader.GameObject.name = "C Negotiation Header";
                    demandTradeHeader.SetText(TextManager.Translate("NEG Demand Items"));
                }

                // The visual row and the negotiation item are the same object, so the spinner
                // handlers edit the amount in the negotiation directly.
                currentNegotiation.AddDemandItem(nit);
            } else {
                if (offerTradeHeader == null) {
                    offerTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                    offerTradeHeader.GameObject.name = "A Negotiation Header";
                    offerTradeHeader.SetText(TextManager.Translate("NEG Offer Items"));
                }

                currentNegotiation.AddOfferItem(nit);
            }

            // Adding one item can make others invalid, so every side-list row is re-checked.
            EnableDisableItems();

            // Visible only when the deal has at least one item.
            NGUITools.SetActive(offerButtonPanel, currentNegotiation.HasItems); // Tool tip will tell them why it's not enabled
            UpdateDealBalance();
        }

        /// <summary>
        /// Called from a row's delete button. The item is taken out of the negotiation before its
        /// row is released.
        /// </summary>
        private static void RemoveOfferItem(ActualOfferItem oi) {
            currentNegotiation.DeleteItem(oi.OfferItem);

            // The row script is released, as in ClearTable. Its section heading remains in the
            // table.
            oi.Release();

            // Reposition closes the gap left by the removed row.
            tradeItemsTable.Reposition();
            EnableDisableItems();

            NGUITools.SetActive(offerButtonPanel, currentNegotiation.HasItems); // Tool tip will tell them why it's not enabled
            UpdateDealBalance();
        }


        /// <summary>
        /// Only the title and offer panels follow state. Every optional panel is hidden in both
        /// directions, so each open starts clean and each mode turns on only its own.
        /// </summary>
        private static void EnablePanels(bool state) {
            NGUITools.SetActive(titlePanel, state);
            NGUITools.SetActive(offerPanel, state);

            // Buttons, speech, side list, offer symbols and balance are left for the mode setup in
            // UIManager_ScreenOpening.
            NGUITools.SetActive(offerButtonPanel, false);
            NGUITools.SetActive(responseButtonPanel, false);
            NGUITools.SetActive(newOfferButtonPanel, false);
            NGUITools.SetActive(speechPanel, false);
            NGUITools.SetActive(tradeItemsSlidingPanel, false);
            NGUITools.SetActive(otherFactionOfferSymbol, false);
            NGUITools.SetActive(ourFactionOfferSymbol, false);
            NGUITools.SetActive(balancePanel, false);
        }

        /// <summary>
        /// Shows the speech panel every time, so any call with a text makes the bubble visible even
        /// if it was hidden.
        /// </summary>
        private static void SetSpeechText(string s) {
            NGUITools.SetActive(speechPanel, true);

            // The speech panel's first UILabel child takes the text.
            UILabel label = ObjectHelper.GetComponentInChild<UILabel>(speechPanel, true);
            label.text = s;
        }

        /// <summary>
        /// The side panel must be active before its tween plays. The offer symbols appear only
        /// while items can be picked.
        /// </summary>
        private static void SlideOfferItemsOn() {
            NGUITools.SetActive(tradeItemsSlidingPanel, true);

            // The first TweenPosition found under the panel drives the slide; PlayForward moves it
            // on screen.
            TweenPosition tp = ObjectHelper.GetComponentInChild<TweenPosition>(tradeItemsSlidingPanel, true);
            tp.PlayForward();

            NGUITools.SetActive(otherFactionOfferSymbol, true);
            NGUITools.SetActive(ourFactionOfferSymbol, true);
        }

        /// <summary>
        /// Reverses the slide but leaves the panel active; EnablePanels deactivates it when the
        /// screen closes.
        /// </summary>
        private static void SlideOfferItemsOff() {
            TweenPosition tp = ObjectHelper.GetComponentInChild<TweenPosition>(tradeItemsSlidingPanel, true);
            tp.PlayReverse();

            // The symbols are hidden right away rather than after the tween.
            NGUITools.SetActive(otherFactionOfferSymbol, false);
            NGUITools.SetActive(ourFactionOfferSymbol, false);
        }

        /// <summary>
        /// The counter button is hidden here. The AIProposal setup turns it on again after this
        /// call.
        /// </summary>
        private static void EnableYesNo() {
            NGUITools.SetActive(responseButtonPanel, true);
            // Yes/no questions offer only accept and reject.
            NGUITools.SetActive(counterOfferButton.gameObject, false);
        }

        /// <summary>
        /// Replaces the trade table with the message text panel. A null title or body shows as
        /// empty.
        /// </summary>
        private static void ShowMessage() {
            NGUITools.SetActive(messagePanel, true);
            NGUITools.SetActive(tradeItemsTable.gameObject, false);

            if (messageTitle != null)
                msgTitleLabel.text = messageTitle;
            else
                msgTitleLabel.text = string.Empty;

            if (messageText != null)
                msgBodyLabel.text = messageText;
            else
                msgBodyLabel.text = string.Empty;

            // With a target player, its name and symbol go in the message header; without one the
            // name is blank and the symbols keep whatever SetNonPlayerData set.
            if (targetPlayer != null) {
                msgPlayerName.text = targetPlayer.Faction.FullName;
    
                FactionSymbolTemplate.CustomizeLarge(otherFactionOfferSymbol, targetPlayer.SymbolSet, false);
                FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionOfferSymbol, targetPlayer, GameController.CurrentPlayer, true);
                FactionSymbolTemplate.SetStandardTooltip(otherFactionOfferSymbol, targetPlayer);

                FactionSymbolTemplate.CustomizeLarge(ourFactionOfferSymbol, targetPlayer.SymbolSet, false);
                FactionSymbolTemplate.EnableRelationshipHighlight(ourFactionOfferSymbol, targetPlayer, GameController.CurrentPlayer, true);
                FactionSymbolTemplate.SetStandardTooltip(ourFactionOfferSymbol, targetPlayer);
            } else {
                msgPlayerName.text = string.Empty;
            }
        }

        /// <summary>
        /// Re-enables the close button that the YesNo open disabled and hides the buttons, so one
        /// question gets only one answer.
        /// </summary>
        private static void YesNoResoloved(string res) {
            FullScreenCommon.EnableCloseButton(true);
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(responseButtonPanel, false);

            // A null reply leaves the question's speech in place.
            if (res != null) { 
                SetSpeechText(res);
            }
        }

        /// <summary>
        /// Same steps as YesNoResoloved, used for computer proposals; the close button, disabled at
        /// open, is restored here.
        /// </summary>
        private static void OnAIOfferResoloved(string res) {
            FullScreenCommon.EnableCloseButton(true);
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(responseButtonPanel, false);

            if (res != null) { 
                SetSpeechText(res);
            }
        }


        /// <summary>
        /// Fills the header and faction symbols, then picks one picture type. The type sets both
        /// the relationship word and the leader image.
        /// </summary>
        private static void SetNonPlayerData() {
            CoreGame.Players.Player player = GameController.CurrentPlayer;

            // Title panel
            otherFactionLabel.text = nonPlayerFaction.Faction.FullName;
            FactionSymbolTemplate.CustomizeLarge(otherFactionTopSymbol, nonPlayerFaction.SymbolSet, false);
            FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionTopSymbol, nonPlayerFaction, GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(otherFactionTopSymbol, nonPlayerFaction);

            FactionSymbolTemplate.CustomizeLarge(otherFactionOfferSymbol, nonPlayerFaction.SymbolSet, false);
            FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionOfferSymbol, nonPlayerFaction, GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(otherFactionOfferSymbol, nonPlayerFaction);

            // Our own symbol in the offer panel gets the current player's symbol set.
            FactionSymbolTemplate.CustomizeLarge(ourFactionOfferSymbol, player.SymbolSet, true);
            

            // Relationship
            FullScreenCommon.PictureType ptype = FullScreenCommon.PictureType.Neutral;

            // A human other faction always shows as neutral. Only AI factions have the relations
            // data read below.
            if (nonPlayerFaction.IsAI) {
                // At war, the AI's stance decides: seeking terms or offering equal peace shows
                // friendly, any other stance hostile.
                if (nonPlayerFaction.Relations.AtWar(player)) {
                    DiplomaticStance stance = nonPlayerFaction.AIPlayer.AIRelations.GetStance(player);

                    // Read from the AI's view of the current player.
                    if (stance == DiplomaticStance.SeekTerms || stance == DiplomaticStance.OfferEqualPeace) {
                        ptype = FullScreenCommon.PictureType.Friendly;
                    } else {
                        ptype = FullScreenCommon.PictureType.Hostile;
                    }
                } else if (nonPlayerFaction.Relations.IsDirectOrIndirectVassalOf(player)) {
                    ptype = FullScreenCommon.PictureType.Friendly;
                } else {
                    // Not at war and not a vassal: the AI's liking and trust toward the player
                    // decide.
                    RelationshipManager rm = nonPlayerFaction.AIPlayer.AIRelations;

                    // Friendly needs liking of at least 0.3 with trust above -0.2. Hostile needs
                    // liking below -0.2 or trust below -0.5. Example: liking 0.5, trust -0.3 fails
                    // both tests and stays neutral.
                    if (rm.GetLiking(player) >= 0.3f && rm.GetTrust(player) > -0.2f) {
                        ptype = FullScreenCommon.PictureType.Friendly;
                    } else if (rm.GetLiking(player) < -0.2f || rm.GetTrust(player) < -0.5f) {
                        ptype = FullScreenCommon.PictureType.Hostile;
                    }
                }
            }

            // Maps the picture type to the TextManager key for the relationship label.
            string ttag = (ptype == FullScreenCommon.PictureType.Hostile ? "UI Relationship Hostile" : (ptype == FullScreenCommon.PictureType.Friendly ? "UI Relationship Friendly" : "UI Relationship Neutral"));
            otherFactionRelationshipLabel.text = TextManager.Translate(ttag);


            // Images
            FullScreenCommon.SetDiplomacyBackground(nonPlayerFaction);
            // The same picture type picks the leader image, so the image always matches the label.
            FullScreenCommon.SetHeadAndBody(nonPlayerFaction, ptype);
        }
        #region Abacus Calcs
        /// <summary>
        /// Sets the bead balance in trade mode only, when the deal has at least one item. Otherwise
        /// the panel is hidden and pctGirth stays 0, which moves every bead back to the left.
        /// </summary>
        private static void UpdateDealBalance() {
            float pctGirth = 0.0f;
            bool showBalance = false;

            // currentNegotiation can be null after a proposal concludes; the check keeps the value
            // calls below from running then.
            if (currentMode == Mode.Negotiation && currentNegotiation != null
                && currentNegotiation.NumItemsDemanded + currentNegotiation.NumItemsOffered > 0) {

                Negotiation neg = currentNegotiation;
                CoreGame.Players.Player prop = neg.Proposer;
                CoreGame.Players.Player list = neg.Listener;

                // A side counts as AI when it is not the current player. Each flag is passed to
                // the matching side's valuation call.
                bool propIsAI = prop != GameController.CurrentPlayer;
                bool lstIsAI = list != GameController.CurrentPlayer;

                // What is the perceived value of stuff given/demanded?
                float propVal = prop.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsDemanded, false, propIsAI);
                // For each side: the value of what it receives minus the value of what it gives,
                // scored by its own relations object. The proposer receives ItemsDemanded; the
                // listener receives ItemsOffered.
                float propValOff = prop.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsOffered, true, propIsAI);
                float lstVal = list.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsOffered, false, lstIsAI);
                float lstValOff = list.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsDemanded, true, lstIsAI);

                // Net value positives
                float propBalance = propVal - propValOff;
                // Either side may come out negative, meaning it loses by the deal.
                float lstBalance = lstVal - lstValOff;
                // Clamping to 0 makes a losing side weigh nothing, so the bar leans fully to the
                // side that gains.
                Neutronium.Utils.ClampMin(ref propBalance, 0.0f);
                Neutronium.Utils.ClampMin(ref lstBalance, 0.0f);

                // The visual doesn't care about the actual value, just which is greater
                // I.e. is the abacus more on our side or theirs
                float sum = lstBalance + propBalance;

                // Neither side gains, for example both clamped to 0: the balance sits at the
                // middle, 5 beads.
                if (sum == 0.0f) {
                    pctGirth = 0.5f;
                } else {
                    // Example: listener 30 and proposer 10 give 0.75, so 8 beads once rounded
                    // below. Listener 0 and proposer 30 give 0.
                    pctGirth = lstBalance / sum;   // Finally!
                }

                // But the visuals got flipped somehow so flip back
                if (prop != GameController.CurrentPlayer) {
                    // The share is mirrored when the computer proposed: 0.75 becomes 0.25, 3
                    // beads.
                    pctGirth = 1.0f - pctGirth;
                }

                showBalance = true;
            } 

            // When the panel goes from hidden to shown, the beads are reset first, so the
            // animation starts from zero and not from a stale position.
            if (!balancePanel.activeSelf && showBalance) {
                ResetBeads();
            }

            NGUITools.SetActive(balancePanel, showBalance);

            // Rounds to the nearest bead: 0.75 gives floor(7.5 + 0.5) = 8, 0.5 gives 5, 0.04 gives
            // 0.
            int newBeadsToRight = Mathf.FloorToInt(pctGirth * (float)NUM_BEADS + 0.5f);
            ChangeBeadSprites(newBeadsToRight);
        }

        /// <summary>
        /// Right-side beads fill from index 9 downward. With c beads right, indices 10 - c to 9 are
        /// right, so moves touch only the boundary.
        /// </summary>
        private static void ChangeBeadSprites(int newBeadsToRight) {
            // Growing from 2 to 5: offset 9 - 2 = 7, count 3, so beads 7, 6 and 5 slide right.
            if (newBeadsToRight > currentBeadsToRight) {
                int offset = (NUM_BEADS - 1) - currentBeadsToRight;
                int count = newBeadsToRight - currentBeadsToRight;

                for (int i = 0; i < count; i++) {
                    MoveBead(offset - i, true);
                }

                // One sound per change however many beads move, played after a delay.
                UIHelper.RunCoroutine(PlayBeadSoundDelayed());
            } else if (newBeadsToRight < currentBeadsToRight) {
                // Shrinking from 5 to 2: offset 10 - 5 = 5, count 3, so beads 5, 6 and 7 slide
                // back left.
                int offset = NUM_BEADS - currentBeadsToRight;
                int count = currentBeadsToRight - newBeadsToRight;

                for (int i = 0; i < count; i++) {
                    MoveBead(offset + i, false);
                }

                UIHelper.RunCoroutine(PlayBeadSoundDelayed());
            }

            currentBeadsToRight = newBeadsToRight;
        }

        /// <summary>
        /// Waits half a second before the bead sound, so it plays after the beads have begun
        /// moving.
        /// </summary>
        private static System.Collections.IEnumerator PlayBeadSoundDelayed() {
            yield return new WaitForSeconds(0.5f);
            Sound2D.PlayUI("Abacus Bead Movement");
        }

        /// <summary>
        /// Forward slides the bead right and reverse slides it left.
        /// </summary>
        private static void MoveBead(int beadIndex, bool right) {
            TweenPosition tp = beadSprites[beadIndex].GetComponent<TweenPosition>();

            // The tween was disabled by ResetBeads, so it is enabled again before playing.
            tp.enabled = true;

            if (right) {
                tp.PlayForward();
            } else {
                tp.PlayReverse();
            }
        }

        /// <summary>
        /// Puts every bead at its tween's start and stops it, then records zero beads right, so
        /// ChangeBeadSprites counts moves from zero.
        /// </summary>
        private static void ResetBeads() {
            for (int i = 0; i < beadSprites.Length; i++) {
                TweenPosition tp = beadSprites[i].GetComponent<TweenPosition>();

                // Undo any disabled state.
                tp.PlayForward();
                // After PlayForward sets the direction, ResetToBeginning puts the bead at the
                // tween's start.
                tp.ResetToBeginning();
                tp.enabled = false;
            }

            // Must match the bead positions just set; ChangeBeadSprites depends on this count.
            currentBeadsToRight = 0;
        }
        #endregion

        /// <summary>
        /// A row in a side list. Item rows carry an OfferItemBase and add it to the deal on click;
        /// heading rows have only text and a null OfferItem, so clicks and tooltips do nothing for
        /// them.
        /// </summary>
        private class PotentialOfferItem : ExpandableListItem {
            private UILabel label;
            public OfferItemBase OfferItem;
            private UISprite backgroundButton;
            /// <summary>
            /// Set by SetEnabled from EnableDisableItems; while false, clicks are ignored and the
            /// label is half transparent.
            /// </summary>
            private bool isEnabled = true;

            /// <summary>
            /// The create delegate is made once and cached, so each Allocate reuses it.
            /// </summary>
            private static CreateScriptDelegate createScript;

            public PotentialOfferItem() {
                // Parameterless constructor needed for just this derived version of Component
            }

            /// <summary>
            /// Hides the base Allocate so callers get this type, creating the row script through
            /// CreateScript.
            /// </summary>
            public static new PotentialOfferItem Allocate(GameObject template, UITable table) {
                if (createScript == null)
                    createScript = CreateScript;

                return AllocateInternal(template, table, createScript) as PotentialOfferItem;
            }

            /// <summary>
            /// Only the label alpha changes; the click handler checks isEnabled itself.
            /// </summary>
            public void SetEnabled(bool state) {
                isEnabled = state;

                if (isEnabled) {
                    label.alpha = 1.0f;
                } else {
                    label.alpha = 0.5f;
                }
            }

            /// <summary>
            /// Resets the row to enabled before EnableDisableItems decides its real state.
            /// </summary>
            public void SetDetails(OfferItemBase item) {
                SetEnabled(true);

                OfferItem = item;
                label.text = item.Text;
            }

            /// <summary>
            /// Used for headings; OfferItem is left as it is.
            /// </summary>
            public void SetDetails(string s) {
                label.text = s;
            }

            protected override void InitComponents() {
                base.InitComponents();
            }

            /// <summary>
            /// The background sprite is the click and tooltip target. Rows whose template lacks it
            /// get no handlers.
            /// </summary>
            protected override void FindComponents() {
                base.FindComponents();

                label = ObjectHelper.GetComponentInChild<UILabel>(GameObject, true);

                // The row name passed here must match the child in the template prefab.
                backgroundButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "SlicedSprite (G_SlicedScrollPosition)", true);
                if (backgroundButton != null) {
                    EventListenerEx.Get(backgroundButton.gameObject).onClick += BackgroundClickHandler;
                    EventListenerEx.Get(backgroundButton.gameObject).onTooltip += BackgroundTTHandler;
                }
            }

            /// <summary>
            /// Rows disabled by EnableDisableItems make no sound and add nothing.
            /// </summary>
            private void BackgroundClickHandler(GameObject go) {
                if (!isEnabled) return;

                Sound2D.PlayUI("DefaultButton");

                // Heading rows pass the enabled check but have no OfferItem, so they add nothing.
                if (OfferItem != null) {
                    AddItemToOffer(this);
                }
            }

            /// <summary>
            /// Shows the item's tooltip on hover and hides it on leave; hovering a heading only
            /// hides it.
            /// </summary>
            private void BackgroundTTHandler(GameObject go, bool show) {
                if (show && OfferItem != null) {
                    OETooltip.ShowText(OfferItem.ToolTipText);
                } else {
                    OETooltip.Hide();
                }
            }

            private static ExpandableListItem CreateScript(GameObject go) {
                return go.AddComponent<PotentialOfferItem>();
            }
        }

        /// <summary>
        /// A row in the centre trade table for one NegotiationItem. When editable, its amount
        /// spinners, input and delete button change the negotiation directly, and each change
        /// updates the balance.
        /// </summary>
        private class ActualOfferItem : ExpandableListItem {
            private UILabel label;
            private UILabel amountLabel;
            public NegotiationItem OfferItem;
            private UISprite backgroundButton;
            private UISprite deleteButton;
            private UIInput inputField;
            private UISprite moneySprite;
            private UISprite regularPaymentSprite;
            private GameObject ourItemBackground;
            private GameObject theirItemBackground;
            private GameObject warGradient;
            private GameObject peaceGradient;
            private GameObject moneyGradient;
            private UIButton increaseButton;
            private UIButton decreaseButton;

            private static CreateScriptDelegate createScript;

            public ActualOfferItem() {
                // Parameterless constructor needed for just this derived version of Component
            }

            public static new ActualOfferItem Allocate(GameObject template, UITable table) {
                if (createScript == null)
                    createScript = CreateScript;

                return AllocateInternal(template, table, createScript) as ActualOfferItem;
            }

            /// <summary>
            /// editable false, as in a computer proposal, shows the amount read-only and hides the
            /// spinners and delete button.
            /// </summary>
            public void SetDetails(NegotiationItem item, bool editable = true) {
                OfferItem = item;
                
                label.text = item.Text;

                // Only items with an amount show the field; the spinner arrows need both an amount
                // and editable.
                if (item.HasEditableAmount) {
                    NGUITools.SetActive(amountLabel.gameObject, true);
                    inputField.value = item.EditableAmount.ToString();
                    inputField.UpdateLabel();
                    // The input is disabled rather than hidden, so the amount stays readable.
                    inputField.enabled = editable;
                    NGUITools.SetActive(increaseButton.gameObject, editable);
                    NGUITools.SetActive(decreaseButton.gameObject, editable);
                } else {
                    NGUITools.SetActive(amountLabel.gameObject, false);
                    NGUITools.SetActive(increaseButton.gameObject, false);
                    NGUITools.SetActive(decreaseButton.gameObject, false);
                }
                
                // Icons and gradients follow the item type: money for payments, and war, peace or
                // money gradients.
                NGUITools.SetActive(moneySprite.gameObject, OfferItem is NegotiationSinglePayment);
                NGUITools.SetActive(regularPaymentSprite.gameObject, OfferItem is NegotiationRegularPayment);

                NGUITools.SetActive(warGradient, OfferItem is NegotiationDeclareWar);
                NGUITools.SetActive(peaceGradient, OfferItem is NegotiationMakePeace);
                NGUITools.SetActive(moneyGradient, OfferItem is NegotiationRegularPayment || OfferItem is NegotiationSinglePayment);

                // The background shows who gives the item: one style when the current player gives
                // it, the other for any other giver.
                NGUITools.SetActive(ourItemBackground, OfferItem.Giver == GameController.CurrentPlayer);
                NGUITools.SetActive(theirItemBackground, OfferItem.Giver != GameController.CurrentPlayer);

                // The delete button hides when the row is read-only.
                NGUITools.SetActive(deleteButton.gameObject, editable);
            }

            protected override void InitComponents() {
                base.InitComponents();
            }

            /// <summary>
            /// All controls are found by child name; every lookup except the background button is
            /// used without a null check.
            /// </summary>
            protected override void FindComponents() {
                base.FindComponents();

                label = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label", true);
                amountLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Number Field", true);

                backgroundButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "SlicedSprite (G_SlicedScrollPosition)", true);
                deleteButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (Remove)", true);
                increaseButton = ObjectHelper.GetComponentInChild<UIButton>(GameObject, "Sprite (Increase)", true);
                decreaseButton = ObjectHelper.GetComponentInChild<UIButton>(GameObject, "Sprite (Decrease)", true);
                inputField = ObjectHelper.GetComponentInChild<UIInput>(GameObject, "Number Field", true);

                moneySprite = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (Money Symbol)", true);
                regularPaymentSprite = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (MoneyRegularPayment)", true);
                ourItemBackground = ObjectHelper.GetChildByName(GameObject, "SlicedSprite (BG_YouOffer)", true);
                theirItemBackground = ObjectHelper.GetChildByName(GameObject, "SlicedSprite (BG_TheyOffer)", true);

                warGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientDeclareWar)", true);
                peaceGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientOfferPeace)", true);
                moneyGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientMoney)", true);

                if (backgroundButton != null) {
                    EventListenerEx.Get(backgroundButton.gameObject).onClick += BackgroundClickHandler;
                    EventListenerEx.Get(backgroundButton.gameObject).onTooltip += BackgroundTTHandler;
                }

                EventListenerEx.Get(deleteButton.gameObject).onClick += DeleteButtonClickHandler;

                EventListenerEx.Get(increaseButton.gameObject).onClick += IncreaseButtonClickHandler;
                EventListenerEx.Get(decreaseButton.gameObject).onClick += DecreaseButtonClickHandler;

                // The input's events find these methods by name, so renaming InputSubmitted or
                // InputChanged breaks them without an error.
                inputField.onSubmit.Add(new EventDelegate(this, "InputSubmitted"));
                inputField.onChange.Add(new EventDelegate(this, "InputChanged"));
            }

            private void BackgroundClickHandler(GameObject go) {}

            private void DeleteButtonClickHandler(GameObject go) {
                Sound2D.PlayUI("DefaultButton");

                RemoveOfferItem(this);
            }

            /// <summary>
            /// Edits the negotiation item's amount directly, then writes it into the field and
            /// updates the balance; GetMaxValue gives the upper bound.
            /// </summary>
            private void IncreaseButtonClickHandler(GameObject go) {
                Sound2D.PlayUI("DefaultButton");

                int current = OfferItem.EditableAmount;
                int max = GetMaxValue();

                // NUM_BEADS is passed as the helper's third argument, as in the decrement.
                int proposed = Neutronium.Utils.SmartSpinnerIncrement(current, max, NUM_BEADS);

                OfferItem.EditableAmount = proposed;

                inputField.value = proposed.ToString();
                inputField.UpdateLabel();

                UpdateDealBalance();
            }

            /// <summary>
            /// Same as the increase path, with GetMinValue as the lower bound.
            /// </summary>
            private void DecreaseButtonClickHandler(GameObject go) {
                Sound2D.PlayUI("DefaultButton");

                int current = OfferItem.EditableAmount;
                int min = GetMinValue();

                int proposed = Neutronium.Utils.SmartSpinnerDecrement(current, min, NUM_BEADS);

                OfferItem.EditableAmount = proposed;

                inputField.value = proposed.ToString();
                inputField.UpdateLabel();

                UpdateDealBalance();
            }

            /// <summary>
            /// Text that is not a number becomes 0, and values outside the spinner's minimum and
            /// the maximum are clamped and written back.
            /// </summary>
            private void InputSubmitted() {
                // Runs on submit. Unlike InputChanged, it writes a clamped or replaced value back
                // into the field.
                int entered;
                if (int.TryParse(inputField.value, out entered)) {
                    // Various checks, but only offsets are relevant  here
                    int max = GetMaxValue();
                    int min = GetMinValue();

                    // Example: with 250 money and a payment the player gives, typing 400 stores
                    // 250 and the field shows 250.
                    if (entered > max) {
                        entered = max;
                        inputField.value = max.ToString();
                        inputField.UpdateLabel();
                    }
                    // The minimum is 1, so typing 0 or a negative number becomes 1.
                    if (entered < min) {
                        entered = min;
                        inputField.value = min.ToString();
                        inputField.UpdateLabel();
                    }
                } else {
                    // Non-number entered
                    entered = 0;
                    // A non-number stores 0 and shows 0; this path does not apply the minimum of
                    // 1.
                    inputField.value = entered.ToString();
                    inputField.UpdateLabel();
                }

                // Written straight into the negotiation item, so the balance and the deal use the
                // new amount.
                OfferItem.EditableAmount = entered;

                UpdateDealBalance();
            }

            /// <summary>
            /// Runs on each edit. It clamps the stored amount but leaves the field text as typed,
            /// so typing is not interrupted; InputSubmitted tidies the text later.
            /// </summary>
            private void InputChanged() {
                int entered;
                if (int.TryParse(inputField.value, out entered)) {
                    // Various checks, but only offsets are relevant  here
                    int max = GetMaxValue();

                    // Example: with 250 money, typing 400 stores 250 but the field keeps showing
                    // 400 until submit.
                    if (entered > max) {
                        entered = max;
                    }
                    if (entered < GetMinValue()) {
                        entered = GetMinValue();
                    }
                } else {
                    // Non-number entered
                    entered = 0;
                }

                // Non-numeric or empty text stores 0 here, without the minimum check.
                OfferItem.EditableAmount = entered;

                UpdateDealBalance();
            }


            /// <summary>
            /// Only a single payment given by the current player is capped, at that player's money;
            /// any other item has no practical upper bound.
            /// </summary>
            private int GetMaxValue() {
                int res = int.MaxValue;

                // A payment the other faction gives is not capped by this check.
                if (OfferItem is NegotiationSinglePayment && OfferItem.Giver == GameController.CurrentPlayer) {
                    res = GameController.CurrentPlayer.Money;
                }

                return res;
            }

            /// <summary>
            /// Every editable amount has a minimum of 1.
            /// </summary>
            private int GetMinValue() {
                int res = 1;

                return res;
            }

            /// <summary>
            /// Same hover behavior as PotentialOfferItem, reading the text from the negotiation
            /// item.
            /// </summary>
            private void BackgroundTTHandler(GameObject go, bool show) {
                if (show && OfferItem != null) {
                    OETooltip.ShowText(OfferItem.GetToolTipText());
                } else {
                    OETooltip.Hide();
                }
            }

            private static ExpandableListItem CreateScript(GameObject go) {
                return go.AddComponent<ActualOfferItem>();
            }
        }

        /// <summary>
        /// A section heading in the centre trade table. Allocate measures the row's height into
        /// headerHeight.
        /// </summary>
        private class NegotiationHeaderItem : ExpandableListItem {
            private UILabel label;

            private static CreateScriptDelegate createScript;

            public NegotiationHeaderItem() {
                // Parameterless constructor needed for just this derived version of Component
            }

            /// <summary>
            /// Measures the allocated row's widget bounds after creation, so the height matches the
            /// template.
            /// </summary>
            public static new NegotiationHeaderItem Allocate(GameObject template, UITable table) {
                if (createScript == null)
                    createScript = CreateScript;

                NegotiationHeaderItem item = AllocateInternal(template, table, createScript) as NegotiationHeaderItem;

                // extents.y is half the height, so doubling gives the full height. Example:
                // extents 18.6 gives 37.2.
                float height = NGUIMath.CalculateRelativeWidgetBounds(item.GameObject.transform, true).extents.y * 2.0f;

                // The cast truncates, so 37.2 becomes 37.
                item.headerHeight = (int)height;

                return item;
            }

            public void SetText(string s) {
                label.text = s;
            }

            protected override void InitComponents() {
                base.InitComponents();
            }

            /// <summary>
            /// The label is found before the base lookup, the reverse of the other two row types.
            /// </summary>
            protected override void FindComponents() {
                label = ObjectHelper.GetComponentInChild<UILabel>(GameObject, true);

                base.FindComponents();
            }

            private static ExpandableListItem CreateScript(GameObject go) {
                return go.AddComponent<NegotiationHeaderItem>();
            }
        }
    }
}
