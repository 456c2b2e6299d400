using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    /// <summary>
    /// The advanced details of a unit type (its special abilities), a static, lazily initialised
    /// panel shared by every caller, like BuildingDetailsPanel. There is only one instance, so
    /// attaching it somewhere moves it away from wherever it was before.
    /// </summary>
    public static class UnitDetailsPanel
    {
        private static bool initialized = false;

        //Prefab
        private static GameObject baseObject = null;

        //Components
        private static UILabel freeTextLabel;
        private static UISprite borderSprite;

        //Base Panel Sizes
        private static int initialBorderHeight = 0;
        private static int initialTextHeight = 0;

        //Implementation

        public static void Attach(GameObject parent, Vector3 pos, int height)
        {
            if (!initialized)
            {
                Initialize();
            }

            //Attach as non-root window
            NGUITools.SetActive(baseObject, false);
            baseObject.transform.SetParent(parent.transform, false);
            baseObject.transform.localPosition = pos;
            baseObject.transform.localScale = Vector3.one;
            SetHeight(height);
            NGUITools.SetActive(baseObject, true);
        }

        public static void Detach()
        {
            if (!initialized) return;

            //Deparent to root and hide
            baseObject.transform.parent = null;

            NGUITools.SetActive(baseObject, false);
        }

        public static bool IsAttachedTo(GameObject obj)
        {
            if (!initialized) return false;
            return baseObject.transform.parent == obj.transform;
        }

        public static void SetHeight(int height)
        {
            if (!initialized)
            {
                Initialize();
            }

            borderSprite.height = height;
        }

        public static void AdjustAttachment(Vector3 newPos)
        {
            if (!initialized)
            {
                Initialize();
            }
            baseObject.transform.localPosition = newPos;
        }

        /// <summary>
        /// Works out the border height needed for the type's text without changing the label, so
        /// callers can size a slot for the tallest type before showing any.
        /// </summary>
        public static int GetHeightForType(CoreTypes.UnitType ut, bool forRecruitment)
        {
            if (!initialized)
            {
                Initialize();
            }

            string text = GetTextData(ut, forRecruitment);

            freeTextLabel.UpdateNGUIText();
            NGUIText.regionHeight = 9999;
            string outText;
            NGUIText.WrapText(text, out outText);
            Vector2 printedSize = NGUIText.CalculatePrintedSize(outText);

            if (printedSize.y < 16) printedSize.y = 16;  //Minimal height.

            // The change in text height is added to the border.
            int textHeightDif = (int)printedSize.y - initialTextHeight;

            return initialBorderHeight + textHeightDif;
        }

        public static void SetDetailsForType(CoreTypes.UnitType ut, bool forRecruitment)
        {
            if (!initialized)
            {
                Initialize();
            }

            freeTextLabel.text = GetTextData(ut, forRecruitment);
        }

        private static void Initialize()
        {
            //Load panel outer borders sprite
            var templatePanel = CreateHUD.LoadTemplatePanel("UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentDetailsSegment");

            //Load actual prefab as child
            baseObject = ObjectHelper.GetChildByName(templatePanel, "Dummy TopRecruitmentDetailsSegment", false);

            //Load Components can put data into
            freeTextLabel = ObjectHelper.GetComponentInChild<UILabel>(baseObject, "Label UnitSpecialStatistics", true);

            borderSprite = ObjectHelper.GetComponentInChild<UISprite>(baseObject, "SlicedSprite (G_SlicedScrollPosition)", true);

            //Record adjustments need to be made when data changes panel size.
            initialBorderHeight = borderSprite.height;
            initialTextHeight = freeTextLabel.height;
            freeTextLabel.ProcessText();

            initialized = true;
        }

        /// <summary>
        /// One bulleted line per special ability of the type; for recruitment also the population
        /// the unit takes, if any.
        /// </summary>
        private static string GetTextData(CoreTypes.UnitType ut, bool forRecruitment)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (var cap in ut.Capabilities)
            {
                AddLineItem(sb, cap.Description);
            }

            if (forRecruitment && ut.PopulationCost > 0)
            {
                AddLineItem(sb, TextManager.TranslateFormatted("UI Unit Population Cost", ut.PopulationCost));
            }

            return sb.ToString();
        }

        private static void AddLineItem(System.Text.StringBuilder sb, string translatedText)
        {
            // A newline goes only between items, so the text has no leading blank line.
            if (sb.Length != 0)
                sb.AppendLine();

            sb.Append("• ");
            sb.Append(translatedText);
        }
    }
}
