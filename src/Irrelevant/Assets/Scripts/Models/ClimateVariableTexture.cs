/*
 * Maps climate names to textures read from an XML node and loads each texture lazily per season,
 * caching the result. The constructor fills four parallel lists with one entry per Texture
 * element. GetTexture finds the climate's entry or the default one, then tries the seasonal
 * variant before the plain path.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Models
{
    public class ClimateVariableTexture
    {
        /// <summary>
        /// Index of the last entry whose climate is empty or "Default"; if no entry is marked, it
        /// stays 0, the first entry.
        /// </summary>
        private int defaultTexIndex;

        private List<String> textureNames = new List<string>(3);
        /// <summary>
        /// Four slots per entry, indexed by (int)SeasonType; a null slot means the texture is not
        /// loaded yet.
        /// </summary>
        private List<Texture[]> textures = new List<Texture[]>(3);
        private List<string> climates = new List<string>(3);
        private List<bool> seasonal = new List<bool>(3);

        public ClimateVariableTexture(IXMLNode node)
        {
            foreach (IXMLNode child in node.Children)
            {
                if (child.type != XMLNodeType.Element)
                {
                    continue;
                }
                switch (child.value)
                {
                    case "Texture":
                        {
                            List<XMLAttribute> attributes = child.Attributes;
                            
                            string name = attributes.Find(x => { return x.name == "Name"; }).value;
                            string climate = attributes.Find(x => { return x.name == "Climate"; }).value;
                            textureNames.Add(name);
                            climates.Add(climate);
                            textures.Add(new Texture2D[4] { null, null, null, null });

                            if (String.IsNullOrEmpty(climate) || climate == "Default")
                            {
                                defaultTexIndex = climates.Count - 1;
                            }
                            else if (!ClimateType.Types.Exists(x => { return x.ID == climate; }))
                            {
                                MyDebug.Warning("Resources", "Climate Dependent Texture: No such climate " + climate);
                                MyDebug.Warning("Climate Dependent Texture: No such climate " + climate); // DEPRECATED
                            }

                            MyDebug.Info("Resources", (name + " " + climate).ToString());

                            // Seasonal defaults to true; Boolean.Parse accepts "true" or "false"
                            // in any letter case and throws on anything else.
                            bool seasonalTextures = true;
                            if (attributes.Exists(x => { return x.name == "Seasonal"; }))
                            {
                                seasonalTextures = Boolean.Parse(attributes.Find(x => { return x.name == "Seasonal"; }).value);
                            }
                            seasonal.Add(seasonalTextures);                          
                        }
                        break;
                    default:
                        {
                            XmlErrorHelper.UnexpectedElement(child, "ClimateVariableTexture " + child.value);
                        }
                        break;
                }
            }
        }

        public Texture GetTexture(String climateName, SeasonType season)
        {
            // Names must match exactly; an unknown name uses the default entry.
            int index = climates.IndexOf(climateName);
            if (index == -1)
            {
                index = defaultTexIndex;
            }
            int seasonIndex = (int)season;
            
            Texture tex = textures[index][seasonIndex];
            if (tex == null)
            {
                string path = textureNames[index];
                if (seasonal[index])
                {
                    // Splits the path at its last slash into folder and file, e.g. "Terrain/Grass"
                    // into "Terrain" and "Grass".
                    int lastSlash = path.LastIndexOf("/");
                    string p = path.Substring(0, lastSlash);
                    string name = path.Substring(lastSlash + 1);
                    string seasonLoadPath = SeasonalMaterial.MakeSeasonalTexturePath(p, name, season);
                    tex = Resources.Load(seasonLoadPath) as Texture;
                }
                // Falls back to the plain texture when the entry is not seasonal or its seasonal
                // variant is missing.
                if (tex == null)
                {
                    tex = Resources.Load(path) as Texture;
                }

                // A failed load stores null, so the next call tries loading again.
                textures[index][seasonIndex] = tex;                                 
            }

            return tex;
        }
    }
}
