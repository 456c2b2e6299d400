/*
 * Holds the architectural styles read from XML. Each style registers itself in a static list in
 * construction order, so Index equals its list position; BuildingType uses these styles to pick
 * per-style prefabs.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using JetBrains.Annotations;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class ArchitecturalStyle : SerializeByID
    {
        public static readonly List<ArchitecturalStyle> Styles = new List<ArchitecturalStyle>();

        public readonly int Index;

        public static ArchitecturalStyle Default
        {
            // The first style constructed; throws while none are loaded.
            get { return Styles[0]; }
        }

        public ArchitecturalStyle(IXMLNode node) {
            SetSerializtionData(typeof(ArchitecturalStyle), "ArchitecturalStyle", IDToStyle);
            foreach (var xmlAttribute in node.Attributes) {
                switch (xmlAttribute.name) {
                    case "ID":
                        ID = xmlAttribute.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "ArchitecturalStyle " + ID);
                        break;
                }
            }
            
            Index = Styles.Count;
            Styles.Add(this);
        }

        public static ArchitecturalStyle IDToStyle(string ID) {
            // Linear search by ID; returns null if none matches, and the first match if IDs
            // repeat.
            return Styles.Find(x => x.ID == ID);
        }
    }
}
