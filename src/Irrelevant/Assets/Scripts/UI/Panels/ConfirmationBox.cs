/*
 * Shows one modal dialog at a time from five prefab panels: small and large yes/no, an OK box, and
 * small and large yes/no boxes with a don't-show-again tick box. The first open call loads all the
 * panels and wires their buttons once. Each open call stores its callback in a static field, shows
 * the panel, blocks game input and dims the screen. Button handlers close the panel before calling
 * back, so a callback may open the next dialog. The callbacks, the active panel and the tick box
 * state are shared statics, so handlers act on whichever dialog is current.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    
    /// <summary>
    /// Singleton Panel browsing helper.
    /// </summary>
    public class ConfirmationBox : MonoBehaviour
    {
        /// <summary>
        /// Receives true for the tick button and false for the cross.
        /// </summary>
        public delegate void YesNoDelegate(bool ok);
        /// <summary>
        /// dontShowAgain is the tick box state when the button was pressed. showLocation is true
        /// only when the large panel's view button closed the dialog, and that button also reports
        /// ok as false.
        /// </summary>
        public delegate void YesNoDontShowDelegate(bool ok, bool dontShowAgain, bool showLocation);
        
        private static bool initialized = false;
        /// <summary>
        /// Set by OpenPanel and cleared by ClosePanel or CloseOkPanel. Every open call checks it,
        /// so the first dialog shown stays until it is closed.
        /// </summary>
        private static bool open = false;

        // UI Prefabs
        private static GameObject yesNoPanelSmall = null;
        private static GameObject yesNoPanelLarge = null;
        private static GameObject okPanel = null;
        private static GameObject yesNoDontShowPanel = null;
        private static GameObject yesNoDontShowPanelLarge = null;

        //Working data
        private static GameObject currentActivePanel = null;

        //Callbacks
        private static YesNoDelegate yesNoHandler = null;
        /// <summary>
        /// OkButtonHandler and CloseOkPanel check okHandler for null before calling it, so OpenOk
        /// accepts a null callback.
        /// </summary>
        private static System.Action okHandler = null;
        private static YesNoDontShowDelegate yesNoDontShowHandler = null;
        /// <summary>
        /// Tracks the tick box of whichever don't-show panel is open; OpenPanelDS resets it to
        /// false and DontShowButtonHandler updates it on each click.
        /// </summary>
        private static bool lastDontShowBoxValue = false;

        #region Yes/No Queries - Open Calls

        public static void OpenSmallYesNo(string translatedTitle, string translatedMessage, YesNoDelegate callBack)
        {
            // A call made while a dialog is already open is ignored, so the open dialog keeps
            // the handler it was shown with.
            if(!initialized) Initialize();
            if(open) return;

            //Setup Data
            yesNoHandler = callBack;

            //Enable panel
            if(!open) OpenPanel(yesNoPanelSmall, translatedTitle, translatedMessage);
        }


        /// <summary>
        /// Same as OpenSmallYesNo but with the large panel; both sizes share yesNoHandler.
        /// </summary>
        public static void OpenLargeYesNo(string translatedTitle, string translatedMessage, YesNoDelegate callBack)
        {
            if(!initialized) Initialize();
            if(open) return;

            //Setup Data
            yesNoHandler = callBack;

            //Enable panel
            if(!open) OpenPanel(yesNoPanelLarge, translatedTitle, translatedMessage);
        }


        #endregion

        #region Ok Query Open Call
        
        public static void OpenOk(string translatedTitle, string translatedMessage, System.Action callBack)
        {
            if(!initialized) Initialize();
            if(open) return;

            //Setup data.
            okHandler = callBack;

            //Enable panel
            if(!open)
            {
                OpenPanel(okPanel, translatedTitle, translatedMessage);
                // The Escape handler pushed here routes to CloseOkPanel, and either
                // OkButtonHandler or CloseOkPanel pops it again.
                InputManager.AddModalKeyHandler(new UIHelper.EscapeKeyHandler(CloseOkPanel));
            }
        }

        #endregion

        #region Yes/No Queries with options Open Calls

        /// <summary>
        /// Shares yesNoDontShowHandler with the large variant and goes through OpenPanelDS, so the
        /// tick box starts cleared.
        /// </summary>
        public static void OpenSmallYesNoDontShow(string translatedTitle, string translatedMessage, YesNoDontShowDelegate callBack)
        {
            if (!initialized) Initialize();
            if (open) return;

            //Setup Data
            yesNoDontShowHandler = callBack;

            //Enable panel
            if (!open) OpenPanelDS(yesNoDontShowPanel, translatedTitle, translatedMessage);
        }


        public static void OpenLargeYesNoDontShow(string translatedTitle, string translatedMessage, YesNoDontShowDelegate callBack)
        {
            if (!initialized) Initialize();
            if (open) return;

            //Setup Data
            yesNoDontShowHandler = callBack;

            //Enable panel
            if (!open) OpenPanelDS(yesNoDontShowPanelLarge, translatedTitle, translatedMessage);
        }


        #endregion


        //---------------------------------
        // Privates
        //---------------------------------

        private static void Initialize()
        {
            // Panels must be loaded before handlers are attached, since AddEventHandlers finds the
            // buttons inside them.
            LoadPrefabPanels();
            AddEventHandlers();            
            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            //Get relevant prefabs            
            string path = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOption";
            // All five panels are anchored at screen centre and are created only on the first open
            // call.
            yesNoPanelSmall = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);            

            path = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionLrg";
            yesNoPanelLarge = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

            path = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOK";
            okPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

            path = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionDontShow";
            yesNoDontShowPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

            path = "UI/Panels/UI_ConfirmationBox/Panel_ConfirmationOptionLrgDontShow";
            yesNoDontShowPanelLarge = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);
        }

        private static void AddEventHandlers()
        {
            //Small Yes No

            UIButton component = ObjectHelper.GetComponentInChild<UIButton>(yesNoPanelSmall, "Image Button PaperTick", true);            
            // The same handler goes on both sizes of each dialog, so a handler cannot tell which
            // panel was clicked and works on the shared statics instead.
            EventListenerEx.Get(component.gameObject).onClick += YesButtonHandler;

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoPanelSmall, "Image Button PaperCross", true);           
            EventListenerEx.Get(component.gameObject).onClick += NoButtonHandler;

            //Large Yes No

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoPanelLarge, "Image Button PaperTick", true);            
            EventListenerEx.Get(component.gameObject).onClick += YesButtonHandler;

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoPanelLarge, "Image Button PaperCross", true);           
            EventListenerEx.Get(component.gameObject).onClick += NoButtonHandler;

            //Ok

            component = ObjectHelper.GetComponentInChild<UIButton>(okPanel, "Image Button PaperTick", true);            
            EventListenerEx.Get(component.gameObject).onClick += OkButtonHandler;

            //Small Yes No Dont Show

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoDontShowPanel, "Image Button PaperTick", true);            
            EventListenerEx.Get(component.gameObject).onClick += YesDontShowButtonHandler;

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoDontShowPanel, "Image Button PaperCross", true);            
            EventListenerEx.Get(component.gameObject).onClick += NoDontShowButtonHandler;

            UIToggle tickBox = ObjectHelper.GetComponentInChild<UIToggle>(yesNoDontShowPanel, "Toggle DontShowAgain", true);            
            // Only the two don't-show panels have this toggle, and each gets the same click
            // handler.
            EventListenerEx.Get(tickBox.gameObject).onClick += DontShowButtonHandler;

            //Large Yes No Dont Show

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoDontShowPanelLarge, "Image Button PaperTick", true);
            EventListenerEx.Get(component.gameObject).onClick += YesDontShowButtonHandler;

            component = ObjectHelper.GetComponentInChild<UIButton>(yesNoDontShowPanelLarge, "Image Button PaperCross", true);
            EventListenerEx.Get(component.gameObject).onClick += NoDontShowButtonHandler;

            tickBox = ObjectHelper.GetComponentInChild<UIToggle>(yesNoDontShowPanelLarge, "Toggle DontShowAgain", true);            
            EventListenerEx.Get(tickBox.gameObject).onClick += DontShowButtonHandler;

            //Large Query Eye Button Handler

            component = ObjectHelper.GetComponentInChild <UIButton>(yesNoDontShowPanelLarge, "Image Button PaperView", true);
            // Only the large don't-show panel has the view button.
            EventListenerEx.Get(component.gameObject).onClick += EyeDontShowButtonHandler;

            UILabel label = ObjectHelper.GetComponentInChild<UILabel>(yesNoDontShowPanel, "Label (DontShowAgain)", true);
            // The tick box caption is translated once here, not on each open.
            label.text = TextManager.Translate("UI Dont show again");

            label = ObjectHelper.GetComponentInChild<UILabel>(yesNoDontShowPanelLarge, "Label (DontShowAgain)", true);
            label.text = TextManager.Translate("UI Dont show again");
        }


        //Button Handlers

        private static void YesButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("DefaultButton");
            // ClosePanel runs before the callback and clears open, so the callback can open
            // another dialog.
            ClosePanel();

            yesNoHandler(true);
        }

        private static void YesDontShowButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("DefaultButton");
            ClosePanel();
            // showLocation is false for the tick and cross buttons; only the view button passes
            // true.
            yesNoDontShowHandler(true, lastDontShowBoxValue, false);
        }


        private static void NoButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("Cancel");
            ClosePanel();            

            yesNoHandler(false);
        }

        private static void NoDontShowButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("Cancel");
            ClosePanel();
            yesNoDontShowHandler(false, lastDontShowBoxValue, false);
        }

        private static void OkButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("DefaultButton");
            // The Escape handler pushed by OpenOk is popped before ClosePanel clears open.
            if(open) InputManager.PopModalKeyHandler();
            ClosePanel();
            if(okHandler != null) okHandler();
        }

        private static void DontShowButtonHandler(GameObject go)
        {
            //Toggle automatically done by standard nGui mechanisms.

            Sound.Sound2D.PlayUI("DefaultButton");
            // Reads from currentActivePanel because the small and large don't-show panels share
            // this handler and the stored value.
            UIToggle tickBox = ObjectHelper.GetComponentInChild<UIToggle>(currentActivePanel, "Toggle DontShowAgain", true);
            lastDontShowBoxValue = tickBox.value;
        }

        private static void EyeDontShowButtonHandler(GameObject go)
        {
            Sound.Sound2D.PlayUI("Cancel");
            ClosePanel();
            yesNoDontShowHandler(false, lastDontShowBoxValue, true);
        }


        private static void OpenPanel(GameObject activePanel, string translatedTitle, string translatedMessage)
        {
            //Block main game input, but not ui input.
            InputManager.BlockAllInput(true);
            // Each OpenPanel is paired with one ClosePanel or CloseOkPanel that undoes the input
            // block and the dim.
            ModalDimmer.Dim();

            currentActivePanel = activePanel;
            NGUITools.SetActive(activePanel, true);

            //Autoposition
            UIScrollView view = activePanel.GetComponentInChildren<UIScrollView>();
            // Resetting the scroll view drops any scroll offset left from the previous message
            // shown in this panel.
            view.ResetPosition();
            view.InvalidateBounds();

            //Update all the text
            UILabel textLabel = ObjectHelper.GetComponentInChild<UILabel>(activePanel, "Label ConfirmationHeader", true);            
            textLabel.text = translatedTitle;

            textLabel = ObjectHelper.GetComponentInChild<UILabel>(activePanel, "Label Confirm", true);            
            textLabel.text = translatedMessage;

            // open is set last, after the panel and its text are ready.
            open = true;
        }

        private static void OpenPanelDS(GameObject activePanel, string translatedTitle, string translatedMessage)
        {
            // The tick box is cleared after the panel is shown, so each don't-show dialog starts
            // unticked whatever the previous answer was.
            OpenPanel(activePanel, translatedTitle, translatedMessage);

            //Reset the consistent output data
            lastDontShowBoxValue = false;
            UIToggle tickBox = ObjectHelper.GetComponentInChild<UIToggle>(currentActivePanel, "Toggle DontShowAgain", true);
            tickBox.value = false;
        }


        private static void ClosePanel()
        {
            // Returns early when nothing is open, so the input block and the dim are not undone
            // twice.
            if(!open) return;

            //Restore input processing
            InputManager.BlockAllInput(false);
            ModalDimmer.UnDim();

            NGUITools.SetActive(currentActivePanel, false);

            open = false;

        }

        /// <summary>
        /// The Escape path closes the dialog, restores input and calls okHandler, like OkButtonHandler.
        /// </summary>
        private static void CloseOkPanel()
        {
            // Pops the Escape handler itself instead of going through ClosePanel, then undoes the
            // same dim, visibility and input block.
            InputManager.PopModalKeyHandler();
            ModalDimmer.UnDim();
            NGUITools.SetActive(currentActivePanel, false);
            InputManager.BlockAllInput(false);
            open = false;            
            if(okHandler != null) okHandler();
        }




    }
}
