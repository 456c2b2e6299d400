using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
  /// <summary>
  /// A single panel for news between factions. It shows one or two factions, each with a large
  /// emblem and name.
  /// </summary>
  class FactionMessagePanel: EventMessageBase
  {
    /// <summary>
    /// Remains null until Start runs. Open fails until then.
    /// </summary>
    private static FactionMessagePanel Instance;

    // Widgets
    protected UILabel descriptionLabel, factionLabel1, factionLabel2;
    /// <summary>
    /// These hold the large emblem objects built at startup and customised on each open.
    /// </summary>
    protected GameObject factionTemplate1, factionTemplate2;

    /// <summary>
    /// Uses the base Events folder path for backgrounds.
    /// </summary>
    private FactionMessagePanel()
    {
      // Reset the backgroundPath
      this.SetFolderPath();

      // Initialize the Panel
      string path = "UI/Panels/UI_Notifications/Panel_CenterNotificationFactionEvent";

      // Create and attach the panel
      this.eventPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

      // Get common items
      this.InitCommonItems();

      // Initialize the specific controls
      this.descriptionLabel = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Label Text", true);
      // Both faction labels are set on every open. Label 2 is hidden when there is no second
      // faction.
      this.factionLabel1 = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Faction Label 1", true);
      this.factionLabel2 = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Faction Label 2", true);

      // These are the positions that receive the runtime emblems.
      GameObject faction1Pos = ObjectHelper.GetChildByName(this.eventPanel, "FactionIcon_Top", true);
      GameObject faction2Pos = ObjectHelper.GetChildByName(this.eventPanel, "FactionIcon_Bottom", true);

      // Remove the dummy symbols (need them having part of the prefab so they can be edited in Unity)
      NGUITools.SetActive(ObjectHelper.GetComponentInChild<UISprite>(faction1Pos, false).gameObject, false);
      // Hides the editor-only placeholder sprite in each position before the real emblem is
      // created there.
      NGUITools.SetActive(ObjectHelper.GetComponentInChild<UISprite>(faction2Pos, false).gameObject, false);

      // Create the biger version of a faction symbol for both positions
      this.factionTemplate1 = FactionSymbolTemplate.Create(faction1Pos, Vector3.zero, true);
      // Each emblem is created once, at the zero local position of its anchor object.
      this.factionTemplate2 = FactionSymbolTemplate.Create(faction2Pos, Vector3.zero, true);

      // Initially disable the control
      NGUITools.SetActive(this.eventPanel, false);
    }

    // Must call this first so the class is initialized before it is opened
    public static void Start()
    {
      // Must be called before any Open.
      FactionMessagePanel.Instance = new FactionMessagePanel();
    }

    // Public access
    public static void Open (string picName, string title, string text, Player faction1, Player faction2)
    {
      // faction1 must not be null.
      Instance.InstanceOpen(picName, title, text, faction1, faction2);
    }

    // Public access
    public static void Open (string picName, string title, string text, Player faction1)
    {
      // With one faction, the bottom emblem and its label are hidden.
      Instance.InstanceOpen(picName, title, text, faction1, null);
    }

    public static bool IsOpen()
    {
      if (Instance == null)
      {
        return false;
      }

      // Returns false before Start has been called.
      return Instance.isOpen;
    }

    // General cleanup of the object and its contents for statics
    private static void Close()
    {
      // Assumes Start has already been called.
      Instance.InstanceClose();
    }

    // Opening section when called from a notification
    private void InstanceOpen(string picName, string title, string text, Player player1, Player player2)
    {
      // Set the Title and description
      this.descriptionLabel.text = text;

      // Call the base version to setup the picture
      this.InstanceOpen(picName, title);

      // Customize the faction symbols
      this.factionLabel1.text = player1.Faction.FullName;
      // The last argument is true when this faction is the current player.
      FactionSymbolTemplate.CustomizeLarge(this.factionTemplate1, player1.SymbolSet, (player1 == GameController.CurrentPlayer));
      // Marks the emblem with its relationship to the current player.
      FactionSymbolTemplate.EnableRelationshipHighlight(this.factionTemplate1, player1, GameController.CurrentPlayer, true);
      FactionSymbolTemplate.SetStandardTooltip(this.factionTemplate1, player1);

      // If we have an optional second faction then display and customize that symbol as well
      if (player2 != null)
      {
        // When there is a second faction, its name, emblem, highlight and tooltip are all
        // refreshed.
        this.factionLabel2.text = player2.Faction.FullName;
        FactionSymbolTemplate.CustomizeLarge(this.factionTemplate2, player2.SymbolSet, (player2 == GameController.CurrentPlayer));
        FactionSymbolTemplate.EnableRelationshipHighlight(this.factionTemplate2, player2, GameController.CurrentPlayer, true);
        FactionSymbolTemplate.SetStandardTooltip(this.factionTemplate2, player2);
        // Label and emblem are made visible again, in case the last open showed one faction and
        // hid them.
        NGUITools.SetActive(this.factionLabel2.gameObject, true);
        NGUITools.SetActive(this.factionTemplate2, true);
      }
      else
      {
        // Label and emblem are hidden together, so the old name and emblem from an earlier
        // two-faction message don't stay visible.
        NGUITools.SetActive(this.factionLabel2.gameObject, false);
        NGUITools.SetActive(this.factionTemplate2, false);
      }
    }
  }
}
