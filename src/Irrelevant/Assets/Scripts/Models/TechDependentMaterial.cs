/*
 * Loads a proxy material, a capability and per-level replacement materials from an XML node, and
 * registers each constructed instance in a static list. GetReplacementMaterial later searches that
 * list for entries whose proxy is the given material. For each match it swaps in the replacement
 * for the level that a CapabilityList reports. Lookups only see instances already constructed,
 * since the list is filled only by the constructor.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Models
{
    class TechDependentMaterial
    {
        /// <summary>
        /// Shared registry that GetReplacementMaterial searches in insertion order. Constructing
        /// two instances from the same node registers both.
        /// </summary>
        public static List<TechDependentMaterial> ReplaceableMaterials = new List<TechDependentMaterial>();

        public Material ProxyMaterial { get; private set; }
        public CapabilityType Capability { get; private set; }

        /// <summary>
        /// Indexed by capability level, from 0 through Capability.MaxLevel. A null slot means there
        /// is no replacement at that level.
        /// </summary>
        private Material[] replacementMats;
        
        public TechDependentMaterial(IXMLNode node)
        {
            string matName = null;
            foreach (var att in node.Attributes)
            {
                switch(att.name)
                {
                    case "Material":
                        matName = att.value;
                        ProxyMaterial = Resources.Load(matName, typeof(Material)) as Material;
                        if (ProxyMaterial == null)
                        {
                            XmlErrorHelper.UnknownReference(matName, "Material", "TechDependentMaterial");
                        }
                        break;
                    case "Capability":
                        Capability = CapabilityType.StringToType(att.value);
                        if (Capability == null)
                        {
                            XmlErrorHelper.UnknownReference(att.value, "Capability", "TechDependentMaterial");
                        }
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "TechDependentMaterial");
                        break;
                }
            }

            // Sized only after every attribute is read, so the Capability attribute may appear
            // before or after Material. A MaxLevel of 2 gives slots 0, 1 and 2.
            replacementMats = new Material[Capability.MaxLevel + 1];

            foreach(var ch in node.Children)
            {
                if(ch.type != XMLNodeType.Element)
                    continue;

                if (ch.value == "Replacement")
                {
                    // Level defaults to 0 when the attribute is absent. mat stays null if Material
                    // is absent or fails to load, which leaves that slot with no replacement.
                    int level = 0;
                    Material mat = null;
                    foreach (var att in ch.Attributes)
                    {
                        switch (att.name)
                        {
                            case "Material":
                                mat = Resources.Load(att.value, typeof(Material)) as Material;
                                if (mat == null)
                                {
                                    XmlErrorHelper.UnknownReference(att.value, "Material", "TechDependentMaterial");
                                }
                                break;
                            case "Level":
                                level = int.Parse(att.value);
                                if(level > Capability.MaxLevel)
                                    XmlErrorHelper.DataError(ch, "Level greater than max for capability " + Capability.ID);
                                break;
                            default:
                                XmlErrorHelper.UnexpectedAttribute(att, "TechDependentMaterial");
                                break;
                        }

                    }
                    replacementMats[level] = mat;
                }
                else
                    XmlErrorHelper.UnexpectedElement(ch, "TechDependentMaterial");
            }

            ReplaceableMaterials.Add(this);
        }

        /// <summary>
        /// Returns null when no registered entry applies, so callers must keep the original
        /// material in that case. Each match updates mat, so a later entry whose proxy is the
        /// replacement can replace it again: if one entry maps A to B and a later entry maps B to
        /// C, the result is C.
        /// </summary>
        public static Material GetReplacementMaterial(Material mat, CapabilityList caps)
        {
            Material ret = null;
            foreach(TechDependentMaterial tm in ReplaceableMaterials)
            {
                if(tm.ProxyMaterial == mat)
                {
                    int level = caps.Level(tm.Capability);
                    // A level with no replacement leaves mat unchanged, and the scan moves on to
                    // later entries.
                    if (tm.replacementMats[level] == null)
                        continue;
                    ret = tm.replacementMats[level];
                    MyDebug.Info("Resources", mat.name + " replaced with " + ret.name);
                    mat = ret;
                }
            }
            return ret;
        }
    }
}
