/*
 * Builds a collapsible tree of UITable rows from template objects, and pools the row objects per
 * template so released rows are reused instead of instantiated again. AllocateInternal takes a row
 * from the pool or instantiates one, wires its components and handlers once, then attaches it and
 * resets it through Init. AddItem and InsertItem hang child rows under the row's ExpandingObject,
 * and Release returns a row and all its descendants to the pools. Expanding or collapsing sets a
 * flag that makes Update recompute ExpandedHeight each frame from the ExpandingObject's vertical
 * scale and ask the parent to lay out its children again, until the scale tween's finish callback
 * clears the flag. Height changes flow upward through parent.ChildChanged, and each change asks
 * the table to reposition.
 */
namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    using System.Collections.Generic;

    using Custom.NGUI;

    using Irrelevant.Assets.Scripts.Sound;
    using Irrelevant.Assets.Scripts.UnityUtils;

    using UnityEngine;

    public class ExpandableListItem : MonoBehaviour
    {
        /// <summary>
        /// Factory passed by subclasses to AllocateInternal; it must add the concrete subclass
        /// component to the newly instantiated object and return it.
        /// </summary>
        protected delegate ExpandableListItem CreateScriptDelegate(GameObject go);

        /// <summary>
        /// Header height plus, when expanded, the summed heights of active children scaled by the
        /// expand tween; parents read it to space their children.
        /// </summary>
        public int ExpandedHeight;

        public string ToolTip;

        /// <summary>
        /// Created only in FindComponents when the row has an ExpandingObject, so on rows without
        /// one it stays null and AddItem or InsertItem cannot be used.
        /// </summary>
        public List<ExpandableListItem> ChildItems;

        /// <summary>
        /// The template this row was instantiated from; Release looks it up in templateList to find
        /// the pool to return to.
        /// </summary>
        protected GameObject Template;

        protected UITable Table;

        internal GameObject GameObject;

        /// <summary>
        /// Container that children are parented to; its y scale goes from 0 when collapsed to the
        /// tween's end value, and CalculateHeight multiplies child heights by it.
        /// </summary>
        protected GameObject ExpandingObject;

        protected UIButton button;

        protected UIToggle toggle;

        protected int headerHeight;
        /// <summary>
        /// Local y for the next appended child; it starts at 0 and drops by each child's height, so
        /// children stack downward.
        /// </summary>
        protected int nextItemPos;
        protected ExpandableListItem parent;

        protected bool expanded;
        protected bool expanding;

        /// <summary>
        /// Parallel to freeItems: the template at index i owns the pool freeItems[i]. Both lists
        /// are shared by every subclass, and entries are never removed.
        /// </summary>
        private static List<GameObject> templateList = new List<GameObject>();
        private static List<List<ExpandableListItem>> freeItems = new List<List<ExpandableListItem>>();

        /// <summary>
        /// Detaches and deactivates the row, pushes it onto its template's pool, then releases
        /// every child recursively. It does not remove itself from its parent's ChildItems;
        /// ReleaseChild and ReleaseChildren do that.
        /// </summary>
        public void Release()
        {
            this.GameObject.transform.parent = null;
            this.Table = null;
            NGUITools.SetActive(this.GameObject, false);
            int index = templateList.IndexOf(this.Template);
            freeItems[index].Add(this);
            if (this.ChildItems != null)
            {
                foreach (var obj in this.ChildItems)
                {
                    obj.Release();
                }

                // Clearing keeps the list object, so the pooled row can take children again after
                // reuse.
                ChildItems.Clear();
            }

            this.ToolTip = null;
            this.parent = null;
        }

        public void AddItem(ExpandableListItem eh)
        {
            this.InsertItem(this.ChildItems.Count, eh);
        }

        public void InsertItem(int pos, ExpandableListItem eh)
        {
            // The child is placed at the current nextItemPos whatever pos is; ChildChanged later
            // lays out the children in list order.
            var trans = eh.gameObject.transform;
            trans.parent = this.ExpandingObject.transform;
            trans.localPosition = new Vector3(0, this.nextItemPos, 0f);
            trans.localScale = Vector3.one;
            this.nextItemPos -= eh.ExpandedHeight;
            if (pos >= this.ChildItems.Count)
            {
                this.ChildItems.Add(eh);
            }
            else
            {
                this.ChildItems.Insert(pos, eh);
            }

            eh.parent = this;

            // A collapsed row's height stays at its header height, so only an expanded row grows
            // and tells its own parent to lay out again.
            if (expanded)
            {
                this.ExpandedHeight += eh.ExpandedHeight;
                if (this.parent != null)
                {
                    this.parent.ChildChanged();
                }
            }

            this.Table.repositionNow = true;
        }

        /// <summary>
        /// Lays out all active children again from y 0 and rebuilds ExpandedHeight. Example: header
        /// 30 and active children of 40 and 20 give positions 0 and -40, and a height of 90 if
        /// expanded or 30 if collapsed. It does not call its own parent's ChildChanged.
        /// </summary>
        public void ChildChanged()
        {
            this.ExpandedHeight = this.headerHeight;
            this.nextItemPos = 0;
            foreach (var obj in this.ChildItems)
            {
                // Inactive children take no space and keep their old position.
                if (!obj.isActiveAndEnabled)
                {
                    continue;
                }

                obj.transform.localPosition = new Vector3(0, this.nextItemPos);
                this.nextItemPos -= obj.ExpandedHeight;
                if (expanded)
                {
                    this.ExpandedHeight += obj.ExpandedHeight;
                }
            }

            this.Table.repositionNow = true;
        }

        public void ReleaseChildren()
        {
            if (this.ChildItems != null)
            {
                foreach (var obj in this.ChildItems)
                {
                    obj.Release();
                }

                this.ChildItems.Clear();
                this.ChildChanged();
            }
        }

        public void ReleaseChild(ExpandableListItem ch)
        {
            ch.Release();
            this.ChildItems.Remove(ch);
            this.ChildChanged();
        }

        /// <summary>
        /// Looks up or registers the pool for template, then pops the last free row or instantiates
        /// a new one under table. Components and event handlers are wired only when the object is
        /// first created, since pooled rows keep them. Every path then attaches the row to table,
        /// activates it and resets it with Init.
        /// </summary>
        protected static ExpandableListItem AllocateInternal(GameObject template, UITable table, CreateScriptDelegate AddScript)
        {
            int index = templateList.IndexOf(template);
            if (index == -1)
            {
                index = templateList.Count;
                templateList.Add(template);
                freeItems.Add(new List<ExpandableListItem>());
            }

            ExpandableListItem item = null;
            var freeList = freeItems[index];
            if (freeList.Count == 0)
            {
                var obj = NGUITools.AddChild(table.gameObject, template);
                item = AddScript(obj);
                item.GameObject = obj;
                item.Template = template;
                item.FindComponents();

                // Rows with a header button get a UIDragScrollView so that dragging on them
                // scrolls the UIScrollView on the table's parent, if there is one.
                if (item.button != null)
                {
                    var sv = table.transform.parent.GetComponent<UIScrollView>();
                    if (sv != null)
                    {
                        var drag = item.button.gameObject.AddComponent<UIDragScrollView>();
                        drag.scrollView = sv;
                    }
                }
            }
            else
            {
                int last = freeList.Count - 1;
                item = freeList[last];
                freeList.RemoveAt(last);
            }

            item.AttachToTable(table);
            NGUITools.SetActive(item.GameObject, true);
            item.Init();

            table.repositionNow = true;

            return item;
        }

        protected virtual void InitComponents()
        {
        }

        /// <summary>
        /// Resets a new or reused row to collapsed: ExpandedHeight goes back to the header height,
        /// expanding is cleared, the toggle is turned off and ExpandingObject is squashed to y
        /// scale 0. It expects a TweenScale on ExpandingObject.
        /// </summary>
        private void Init()
        {
            this.InitComponents();
            this.nextItemPos = 0;
            this.ExpandedHeight = this.headerHeight;
            if (this.ExpandingObject != null)
            {
                // The tween is rewound and disabled so it does not animate on reuse, and then the
                // scale is set directly.
                var tween = this.ExpandingObject.GetComponent<TweenScale>();
                tween.PlayForward();
                
                tween.ResetToBeginning();
                tween.enabled = false;
                this.ExpandingObject.transform.localScale = new Vector3(1f, 0f, 1f);
            }

            this.expanded = false;
            this.expanding = false;
            if (this.toggle != null)
            {
                this.toggle.value = false;
            }
        }

        private void AttachToTable(UITable parent)
        {
            this.GameObject.transform.parent = parent.transform;
            this.GameObject.transform.localPosition = Vector3.zero;
            this.GameObject.transform.localRotation = Quaternion.identity;
            this.Table = parent;
        }

        /// <summary>
        /// Runs once per instantiated object. It finds parts by child name, and the header sprite's
        /// height becomes headerHeight. Rows with an ExpandingObject get a child list and a
        /// tween-finished callback.
        /// </summary>
        protected virtual void FindComponents()
        {
            this.ExpandingObject = this.GameObject.GetChildByName("ExpandingObject", true);
            this.button = this.GameObject.GetComponentInChild<UIButton>("SlicedSprite (G_SlicedScrollPosition)", true);
            this.toggle = this.GameObject.GetComponentInChild<UIToggle>("Expandable Arrow", true);
            var sprite = this.GameObject.GetComponentInChild<UISprite>("SlicedSprite (G_SlicedScrollPosition)", true);
            if (sprite != null)
            {
                this.headerHeight = sprite.height;
            }

            if (this.ExpandingObject != null)
            {
                this.ChildItems = new List<ExpandableListItem>();
                var tween = this.ExpandingObject.GetComponent<TweenScale>();
                tween.SetOnFinished(this.TweenFinished);
            }

            if (this.button != null)
            {
                UIEventListener.Get(this.button.gameObject).onClick += this.ButtonHandler;
                UIEventListener.Get(this.button.gameObject).onTooltip += this.ToolTipHandler;
            }

            if (this.toggle != null)
            {
                UIEventListener.Get(this.toggle.gameObject).onClick += this.ToggleHandler;
            }
        }

        /// <summary>
        /// Clicks on a row with no children do nothing. Otherwise it flips expanded, syncs the
        /// arrow toggle and sets expanding, so Update tracks the height while the scale animates.
        /// </summary>
        private void ButtonHandler(GameObject go)
        {
            if (this.ChildItems == null || this.ChildItems.Count == 0)
            {
                return;
            }

            this.expanded = !this.expanded;
            if (this.toggle != null)
            {
                this.toggle.value = this.expanded;
            }

            this.expanding = true;

            if (this.expanded)
            {
                Sound2D.PlayUI("PanelSlideIn");
            }
            else
            {
                Sound2D.PlayUI("PanelSlideOut");
            }

            this.Table.repositionNow = true;
        }

        /// <summary>
        /// Same flip as ButtonHandler, but it also plays the UIPlayTween on the header button.
        /// </summary>
        private void ToggleHandler(GameObject go)
        {
            this.expanded = !this.expanded;
            this.toggle.value = this.expanded;
            this.expanding = true;

            var tween = this.button.GetComponent<UIPlayTween>();
            tween.Play(true);
            if (this.expanded)
            {
                Sound2D.PlayUI("PanelSlideIn");
            }
            else
            {
                Sound2D.PlayUI("PanelSlideOut");
            }

            this.Table.repositionNow = true;
        }

        private void ToolTipHandler(GameObject go, bool show)
        {
            // Hides the tooltip when the pointer leaves or the row has no tooltip text.
            if (!show || string.IsNullOrEmpty(this.ToolTip))
            {
                OETooltip.Hide();
            }
            else
            {
                OETooltip.ShowText(this.ToolTip);
            }
        }

        /// <summary>
        /// Takes the final height at the end of the tween, passes it to the parent and stops the
        /// per-frame tracking in Update.
        /// </summary>
        private void TweenFinished()
        {
            this.CalculateHeight();
            this.Table.repositionNow = true;
            if (this.parent != null)
            {
                this.parent.ChildChanged();
            }

            this.expanding = false;
        }

        /// <summary>
        /// Works only while a tween is in progress, so the parent lays out its children each frame
        /// as this row's height animates.
        /// </summary>
        private void Update()
        {
            if (!this.expanding)
            {
                return;
            }

            this.CalculateHeight();
            if (this.parent != null)
            {
                this.parent.ChildChanged();
            }
        }

        /// <summary>
        /// Example: header 30, active children of 40 and 40 and an ExpandingObject y scale of 0.5
        /// give 30 + (int)(0.5 × 80) = 70. Rows without an ExpandingObject use scale 1, and rows
        /// without a child list keep the header height.
        /// </summary>
        private void CalculateHeight()
        {
            float yScale = this.ExpandingObject != null ? this.ExpandingObject.transform.localScale.y : 1f;
            this.ExpandedHeight = this.headerHeight;
            if (this.ChildItems != null)
            {
                int c = 0;
                foreach (var child in this.ChildItems)
                {
                    if (child.isActiveAndEnabled)
                    {
                        c += child.ExpandedHeight;
                    }
                }

                this.ExpandedHeight += (int)(yScale * c);
            }
        }
    }
}
