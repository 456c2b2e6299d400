/*
 * Builds, pools and drives the clickable buttons of an edict list. LoadTemplate must run first: it
 * fetches the template object and records the label's normal colour. Allocate then reuses a
 * released item from a shared free list, or clones the template under the parent, and places the
 * item, binds an edict and resets its state. Release hides and detaches an item and puts it back
 * on the free list. A click plays a sound and passes the item to EdictScreen, and the IsEnabled
 * and IsSelected setters redraw the label colour and border only when the value changes.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    class EdictItem
    {
        public GameObject gameObject;

        /// <summary>
        /// Both flags start false on a new item, which Allocate relies on to force the first
        /// redraw.
        /// </summary>
        private bool _isEnabled;
        private bool _isSelected;

        private UISprite border;
        private UISprite stamp;
        private UILabel name;
        private UIButton button;

        private static GameObject template;
        private static Color disabledColor;
        private static Color standardColor;

        /// <summary>
        /// Runs once per cloned object, so the ButtonColorHelper and the click handler are attached
        /// once and kept through every reuse from the pool.
        /// </summary>
        private EdictItem(GameObject go)
		{
            gameObject = go;
			border = gameObject.GetComponentInChild<UISprite>("ButtonSelected");
            stamp = gameObject.GetComponentInChild<UISprite>("Sprite (Stamp Position)");
			button = gameObject.GetComponentInChild<UIButton>("ButtonBG");
            name = gameObject.GetComponentInChild<UILabel>("Label (Edict)");

            // Provide consistent button click effect
		    button.gameObject.AddComponent<ButtonColorHelper>();
			
            EventListenerEx.Get(button.gameObject).onClick += ClickHandler;
		}

        /// <summary>
        /// Shared by all items and used last-in, first-out.
        /// </summary>
        private static List<EdictItem> freeItems = new List<EdictItem>();

        // Public accessors
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    SetTextColor();
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    SetBorder();
                    SetTextColor();
                }
            }
        }

        public Edict Edict { get; private set; }

	    // Static methods
        public static void LoadTemplate()
        {
            string template_dir = "UI/Panels/UI_EdictsButtonTemplate/Panel_EdictButtonTemplate";
			
            var panel = CreateHUD.LoadTemplatePanel(template_dir);
            template = panel.GetChildByName("Dummy_EdictButtonTemplate");
			
            standardColor = template.GetComponentInChild<UILabel>("Label (Edict)").color;
            disabledColor = Color.gray;
        }

        public static EdictItem Allocate(GameObject parent, Edict ed, Vector3 pos)
        {
            EdictItem ei;
            if (freeItems.Count > 0)
            {
                // Taking the last entry means RemoveAt shifts no other elements.
                var i = freeItems.Count - 1;
            
                ei = freeItems[i];
                freeItems.RemoveAt(i);

                // Release sets the parent to null, so a reused item has to be attached again here.
                ei.gameObject.transform.parent = parent.transform;
            }
            else
            {
                GameObject go_new = NGUITools.AddChild(parent, template);
                ei = new EdictItem(go_new);
            }

            // Set position
            ei.gameObject.transform.localPosition = pos;
            
            // Set state
            ei.SetEdict(ed);
            ei.Activate();
            // On a new item _isEnabled is false, so this change sets the standard colour. A reused
            // item that is already enabled already shows that colour.
            ei.IsEnabled = true;

		    // Setting true and then false makes the setter see a change whatever the pooled state
		    // was. For example, a reused item with _isSelected false shows the border, then hides
		    // it, so every item leaves Allocate unselected and redrawn.
		    ei.IsSelected = true;
            ei.IsSelected = false;

            return ei;
        }

        /// <summary>
        /// Contains scans the free list. A second release of the same item only logs a warning and
        /// leaves the pool unchanged.
        /// </summary>
        public static void Release(EdictItem ei)
        {
            // ReSharper disable once InvertIf
            if (! freeItems.Contains(ei))
            {
                ei.gameObject.SetActive(false);
                ei.gameObject.transform.parent = null;
            
                freeItems.Add(ei);
            }
            else
            {
                MyDebug.Warning("Edicts", "Attempting to free item that has already been freed");
            }
        }

        // Private methods
        private void Activate()
        {
            gameObject.SetActive(true);
        }
		
        private void ClickHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            EdictScreen.EdictSelected(this);
        }

        /// <summary>
        /// Reads the static colours, so LoadTemplate must already have run. Selection does not
        /// change the colour.
        /// </summary>
        private void SetTextColor()
        {
            if (! _isEnabled)
            {
                name.color = disabledColor;
            }
            else
            {
                name.color = standardColor;
            }
        }

        private void SetBorder()
        {
            if (_isSelected)
            {
                border.enabled = true;
            }
            else
            {
                border.enabled = false;
            }
        }

        /// <summary>
        /// The edict is stored so that EdictScreen can read it from the clicked item.
        /// </summary>
        private void SetEdict(Edict ed)
        {
            Edict = ed;
            name.text = ed.ScreenName;

            // Set the category sprite
            switch (ed.Area)
            {
              case TechEdictArea.Military:
                stamp.spriteName = "G_StampLargeMilitary_01";
                break;
              case TechEdictArea.Economy:
                stamp.spriteName = "G_StampLargeFinancial_01";
                break;
              case TechEdictArea.Misc:
                stamp.spriteName = "G_StampLargeOther_01";
                break;
              case TechEdictArea.Agriculture:
                stamp.spriteName = "G_StampLargeAgriculture_01";
                break;
              case TechEdictArea.Culture:
                stamp.spriteName = "G_StampLargeCultural_01";
                break;
              case TechEdictArea.Authority:
                stamp.spriteName = "G_StampLargeAuthoritarian_01";
                break;
              case TechEdictArea.Naval:
                stamp.spriteName = "G_StampLargeNaval_01";
                break;
              // Areas not listed above get the same stamp as Misc.
              default:
                stamp.spriteName = "G_StampLargeOther_01";
                break;
            }
        }

    }
}
