using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Settings;
using System.IO;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
  /// <summary>
  /// This is the shared base for the pop-up message panels. It handles the common widgets, the
  /// modal dimming and key handling, picture loading, and moving to the next or previous message.
  /// </summary>
  internal abstract class EventMessageBase: InputManager.IHotKeyConsumer
  {
    // Widgets
    protected GameObject eventPanel;
    /// <summary>
    /// titleLabel is "Label NotificationHeader" on each derived panel's prefab.
    /// </summary>
    protected UILabel titleLabel;
    /// <summary>
    /// closeButton is "Image Button PaperTick". On the encounter panel, the same object also serves
    /// as the accept button.
    /// </summary>
    protected UIButton closeButton;
    protected UIButton nextMessageButton;
    protected UIButton previousMessageButton;
    /// <summary>
    /// May be null. InitCommonItems checks it before clearing it.
    /// </summary>
    protected UITexture imageTexture;

    // Private variables
    protected string folderPath;
    /// <summary>
    /// Caches the last requested picture name so the same image is not loaded again.
    /// </summary>
    protected string lastPicName;
    /// <summary>
    /// Set by InstanceOpen and cleared by InstanceClose. A screen change closes an open panel
    /// through InstanceClose.
    /// </summary>
    protected bool isOpen;

    /// <summary>
    /// Derived constructors must assign eventPanel before calling InitCommonItems.
    /// </summary>
    protected EventMessageBase()
    {
    }

    /// <summary>
    /// Requires eventPanel to be set already. Calling it twice would add the click handlers and the
    /// ScreenOpening subscription twice.
    /// </summary>
    protected void InitCommonItems()
    {
      // Initialize the common controls
      this.titleLabel = ObjectHelper.GetComponentInChild<UILabel>(this.eventPanel, "Label NotificationHeader", true);
      this.closeButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Image Button PaperTick", true);
      this.nextMessageButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Button Message Next", true);
      this.previousMessageButton = ObjectHelper.GetComponentInChild<UIButton>(this.eventPanel, "Button Message Previous", true);
      this.imageTexture = ObjectHelper.GetComponentInChild<UITexture>(this.eventPanel, "Texture_ImagePlaceholder", true);

      // Clears the prefab's texture so no placeholder shows before the first picture loads.
      if (this.imageTexture != null)
      {
        this.imageTexture.mainTexture = null;
      }

      EventListenerEx.Get(this.closeButton.gameObject).onClick += this.CloseButtonHandler;
      OETooltip.AddSimpleToolTipToObject(this.closeButton.gameObject, "TT CloseEvent");
      EventListenerEx.Get(this.nextMessageButton.gameObject).onClick += this.NextMessageButtonHandler;
      OETooltip.AddSimpleToolTipToObject(this.nextMessageButton.gameObject, "TT Next Message");
      EventListenerEx.Get(this.previousMessageButton.gameObject).onClick += this.PreviousMessageButtonHandler;
      OETooltip.AddSimpleToolTipToObject(this.previousMessageButton.gameObject, "TT Previous Message");

      // The subscription is never removed, which keeps the instance alive for as long as
      // UIManager's event holds it.
      UIManager.ScreenOpening += this.UIManager_ScreenOpening;
    }

    // Set up the backgroundPath variable which builds up to the location of the background events files
    protected void SetFolderPath()
    {
      string path = Application.streamingAssetsPath;
      path = Path.Combine(path, "Events");

      // Check to see if we have high definition graphics
      if (QualityManager.Use_HD_UI)
      {
        path = Path.Combine(path, "High_Resolution");
      }
      else
      {
        path = Path.Combine(path, "Low_Resolution");
      }

      this.folderPath = path;
    }

    /// <summary>
    /// Every open pushes a modal key handler and dims the screen. Each must be matched by exactly
    /// one InstanceClose, or the stacks drift out of balance.
    /// </summary>
    protected void InstanceOpen (string picName, string title)
    {
      // Register the key handler
      InputManager.AddModalKeyHandler(this);
      ModalDimmer.Dim();

      // Set the Title, image and then open the panel
      if (picName != null)
      {
        this.SetPicture(picName);
      }

      this.titleLabel.text = title;
      // The buttons are set on every open. A derived panel that wants them disabled must do so
      // after this call.
      this.nextMessageButton.isEnabled = (ListDisplay.IsNextMessageAvailable() == true);
      this.previousMessageButton.isEnabled = (ListDisplay.IsPreviousMessageAvailable() == true);
      NGUITools.SetActive(this.eventPanel, true);

      this.isOpen = true;
    }

    /// <summary>
    /// This pops whatever handler is on top of the stack, so it assumes this panel is the most
    /// recent modal.
    /// </summary>
    protected virtual void InstanceClose()
    {
      NGUITools.SetActive(this.eventPanel, false);
      ModalDimmer.UnDim();
      InputManager.PopModalKeyHandler();
      this.isOpen = false;
    }

    /// <summary>
    /// Because of the cache, a picture load that failed is not retried for the same name.
    /// </summary>
    protected void SetPicture(string picName)
    {
      // Only load the picture once (i.e. don't load multiple headings from the same map encounter opening)
      if (this.lastPicName != picName)
      {
        // Convert the background name into a WWW type and then send it off for loading into the texture holder
        string picWWWName = UIHelper.GetWWWFilePath(this.folderPath, picName, "png");
        UIHelper.LoadTextureInBackground(picWWWName, this.imageTexture, true);
        this.lastPicName = picName;
      }
    }

    protected void DisablePreviousNextButtons()
    {
      // Make next and previous buttons unusable
      this.nextMessageButton.isEnabled = false;
      this.previousMessageButton.isEnabled = false;
    }

    protected void CloseButtonHandler(GameObject go)
    {
      InstanceClose();
      Sound2D.PlayUI("DefaultClosePanel");
    }

    // If the screen is changed then this message box is closed
    private void UIManager_ScreenOpening(UIManager.Screen next)
    {
      // Hides the panel, and if it is open, also releases the dimmer and the key handler.
      NGUITools.SetActive(this.eventPanel, false);
      if (this.isOpen)
      {
        this.InstanceClose();
      }
    }

    private void NextMessageButtonHandler(GameObject go)
    {
      // The panel closes first so that its modal handler is popped before the next message opens
      // one.
      this.InstanceClose();
      Sound2D.PlayUI("DefaultButton");
      ListDisplay.ShowNextMessage();
    }

    private void PreviousMessageButtonHandler(GameObject go)
    {
      this.InstanceClose();
      Sound2D.PlayUI("DefaultButton");
      ListDisplay.ShowPreviousMessage();
    }

    // From interface IHotKeyConsumer
    public virtual bool OnKey(HotKey.HotKeyCommand command, bool down)
    {
      // The pause key closes the panel and consumes the key. All other keys are passed on by
      // returning false.
      if (command == HotKey.HotKeyCommand.PauseMenu)
      {
        Sound2D.PlayUI("DefaultClosePanel");
        this.InstanceClose();
        return true;
      }

      return false;
    }
  }
}
