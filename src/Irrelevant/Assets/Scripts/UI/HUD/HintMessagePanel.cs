using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD {
    /// <summary>
    /// A Message that can be shown in the centre of the main screen for infos like fulfilled victory conditions
    /// </summary>
    class HintMessagePanel : EventMessageBase {
        #region static
        /// <summary>
        /// Single panel shared by all callers; Start must run before Open.
        /// </summary>
        private static HintMessagePanel Instance;

        protected UILabel descriptionLabel;

        private HintMessagePanel() {
            SetFolderPath();
            string panelPath = "UI/Panels/UI_Notifications/Panel_CenterNotificationHint";
            eventPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_CC);

            InitCommonItems();
            descriptionLabel = UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Notification", true);
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start() {
            Instance = new HintMessagePanel();
        }

        /// <summary>
        /// Opens the panel displying a hint message in the center of the screen
        /// </summary>
        /// <param name="title">The window title</param>
        /// <param name="text">The text to be displayed</param>
        public static void Open(string title, string text) {
            Instance.InstanceOpen(title, text);
        }

        public static bool IsOpen() {
            if (Instance == null) {
                return false;
            }
            return Instance.isOpen;
        }

        private static void Close() {
            Instance.InstanceClose();
        }
        #endregion

        #region non-static
        private void InstanceOpen(string title, string text) {
            descriptionLabel.text = text;

            // Passes no picture, so only title and text are shown.
            base.InstanceOpen(null, title);
            // The handler is removed before being added, so it stays subscribed once across opens.
            EventListenerEx.Get(closeButton.gameObject).onClick -= CloseButtonHandler;
            EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
        }

        /// <summary>
        /// Runs after the base handler that InitCommonItems added, which closes the panel, so
        /// closing a hint also notifies the trigger system.
        /// </summary>
        private new void CloseButtonHandler(GameObject go) {
            TriggerHelper.HintMessageClosed();
        }
        #endregion
    }
}
