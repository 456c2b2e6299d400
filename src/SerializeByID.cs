using System.Collections.Generic;

/// <summary>
/// Used for serialisation of objects defined in XML.
/// 
/// Serialisation saves the ID property in the save file. On load the ID property
/// is converted back into objects using a global lookup function that is stored here. 
/// The lookup function can be registered by types that derive from this type, and the SetSerialisableData
/// handles registering new types with serialisation.
/// </summary>
public abstract class SerializeByID
{
    /// <summary>
    /// Maps an ID string back to the object it names; returns null when no object has that ID.
    /// </summary>
    protected delegate object GetObjectDelegate(string id);
    private static Dictionary<string, GetObjectDelegate> ObjectGetters = new Dictionary<string,GetObjectDelegate>();
    private static Dictionary<System.Type, string> TypeNames = new Dictionary<System.Type, string>();

    protected static void SetSerializtionData(System.Type type, string typeID, GetObjectDelegate god)
    {
        // The first registration of a type ID wins, so the per-instance calls from TradeItem.Init
        // add the type only once; later getters for the same ID are ignored.
        if (!ObjectGetters.ContainsKey(typeID))
        {
            ObjectGetters.Add(typeID, god);
            TypeNames.Add(type, typeID);
        }
    }

    public static object GetObjectFromID(string typeID, string id)
    {
        GetObjectDelegate od = null;
        if (ObjectGetters.TryGetValue(typeID, out od))
        {
            // Returns null when the type ID was never registered, so a save can only be restored
            // after that type's data has been loaded.
            return od(id);
        }
        return null;
    }
    public string ID { get; protected set; }
    public string TypeID {
        get
        {
            // Null when this runtime type was never registered, and a subclass of a registered
            // type also gets null because the lookup is by exact type.
            string r = null;
            TypeNames.TryGetValue(GetType(), out r);
            return r;
        }
    }



}
