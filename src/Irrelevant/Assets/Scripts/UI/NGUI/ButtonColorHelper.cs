namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    using UnityEngine;

    /// <summary>
    /// Draws a button greyed out while it stays clickable, and gives it its own colours back. The
    /// colours of the widgets on and under the button are grabbed once: by GrabColors, or else by
    /// the first SetDisabledColors.
    /// </summary>
    internal class ButtonColorHelper : MonoBehaviour
    {
        private UIWidget[] widgets;
        private Color[] colors;

        /// <summary>
        /// True while the greyed colours are shown.
        /// </summary>
        public bool DisabledColorsActive { get; private set; }

        public void GrabColors()
        {
            widgets = GetComponentsInChildren<UIWidget>(true);
            colors = new Color[widgets.Length];
            for (int i = 0; i < widgets.Length; i++)
            {
                colors[i] = widgets[i].color;
            }
        }

        public void RestoreColors()
        {
            if (widgets != null)
            {
                for (int i = 0; i < widgets.Length; i++)
                {
                    widgets[i].color = colors[i];
                }
            }
            DisabledColorsActive = false;
        }

        /// <summary>
        /// Every widget turns grey and keeps its alpha.
        /// </summary>
        public void SetDisabledColors()
        {
            if (widgets == null)
            {
                GrabColors();
            }
            for (int i = 0; i < widgets.Length; i++)
            {
                Color grey = Color.gray;
                grey.a = colors[i].a;
                widgets[i].color = grey;
            }
            DisabledColorsActive = true;
        }
    }
}
