using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    /// <summary>
    /// A centre-anchored, lazily created panel, separate from BuildingDetailsPanel. It uses the
    /// same text builder and sizes itself when opened.
    /// </summary>
    public class ExternalBuildingDetailsPanel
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
        public static void Open(Vector3 position, CoreGame.Settlements.Settlement set, CoreTypes.BuildingType bt)
        {
            if (!initialized) Initialize();

            baseObject.transform.localPosition = position;                        

            NGUITools.SetActive(baseObject, true);

            // The panel opens only for cards of buildings not yet built (available, queued or
            // stalled), so GetTextData lists the build-blocking reasons and, for an upgrade, only
            // the capabilities it adds to its UpgradeTo.
            bool isConstructed = false;
            string text = BuildingDetailsPanel.GetTextData(set, bt, isConstructed);
            // The height is measured before the label text is set, using the same baseline
            // arithmetic as BuildingDetailsPanel.
            int height = CalcHeight(text);
            borderSprite.height = height;
            freeTextLabel.text = text;
        }
        

        public static void Close()
        {
            if (!initialized) return;

            NGUITools.SetActive(baseObject, false);
        }


        //--------
        //Privates
        //--------
        private static void Initialize()
        {
            //Load Relevant prefab
            string path = "UI/Panels/UI_Buildings_Template/Panel_TopExternalBuildingDetailsSegment";
            
            baseObject = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);                       
                        
            freeTextLabel = ObjectHelper.GetComponentInChild<UILabel>(baseObject, "Label UnitSpecialStatistics", true);

            borderSprite = ObjectHelper.GetComponentInChild<UISprite>(baseObject, "SlicedSprite (G_SlicedScrollPosition)", true);

            //Record adjustments need to be made when data changes panel size.
            initialBorderHeight = borderSprite.height;
            // The prefab's starting sizes are recorded before any text is assigned. CalcHeight
            // adds the text growth onto this baseline.
            initialTextHeight = freeTextLabel.height;
            freeTextLabel.ProcessText();

            initialized = true;
        }

        private static int CalcHeight(string text)
        {
            if (!initialized) Initialize();

            freeTextLabel.UpdateNGUIText();
            // A very large region stops wrapping from truncating the text, so the measured height
            // covers all of it.
            NGUIText.regionHeight = 9999;
            string outText;
            NGUIText.WrapText(text, out outText);
            Vector2 printedSize = NGUIText.CalculatePrintedSize(outText);

            if (printedSize.y < 16) printedSize.y = 16;  //Minimal height.

            int textHeightDif = (int)printedSize.y - initialTextHeight;

            return initialBorderHeight + textHeightDif;
        }



    }
}
