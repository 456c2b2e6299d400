using System;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;


namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
	/// <summary>
	/// Custom serialization class to handle some specific cases that are missed by the top-level serializer. 
	/// </summary>
	public class SaveGameContractProvider : DefaultContractResolver
	{
		/// <summary>
		/// Serializes every instance field, public or private, and no properties. Private fields
		/// declared in a base class are not returned by GetFields on the derived type, so they are
		/// not saved.
		/// </summary>
		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization) 
		{
			List<JsonProperty> properties = new List<JsonProperty>();
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			FieldInfo[] fieldInfos = type.GetFields(flags);
			foreach (FieldInfo fieldInfo in fieldInfos)
			{
				// Only the field's own [NonSerialized] counts, because inherit is false.
				if (fieldInfo.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length == 0)
				{
					JsonProperty property = CreateProperty(fieldInfo, memberSerialization);
					properties.Add(property);
				}
			}
			// Need to tell json-net that it is ok to both read and write the fields 
			properties.ForEach(p => { p.Writable = true; p.Readable = true; });
			
			return properties;
		}

		protected override JsonContract CreateContract(Type objectType)
		{
			JsonContract jc = base.CreateContract(objectType);
			// Json.NET cannot read an array back as a preserved reference, so arrays are written by value.
			if (objectType.IsArray)
				jc.IsReference = false;
			return jc;
		}
	}
}
