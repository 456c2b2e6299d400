/*
 * Shows a full-screen tint over the HUD and fades it in or out. The first Dim or UnDim call builds
 * the sprite, its panel, a box collider and a ModalDimmer component. That component's Update
 * drives the fade from shared static state. Dim fades alpha from 0 to 1 over fadeTime seconds and
 * turns the collider on; UnDim fades from 1 to 0 and then disables both the sprite and the
 * collider.
 */
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    public class ModalDimmer : MonoBehaviour
    {

        static bool initialized;
        static UISprite dimmer;

        static float fadeTime = 0.25f;
        static bool FadeActive;
        static float fadeDeltaTime;
        /// <summary>
        /// True while dimming (alpha rising), false while undimming.
        /// </summary>
        static bool fadeOut;

        static BoxCollider dimCollider;

        public static void Dim()
        {
            if (!initialized) { Initialize(); }
            FadeActive = true;
            fadeDeltaTime = 0;
            fadeOut = true;

            if (fadeOut) { dimmer.alpha = 0; }
            else { dimmer.alpha = 1f; }

            dimCollider.enabled = true;
            int width = Screen.width;
            int height = Screen.height;

            dimmer.width = width;
            dimmer.height = height;

            dimmer.enabled = true;
            dimmer.ResizeCollider();
        }

        public static void UnDim()
        {
            if (!initialized) { Initialize(); }

            FadeActive = true;
            fadeDeltaTime = 0;
            fadeOut = false;

            // UnDim always starts from full alpha, even if a Dim is only partly done.
            if (fadeOut) { dimmer.alpha = 0; }
            else { dimmer.alpha = 1f; }

        }

        void Start()
        {
        }

        static void Initialize()
        {
            GameObject holder = NGUITools.AddChild(CreateHUD.anchor_CC);
            holder.name = "Dimmer";

            UIPanel holderPan = holder.AddComponent<UIPanel>();
            holderPan.depth = 180;

            dimmer = NGUITools.AddWidget<UISprite>(holder);

            dimmer.atlas = AtlasAndFontHelper.GetAtlas("Atlas01_Ref");
            dimmer.spriteName = "G_FullScreenTint_01";
            dimmer.color = Color.white;
            dimmer.alpha = 0;
            dimmer.autoResizeBoxCollider = true;
            dimmer.enabled = false;

            holderPan.AddWidget(dimmer);
            dimmer.transform.localScale = new Vector3(1, 1, 1);
            dimmer.transform.localPosition = new Vector3(0, 0, 0);

            // This component's Update is what advances the fade; without it the dimmer would stay
            // at its starting alpha.
            holder.AddComponent<ModalDimmer>();

            dimCollider = dimmer.gameObject.AddComponent<BoxCollider>();

            initialized = true;
        }

        void Update()
        {
            if (FadeActive)
            {
                fadeDeltaTime += Time.deltaTime;
                // Example with fadeTime 0.25: after 0.1 s the progress is 0.4, so alpha is 0.4
                // when dimming and 0.6 when undimming. From 0.25 s on, progress is clamped to 1
                // and the fade stops.
                float fadeProgress = fadeDeltaTime / fadeTime;
                if (fadeProgress > 1) { fadeProgress = 1; }
                if (fadeProgress == 1)
                {
                    FadeActive = false;
                    if (!fadeOut)
                    {
                        dimmer.enabled = false;
                        dimCollider.enabled = false;
                    }
                }
                if (!fadeOut) { fadeProgress = 1f - fadeProgress; }
                dimmer.alpha = fadeProgress;
            }

        }
    }
}
