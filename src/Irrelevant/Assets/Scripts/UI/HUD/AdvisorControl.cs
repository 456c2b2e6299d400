using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The advisor on the top-left HUD panel and its speech window, in which Advisor shows one
    /// advice item at a time. The panel's advice toggle switches the advisor on and off; with it
    /// off, or with the panel hidden or slid away, the control is not visible and Advisor drops new
    /// items. Start must run before anything else here.
    /// </summary>
    static class AdvisorControl
    {
        static GameObject panel;
        static TweenPosition panelSlider;
        static UIToggle adviceToggle;
        static GameObject speechWindow;
        static UILabel speechLabel;
        static UIButton viewButton;

        /// <summary>
        /// The item last shown and the environment it was shown for; kept after the window hides.
        /// </summary>
        public static AdviceItem CurrentItem { get; private set; }
        public static TriggerEnvironment CurrentEnvironment { get; private set; }

        public static bool SpeechWindowVisible
        {
            get { return speechWindow.activeInHierarchy; }
        }

        /// <summary>
        /// The panel is in view while its slider tween sits at the zero position.
        /// </summary>
        public static bool ControlVisible
        {
            get { return panel.activeInHierarchy && adviceToggle.value && panelSlider.value == Vector3.zero; }
        }

        public static void Start(GameObject topLeftPanel, TweenPosition slider)
        {
            panel = topLeftPanel;
            panelSlider = slider;
            adviceToggle = ObjectHelper.GetComponentInChild<UIToggle>(panel, "Checkbox Button Map", true);
            speechWindow = ObjectHelper.GetChildByName(panel, "Speech Window", true);
            speechLabel = ObjectHelper.GetComponentInChild<UILabel>(speechWindow, "Label Speech", true);
            UIButton closeButton = ObjectHelper.GetComponentInChild<UIButton>(speechWindow, "Image Button PaperTick", true);
            viewButton = ObjectHelper.GetComponentInChild<UIButton>(speechWindow, "Image Button PaperView", true);

            EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
            EventListenerEx.Get(viewButton.gameObject).onClick += ViewButtonHandler;
            EventListenerEx.Get(adviceToggle.gameObject).onClick += AdviceToggleHandler;

            NGUITools.SetActive(speechWindow, false);
        }

        /// <summary>
        /// Replaces whatever the window shows. The view button is there only for items that show
        /// their location and have one.
        /// </summary>
        public static void ShowItem(AdviceItem item, TriggerEnvironment env)
        {
            CurrentItem = item;
            CurrentEnvironment = env;
            speechLabel.text = item.GetFormattedText();
            NGUITools.SetActive(speechWindow, true);
            NGUITools.SetActive(viewButton.gameObject, item.ShowLocation && env.Pos.HasValue);
        }

        /// <summary>
        /// Hides the window and tells Advisor, which then presents the next queued item a few
        /// seconds later.
        /// </summary>
        public static void HideSpeechWindow()
        {
            NGUITools.SetActive(speechWindow, false);
            Advisor.SpeechWindowHidden();
        }

        static void CloseButtonHandler(GameObject go)
        {
            HideSpeechWindow();
            Sound2D.PlayUI("DefaultClosePanel");
        }

        /// <summary>
        /// Closes the window and moves the camera to the item's square, keeping the current
        /// rotation.
        /// </summary>
        static void ViewButtonHandler(GameObject go)
        {
            HideSpeechWindow();
            Sound2D.PlayUI("DefaultClosePanel");
            Vector3 location = SMap.SquareCenterToWorld(CurrentEnvironment.Pos.Value);
            location.y = HeightMapManager.GetHeightAtPoint(location.x, location.z);
            Vector3 angles = CameraController.Instance.gameObject.transform.eulerAngles;
            CameraController.Instance.LookAt(location, angles, 300f, false);
        }

        /// <summary>
        /// Switching the advisor off takes its advice away too.
        /// </summary>
        static void AdviceToggleHandler(GameObject go)
        {
            if (!adviceToggle.value && SpeechWindowVisible)
            {
                HideSpeechWindow();
            }
        }
    }
}
