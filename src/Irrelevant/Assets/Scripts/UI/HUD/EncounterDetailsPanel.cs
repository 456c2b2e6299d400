using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.IO;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
  /// <summary>
  /// A single panel instance is shared through static methods. It shows one map encounter with its
  /// demands and rewards, and the player accepts or declines it.
  /// </summary>
  class EncounterDetailsPanel : EventMessageBase
  {
    /// <summary>
    /// Stays null until Start or the first Open creates it. IsOpen treats null as closed.
    /// </summary>
    private static EncounterDetailsPanel Instance;

    // Private variables
    private string portraitPath;

    // Widgets
    private UILabel descriptionLabel;
    /// <summary>
    /// The portrait loads from portraitPath, separately from the background picture, which the base
    /// class loads into imageTexture.
    /// </summary>
    private UITexture portraitTexture;
    private UIButton dontAcceptButton;
    private UIButton acceptButton;
    /// <summary>
    /// These are the scroll panel roots. Their UIScrollView is reset on each open so the view
    /// starts at the top.
    /// </summary>
    private GameObject demandsScollPanel, effectsScollPanel, descriptionScollPanel;
    private UILabel demandCostLabel, demandsHeaderLabel, demandsTextLabel;
    private UILabel effectsHeaderLabel, effectsTextLabel, effectsCostLabel;
    private UISprite demandMoneySprite, effectMoneySprite;

    // Local Variables
    private MapEncounterInstance encounter;
    /// <summary>
    /// The leader is kept so the accept handler can issue the order for that leader's player.
    /// </summary>
    private Leader encounterLeader;

    /// <summary>
    /// Order matters here: the folder paths must be set and eventPanel loaded before
    /// InitCommonItems, which looks up children of eventPanel.
    /// </summary>
    private EncounterDetailsPanel()
    {
      // Reset the backgroundPath
      this.SetFolderPath();

      // Initialize the Panel
      string path = "UI/Panels/UI_Notifications/Panel_CenterNotificationEncounter";

      // Create and attach the panel
      this.eventPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

      // Get common items
      this.InitCommonItems();

      // Initialize the specific controls
      this.descriptionScollPanel = ObjectHelper.GetChildByName(this.eventPanel, "Scroll Panel", true);
      // The description label sits inside its own scroll panel, so it is searched under that panel
      // and not the panel root.
      this.descriptionLabel = ObjectHelper.GetComponentInChild<UILabel>(this.descriptionScollPanel, "Label Notification", true);
      this.portraitTexture = ObjectHelper.GetComponentInChild<UITexture>(this.eventPanel, "Portrait_Position", true);
      // Declining uses the shared close handler, so it only closes the panel and plays a sound. No
      // order is issued.
      this.dontAcceptButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Image Button PaperCross", true);
      // The base class also looks up "Image Button PaperTick" as closeButton, so both names refer
      // to this same object.
      this.acceptButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Image Button PaperTick", true);

      this.demandsScollPanel = ObjectHelper.GetChildByName(this.eventPanel, "Demands Scroll Panel", true);
      // Both scroll panels contain a child named "Sprite MoneySprite". Each search is scoped to
      // its own scroll panel so the two lookups don't collide.
      this.demandCostLabel = ObjectHelper.GetComponentInChild<UILabel>(demandsScollPanel, "Label (MoneyDemand)", true);
      this.demandsHeaderLabel = ObjectHelper.GetComponentInChild<UILabel>(demandsScollPanel, "Label (DemandsTitle)", true);
      this.demandsTextLabel = ObjectHelper.GetComponentInChild<UILabel>(demandsScollPanel, "Label (DemandsList)", true);
      this.demandMoneySprite = ObjectHelper.GetComponentInChild<UISprite>(demandsScollPanel, "Sprite MoneySprite", true);

      this.effectsScollPanel = ObjectHelper.GetChildByName(this.eventPanel, "Rewards Scroll Panel", true);
      this.effectsHeaderLabel = ObjectHelper.GetComponentInChild<UILabel>(effectsScollPanel, "Label (RewardsTitle)", true);
      this.effectsTextLabel = ObjectHelper.GetComponentInChild<UILabel>(effectsScollPanel, "Label (RewardsList)", true);
      this.effectsCostLabel = ObjectHelper.GetComponentInChild<UILabel>(effectsScollPanel, "Label (MoneyReward)", true);
      this.effectMoneySprite = ObjectHelper.GetComponentInChild<UISprite>(effectsScollPanel, "Sprite MoneySprite", true);

      // Add button listeners
      EventListenerEx.Get(this.dontAcceptButton.gameObject).onClick += this.CloseButtonHandler;
      // The tooltip is a text key, not the text shown to the player.
      OETooltip.AddSimpleToolTipToObject(this.dontAcceptButton.gameObject, "TT DontAcceptEncounter");
      EventListenerEx.Get(this.acceptButton.gameObject).onClick += this.AcceptButtonHandler;

      // Remove standard close tooltip and replace with an add tooltip
      OETooltip.RemoveSimpleToolTipToObject(this.closeButton.gameObject);
      // closeButton and acceptButton are the same object. The base "TT CloseEvent" tooltip removed
      // above is replaced with the accept text here.
      OETooltip.AddSimpleToolTipToObject(this.acceptButton.gameObject, "TT AcceptEncounter");

      // Initially disable the control
      NGUITools.SetActive(this.eventPanel, false);
    }

    // Creates the single instance of the panel
    public static void Start()
    {
      // A call replaces any existing instance, which loads and attaches another copy of the panel.
      EncounterDetailsPanel.Instance = new EncounterDetailsPanel();
    }

    // Public access
    public static void Open (MapEncounterInstance me, Leader ldr)
    {
      // The EncounterDetailsPanel was not instanced yet and the Notification bar can try to display a map encounter
      if (Instance == null)
      {
        // Creates the instance lazily, so Open works even if Start has not been called.
        EncounterDetailsPanel.Start();
      }

      // Preconditions: me and ldr are used unchecked, so neither may be null.
      Instance.InstanceOpen(me, ldr);
    }

    /// <summary>
    /// Returns false before any instance exists, so callers can poll it at any time.
    /// </summary>
    public static bool IsOpen()
    {
      if (Instance == null)
      {
        return false;
      }

      return Instance.isOpen;
    }

    // General cleanup of the object and its contents for statics
    private static void Close()
    {
      // Assumes an instance exists. It fails with a null reference if called before Start or Open.
      Instance.InstanceClose();
    }

    // Opening section when called from a notification
    private void InstanceOpen(MapEncounterInstance me, Leader ldr)
    {
      // Store the map encounter
      this.encounter = me;
      // These stored values are read later by AcceptButtonHandler, so they must be set before the
      // panel can be clicked.
      this.encounterLeader = ldr;

      // Reset the scroll positions to the top
      this.demandsScollPanel.GetComponent<UIScrollView>().ResetPosition();
      // The resets are done again at the end of the method, after the label text and widget
      // visibility have changed.
      this.effectsScollPanel.GetComponent<UIScrollView>().ResetPosition();
      this.descriptionScollPanel.GetComponent<UIScrollView>().ResetPosition();

      // Set the Title and description
      this.descriptionLabel.text = me.EncounterType.Description;

      // Call the base version to setup the picture, additional stuff
      this.InstanceOpen(me.EncounterType.PictureName, me.EncounterType.ScreenName);

      // Display the portrait
      this.LoadPortrait(me.EncounterType.PortraitName);

      // Can the leader receive any of the effects of this encounter
      bool playerCanGetReward = me.AnyEffectsAllowed(ldr);

      // When no effect is allowed for this leader, the demand and reward areas are hidden and
      // accepting is blocked.
      if (playerCanGetReward == true)
      {
        // display the espect demands, any cost for accepting this encounter and the reward from the encounter        
        MapEncounter mapEncounter = me.EncounterType;

        // Demands are filled before effects. Each method sets its own visibility, so the order
        // between them carries no dependency.
        this.ShowDemands(me, ldr);
        this.ShowEffects(me, ldr);

        // if the player has enough gold, then the accept button is enabled
        this.acceptButton.isEnabled = me.CanMeetCosts(ldr);
        // A must-accept encounter cannot be declined while its costs can be met. Then the decline
        // button is disabled and only the accept path remains.
        this.dontAcceptButton.isEnabled = !(me.EncounterType.MustAccept) || !this.acceptButton.isEnabled;

        // Determines whether the next and previous buttons can be used (default is that they can be used)
        if (me.EncounterType.MustAccept)
        {
          // This runs after the base InstanceOpen, which sets the next and previous buttons from
          // the message list. Calling it earlier would be overwritten.
          DisablePreviousNextButtons();
        }
      }
      else
      {
        // No demand, effects or costs are available, only the description
        this.ClearEffectsANdDemands();

        // Inform the the player they can't accept the map encounter
        this.descriptionLabel.text = me.EncounterType.RewardNotAvailableText;
        // Here only declining is possible, even for must-accept encounters, because the reward
        // can't be given.
        this.acceptButton.isEnabled = false;
        this.dontAcceptButton.isEnabled = true;
      }

      // Reset the scroll positions back to the top
      this.demandsScollPanel.GetComponent<UIScrollView>().ResetPosition();
      // A second reset, after the contents have changed, so the new sizes are taken into account.
      this.effectsScollPanel.GetComponent<UIScrollView>().ResetPosition();
      this.descriptionScollPanel.GetComponent<UIScrollView>().ResetPosition();
    }

    /// <summary>
    /// Hides the amount, sprite and list for both areas. The header labels stay visible with
    /// whatever text they last had.
    /// </summary>
    private void ClearEffectsANdDemands()
    {
      // Hide the effects
      NGUITools.SetActive(this.effectsCostLabel.gameObject, false);
      // The sprite is tied to the cost label and is always shown or hidden with it.
      NGUITools.SetActive(this.effectMoneySprite.gameObject, false);
      NGUITools.SetActive(this.effectsTextLabel.gameObject, false);

      // Hide the demmands
      NGUITools.SetActive(this.demandCostLabel.gameObject, false);
      NGUITools.SetActive(this.demandMoneySprite.gameObject, false);
      NGUITools.SetActive(this.demandsTextLabel.gameObject, false);
    }

    // Display the relevant effects of this encounter (text and gold)
    private void ShowEffects(MapEncounterInstance me, Leader ldr)
    {
      // Effect indexes passed to GetEffectText are positions in EffectItems, so the list must not
      // be filtered or reordered before indexing.
      MapEncounter mapEncounter = me.EncounterType;

      // The header is set on every open because ClearEffectsANdDemands leaves it untouched.
      this.effectsHeaderLabel.text = TextManager.Translate("ENC Offers Heading");

      // If there is a Money effect, display it in the special area with the associated infobox
      // otherwise clear out and hide the area, as its value is 0
      MapEncounter.Effect goldReward = mapEncounter.EffectItems.Find(x => x.type == MapEncounter.RewardType.Money);

      // Only the first Money effect gets the special area. Any further Money entries are skipped
      // by the list loop below.
      if (goldReward != null)
      {
        // This is the item's position in the full list, because GetEffectText takes an index and
        // not the item.
        int index = mapEncounter.EffectItems.IndexOf(goldReward);
        this.effectsCostLabel.text = me.GetEffectText(index, ldr);
        NGUITools.SetActive(this.effectsCostLabel.gameObject, true);
        NGUITools.SetActive(this.effectMoneySprite.gameObject, true);
        // Moves the list below the money line. For example, a label at y = -20 with height 30 puts
        // the list at y = -50.
        this.effectsTextLabel.gameObject.SetLocalY(this.effectsCostLabel.transform.localPosition.y - this.effectsCostLabel.height);
      }
      else
      {
        NGUITools.SetActive(this.effectsCostLabel.gameObject, false);
        NGUITools.SetActive(this.effectMoneySprite.gameObject, false);
        // With no money line, the list moves up into the label's position so no gap is left.
        this.effectsTextLabel.gameObject.SetLocalY(this.effectsCostLabel.transform.localPosition.y);
      }

      // Go through the rest of the known Effects and list them as a bulleted list in the call center text area
      string allEffectsList = string.Empty;

      // Example: with effects [Money, A, B], the list reads "• A\n• B" and the money text goes
      // into the cost label.
      for (int i = 0; i < mapEncounter.EffectItems.Count; i++)
      {
        // Money has already been handled
        if (mapEncounter.EffectItems[i].type != MapEncounter.RewardType.Money)
        {
          // A newline goes only between entries, never before the first, so the text has no
          // leading blank line.
          if (allEffectsList != string.Empty)
          {
            allEffectsList += "\n";
          }

          // The original index i is passed so the text matches the item at that position in
          // EffectItems.
          allEffectsList += "• " + me.GetEffectText(i, ldr);
        }
      }

      this.effectsTextLabel.text = allEffectsList;
      // An empty list hides the label, for example when the only effect is Money.
      NGUITools.SetActive(this.effectsTextLabel.gameObject, allEffectsList != string.Empty);
    }

    /// <summary>
    /// Mirrors ShowEffects for CostItems. Unlike ShowEffects, it does not move the list label, and
    /// cost text does not depend on the leader.
    /// </summary>
    private void ShowDemands(MapEncounterInstance me, Leader ldr)
    {
      MapEncounter mapEncounter = me.EncounterType;

      this.demandsHeaderLabel.text = TextManager.Translate("ENC Demands Heading");

      // If there is a Money cost, display it in the special area with the associated infobox
      // otherwise clear out and hide the area, as its value is 0
      MapEncounter.Cost goldCost = mapEncounter.CostItems.Find(x => x.type == MapEncounter.CostType.Money);

      if (goldCost != null)
      {
        // This is the index in the full CostItems list, as GetCostItemText expects.
        int index = mapEncounter.CostItems.IndexOf(goldCost);
        this.demandCostLabel.text = me.GetCostItemText(index);
        NGUITools.SetActive(this.demandCostLabel.gameObject, true);
        NGUITools.SetActive(this.demandMoneySprite.gameObject, true);
      }
      else
      {
        NGUITools.SetActive(this.demandCostLabel.gameObject, false);
        NGUITools.SetActive(this.demandMoneySprite.gameObject, false);
      }

      // Go through the rest of the known costs and list them as a bulleted list in the call center text area
      string allDemandsList = string.Empty;

      // Every cost except Money becomes a bullet line, in list order.
      for (int i = 0; i < mapEncounter.CostItems.Count; i++)
      {
        // Money has already been handled
        if (mapEncounter.CostItems[i].type != MapEncounter.CostType.Money)
        {
          // A newline goes only between entries, never before the first.
          if (allDemandsList != string.Empty)
          {
            allDemandsList += "\n";
          }

          allDemandsList += "• " + me.GetCostItemText(i);
        }
      }

      this.demandsTextLabel.text = allDemandsList;
      // The demands list is hidden when no non-money cost exists.
      NGUITools.SetActive(this.demandsTextLabel.gameObject, allDemandsList != string.Empty);
    }

    // Set up the backgroundPath variable which builds up to the filename of the background
    protected void SetFolderPath()
    {
      // This hides the base SetFolderPath rather than overriding it. The constructor calls this
      // version, which sets folderPath to the encounter backgrounds folder with no resolution
      // subfolder.
      string path = Application.streamingAssetsPath;
      path = Path.Combine(path, "Encounter_Backgrounds");
      this.portraitPath = Path.Combine(Application.streamingAssetsPath, "Encounter_Portraits");
      this.folderPath = path;
    }

    // Load a portrait that has been compiled to have a 16:9 aspect ratio for nice fit
    protected void LoadPortrait(string portraitName)
    {
      // The file is expected to be "<portraitName>.png" inside the Encounter_Portraits folder
      // under streaming assets.
      string portraitWWWName = UIHelper.GetWWWFilePath(this.portraitPath, portraitName, "png");
      // The load is asynchronous, so the previous portrait may show until it completes.
      UIHelper.LoadTextureInBackground(portraitWWWName, this.portraitTexture, true);
    }

    // Called by clicking on the accept button
    protected void AcceptButtonHandler(GameObject go)
    {
      // Accept the Map Encounter and close
      Orders.OrderAcceptEncounter(encounterLeader.Player, encounter.Hex);
      // The order is issued before closing. Closing pops the modal key handler and removes the
      // dimmer.
      this.InstanceClose();
      Sound.Sound2D.PlayUI("DefaultClosePanel");
    }
  }
}
