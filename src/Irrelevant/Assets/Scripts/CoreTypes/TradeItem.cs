using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

/**
 * A description of a trade item, such as Copper, Horses or Ceramics.
 * 
 * The trade items are created in the static constructor and each is assigned an index into Items.
 * */

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A trade item - resources, luxuries, etc - this class defines those elements
    /// </summary>
    public class TradeItem : SerializeByID
    {
        /// <summary>
        /// The "index" (count) of this trade item, the position in items
        /// </summary>
        public int Index;
        /// <summary>
        /// The visible name
        /// </summary>
        public string ScreenName;
        /// <summary>
        /// The value associated with this trade item
        /// </summary>
        public int Value;
        /// <summary>
        /// Can this item be traded even if it's produced in the city
        /// </summary>
        public bool TradeEvenIfProduced;
        /// <summary>
        /// Is this a luxury resource
        /// </summary>
        public bool Luxury;
        /// <summary>
        /// Can this be traded internally
        /// </summary>
        public bool AllowInternalTrade;
        /***
         * Value depends on culture
         *  */
        public bool ValueDependsOnCulture;

        /***
         * This is the capability type that describes what capabilities add to / remove from production
         */
        public CapabilityType ProductionCapability;

        /***
         * This is the capability that improves the value of the given item
         */
        public CapabilityType ValueBonusCapability;

        /***
         * Global enumeration of trade items.
         */
        public static List<TradeItem> Items = new List<TradeItem>();

        // The list of capabilities that are allocated to trade item production
        public static List<CapabilityType> ProductionCapabilities= new List<CapabilityType>();


        // The local items trade item
        public static TradeItem LocalItems;

        /// <summary>
        /// Create a new trade item. Since these are instanced once each, this should only happen once per item
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public TradeItem(string id, int value)
        {
            // Any number of instances may share an ID; GetFromID returns the first one added.
            ID = id;
            Value = value;
            Init();

        }

        static TradeItem()
        {
            // The order here sets each Index, so LocalItems is always 0, Copper 1 and so on.
            LocalItems = new TradeItem("Local Items", 100);
            LocalItems.AllowInternalTrade = true;
            LocalItems.TradeEvenIfProduced = true;
            LocalItems.ValueDependsOnCulture = true;
            // Not held in a variable: Init adds every new item to Items.
            new TradeItem("Copper", 100);
            TradeItem j = new TradeItem("Jade", 200);
            j.Luxury = true;
            TradeItem c = new TradeItem("Ceramics", 150);
            c.Luxury = true;
            c.AllowInternalTrade = true;
            c.ValueDependsOnCulture = true;
            c.ValueBonusCapability = CapabilityType.CeramicsTradeValue;
            TradeItem s = new TradeItem("Silk", 150);
            s.Luxury = true;
            s.AllowInternalTrade = true;
            s.ValueDependsOnCulture = true;
            s.ValueBonusCapability = CapabilityType.SilkTradeValue;
            TradeItem t = new TradeItem("Tea", 150);
            t.Luxury = true;
            t.AllowInternalTrade = true;
            new TradeItem("Horses", 100);
            new TradeItem("Pilgrims", 100);
            TradeItem i = new TradeItem("Iron", 60);
            i.AllowInternalTrade = true;
            i.ValueBonusCapability = CapabilityType.IronTradeValue;
            TradeItem b = new TradeItem("Bronze", 35);
            b.AllowInternalTrade = true;
            b.ValueBonusCapability = CapabilityType.BronzeTradeValue;
        }
        /// <summary>
        /// Retrieve a trade item from its ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static TradeItem GetFromID(string id)
        {
            return Items.Find(x => x.ID == id);
        }
        /// <summary>
        /// ID attribute of trade item.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ID;
        }
        /// <summary>
        /// Register the type for serialisation.
        /// Add the item into the enumeration list.
        /// Create a capability type that allows the resource to be produced by a city
        /// </summary>
        private void Init()
        {
            // Called for every item, but only the first call registers the type.
            SetSerializtionData(typeof(TradeItem), "TradeItem", (x) => GetFromID(x));
            ScreenName = TextManager.Translate("TI " + ID);

            // Each item adds its own "Produce <ID>" capability to the global list of capability
            // types.
            CapabilityType cpt = new CapabilityType("Produce " + ID, CapabilityType.SuitableFor.Building, 999);
            CapabilityType.Types.Add(cpt);
            ProductionCapability = cpt;
            ProductionCapabilities.Add(cpt);

            // Set just before Add so that Index equals the item's position in Items.
            Index = Items.Count;
            Items.Add(this);
        }
    }
}
