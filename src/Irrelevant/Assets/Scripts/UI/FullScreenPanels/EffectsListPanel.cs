using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    //this implements a list panel with clearable lists of header-item pairs, ie:
    //
    //      List Header <-- sets header name
    //          text -- -- Number -- -- <-- 0x, 1x, 2x etc
    //      List Header <-- sets header name
    //          text -- -- Number -- -- <-- 0x, 1x, 2x etc
    //          text -- -- Number -- -- <-- 0x, 1x, 2x etc
    //      List Header <-- sets header name
    //          text -- -- Number -- -- <-- 0x, 1x, 2x etc
    //          text -- -- Number -- -- <-- 0x, 1x, 2x etc
    //
    //This panel handles very basic things like clearing the items from the list, the list header, and finally
    //the item details and their values.
    internal class EffectsListPanel
    {
        public GameObject GameObject;

        private GameObject mainheader;//This is the main header
        private GameObject headerTemplate;//This is the header for anything like "Production" etc
        private GameObject itemsTemplate;//This is the sub-lines

        private Vector3 firstItemPos;
        private float headerToItemOffset;
        private float secondHeaderOffset;
        private Vector3 currentPos;
        private bool lastItemWasHeader;

        private List<GameObject> currentItems = new List<GameObject>();

        /// <summary>
        /// Only stores references to the base object and the templates; SetSpacings must be called
        /// before Clear or Add, or every offset stays at zero.
        /// </summary>
        public EffectsListPanel(GameObject baseObject, GameObject mainheader, GameObject headerTemplate, GameObject itemsTemplate)
        {
            this.GameObject = baseObject;
            this.mainheader = mainheader;
            this.headerTemplate = headerTemplate;
            this.itemsTemplate = itemsTemplate;
        }

        /// <summary>
        /// header2Item and item2Header are added to y, so a downward layout needs negative values.
        /// </summary>
        public void SetSpacings(Vector3 firstItemPos, float header2Item, float item2Header)
        {
            this.firstItemPos = firstItemPos;
            this.headerToItemOffset = header2Item;
            this.secondHeaderOffset = item2Header;
        }

        public void SetHeaderText(string translatedText)
        {
            mainheader.GetComponent<UILabel>().text = translatedText;
        }

        public void Clear()
        {
            // Destroys only what this panel created, so the main header and the templates survive
            // a Clear.
            foreach (GameObject g in currentItems)
            {
                GameObject.Destroy(g);
            }

            currentItems.Clear();
            // Restarts the layout cursor; without this, new rows would continue below the
            // destroyed ones.
            currentPos = firstItemPos;

            lastItemWasHeader = false;

            GameObject.GetComponent<UIScrollView>().ResetPosition();
        }

        public void FinishContentUpdate()
        {
            GameObject.GetComponent<UIScrollView>().ResetPosition();
        }

        public void AddHeader(string translatedText)
        {
            GameObject go = NGUITools.AddChild(GameObject, headerTemplate);
            // A header moves currentPos to its own y, so the following item starts from that y
            // plus headerToItemOffset.
            Vector3 newPos = currentPos;
            // The first header of a list sits exactly at firstItemPos; only later headers get the
            // extra gap.
            if (currentItems.Count != 0)
            {
                newPos.y += secondHeaderOffset;
            }
            go.transform.localPosition = newPos;
            currentPos = newPos;

            // Marks the header so the next AddItem inserts the header-to-item gap.
            lastItemWasHeader = true;

            UILabel label = go.GetComponent<UILabel>();
            label.text = translatedText;

            currentItems.Add(go);
        }

        public void AddItem(string translatedText)
        {
            GameObject go = NGUITools.AddChild(GameObject, itemsTemplate);
            Vector3 newPos = currentPos;
            if (currentItems.Count != 0 && lastItemWasHeader)
            {
                newPos.y += headerToItemOffset;
            }
            go.transform.localPosition = newPos;

            lastItemWasHeader = false;

            //Set the text and get the new height
            UILabel label = go.GetComponent<UILabel>();
            label.text = translatedText;

            label.ProcessText();//<-- Need to manually process, otherwise height etc will be incorrect.
            // Moves the cursor down by the label's rendered height; for example an item at y -40
            // with height 20 leaves the next row at -60.
            currentPos.y = newPos.y - label.height;

            currentItems.Add(go);
        }
    }
}
