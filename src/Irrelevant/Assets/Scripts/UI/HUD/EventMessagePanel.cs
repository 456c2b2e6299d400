using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Sound;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
  /// <summary>
  /// A single panel for event text. It can jump to a map location, or show a technology card and
  /// open the tech screen.
  /// </summary>
  class EventMessagePanel: EventMessageBase
  {
    private static EventMessagePanel Instance;

    // Widgets
    protected UILabel descriptionLabel, headingLabelAlt, locationLabel;
    /// <summary>
    /// The view button jumps to the stored location or opens the tech screen. It does nothing when
    /// neither is set.
    /// </summary>
    protected UIButton viewButton;
    protected UISprite techCardPos;

    // Private variables
    protected SPos? location;
    protected Technology TechItem;
    /// <summary>
    /// Created on the first tech open and reused after that. Plain events hide it.
    /// </summary>
    private TechItemCard techCardObject;

    /// <summary>
    /// Here the base SetFolderPath is used, so backgrounds come from Events with the resolution
    /// subfolder.
    /// </summary>
    private EventMessagePanel()
    {
      // Reset the backgroundPath
      this.SetFolderPath();

      // Initialize the Panel
      string path = "UI/Panels/UI_Notifications/Panel_CenterNotificationEvent";

      // Create and attach the panel
      this.eventPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

      // Get common items
      this.InitCommonItems();

      // Initialize the specific controls
      this.descriptionLabel = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Label Notification", true);
      this.headingLabelAlt = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Label NotificationHeader(Location)", true);
      this.locationLabel = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Label Location", true);
      this.techCardPos = ObjectHelper.GetComponentInChild<UISprite>(this.eventPanel, "Sprite (TechCardPosition)", true);
      this.viewButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Image Button PaperView", true);
      EventListenerEx.Get(this.viewButton.gameObject).onClick += this.ViewButtonHandler;
      OETooltip.AddSimpleToolTipToObject(this.viewButton.gameObject, "TT ViewEvent");

      // Initially disable the control
      NGUITools.SetActive(this.eventPanel, false);
    }

    // Must call this first so the class is initialized before it is opened
    public static void Start()
    {
      // Must be called before any Open. Unlike the encounter panel, these methods don't create the
      // instance lazily.
      EventMessagePanel.Instance = new EventMessagePanel();
    }

    // Public access
    public static void Open (string picName, string title, string text)
    {
      // Opens with no location, so the view button has nothing to act on.
      Open(picName, title, text, null);
    }

    // Public access
    public static void Open (string picName, string title, string text, SPos? pos)
    {
      // Passing a null location name shows the standard title.
      Instance.InstanceOpen(picName, title, text, null, pos);
    }

    // Public access
    public static void Open (string picName, string title, string text, string locationName, SPos? pos)
    {
      // A non-null locationName switches to the alternate heading plus the location label.
      Instance.InstanceOpen(picName, title, text, locationName, pos);
    }

    // Public access
    public static void OpenForTechItem (Technology item)
    {
      // Precondition: item must not be null.
      Instance.InstanceOpenForTech(item);
    }

    /// <summary>
    /// Returns false before Start has been called.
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
      // Assumes Start has already been called.
      Instance.InstanceClose();
    }

    // Opening section when called from a notification
    private void InstanceOpen(string picName, string title, string text, string locationName, SPos? pos)
    {
      // Store the location and clear any tech item
      this.location = pos;
      // Clearing the tech item makes the view button act on the location, not on a technology from
      // an earlier open.
      this.TechItem = null;
      this.descriptionLabel.text = text;

      // With a location name, the title moves to the alternate heading and the standard title is
      // hidden.
      if (locationName != null)
      {
        this.headingLabelAlt.text = title;
        this.locationLabel.text = locationName;
        NGUITools.SetActive(this.locationLabel.gameObject, true);
        NGUITools.SetActive(this.headingLabelAlt.gameObject, true);
        NGUITools.SetActive(this.titleLabel.gameObject, false);
      }
      else
      {
        NGUITools.SetActive(this.locationLabel.gameObject, false);
        NGUITools.SetActive(this.headingLabelAlt.gameObject, false);
        NGUITools.SetActive(this.titleLabel.gameObject, true);
      }

      // Call the base version to setup the picture
      this.InstanceOpen(picName, title);

      // Hide any showing tech card
      if (this.techCardObject != null)
      {
        // A tech card left over from an earlier tech open is hidden.
        NGUITools.SetActive(this.techCardObject.gameObject, false);
      }
    }

    private void InstanceOpenForTech (Technology item)
    {
      // The card, the picture and the description all come from item, which must not be null.
      string title = item.ScreenName;

      // Determine the backdrop image that we are going to use
      string picName;

      // Example: a Knowledge tech uses "OE_Event_TechKnowledge_01". Any branch not listed falls
      // through to the Thought image.
      if (item.TechBranch == Technology.Branch.Craft)
      {
        picName = "OE_Event_TechCraft_01";
      }
      else if (item.TechBranch == Technology.Branch.Knowledge)
      {
        picName = "OE_Event_TechKnowledge_01";
      }
      else if (item.TechBranch == Technology.Branch.Power)
      {
        picName = "OE_Event_TechPower_01";
      }
      else
      {
        picName = "OE_Event_TechThought_01";
      }

      // Call the base version to setup the picture, title, end other things, etc.
      this.InstanceOpen(picName, title);

      // Store which thing we are going to show
      this.TechItem = item;

      // Set the Title and description
      string effectsString = TechHelper.GetEffectsStringForNotification(GameController.CurrentPlayer, item);
      // The effects text is placed directly in front of the description. Any spacing between them
      // has to come from the effects string.
      string allText = effectsString + item.Description;
      this.descriptionLabel.text = allText;

      NGUITools.SetActive(this.titleLabel.gameObject, true);
      NGUITools.SetActive(this.locationLabel.gameObject, false);
      NGUITools.SetActive(this.headingLabelAlt.gameObject, false);
      // Clearing the location makes the view button act on the technology.
      this.location = null;

      // If we don't have a show popup then allocate one
      if (this.techCardObject == null)
      {
        // Init runs just before the first card is allocated. Later opens reuse that card.
        TechItemCard.Init();
        // The card is parented to the placeholder's parent and takes the placeholder's local
        // position, so it appears where the prefab places it.
        this.techCardObject = TechItemCard.Allocate(this.techCardPos.transform.parent.gameObject);
        this.techCardObject.transform.localPosition = this.techCardPos.transform.localPosition;
      }

      NGUITools.SetActive(this.techCardObject.gameObject, true);
      this.techCardObject.UpdateForItem(item, false, true, false);
    }

    // Called by clicking on the view button
    private void ViewButtonHandler(GameObject go)
    {
      // With neither a location nor a tech item set, the click is ignored and the panel stays
      // open.
      if (!this.location.HasValue && this.TechItem == null)
      {
        return;
      }

      this.InstanceClose();
      Sound2D.PlayUI("DefaultClosePanel");

      // If the item is a tech item, open the tech screen with the correct branch
      if (this.TechItem != null)
      {
        TechScreen.Open(this.TechItem.TechBranch);
      }
      else
      {
        // Update the camera
        if (UIManager.CurrentScreen == UIManager.Screen.Game)
        {
          Vector3 cameraLookAt = SMap.SquareCenterToWorld(this.location.Value);
          // The look-at point is lifted to the terrain height so the camera centres on the ground,
          // not at y = 0.
          cameraLookAt.y = HeightMapManager.GetHeightAtPoint(cameraLookAt.x, cameraLookAt.z);
          Vector3 currentAngle = CameraController.Instance.gameObject.transform.eulerAngles;
          // Keeps the current camera rotation. The distance is 300 units.
          CameraController.Instance.LookAt(cameraLookAt, currentAngle, 300f, false);
        }
      }
    }
  }
}
