/*
 * Builds an ambient item from the attributes of an XML node: Name, Model and Action. Any other
 * attribute is reported through XmlErrorHelper. If a model was found, the item then looks up the
 * unit type "AMB: " followed by the model's ID, creating a placeholder unit when none exists.
 * AddItem builds an item and appends it to the shared static Items list.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures {
    class AmbientItem
    {
        /// <summary>
        /// Shared by every caller of AddItem. Nothing is removed or checked for duplicates, so two
        /// items with the same Name both stay.
        /// </summary>
        public static List<AmbientItem> Items = new List<AmbientItem>();

        #region Methods

        public AmbientItem(IXMLNode xr)
        {
            // Loop through each attribute, validate the name of the attribute and evaluate its value.
            foreach (XMLAttribute attribute in xr.Attributes)
                switch (attribute.name)
                {
                    case "Name":
                        this.ID = attribute.value;
                        break;
                    case "Model":
                        this.ModelName = attribute.value;
                        // An unknown model name is reported, but building continues with Model
                        // null, so UnitType is also left null.
                        this.Model = SoldierModel.GetModelForQuality(this.ModelName);
                        if (this.Model == null)
                            XmlErrorHelper.UnknownReference(this.ModelName, "Soldier Model", "Ambient Item");
                        break;
                    case "Action":
                        // Enum.Parse matches the name case-sensitively and throws
                        // ArgumentException for a value that is not an AmbientAction name.
                        this.ItemAction = (AmbientManager.AmbientAction)Enum.Parse(typeof(AmbientManager.AmbientAction), attribute.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "AmbientCreature/Item");
                        break;
                }

            if (this.Model != null)
            {
                string unitTypeID = "AMB: " + this.Model.ID;
                this.UnitType = UnitType.GetFromID(unitTypeID);
                // A placeholder is created only when no unit type is registered under this ID.
                if (this.UnitType == null)
                    this.UnitType = UnitType.CreateAmbientPlaceholderUnit(this.Model);
            }
        }

        public static void AddItem(IXMLNode xr)
        {
            AmbientItem ai = new AmbientItem(xr);
            Items.Add(ai);
        }

        #endregion

        /// <summary>
        /// These public fields are filled only by the constructor's attribute loop, so an attribute
        /// missing from the XML leaves its field at the default.
        /// </summary>
        public String ID;
        public String ModelName;
        public AmbientManager.AmbientAction ItemAction;
        public SoldierModel Model;
        public UnitType UnitType;
    }
}
