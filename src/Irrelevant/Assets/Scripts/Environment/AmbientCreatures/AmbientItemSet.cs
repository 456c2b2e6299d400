/*
 * Describes one weighted group of ambient items read from an XML node and turns it into placements
 * for one map square. The constructor sets defaults, then reads the attributes and the
 * Positioning, Item, Placement and Generation child elements, and only then sums the item weights.
 * AddItems picks one of two paths: scattering a number of items at random around the square
 * centre, or putting one item on each dot of a named placement map on the square's terrain
 * texture. Both paths choose an item by weight, reject spots that are masked, too close to
 * placements already in the shared list, too steep, too high or too deep, and append the survivors
 * to that list.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Neutronium;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// Holds the settings read from XML and fills placement lists from them; it keeps no state
    /// between AddItems calls.
    /// </summary>
    class AmbientItemSet
    {
        public string          Name;
        public EnvironmentSet.HexType HexType;
        public float           Chance;
        public SeasonType      Season;

        public string           PlacementMapName;
        public Color            PlacementDotColor;
        
        /// <summary>
        /// Facings to choose from; when empty, GetFacing picks a random angle instead.
        /// </summary>
        public readonly List<float>     Rotations   = new List<float>();
        /// <summary>
        /// Min and Max bound how many placement attempts the generated path makes; with the
        /// defaults of 1 it makes exactly one.
        /// </summary>
        public int               Min       = 1;
        public int               Max       = 1;
        public float             PlacementRadius = 1f;
        public readonly List<string>    ItemNames = new List<string>();
        public readonly List<AmbientItem>  Items      = new List<AmbientItem>();
        /// <summary>
        /// Filled in step with Items: the nth Weight is taken as the weight of the nth Item,
        /// because the weighted pick walks Weights and indexes Items with the result.
        /// </summary>
        public readonly List<int>          Weights    = new List<int>();
        /// <summary>
        /// Sum of Weights, used as the range of the random draw in the weighted pick.
        /// </summary>
        public readonly int                TotalWeights;

        /// <summary>
        /// Defaults are set before ReadData so XML attributes can override them; TotalWeights is
        /// summed only after reading, because ReadItem is what fills Weights.
        /// </summary>
        public AmbientItemSet(IXMLNode xr)
        {
            MaxHeight     = float.MaxValue;
            MaxSlope      = float.MaxValue;
            // The default of 1000 puts the lowest allowed height far below sea level, so the final
            // height clamp rarely comes into play unless the XML sets a smaller value.
            MinUWPlacementHeight = 1000f;
            Season        = SeasonType.Any;
            Chance        = 1f;
            ReadData(xr);
            TotalWeights = 0;
            for (int i = 0; i < Weights.Count; ++i)
            {
                TotalWeights += Weights[i];
            }
        }

        public float MaxSlope { get; private set; }

        public float MaxHeight { get; private set; }

        public float MinSeparation { get; private set; }

        /// <summary>
        /// Deepest allowed distance below sea level; it keeps its default of 0 unless set, so by
        /// default anything below sea level is rejected.
        /// </summary>
        public float MaxUnderwater { get; private set; }

        public float MinUWPlacementHeight { get; private set; }

        /// <summary>
        /// Squared MinSeparation, so distance checks need no square root; it stays 0 unless
        /// MinSeparation is read, and then no distance is below it and IsTooClose never rejects.
        /// </summary>
        private float minSeparation2;
        private float minPlacementHeight;

        /// <summary>
        /// Adds to ambientItems rather than replacing it, so items from earlier calls count in the
        /// separation test.
        /// </summary>
        internal void AddItems(SPos hex, FastRandom random, EnvironmentItemMask envItemMask, List<AmbientManager.AmbientPlacement> ambientItems)
        {
            // Without a placement map the items are scattered at random; with one they go on the
            // map's dots.
            if (String.IsNullOrEmpty(PlacementMapName))
            {
                AddGeneratedItems(hex, random, envItemMask, ambientItems);
            }
            else
            {
                AddPlacedItems(hex, random, envItemMask, ambientItems);
            }
            
        }

        /// <summary>
        /// Attribute names other than the four handled ones are reported through XmlErrorHelper;
        /// child elements are then dispatched to ReadElement.
        /// </summary>
        private void ReadData(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Name":
                        Name = xa.value;
                        break;
                    case "HexType":
                        HexType = (EnvironmentSet.HexType)Enum.Parse(typeof(EnvironmentSet.HexType), xa.value);
                        break;
                    case "Season":
                        Season = (SeasonType)Enum.Parse(typeof(SeasonType), xa.value);
                        break;
                    case "Chance":
                        Chance = XmlHelper.ParseFloat(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "AmbientCreate/AmbientSet/ItemSet");
                        break;
                }
            }

            XmlHelper.ReadXmlElements(xr, ReadElement);
        }

        /// <summary>
        /// Returns true only for the four element names it recognises.
        /// </summary>
        private bool ReadElement(IXMLNode xr)
        {
            bool handled = false;
            switch (xr.value)
            {
                case "Positioning":
                    ReadPositioning(xr);
                    handled = true;
                    break;

                case "Item":
                    ReadItem(xr);
                    handled = true;
                    break;
                
                case "Placement":
                    ReadPlacement(xr);
                    handled = true;
                    break;
                
                case "Generation":
                    ReadGeneration(xr);
                    handled = true;
                    break;
            }

            return handled;
        }

        /// <summary>
        /// Non-element children are skipped, and any child element other than RotationSet is
        /// ignored without a report.
        /// </summary>
        private void ReadPositioning(IXMLNode xr)
        {

            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "MaxSlope":
                        MaxSlope = XmlHelper.ParseFloat(xa.value);
                        break;
                    case "MaxHeight":
                        MaxHeight = XmlHelper.ParseFloat(xa.value);
                        break;
                    case "MinSeparation":
                        MinSeparation = XmlHelper.ParseFloat(xa.value);
                        // Kept in step with MinSeparation so IsTooClose can compare squared
                        // distances.
                        minSeparation2 = MinSeparation * MinSeparation;
                        break;
                    case "Underwater":
                        MaxUnderwater = XmlHelper.ParseFloat(xa.value);
                        break;
                    // The MaxUWPlacementDist attribute is stored in MinUWPlacementHeight, which
                    // sets how far below sea level a placed item may end up after the height
                    // clamp.
                    case "MaxUWPlacementDist":
                        MinUWPlacementHeight = XmlHelper.ParseFloat(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "AmbientCreate/AmbientSet/ItemSet/Positioning");
                        break;
                }
            }

            foreach (IXMLNode xChild in xr.Children)
            {
                if (xChild.type != XMLNodeType.Element) continue;

                switch (xChild.value)
                {
                    case "RotationSet":
                        ReadRotationSet(xChild);
                        break;
                }
            }

        }

        /// <summary>
        /// Each RotationSet adds at most one facing, from its Value attribute; other attributes are
        /// ignored.
        /// </summary>
        private void ReadRotationSet(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Value":
                        Rotations.Add(XmlHelper.ParseFloat(xa.value));
                        break;
                }
            }
        }

        /// <summary>
        /// Each Item element adds one name and one entry to Items, even when the name is not found
        /// in AmbientItem.Items; the Weight attribute adds to Weights separately.
        /// </summary>
        void ReadItem(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Name":
                        ItemNames.Add(xa.value);
                        AmbientItem ai = AmbientItem.Items.Find(x => x.ID == xa.value);
                        if (ai == null)
                        {
                            // The lookup result is still added when it is null, so Items stays
                            // aligned with ItemNames.
                            XmlErrorHelper.UnknownReference(xa.value, "Ambient Item", "Ambient Set");
                        }
                        Items.Add(ai);
                        break;
                    
                    case "Weight":
                        Weights.Add(Int32.Parse(xa.value));
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa,"Ambient Item Set Item");
                        break;

                }
            }
        }

        /// <summary>
        /// Channels are given as 0 to 255 and scaled to 0 to 1, for example G=128 gives about
        /// 0.502; a channel not given stays at 1 from white, and alpha stays 1.
        /// </summary>
        void ReadPlacement(IXMLNode xr)
        {
            Color dotColor = Color.white;
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "MapName":
                        PlacementMapName = xa.value;
                        break;
                    case "R":
                        dotColor.r = XmlHelper.ParseFloat(xa.value) / 255f;
                        break;
                    case "G":
                        dotColor.g = XmlHelper.ParseFloat(xa.value) / 255f;
                        break;
                    case "B":
                        dotColor.b = XmlHelper.ParseFloat(xa.value) / 255f;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa,"Ambient Item Set Placement");
                        break;
                }
            }
            PlacementDotColor = dotColor;
        }
        
        void ReadGeneration(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Min":
                        Min = Int32.Parse(xa.value);
                        break;
                    case "Max":
                        Max = Int32.Parse(xa.value);
                        break;
                    case "PlacementRadius":
                        PlacementRadius = XmlHelper.ParseFloat(xa.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "AmbientCreate/AmbientSet/ItemSet/Generation");
                        break;
                }
            }
        }

        /// <summary>
        /// Scatters items in a square of side 2 * PlacementRadius centred on the square's centre; s
        /// is the number of attempts, and a rejected attempt is not retried.
        /// </summary>
        private void AddGeneratedItems(SPos hex, FastRandom random, EnvironmentItemMask envItemMask, List<AmbientManager.AmbientPlacement> ambientItems)
        {
            // Example: with SeaLevel 10 and MinUWPlacementHeight 2, an accepted item at height 6
            // is raised to 8.
            float minAllowedY = HeightMapManager.SeaLevel - MinUWPlacementHeight;

            Vector3 midHexPos = SMap.SquareCenterToWorld(hex);
            int s;
            if (Min == Max) s = Min;
            else s = random.Range(Min, Max); 
            float width = PlacementRadius * 2;
            for (int i = 0; i < s; ++i)
            {
                int idx = 0;
                if (Items.Count > 1)
                {
                    // Weighted pick, traced: with Weights 3, 5, 2 (total 10) and r = 6, the first
                    // weight is passed (r becomes 3, idx 1), then 3 < 5 stops with idx 1.
                    int r = random.Range(TotalWeights);
                    for (int w = 0; w < Weights.Count; ++w)
                    {
                        int weight = Weights[w];
                        if (r < weight) break;
                        r -= weight;
                        ++idx;
                    }

                }
                AmbientItem item = Items[idx];
            
                // posX falls in [centre - PlacementRadius, centre + PlacementRadius); with radius
                // 2 and a draw of 0.25, the offset is 1 - 2 = -1 from the centre.
                float posX = random.NextFloat() * width;
                posX += midHexPos.x - PlacementRadius;
                float posZ = random.NextFloat() * width;
                posZ += midHexPos.z - PlacementRadius;
                Vector3 itemPos = new Vector3(posX, 0f, posZ);
                
                itemPos.y = HeightMapManager.GetLimitedHeightAtPoint(posX, posZ);

                // The facing is drawn before the rejection checks, so every attempt uses the same
                // number of random values whether or not it is kept.
                float facing = GetFacing(random);

                // Here the mask is queried with world coordinates.
                if (envItemMask != null && envItemMask.MaskedAt(posX, posZ)) continue;
                if (IsTooClose(itemPos, ambientItems) || !IsPositionValid(itemPos)) continue;
                // The clamp runs after IsPositionValid, so the validity test sees the true ground
                // height and only the stored position is raised.
                itemPos.y = Mathf.Max(itemPos.y, minAllowedY);
                AmbientManager.AmbientPlacement placement = new AmbientManager.AmbientPlacement
                { 
                    Pos = itemPos,
                    Item = item,
                    Facing = facing
                };

                ambientItems.Add(placement);
            }
            
        }

        /// <summary>
        /// Places one candidate per dot that the placement map shows for this square's terrain
        /// texture in the current season; the dot count sets the attempt count.
        /// </summary>
        private void AddPlacedItems(SPos hex, FastRandom random, EnvironmentItemMask envItemMask, List<AmbientManager.AmbientPlacement> ambientItems)
        {
            float minAllowedY = HeightMapManager.SeaLevel - MinUWPlacementHeight;
            Vector3 cornerPos = SMap.SquareToWorld(hex);
            Vector3 midHexPos = SMap.SquareCenterToWorld(hex);
            TerrainType terrain = SMap.Current.GetTerrain(hex);
            // The terrain's material index depends on the current season, so the texture, and with
            // it the dots, can change between seasons.
            int matIdx = terrain.MaterialIndices[(int)GameWorldController.CurrentSeason];
            float pageWidth = TMatManager.TextureWidths[matIdx];
            Vector2[] placementDots = EnvironmentPosManager.GetPlacementDotsForTextureSquare(PlacementMapName, PlacementDotColor, matIdx, cornerPos);
            
            for (int ii = placementDots.Length, i = 0; i < ii; ++i)
            {
                int idx = 0;
                if (Items.Count > 1)
                {
                    int r = random.Range(TotalWeights);
                    for (int j = 0; j < Weights.Count; ++j)
                    {
                        int weight = Weights[j];
                        if (r < weight) break;
                        r -= weight;
                        ++idx;
                    }

                }
                AmbientItem item = Items[idx];
            
                Vector2 texUV = placementDots[i];
                // Dots come as texture coordinates and are turned into a world position through
                // the texture page width.
                Vector3 itemPos = TMatManager.GetWorldPosForTerrainUV(pageWidth, texUV.x, texUV.y);
                itemPos.y = HeightMapManager.GetHeightAtPoint(itemPos.x, itemPos.z);
                float facing = GetFacing(random);

                // Here the mask is queried with the offset from the square's centre, not with
                // world coordinates.
                if (envItemMask != null && envItemMask.MaskedAt(itemPos.x - midHexPos.x, itemPos.z - midHexPos.z)) continue;
                if (IsTooClose(itemPos, ambientItems) || !IsPositionValid(itemPos)) continue;
                itemPos.y = Mathf.Max(itemPos.y, minAllowedY);
                AmbientManager.AmbientPlacement placement = new AmbientManager.AmbientPlacement
                { 
                    Pos = itemPos,
                    Item = item,
                    Facing = facing
                };

                ambientItems.Add(placement);
            }
            
        }
        
        /// <summary>
        /// Three limits must all hold: depth below sea level at most MaxUnderwater, ground slope at
        /// most MaxSlope, and height at most MaxHeight.
        /// </summary>
        private bool IsPositionValid(Vector3 itemPos)
        {
            bool valid = HeightMapManager.SeaLevel - itemPos.y <= MaxUnderwater &&
                         HeightMapManager.GetSlopeAtPoint(itemPos.x, itemPos.z) <= MaxSlope &&
                         itemPos.y <= MaxHeight;
            return valid;
        }
        /// <summary>
        /// Compares horizontal distance only, against every placement already in the list,
        /// including those from other item sets.
        /// </summary>
        private bool IsTooClose(Vector3 pos, List<AmbientManager.AmbientPlacement> otherItems)
        {
            foreach (AmbientManager.AmbientPlacement item in otherItems)
            {
                float dx = pos.x - item.Pos.x;
                float dz = pos.z - item.Pos.z;
                float dist2 = dx * dx + dz * dz;
                if (dist2 < minSeparation2) return true;
            }
            return false;
        }
        
        /// <summary>
        /// With no rotations the angle is uniform in [-180, 180); with one it is fixed; with
        /// several one is picked with equal chance.
        /// </summary>
        private float GetFacing(FastRandom random)
        {
            if (Rotations.Count == 0) return random.NextFloat() * 360f - 180f; // Arbitrary rotation (-180ş -> 180ş)
            if (Rotations.Count == 1) return Rotations[0];
            
            int r = random.Range(Rotations.Count);
            return Rotations[r];
        }


    }
}
