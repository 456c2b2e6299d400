/*
 * SaveLinks uses reflection over the public instance fields of every component in this object's
 * hierarchy and records each GameObject or Component value outside the panel root as a
 * NamedObjectLink. ConnectLinks has each link find its source below this object and its target
 * among the given objects, then writes the target back into the field. SaveLinks must run while
 * the outside objects are still reachable, and ConnectLinks only after both the panel and those
 * objects are loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;

using UnityEngine;

/// <summary>This component gets attached to a GameObject which is the root GameObject of a scene
/// which is to be saved and re-loaded as a PanelPrefab. 
/// Links to objects outside the panel are stored by name and restored by ConnectLinks.
/// </summary>
[Serializable]
public class MakePanelPrefab : MonoBehaviour
{
    /// <summary>
    /// One saved reference. The source is a slash path below the panel root, a component type name
    /// and index, and a field name. The target is a path that starts with the name of its own
    /// MakePanelPrefab root, plus a component type and index when the reference was to a component.
    /// </summary>
    [Serializable]
    public class NamedObjectLink
    {
        public string sourceObject;
        public string sourceComponentType;
        public int sourceComponentIndex;
        public string sourceField;

        public string targetObject;
        public string targetComponentType;
        public int targetComponentIndex;

        /// <summary>
        /// For GameObject targets; targetComponentType stays null, which RestoreLink takes as a
        /// link to the object itself.
        /// </summary>
        public NamedObjectLink(Component source, GameObject target, string field)
        {
            this.SaveSource(source, field);
            // If the target has no MakePanelPrefab ancestor, targetRoot is null and the path runs
            // up to the scene root.
            GameObject targetRoot = NGUIUtils.GetParentWithComponent(target, typeof(MakePanelPrefab));
            this.targetObject = NGUIUtils.GetHeirarchicalName(target, targetRoot);
            Debug.Log(
                "Link  -  " + this.sourceObject + " " + this.sourceComponentType + " Index " + this.sourceComponentIndex
                + "\n" + this.targetObject + "\n" + this.sourceField);
        }

        public NamedObjectLink(Component source, Component target, string field)
        {
            this.SaveSource(source, field);
            GameObject targetRoot = NGUIUtils.GetParentWithComponent(target.gameObject, typeof(MakePanelPrefab));
            this.targetObject = NGUIUtils.GetHeirarchicalName(target.gameObject, targetRoot);
            this.targetComponentType = target.GetType().ToString();
            this.targetComponentIndex = NGUIUtils.GetComponentIndex(target.gameObject, target);
            Debug.Log(
                "Link  -  " + this.sourceObject + " " + this.sourceComponentType + " Index " + this.sourceComponentIndex
                + "\n" + this.targetObject + " " + this.targetComponentType + " " + this.targetComponentIndex + "\n" + this.sourceField);
        }

        /// <summary>
        /// The source path uses GetHeirarchicalNameEx, which leaves out the panel root's name, so
        /// RestoreLink can resolve it with GetNamedChild from the panel root.
        /// </summary>
        private void SaveSource(Component source, string field)
        {
            GameObject sourceRoot = NGUIUtils.GetParentWithComponent(source.gameObject, typeof(MakePanelPrefab));
            this.sourceObject = NGUIUtils.GetHeirarchicalNameEx(source.gameObject, sourceRoot);
            this.sourceComponentType = source.GetType().ToString();
            this.sourceComponentIndex = NGUIUtils.GetComponentIndex(source.gameObject, source);
            this.sourceField = field;
        }

        /// <summary>
        /// Resolves the source object, the source component, the target object and, if one was
        /// recorded, the target component, in that order. The first lookup that fails is logged
        /// through both loggers, and the field is left unchanged.
        /// </summary>
        public void RestoreLink(GameObject sourceParent, List<GameObject> targetObjects)
        {
            Debug.Log(
                "Attempt to form link for " + this.sourceObject + "\n" + this.sourceComponentType + " No "
                + this.sourceComponentIndex + "\nTo " + this.targetObject + "\n" + this.targetComponentType + " No "
                + this.targetComponentIndex);

            GameObject so = NGUIUtils.GetNamedChild(sourceParent, this.sourceObject);
            if (so == null)
            {
                MyDebug.Error("UI", "Unable to restore link. No source object " + this.sourceObject);
                Debug.Log("Unable to restore link. No source object " + this.sourceObject);
                return;
            }

            var sc = NGUIUtils.GetNamedComponent(so, this.sourceComponentType, this.sourceComponentIndex);
            if (sc == null)
            {
                MyDebug.Error("UI", "Unable to restore link. No source component " + this.sourceComponentType + " No " + this.sourceComponentIndex);
                Debug.Log("Unable to restore link. No source component " + this.sourceComponentType + " No " + this.sourceComponentIndex);
                return;
            }

            // The target path begins with a root's name, so it is looked up with GetNamedObject
            // among the objects the caller supplied.
            GameObject toObject = NGUIUtils.GetNamedObject(targetObjects, this.targetObject);
            if (toObject == null)
            {
                MyDebug.Error("UI", "Unable to restore link. No target object " + this.targetObject);
                Debug.Log("Unable to restore link. No target object " + this.targetObject);
                return;
            }

            Component tc = null;

            if (!string.IsNullOrEmpty(this.targetComponentType))
            {
                tc = NGUIUtils.GetNamedComponent(toObject, this.targetComponentType, this.targetComponentIndex);
                if (tc == null)
                {
                    MyDebug.Error("UI", "Unable to restore link. No target component " + this.targetComponentType + " No " + this.targetComponentIndex);
                    Debug.Log("Unable to restore link. No target component " + this.targetComponentType + " No " + this.targetComponentIndex);
                    return;
                }
            }

            this.ConnectLink(sc, toObject, tc);
        }

        private void ConnectLink(Component sc, GameObject to, Component tc)
        {
            // A link to the GameObject itself has no target component.
            FieldInfo field = sc.GetType().GetField(this.sourceField);
            // GetField with only a name searches public members, matching the public instance
            // fields that SaveLinks scanned.
            field.SetValue(sc, tc != null ? (object)tc : to);
        }
    }

    public string PrefabName;

    public List<NamedObjectLink> objectLinks = new List<NamedObjectLink>();

    public void RemoveSelf()
    {
        // Passing true to DestroyImmediate also allows removal when this component is part of an
        // asset.
        GameObject.DestroyImmediate(this, true);
    }

    public void SaveLinks()
    {
        // The list is cleared first, so saving again does not duplicate links.
        this.objectLinks.Clear();
        this.SaveLinks(this.gameObject);
    }

    /// <summary>
    /// Depth-first over obj and its descendants. Null fields and all other value types match
    /// neither check and are skipped.
    /// </summary>
    private void SaveLinks(GameObject obj)
    {
        // The public fields of every component in the panel that refer to an object or component.
        foreach (Component source in obj.GetComponents(typeof(Component)))
        {
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(source);
                if (value is GameObject)
                {
                    this.AddLinkIfOffPanel(source, (GameObject)value, field.Name);
                }
                else if (value is Component)
                {
                    this.AddLinkIfOffPanel(source, (Component)value, field.Name);
                }
            }
        }

        foreach (Transform child in obj.transform)
        {
            this.SaveLinks(child.gameObject);
        }
    }

    public void ConnectLinks(List<GameObject> linkedObjects)
    {
        foreach (var link in this.objectLinks)
        {
            link.RestoreLink(this.gameObject, linkedObjects);
        }
    }

    /// <summary>
    /// References inside the panel's own hierarchy are saved with it, so only targets outside it
    /// become links.
    /// </summary>
    private void AddLinkIfOffPanel(Component source, GameObject target, string linkField)
    {
        if (NGUITools.IsChild(this.gameObject.transform, target.transform))
        {
            return;
        }

        this.objectLinks.Add(new NamedObjectLink(source, target, linkField));
    }

    /// <summary>
    /// Same check for component targets, using the component's GameObject.
    /// </summary>
    private void AddLinkIfOffPanel(Component source, Component target, string linkField)
    {
        if (NGUITools.IsChild(this.gameObject.transform, target.gameObject.transform))
        {
            return;
        }

        this.objectLinks.Add(new NamedObjectLink(source, target, linkField));
    }
}
