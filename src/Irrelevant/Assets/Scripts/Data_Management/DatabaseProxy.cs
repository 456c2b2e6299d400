/*
 * Lets a serialized object be saved as a reference to a shared database entry (its name and kind)
 * instead of a full copy. A type calls SerializeProxy from its own serialization code, which makes
 * the formatter build a DatabaseProxy on load. Through IObjectReference, the formatter then calls
 * GetRealObject, and the proxy is swapped for the live object found by name in the matching
 * lookup.
 */
using System;
using System.Runtime.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    [Serializable]
    internal class DatabaseProxy : ISerializable, IObjectReference
    {
        /// <summary>
        /// Saved as its numeric value and read back with GetInt32, so reordering or inserting
        /// members changes which lookup old saved data goes to; appending keeps it valid.
        /// </summary>
        public enum DBObject
        {
            BuildingType,
            UnitType,
            CapabilityType,
            AdviceItem,
        }
        private string objectName;
        private DBObject type;
        
        private DatabaseProxy() { }

        /// <summary>
        /// Deserialization constructor; it reads the two keys that SerializeProxy writes.
        /// </summary>
        protected DatabaseProxy(SerializationInfo info, StreamingContext context)
        {
            objectName = info.GetString("ObjectName");
            type = (DBObject)info.GetInt32("ObjectType");
        }
        
        public static void SerializeProxy(SerializationInfo info, string name, DBObject type)
        {
            // SetType makes the formatter build a DatabaseProxy on load instead of the owning
            // type, which routes resolution through GetRealObject.
            info.SetType(typeof(DatabaseProxy));
            info.AddValue("ObjectName", name);
            info.AddValue("ObjectType", type);
        }
        
        #region IObjectReference Members

        public object GetRealObject(StreamingContext context)
        {
            // A missing name resolves to null with no lookup and no assertion.
            if (objectName == null) return null;

            object target = null;

            // A kind value outside the enum matches no case and returns null without an assertion.
            switch (type)
            { 
                case DBObject.BuildingType:
                    target = BuildingType.IDToType(objectName);
                    MyDebug.Assert(target != null, "Serialization", "Unable to find BuildingType " + objectName);
                    break;

                case DBObject.UnitType:
                    target = UnitType.GetFromID(objectName);
                    MyDebug.Assert(target != null, "Serialization", "Unable to find UnitType " + objectName);
                    break;

                case DBObject.CapabilityType:
                    target = CapabilityType.StringToType(objectName);
                    MyDebug.Assert(target != null, "Serialization", "Unable to find CapabilityType " + objectName);
                    break;

                case DBObject.AdviceItem:
                    AdviceItem adviceItem;
                    // On a missing key, TryGetValue leaves adviceItem null, so the assertion
                    // reports it and null is returned.
                    Advisor.AdviceItems.TryGetValue(objectName, out adviceItem);
                    target = adviceItem;
                    MyDebug.Assert(target != null, "Serialization", "Unable to find Advice Item " + objectName);
                    break;
            }

            return target;
        }

        /// <summary>
        /// Writes nothing; a proxy's stored data comes from SerializeProxy, called by the type
        /// being referenced.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            
        }

        #endregion
    }
}
