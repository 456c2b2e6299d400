/*
 * Places billboarded sprite icons from an atlas above map hexes, stacking several per hex and
 * fading them by distance. SpriteMarkerManager holds a static registry from a hex's hash code to a
 * SpriteMarkerList kept sorted by tag, plus a cache of one material per tint. Callers get tags
 * from GetUniqueTag, add markers with AddSpriteHexMarker, and remove them by hex, by tag or all at
 * once. Each removal destroys the marker's fader state and its GameObject.
 * GetSpriteMarkerWithCollider maps a hit collider back to its marker.
 */
using UnityEngine;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.Terrain;

using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.UI.Misc;

using Irrelevant.Assets.Scripts.Effects;

namespace Irrelevant.Assets.Scripts.UI.Markers {

    /// <summary>
    /// A fading icon, with the tag that identifies it and the hex it sits on.
    /// </summary>
    internal class SpriteMarker : SingleMaterialFader
    {
        internal int tag;

        internal UnityEngine.Color tint;

        internal SPos hex;                  // location in the grid

        public SpriteMarker()
        {
        }

        /// <summary>
        /// Releases the fader state first, then destroys the GameObject if one was assigned.
        /// </summary>
        internal void Destroy()
        {
            base.Destroy();
            if (null != gameObject)
            {
                UnityEngine.Object.Destroy(gameObject);
            }            
        }

    }

    /// <summary>
    /// Markers for one hex, held in ascending tag order so that Remove can stop early.
    /// </summary>
    internal class SpriteMarkerList
    {
        private List<SpriteMarker> m_markers = new List<SpriteMarker>();

        public SpriteMarkerList()
        {

        }

        internal SpriteMarker this[int index]
        {
            get { return m_markers[index]; }
        }

        internal int Count
        {
            get { return m_markers.Count; }
        }

        internal SpriteMarker GetMarker(int tag)
        {
            SpriteMarker rc = m_markers.Find(x => x.tag == tag);

            return rc;
        }

        internal int IndexOf(int tag)
        {
            return m_markers.FindIndex(marker => marker.tag == tag);
        }

        internal bool Contains(int tag)
        {
            return m_markers.Exists(marker => marker.tag == tag);
        }

        /// <summary>
        /// Inserts before the first marker with a larger tag, so equal tags keep their insertion
        /// order; tags from GetUniqueTag only grow, so new markers usually land at the end.
        /// </summary>
        internal void Add(SpriteMarker marker)
        {
            // add it in the correct place
            if (m_markers.Count == 0)
            {
                m_markers.Add(marker);
            }
            else
            {
                int insert = -1;
                for (int i = 0; i < m_markers.Count; i++)
                {
                    if (m_markers[i].tag > marker.tag)
                    {
                        insert = i;
                        break;
                    }
                }
                if (insert == -1)
                {
                    m_markers.Add(marker);
                }
                else
                {
                    m_markers.Insert(insert, marker);
                }
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the index is out of range.
        /// </summary>
        internal bool RemoveAt(int index)
        {
            if (index < 0 || index >= m_markers.Count)
            {
                return false;
            }
            m_markers.RemoveAt(index);
            return true;

        }

        /// <summary>
        /// Walks the sorted list: skips smaller tags, removes the first equal one and stops at the
        /// first tag that is not smaller, so at most one marker is removed.
        /// </summary>
        internal bool Remove(int tag)
        {
            bool rc = false;
            for (int i = 0; i < m_markers.Count; i++)
            {
                int t = m_markers[i].tag;
                if (t < tag)
                    continue;
                
                if (t == tag)
                {
                    m_markers.RemoveAt(i);
                    rc = true;
                }
                break;
            }

            return rc;
        }

        internal IEnumerable<SpriteMarker> Values()
        {
            return m_markers;
        }
    }

    public static class SpriteMarkerManager
    {
        private const string MARKER_SHADER = "Unlit/Sprite Marker";

        private static int m_tag = 0;
        /// <summary>
        /// Keyed by SPos.GetHashCode rather than by the position, so two hexes with the same hash
        /// code share one list.
        /// </summary>
        private static Dictionary<int, SpriteMarkerList> m_spriteRegistry = new Dictionary<int, SpriteMarkerList>();
        /// <summary>
        /// One material per tint; an entry is replaced when the same tint is requested with a
        /// different atlas texture.
        /// </summary>
        private static Dictionary<UnityEngine.Color, UnityEngine.Material> m_materials = new Dictionary<UnityEngine.Color, UnityEngine.Material>();

        private static UISettings m_uiSettings = null;

        /// <summary>
        /// Fetched from UISettings.Instance on first use and cached.
        /// </summary>
        private static UISettings uiSettings
        {
            get
            {
                if (null == m_uiSettings)
                {
                    m_uiSettings = UISettings.Instance;
                }
                return m_uiSettings;
            }
        }

        /// <summary>
        /// Fade-out distance used when none is given; the fade-in distance is then 60.
        /// </summary>
        static float defaultFadeDistance = 50.0f;

        public static void AddSpriteHexMarker(UIAtlas atlas, string spriteName, SPos hex, UnityEngine.Color tint, int tag)
        {
            AddSpriteHexMarker(atlas, spriteName, hex, tint, tag, defaultFadeDistance);
        }

        /// <summary>
        /// Does nothing if this hex already has a marker with the tag. A new marker gets a vertical
        /// quad with the sprite's atlas rectangle as its UVs, a unit box collider for picking, a
        /// position on the terrain, a shared tinted material, a billboard and a distance fade
        /// registered with FadeManager.
        /// </summary>
        public static void AddSpriteHexMarker(UIAtlas atlas, string spriteName, SPos hex, UnityEngine.Color tint, int tag, float fadeDistance)
        {
            SpriteMarkerList markerList = null;
            int h = hex.GetHashCode();

            // a small vertical offset so we can draw multiple icons on top of each other
            // also need unique queue values for them. This is the combination of the number
            // of icons already inthe marker list and the queue value
            UnityEngine.Vector3 offset = UnityEngine.Vector3.zero;

            // The first marker on a hex gets no offset; later ones are shifted along z by 10 for
            // each marker already there, so the third marker on a hex moves by 20.
            if (!m_spriteRegistry.ContainsKey(h))
            {
                markerList = new SpriteMarkerList();
                m_spriteRegistry.Add(h, markerList);
            }
            else
            {
                markerList = m_spriteRegistry[h];
                offset = new UnityEngine.Vector3(0.0f, 0.0f, markerList.Count * 10.0f);
            }

            // add a vertical sprite in the specified position
            if (!markerList.Contains(tag))
            {
                SpriteMarker sm = new SpriteMarker();
                sm.gameObject = IconHelper.CreateVerticalIconPrefab(spriteName, atlas.spriteMaterial);
                sm.tag = tag;
                sm.tint = tint;
                sm.hex = hex;

                UnityEngine.BoxCollider col = sm.gameObject.AddComponent<UnityEngine.BoxCollider>();
                col.size = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f);

                // adjust UV
                UnityEngine.MeshFilter meshFilter = sm.gameObject.GetComponent<UnityEngine.MeshFilter>();
                UnityEngine.Mesh mesh = meshFilter.sharedMesh;

                UnityEngine.Texture tex = atlas.spriteMaterial.mainTexture;
                UISpriteData spriteData = atlas.GetSprite(spriteName);
                UnityEngine.Rect coords = NGUIMath.ConvertToTexCoords(new UnityEngine.Rect((float)spriteData.x, (float)spriteData.y, (float)spriteData.width, (float)spriteData.height), tex.width, tex.height);
                // UV corners in order: top-left, top-right, bottom-right and bottom-left of the
                // sprite's normalised rectangle.
                mesh.uv = new UnityEngine.Vector2[] { new UnityEngine.Vector2(coords.xMin, coords.yMax), new UnityEngine.Vector2(coords.xMax, coords.yMax), new UnityEngine.Vector2(coords.xMax, coords.yMin), new UnityEngine.Vector2(coords.xMin, coords.yMin) };

                // The horizontal position comes from the hex centre plus the stack offset; the
                // height is then replaced by the terrain height there.
                UnityEngine.Vector3 diskCenter = SMap.SquareCenterToWorld(hex);
                diskCenter += offset;

                // get the height at this UI position
                diskCenter.y = HeightMapManager.GetLimitedHeightAtPoint(diskCenter.x, diskCenter.z);

                // Lifts the icon 5 units above the ground.
                diskCenter.y += 5.0f;
                sm.gameObject.transform.position = diskCenter;

                UnityEngine.Material m = null;

                // One material per tint colour is cached and shared by markers with that tint and atlas texture.
                // RemoveAll does not clear this cache.
                if (m_materials.ContainsKey(tint) && m_materials[tint].mainTexture == atlas.spriteMaterial.mainTexture)
                {
                    m = m_materials[tint];
                }
                else
                {
                    // Copies the atlas material so its texture is kept, then swaps in the marker
                    // shader and the tint.
                    m = new UnityEngine.Material(atlas.spriteMaterial);
                    m.shader = UnityEngine.Shader.Find(MARKER_SHADER);
                    m.color = tint;
                    m_materials[tint] = m;
                }

                sm.material = m;

                Billboard b = sm.gameObject.AddComponent<Billboard>();
                b.basePosition = diskCenter;
                b.minScale = uiSettings.resourceIconMinScaling;
                b.maxScale = uiSettings.resourceIconMaxScaling;
                // Example: an icon size of 25 gives a scale range of 2.
                b.scaleRange = 50.0f / uiSettings.resourceIconSize;
                DistanceFadeCondition cond = new DistanceFadeCondition();
                // The fade-in distance is 20% larger than the fade-out distance: 60 and 50 with
                // the default.
                cond.fadeInDistance = fadeDistance * 1.2f;
                cond.fadeOutDistance = fadeDistance;
                cond.referenceObject = sm.gameObject;
                sm.fadeRate = 1.5f;
                sm.condition = cond;
                FadeManager.instance.RegisterForAutoFade(sm);

                markerList.Add(sm);
            }
        }

        /// <summary>
        /// Destroys every marker and empties the registry.
        /// </summary>
        public static void RemoveAll()
        {
            foreach (SpriteMarkerList sml in m_spriteRegistry.Values)
            {
                foreach (SpriteMarker sm in sml.Values())
                {
                    sm.Destroy();
                }
            }

            m_spriteRegistry.Clear();
        }

        /// <summary>
        /// Destroys one marker on a hex; an unknown hex, or a tag not on that hex, only logs a
        /// warning. The hex's list stays in the registry even when it becomes empty.
        /// </summary>
        public static void RemoveSpriteMarker(SPos hex, int tag)
        {
            int h = hex.GetHashCode();
            bool warning = false;
            string warnMsg = string.Empty;

            if (m_spriteRegistry.ContainsKey(h))
            {
                SpriteMarkerList sml = m_spriteRegistry[h];
                if (!sml.Contains(tag))
                {
                    warning = true;
                    warnMsg = "Invalid tag: " + tag;
                }
                else
                {
                    SpriteMarker sm = sml.GetMarker(tag);
                    // The marker is fetched before removal so that it can still be destroyed.
                    sml.Remove(tag);
                    sm.Destroy();
                }
            }
            else
            {
                warning = true;
                warnMsg = "Invalid grid: " + hex;
            }

            if (warning)
            {
                Debugging.MyDebug.Warning("Unanble to remove marker." + warnMsg);
            }
        }

        /// <summary>
        /// Removes the first marker with this tag from each hex. Lists left empty stay registered,
        /// so the next marker on such a hex is placed with no offset.
        /// </summary>
        public static void RemoveAllSpriteMarkers(int tag)
        {
            // very big slow, 'cause there aren't many markers this will be fine
            foreach (int h in m_spriteRegistry.Keys)
            {
                SpriteMarkerList sml = m_spriteRegistry[h];
                int index = sml.IndexOf(tag);
                if (index >= 0)
                {
                    SpriteMarker sm = sml[index];
                    sml.RemoveAt(index);
                    sm.Destroy();
                }
            }
        }

        /// <summary>
        /// Destroys every marker on the hex and drops its list; a hex with no list only logs a
        /// warning.
        /// </summary>
        public static void RemoveAllSpriteMarkers(SPos hex)
        {
            int h = hex.GetHashCode();
            if (!m_spriteRegistry.ContainsKey(h))
            {
                Debugging.MyDebug.Warning("Unanble to remove markers. Invalid hex: " + hex);
                return;
            }

            SpriteMarkerList sml = m_spriteRegistry[h];
            for (int i = 0; i < sml.Count; i++)
            {
                sml[i].Destroy();
            }
            m_spriteRegistry.Remove(h);
        }

        /// <summary>
        /// Linear search over all markers, comparing each GameObject's collider; returns null when
        /// none matches.
        /// </summary>
        internal static SpriteMarker GetSpriteMarkerWithCollider(UnityEngine.Collider col)
        {
            foreach (SpriteMarkerList sml in m_spriteRegistry.Values)
            {
                foreach (SpriteMarker sm in sml.Values())
                {
                    if (sm.gameObject.collider == col)
                    {
                        return sm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Post-increment: the first call returns 0, then 1, 2 and so on.
        /// </summary>
        public static int GetUniqueTag()
        {
            return m_tag++;
        }
    }
}
