/*
 * Holds one season's lighting, fog, skybox and colour-correction settings, parsed from an XML node
 * and later pushed into the scene. The constructor runs ReadData, which reads the ID attribute and
 * hands each child element to a Read helper chosen by its name. ReadSeasonData stores each result
 * in the static Items table by its SeasonType value, and AllSeasonsDefined reports whether every
 * slot is filled. At runtime SetData applies the values to the directional light and
 * RenderSettings, loading the skybox on first use, and SetShaderLightingGlobals publishes the
 * hemisphere colours to shaders.
 */
namespace Irrelevant.Assets.Scripts.Terrain {
    using System;

    using Irrelevant.Assets.Scripts;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Terrain;


    using UnityEngine;

    // ReSharper disable once InconsistentNaming
    public class SeasonData {
        public SeasonData(IXMLNode xe) {
            this.ReadData(xe);
        }

        /// <summary>
        /// Holds one slot per season, indexed by (int)Season, so SeasonType values must fall in
        /// 0..3. A slot stays null until a matching season is read.
        /// </summary>
        public static readonly SeasonData[] Items = new SeasonData[4];

        /// <summary>
        /// Set from the ID attribute. If that attribute is absent, the enum's default value of 0 is
        /// kept and the entry lands in Items[0].
        /// </summary>
        public SeasonType Season { get; private set; }

        public string ScreenName { get; private set; }

        public float DirectionalLightIntensity { get; private set; } // <Light Intensity="1" />
        public Vector3 DirectionalLightDirection { get; private set; } // <Direction x="-33.09071" y="120.9541" z="-49.4384" />
        public Color DirectionalColor { get; private set; } // <Color r="0.7833334" g="0.9371579" b="1" a="1" />
        public Color AmbientColor { get; private set; }// <Ambient><Color r="0.5745096" g="0.6936764" b="0.7735849" a="1" /></Ambient>
        public Color UpperHemisphereColor { get; private set; }
        public Color LowerHemisphereColor { get; private set; }
        public Color FogColor { get; private set; } // Color r="0.6" g="0.7037736" b="0.6369097" a="100">
        /// <summary>
        /// FogHeight and both view distances come from Fog attributes parsed with int.Parse, so
        /// they hold whole numbers even though the properties are float.
        /// </summary>
        public float FogHeight { get; private set; }
        public float FlatViewDist { get; private set; }
        public float DownViewDist { get; private set; }

        /// <summary>
        /// Starts null and is filled from skyBoxMaterialName by the first SetData call. If that
        /// load finds nothing, it stays null and the load is tried again on each call.
        /// </summary>
        public Material Skybox { get; private set; }
        private string skyBoxMaterialName;

        /// <summary>
        /// Unlike Skybox, this texture is loaded during parsing.
        /// </summary>
        public Texture ColorCorrectionTexture { get; private set; }


        public static void ReadSeasonData(IXMLNode xe) {
            SeasonData s = new SeasonData(xe);
            // A second entry for the same season is reported but still replaces the first, so the
            // last one read wins.
            if (Items[(int)s.Season] != null) {
                MyDebug.Assert(false, "Duplicate season data " + s.Season);
                MyDebug.Assert(false, "Resources", "Duplicate season data " + s.Season);
            }
            Items[(int)s.Season] = s;
        }

        /// <summary>
        /// True only when all four slots hold data, which means ReadSeasonData has run once for
        /// each season value.
        /// </summary>
        public static bool AllSeasonsDefined {
            get {
                for (int i = 0; i < Items.Length; i++) {
                    if (Items[i] == null) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Uses the data in the 'Light' game object
        /// </summary>
        public void SetData() {
            // The light is found by the scene object name "Directional light", so the scene needs
            // an object with exactly that name carrying a Light. The asserts check that it exists
            // and is directional before the work passes to SetData(Light).
            GameObject dirLight = GameObject.Find("Directional light");
            Light dl = dirLight.GetComponent<Light>();
            MyDebug.Assert(dl != null, "Light not found");
            MyDebug.Assert(dl != null, "Resources", "Light not found");
            MyDebug.Assert(dl.type == LightType.Directional, "Resources", "Non directional light found");
            MyDebug.Assert(dl.type == LightType.Directional, "Non directional light found");
            this.SetData(dl);
        }
        /// <summary>
        /// Sets lighting, fog and skybox from this seasons values
        /// </summary>
        /// <param name="dl">Directional light</param>
        public void SetData(Light dl) {
            // light
            dl.transform.eulerAngles = this.DirectionalLightDirection;
            // The rotation set just above takes the Direction element's x, y and z as Euler angles
            // in degrees.
            dl.color = this.DirectionalColor;
            dl.intensity = this.DirectionalLightIntensity;
            // Ambient and fog colour are scene-wide RenderSettings, so each call replaces what an
            // earlier season set. Hemisphere colours are applied separately by
            // SetShaderLightingGlobals.
            RenderSettings.ambientLight = this.AmbientColor;
            RenderSettings.fogColor = this.FogColor;

            // skybox
            if (this.Skybox == null) {
                // Resources.Load takes a path relative to a Resources folder, without extension.
                // The as cast yields null when no Material is found at that path.
                this.Skybox = Resources.Load(this.skyBoxMaterialName, typeof(Material)) as Material;
            }
            RenderSettings.skybox = this.Skybox;

        }

        /// <summary>
        /// Sets the _SkyColor and _GroundColor shader globals from the hemisphere colors
        /// </summary>
        public void SetShaderLightingGlobals() {
            // These globals reach every shader reading _SkyColor and _GroundColor. Unlike SetData,
            // this method does not touch the light or RenderSettings.
            Shader.SetGlobalColor("_SkyColor", this.UpperHemisphereColor);
            Shader.SetGlobalColor("_GroundColor", this.LowerHemisphereColor);
        }

        /// <summary>
        /// Log(0.05) = -ln(r^2 * b)
        /// so b = -ln(0.05) / (r^2 * ln(2))
        ///  d^2 = -ln(0.05) / (ln(2) * b)
        ///  d = sqrt(-ln(0.05) / (ln(2) * b))
        /// </summary>
        /// <param name="dist"></param>
        /// <returns></returns>
        public static float FogDistToInstensity(float dist) {
            // Computes sqrt(-ln 0.05 / (dist² · ln 2)), which is about 2.079 / |dist|. For dist
            // 100, tmp is about 4.3219 / 10000 and the density about 0.0208. The sign of dist
            // drops out through the square, and dist 0 divides by zero in float, giving positive
            // infinity rather than an exception.
            float ua = Mathf.Log(0.05f);
            float ub = Mathf.Log(2f);
            float tmp = -ua / (dist * dist * ub);
            float density = Mathf.Sqrt(tmp);
            return density;
        }

        /// <summary>
        /// from the Designer map
        /// <SeasonData ID="Winter">
        /// </summary>
        /// <param name="xe">Xe.</param>
        private void ReadData(IXMLNode xe) {
            // ID is the only recognised attribute. Every other attribute name is passed to
            // MyDebug.Assert with false.
            foreach (XMLAttribute att in xe.Attributes) {
                switch (att.name) {
                    case "ID": {
                            // "Spring"
                            string classID = att.value;
                            // Enum.Parse with ignoreCase true matches "spring" and "Spring" alike,
                            // and throws ArgumentException for a name that matches no SeasonType.
                            this.Season = (SeasonType)Enum.Parse(typeof(SeasonType), classID, true);
                            this.ScreenName = TextManager.Translate(classID);
                            break;
                        }
                    default:
                        MyDebug.Assert(false, "Unknown attribute in SeasonData " + att.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in SeasonData " + att.name);
                        break;
                }
            }

            // get elements
            foreach (IXMLNode child in xe.Children) {
                // Non-element children such as text are skipped. For element nodes, the element
                // name is read from child.value, and that name picks the reader.
                if (child.type == XMLNodeType.Element) {
                    switch (child.value) {
                        case "Light":
                            this.ReadLightElement(child);
                            break;

                        case "Ambient":
                            this.ReadAmbientElement(child);
                            break;

                        case "Fog":
                            this.ReadFogElement(child);
                            break;

                        case "Skybox":
                            this.ReadSkyboxElement(child);
                            break;

                        case "ColorCorrection":
                            this.ReadColorCorrectionElement(child);
                            break;

                        default:
                            MyDebug.Assert(false, "Unknown element in ClimateType " + child.value);
                            MyDebug.Assert(false, "Resources", "Unknown element in ClimateType " + child.value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// <Skybox Material="Skyboxes/cloudy skys/Demo_Sky">
        /// </summary>
        /// <param name="el">El.</param>
        private void ReadSkyboxElement(IXMLNode el) {
            // Only the material path is stored here; SetData loads the material itself later.
            foreach (XMLAttribute att in el.Attributes) {
                switch (att.name) {
                    case "Material":
                        // "Skyboxes/cloudy skys/Demo_Sky"
                        this.skyBoxMaterialName = att.value;
                        break;

                    default:
                        MyDebug.Assert(false, "Unknown attribute in Skybox " + att.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in Skybox " + att.name);
                        break;
                }
            }
        }

        /// <summary>
        /// <Fog ViewDistanceFlat="7500" ViewDistanceDown="3000" Height="550">
        ///     <Color r="1.0" g="1.0" b="1.0" a="1"/>
        /// </Fog> 
        /// </summary>
        /// <param name="el">El.</param>
        private void ReadFogElement(IXMLNode el) {
            foreach (XMLAttribute att in el.Attributes) {
                switch (att.name) {
                    case "ViewDistanceFlat": {
                            // int.Parse accepts only whole numbers, so a value such as 7500.5
                            // throws FormatException.
                            this.FlatViewDist = int.Parse(att.value);
                            break;
                        }
                    case "ViewDistanceDown": {
                            this.DownViewDist = int.Parse(att.value);
                            break;
                        }
                    case "Height":
                        this.FogHeight = int.Parse(att.value);
                        break;
                    default:
                        MyDebug.Assert(false, "Unknown attribute in Fog element " + att.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in Fog element " + att.name);
                        break;
                }
            }
            // get elements
            foreach (IXMLNode child in el.Children) {
                if (child.type == XMLNodeType.Element) {
                    switch (child.value) {
                        case "Color":
                            // <Color r="0.1" g="0.1" b="0.1" a="1" />
                            this.FogColor = XmlHelper.ReadColorElement(child);
                            break;

                        default:
                            MyDebug.Assert(false, "Unknown element in Fog " + child.value);
                            MyDebug.Assert(false, "Resources", "Unknown element in Fog " + child.value);
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// 
        /// <Ambient>
        ///     <Color r="0.5745096" g="0.6936764" b="0.7735849" a="1" />
        /// </Ambient>
        /// </summary>
        /// <param name="ch"></param>
        private void ReadAmbientElement(IXMLNode ch) {
            // <Color r="0.5745096" g="0.6936764" b="0.7735849" a="1" />
            this.AmbientColor = XmlHelper.ReadColorElement(ch);
        }


        /// <summary>
        /// <Light Intensity="1">
        ///     <Color r="0.7833334" g="0.9371579" b="1" a="1" />
        ///     <Direction x="-33.09071" y="120.9541" z="-49.4384" />
        ///     <UpperHemisphereColor r="1.2" g="1.2" b="1.2" a="1" />
        ///     <LowerHemisphereColor r="0.1" g="0.1" b="0.1" a="1" />
        /// </Light>
        /// </summary>
        /// <param name="el">El.</param>
        private void ReadLightElement(IXMLNode el) {
            foreach (XMLAttribute att in el.Attributes) {
                switch (att.name) {
                    case "Intensity":
                        // "1"
                        this.DirectionalLightIntensity = XmlHelper.ParseFloat(att.value);
                        break;

                    default:
                        MyDebug.Assert(false, "Unknown attribute in Light " + att.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in Light " + att.name);
                        break;
                }
            }

            // get elements
            foreach (IXMLNode child in el.Children) {
                if (child.type == XMLNodeType.Element) {
                    switch (child.value) {
                        case "Color":
                            this.DirectionalColor = XmlHelper.ReadColorElement(child);
                            break;
                        case "Direction":
                            // Stored as Euler angles, which SetData assigns to the light's
                            // transform.
                            this.DirectionalLightDirection = XmlHelper.ReadVector3(child);
                            break;
                        case "UpperHemisphereColor":
                            this.UpperHemisphereColor = XmlHelper.ReadColorElement(child);
                            break;
                        case "LowerHemisphereColor":
                            this.LowerHemisphereColor = XmlHelper.ReadColorElement(child);
                            break;
                        default:
                            MyDebug.Assert(false, "Unknown element in Light " + child.value);
                            MyDebug.Assert(false, "Resources", "Unknown element in Light " + child.value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// <ColorCorrection Texture="Textures/ColorCorrection/Spring" />
        /// </summary>
        /// <param name="el">XML Element</param>
        private void ReadColorCorrectionElement(IXMLNode el) {
            // This switch has no default case, so attributes other than Texture are ignored
            // without an assert. A texture that fails to load leaves ColorCorrectionTexture null.
            foreach (XMLAttribute att in el.Attributes) {
                switch (att.name) {
                    case "Texture": {
                            // "Textures/ColorCorrection/Spring"
                            this.ColorCorrectionTexture = Resources.Load(att.value, typeof(Texture)) as Texture;
                            break;
                        }
                }
            }
        }
    }
}
