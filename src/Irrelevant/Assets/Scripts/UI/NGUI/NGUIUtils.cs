/*
 * Static helpers for NGUI objects, in three groups. The first finds objects and components by
 * slash-separated name path, type name and index, and MakePanelPrefab uses it to save and restore
 * references. The second copies layout and style from template sprites and labels into new
 * widgets. The third sets state across a widget hierarchy, such as depths, enabled sprites, button
 * tints, colliders and pixel-perfect sizing. The name-path helpers come in matched pairs:
 * GetHeirarchicalNameEx builds a path without the root's name, which GetNamedChild resolves, and
 * GetHeirarchicalName builds one with the root's name, which GetNamedObject resolves.
 */
namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;

    internal static class NGUIUtils
    {
        /// <summary>
        /// Position of source among the components of its type on sourceObject, or -1 if it is not
        /// found; for example, the second of two UILabels gives 1.
        /// </summary>
        public static int GetComponentIndex(GameObject sourceObject, Component source)
        {
            var scs = sourceObject.GetComponents(source.GetType());
            for (int i = 0; i < scs.Length; i++)
            {
                if (scs[i] == source)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the index-th component whose full type name equals compName, counting from 0, or
        /// null if there are fewer matches; index 1 skips the first match.
        /// </summary>
        internal static Component GetNamedComponent(GameObject obj, string compName, int index)
        {
            var comps = obj.GetComponents(typeof(Component));
            foreach (var comp in comps)
            {
                if (comp.GetType().ToString() == compName)
                {
                    if (index == 0)
                    {
                        return comp;
                    }

                    index--;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up from go through its ancestors and returns the first one, go itself included,
        /// that has a component of type t, or null once past the scene root.
        /// </summary>
        public static GameObject GetParentWithComponent(GameObject go, Type t)
        {
            GameObject current = go;
            while (current != null)
            {
                if (current.GetComponent(t) != null)
                {
                    return current;
                }

                current = current.transform.parent != null ? current.transform.parent.gameObject : null;
            }

            return null;
        }

        /// <summary>
        /// Searches the descendants of parent depth-first for a slash path that starts below
        /// parent, so parent's own name is not part of it; for example, "B/C" finds C under child
        /// B.
        /// </summary>
        public static GameObject GetNamedChild(GameObject parent, string objName)
        {
            foreach (Transform child in parent.transform)
            {
                var childGo = NGUIUtils.GetNamedChild(string.Empty, child.gameObject, objName);
                if (childGo != null)
                {
                    return childGo;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds this object's path by appending its name to prefix and returns the object on an
        /// exact match. Otherwise it recurses into the children depth-first with that path as the
        /// prefix, so the first match wins when names repeat.
        /// </summary>
        public static GameObject GetNamedChild(string prefix, GameObject parent, string objName)
        {
            string localName;
            if (!string.IsNullOrEmpty(prefix))
            {
                localName = prefix + "/" + parent.name;
            }
            else
            {
                localName = parent.name;
            }

            if (localName == objName)
            {
                return parent;
            }

            foreach (Transform child in parent.transform)
            {
                var childGo = NGUIUtils.GetNamedChild(localName, child.gameObject, objName);
                if (childGo != null)
                {
                    return childGo;
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetNamedChild, but each listed root's own name begins the path, so "Root/B/C" is
        /// matched against the listed objects and their descendants; the first match in list order
        /// wins.
        /// </summary>
        public static GameObject GetNamedObject(List<GameObject> targetObjects, string objName)
        {
            foreach (var go in targetObjects)
            {
                var root = go.name;
                if (root == objName)
                {
                    return go;
                }

                foreach (Transform child in go.transform)
                {
                    var childGo = NGUIUtils.GetNamedChild(root, child.gameObject, objName);
                    if (childGo != null)
                    {
                        return childGo;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Slash path from untilParent down to go, with untilParent's name included; for example, C
        /// under B under A with untilParent A gives "A/B/C". If untilParent is not an ancestor,
        /// which includes null, the path runs up to the scene root.
        /// </summary>
        public static string GetHeirarchicalName(GameObject go, GameObject untilParent)
        {
            if (go == untilParent)
            {
                return go.name;
            }

            var heirarchy = go.name;
            for (Transform parent = go.transform.parent; parent != null; parent = parent.parent)
            {
                heirarchy = parent.name + "/" + heirarchy;
                if (parent.gameObject == untilParent)
                {
                    break;
                }
            }

            return heirarchy;
        }

        /// <summary>
        /// Same walk as GetHeirarchicalName, but it stops before untilParent and leaves its name
        /// out: C under B under A with untilParent A gives "B/C".
        /// </summary>
        public static string GetHeirarchicalNameEx(GameObject go, GameObject untilParent)
        {
            if (go == untilParent)
            {
                return go.name;
            }

            var heirarchy = go.name;
            for (Transform parent = go.transform.parent; parent != null; parent = parent.parent)
            {
                if (parent.gameObject == untilParent)
                {
                    break;
                }

                heirarchy = parent.name + "/" + heirarchy;
            }

            return heirarchy;
        }

        /// <summary>
        /// Sets the widget size to the atlas sprite's size plus its padding; for example, width 50
        /// with padding 2 and 3 gives 55.
        /// </summary>
        public static void SizeFromAtlas(this UISprite s)
        {
            UISpriteData sd = s.GetAtlasSprite();
            s.width = sd.width + sd.paddingLeft + sd.paddingRight;
            s.height = sd.height + sd.paddingTop + sd.paddingBottom;
        }

        /// <summary>
        /// Sprites are set first, including those on inactive children, and then the object itself
        /// is activated or deactivated.
        /// </summary>
        public static void EnableObjectAndSprites(this GameObject obj, bool toggle)
        {
            var sprites = obj.GetComponentsInChildren<UISprite>(true);
            foreach (UISprite p in sprites)
            {
                p.enabled = toggle;
            }

            obj.SetActive(toggle);
        }

        /// <summary>
        /// The new sprite copies the template's layout and look but starts disabled, so the caller
        /// has to enable it.
        /// </summary>
        public static UISprite AddCardItem(this GameObject parent, UISprite template, string objName)
        {
            var sprite = NGUITools.AddChild<UISprite>(parent);
            NGUIUtils.CopySpriteInfo(template, sprite);
            sprite.enabled = false;
            sprite.name = objName;
            return sprite;
        }

        /// <summary>
        /// Same as AddCardItem but for labels; the label starts disabled.
        /// </summary>
        public static UILabel AddCardLabel(GameObject parent, UILabel template, string objName)
        {
            var label = NGUITools.AddChild<UILabel>(parent);
            NGUIUtils.CopyLabelInfo(template, label);
            label.enabled = false;
            label.name = objName;
            return label;
        }

        /// <summary>
        /// Subtracts offset from each widget's local position, which moves the widgets opposite to
        /// offset.
        /// </summary>
        public static void OffsetWidgetPositions(List<UIWidget> widgets, Vector3 offset)
        {
            foreach (var cc in widgets)
            {
                cc.transform.localPosition -= offset;
            }
        }

        public static void CopySpriteInfo(UISprite template, UISprite target)
        {
            target.width = template.width;
            target.height = template.height;
            target.transform.localPosition = template.transform.localPosition;
            target.transform.localRotation = template.transform.localRotation;

            target.atlas = template.atlas;
            target.spriteName = template.spriteName;
            // pivot is read and rawPivot is written, so the pivot value is copied as it is.
            target.rawPivot = template.pivot;
            target.color = template.color;
            target.depth = template.depth;
            target.type = template.type;
            target.fillDirection = template.fillDirection;
        }

        public static void CopyLabelInfo(UILabel template, UILabel target)
        {
            target.transform.localPosition = template.transform.localPosition;
            target.transform.localRotation = template.transform.localRotation;

            target.ambigiousFont = template.ambigiousFont;
            target.rawPivot = template.pivot;
            target.color = template.color;
            target.depth = template.depth;
            target.effectStyle = template.effectStyle;
            target.effectDistance = template.effectDistance;
            target.effectColor = template.effectColor;
            target.fontSize = template.fontSize;
            target.fontStyle = template.fontStyle;
            target.height = template.height;
            target.width = template.width;
            target.maxLineCount = template.maxLineCount;
            target.multiLine = template.multiLine;
            target.overflowMethod = template.overflowMethod;
            target.supportEncoding = template.supportEncoding;
            target.symbolStyle = template.symbolStyle;
            target.text = template.text;
        }

        public static void SetSpritePerfectly(this UISprite sp, string newSpriteName)
        {
            sp.spriteName = newSpriteName;
            NGUIUtils.SizeFromAtlas(sp);
            sp.MakePixelPerfect();
        }

        public static void SetDepths<T>(this GameObject g, int depth) where T : UIWidget
        {
            var widgets = g.GetComponentsInChildren<T>(true);
            foreach (var widget in widgets)
            {
                widget.depth = depth;
            }
        }

        /// <summary>
        /// Play sets the direction, and then the component is disabled.
        /// </summary>
        public static void DisableTween(UITweener tw, bool forward)
        {
            tw.Play(forward);
            tw.enabled = false;
        }

        /// <summary>
        /// Also updates every TintOnButtonDisabled below the button, inactive ones included, so the
        /// tints match isEnabled.
        /// </summary>
        public static void SetButtonState(UIImageButton b, bool enabled)
        {
            b.isEnabled = enabled;
            var tints = b.GetComponentsInChildren<Custom.NGUI.TintOnButtonDisabled>(true);
            foreach (var t in tints)
            {
                t.SetState(enabled);
            }
        }

        /// <summary>
        /// Same as the UIImageButton overload, for a UIButton.
        /// </summary>
        public static void SetButtonState(UIButton b, bool enabled)
        {
            b.isEnabled = enabled;
            var tints = b.GetComponentsInChildren<Custom.NGUI.TintOnButtonDisabled>(true);
            foreach (var t in tints)
            {
                t.SetState(enabled);
            }
        }

        /// <summary>
        /// Makes widgets other than labels pixel perfect and leaves labels alone. The recursion
        /// only passes through objects without a widget and rounds their positions, so the children
        /// of any widget are not visited.
        /// </summary>
        public static void MakePixelPerfectXLabels(Transform t)
        {
            UIWidget widget = t.GetComponent<UIWidget>();
            if (widget != null)
            {
                if (!(widget is UILabel))
                {
                    widget.MakePixelPerfect();
                }
            }
            else
            {
                t.localPosition = NGUITools.Round(t.localPosition);
                for (int i = 0, imax = t.childCount; i < imax; ++i)
                {
                    NGUIUtils.MakePixelPerfectXLabels(t.GetChild(i));
                }
            }
        }

        /// <summary>
        /// Adds the drag panel to a gameObject.  The drag panel 
        /// must be the same object or a parent object of the
        /// object with the UIPanel
        /// </summary>
        /// <param name="obj">GameObject with drag panel</param>
        /// <param name="panelObj">GameObject that has the UIScrollView</param>
        public static void MakeDragPanel(GameObject obj, GameObject panelObj)
        {
            var sv = panelObj.GetComponent<UIScrollView>();
            if (sv != null)
            {
                MakeDragPanel(obj, sv);
            }
        }

        /// <summary>
        /// Reuses an existing UIDragScrollView on obj or adds one, then points it at sv.
        /// </summary>
        public static void MakeDragPanel(GameObject obj, UIScrollView sv)
        {
            var dragObj = obj.GetComponent<UIDragScrollView>();
            if (dragObj == null)
            {
                dragObj = obj.AddComponent<UIDragScrollView>();
            }

            dragObj.scrollView = sv;
        }

        /// <summary>
        /// Reuses or adds a BoxCollider and enables it. If the object has a widget, the widget is
        /// set to keep the collider sized to it, and then the collider is fitted once.
        /// </summary>
        public static void AddCollider(this GameObject go)
        {
            var collider = go.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = go.AddComponent<BoxCollider>();
            }

            collider.enabled = true;
            UIWidget w = go.GetComponent<UIWidget>();

            if (w != null)
            {
                w.autoResizeBoxCollider = true;
            }

            NGUITools.UpdateWidgetCollider(collider, true);
        }
    }
}
