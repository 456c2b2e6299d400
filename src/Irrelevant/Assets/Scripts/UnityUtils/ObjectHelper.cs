  /*
   * Helpers for Unity GameObjects and Transforms: destroying objects with their children, walking
   * a hierarchy to list children or find one by name or component, writing a single axis of
   * position or scale, and wrapping the active flag. The searches are depth-first and recursive,
   * so a child's whole subtree is visited before its next sibling.
   */
  using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    public static class ObjectHelper
    {

        public static void SetActive(GameObject g, bool state)
        {
            g.SetActive(state);
        }

        /// <summary>
        /// Destroys the direct children first only when the object has an LODGroup, then the object
        /// itself. Unity carries out these destroys at the end of the frame.
        /// </summary>
        public static void Destroy(this GameObject g)
        {
            if (g.GetComponent<LODGroup>() != null)
            {
                foreach (Transform child in g.transform)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            UnityEngine.Object.Destroy(g);
        }

        //Will destroy all of the supplied objects children recursively
        public static void DestroyWithChildren(GameObject g)
        {
            //Destroy each child with recursion
            foreach (Transform child in g.transform)
            {
                // Destroy is deferred to the end of the frame, so the children are still there
                // while this loop walks them.
                DestroyWithChildren(child.gameObject);
            }

            UnityEngine.Object.Destroy(g);
        }

        //Will destroy all of the supplied objects children recursively
        public static void DestroyAllChildren(this GameObject obj)
        {
            //Destroy all children with recursion
            foreach (Transform child in obj.transform)
            {
                // Only the descendants are destroyed; obj itself stays.
                DestroyWithChildren(child.gameObject);
            }
        }

        /// <summary>
        /// Each child is followed by its own descendants. For A with children B (which holds C) and
        /// D, the recursive result is [B, C, D]; obj itself is never included.
        /// </summary>
        public static List<GameObject> GetListOfChildren(this GameObject obj, bool recursive = false)
        {
            List<GameObject> childList = new List<GameObject>();

            int childCount = obj.transform.childCount;
            for (int i = 0; i < childCount; ++i)
            {
                Transform childTrans = obj.transform.GetChild(i);

                childList.Add(childTrans.gameObject);

                if (recursive)
                {
                    childList.AddRange(GetListOfChildren(childTrans.gameObject, recursive));
                }
            }

            return childList;
        }

        /// <summary>
        /// Same order as GetListOfChildren, but it collects Transforms and has no default for
        /// recursive.
        /// </summary>
        public static List<Transform> GetListOfChildTransforms(Transform baseTrans, bool recursive)
        {
            List<Transform> childList = new List<Transform>();

            foreach (Transform trans in baseTrans)
            {
                childList.Add(trans);

                if (recursive)
                {
                    childList.AddRange(GetListOfChildTransforms(trans, recursive));
                }
            }

            return childList;
        }

        /// <summary>
        /// The object itself is not checked. A match deep under an earlier child wins over a later
        /// direct child with the same name. Returns null when nothing matches.
        /// </summary>
        public static GameObject GetChildByName(this GameObject obj, string name, bool recursive = true)
        {
            foreach (Transform trans in obj.transform)
            {
                if (trans.name == name)
                {
                    return trans.gameObject;
                }

                if (recursive)
                {
                    GameObject foundVal = GetChildByName(trans.gameObject, name, recursive);

                    if (foundVal != null)
                    {
                        return foundVal;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null when no child with that name is found.
        /// </summary>
        public static Transform GetTransformByName(GameObject parent, string name, bool recursive)
        {
            GameObject child = GetChildByName(parent, name, recursive);

            if (child != null)
            {
                return child.transform;
            }

            return null;
        }

        /// <summary>
        /// Returns null both when the named child is missing and when it lacks a T.
        /// </summary>
        public static T GetComponentInChild<T>(this GameObject obj, string name, bool recursive = true) where T : Component
        {
            GameObject foundChild = GetChildByName(obj, name, recursive);

            if (foundChild == null)
            {
                return null;
            }

            return foundChild.GetComponent<T>();
        }

        /// <summary>
        /// obj itself is skipped. With recursive false only direct children are checked; otherwise
        /// each child's subtree is searched in order.
        /// </summary>
        public static T GetComponentInChild<T>(this GameObject obj, bool recursive = true) where T : Component
        {
            foreach (Transform child in obj.transform)
            {
                T foundComponent = GetComponentInObjectOrChild<T>(child.gameObject, recursive);

                if (foundComponent != null)
                {
                    return foundComponent;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetComponentInChild, this checks obj itself first.
        /// </summary>
        public static T GetComponentInObjectOrChild<T>(GameObject obj, bool recursive) where T : Component
        {
            T foundComponent = obj.GetComponent<T>();

            if (foundComponent != null)
            {
                return foundComponent;
            }

            if (recursive)
            {
                foreach (Transform child in obj.transform)
                {
                    T compInChild = GetComponentInObjectOrChild<T>(child.gameObject, recursive);

                    if (compInChild != null)
                    {
                        return compInChild;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// localPosition returns a copy, so one axis is changed by building a new vector and
        /// assigning it back.
        /// </summary>
        public static void SetLocalZ(Transform t, float newZ)
        {
            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(oldPos.x, oldPos.y, newZ);
        }

        public static void SetLocalY(Transform t, float newY)
        {
            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(oldPos.x, newY, oldPos.z);
        }

        public static void SetLocalX(Transform t, float newX)
        {
            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(newX, oldPos.y, oldPos.z);
        }

        /// <summary>
        /// The GameObject overloads set the same axes through g.transform; only some of them are
        /// extension methods.
        /// </summary>
        public static void SetLocalZ(this GameObject g, float newZ)
        {
            Transform t = g.transform;

            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(oldPos.x, oldPos.y, newZ);
        }

        public static void SetLocalY(this GameObject g, float newY)
        {
            Transform t = g.transform;

            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(oldPos.x, newY, oldPos.z);
        }

        public static void SetLocalX(GameObject g, float newX)
        {
            Transform t = g.transform;

            Vector3 oldPos = t.localPosition;

            t.localPosition = new Vector3(newX, oldPos.y, oldPos.z);
        }

        /// <summary>
        /// Changes one scale axis and keeps the other two.
        /// </summary>
        public static void SetScaleX(GameObject g, float newX)
        {
            Transform t = g.transform;

            Vector3 oldScale = t.localScale;

            t.localScale = new Vector3(newX, oldScale.y, oldScale.z);
        }

        public static void SetScaleY(this GameObject g, float newY)
        {
            Transform t = g.transform;

            Vector3 oldScale = t.localScale;

            t.localScale = new Vector3(oldScale.x, newY, oldScale.z);
        }

        public static void Deactivate(this GameObject obj)
        {
            obj.SetActive(false);
        }

        public static void Activate(this GameObject obj)
        {
            obj.SetActive(true);
        }

        public static void Activate(this GameObject obj, bool state)
        {
            obj.SetActive(state);
        }

        /// <summary>
        /// Only this object's own flag changes; its children go inactive through the hierarchy, not
        /// by having their flags set.
        /// </summary>
        internal static void DeactivateHierarchy(GameObject gameObject)
        {
            gameObject.SetActive(false);
        }

        internal static void ActivateHierarchy(GameObject gameObject)
        {
            gameObject.SetActive(true);
        }

        internal static void ActivateHierarchy(GameObject gameObject, bool state)
        {
            gameObject.SetActive(state);
        }

        /// <summary>
        /// activeSelf can be true while a parent is inactive, so this reports only the object's own
        /// flag.
        /// </summary>
        internal static bool IsActive(this GameObject obj)
        {
            return obj.activeSelf;
        }
    }
}
