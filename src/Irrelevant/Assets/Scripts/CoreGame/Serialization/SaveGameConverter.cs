using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
	/// <summary>
	/// Custom serialization class to handle some specific cases that are missed by the top-level serializer. 
	/// </summary>
	public class SaveGameConverter : JsonConverter
	{
		public SaveGameConverter()
		{

		}

		/// <summary>
		/// Each type handled here must also be listed in CanConvert and read back by ReadJson in
		/// the same shape.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value is SerializeByID)
			{
				SerializeByID serializeByIDObject = value as SerializeByID;
				// Written as a one-property object {TypeID: ID}. ReadSerializeByID relies on there
				// being exactly one name and one string.
				WriteDummyObject(writer, serializeByIDObject.TypeID, serializeByIDObject.ID);
			}
			else if (value is BitArray)
			{
				BitArray bitArray = value as BitArray;
				// Rounds up to whole bytes, so 10 bits become 2 bytes. Read back, the BitArray
				// length is bytes × 8, which is 16 here.
				byte[] bytes = new byte[(bitArray.Length + 7) / 8];
				bitArray.CopyTo(bytes, 0);
				// Json.NET writes a byte[] as a base64 string, which ReadBitArray and ReadMapMask
				// decode.
				writer.WriteValue(bytes);
			}
			else if (value is Terrain.MapMask)
			{
				Terrain.MapMask mapMask = value as Terrain.MapMask;
				byte[] bytes = mapMask.ConvertToBytes();
				writer.WriteValue(bytes);
			}
			else if (value is Terrain.SMap)
			{
				WriteDummySMap(value as Terrain.SMap, writer);
			}
			
			else if (value is Terrain.SPos)
			{
				Terrain.SPos sPos = (Terrain.SPos)value;
				// 0x7fffffff is MaxValue for an int, to encode an unsigned short value into a 32 bit int we can use 0xffff.
				// 0xffffffff is MaxValue for an unsigned so we would need the full mask.  
				UInt32 encoded = (UInt32)(sPos.X + (sPos.Y << 16));
				// X goes in the low 16 bits and Y in the high 16, e.g. X=3, Y=2 gives 131075
				// (0x00020003). Both need to be in 0..65535, or X carries into Y.
				writer.WriteValue(encoded);
			}
		}

		/// <summary>
		/// Partial implementation of custom serialisation for SMap class - enough to load old format save games.
		/// </summary>
		private void WriteDummySMap(Terrain.SMap sm, JsonWriter writer)
		{
			// The property names written here must match the names ReadSMap tests for.
			writer.WriteStartObject();

			writer.WritePropertyName("Name");
			writer.WriteValue(sm.Name);

			writer.WritePropertyName("Width");
			writer.WriteValue(sm.Width);

			writer.WritePropertyName("Height");
			writer.WriteValue(sm.Height);

			writer.WritePropertyName("MapData");
			byte[] mapData = sm.GetMapDataAsBytes();
			writer.WriteValue(mapData);

			// The ID lists come from a newly created MapSaveHelper, not from sm.
			Terrain.SMap.MapSaveHelper helper = new Terrain.SMap.MapSaveHelper();
			writer.WritePropertyName("TerrainIDs");
			writer.WriteStartArray();
			foreach (string terrainID in helper.TerrainBaseTypesIDs)
			{
				writer.WriteValue(terrainID);
			}
			writer.WriteEndArray();


			writer.WritePropertyName("ClimateIDs");
			writer.WriteStartArray();
			foreach (string climateID in helper.ClimateTypes)
			{
				writer.WriteValue(climateID);
			}
			writer.WriteEndArray();

			writer.WriteEndObject();
		}

		private void WriteDummyObject(JsonWriter writer, string typeName, string ID)
		{
			writer.WriteStartObject();
			writer.WritePropertyName(typeName);
			writer.WriteValue(ID);
			writer.WriteEndObject();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A null token becomes null before any type dispatch.
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			else if (objectType.IsSubclassOf(typeof(SerializeByID)))
			{
				return ReadSerializeByID(reader, objectType, existingValue, serializer);
			}
			else if (objectType == typeof(BitArray))
			{
				return ReadBitArray(reader, objectType, existingValue, serializer);
			}
			else if (objectType == typeof(Terrain.MapMask))
			{
				return ReadMapMask(reader, objectType, existingValue, serializer);
			}
			else if (objectType == typeof(Terrain.SMap))
			{
				return ReadSMap(reader, objectType, existingValue, serializer);
			}
			else if (objectType == typeof(Terrain.SPos))
			{
				return ReadSPos(reader, objectType, existingValue, serializer);
			}
			return null;
		}

		private object ReadBitArray(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Read bytes directly from reader
			string dataAsString = null;
			// Only a string token is decoded. Any other token gives null without moving the
			// reader.
			if (reader.TokenType == JsonToken.String)
			{
				dataAsString = reader.Value.ToString();
			}

			if (dataAsString == null)
			{
				return null;
			}
			else
			{
				byte[] data = Convert.FromBase64CharArray(dataAsString.ToCharArray(), 0, dataAsString.Length);
				return new BitArray(data);
			}
		}

		private object ReadMapMask(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Read bytes directly from reader
			string dataAsString = null;
			if (reader.TokenType == JsonToken.String)
			{
				dataAsString = reader.Value.ToString();
			}

			if (dataAsString == null)
			{
				return null;
			}
			else
			{
				byte[] data = Convert.FromBase64CharArray(dataAsString.ToCharArray(), 0, dataAsString.Length);
				return new Terrain.MapMask(data);
			}
		}

		private object ReadSerializeByID(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			string typeName = null;
			string IDstring = null;

			// Reads up to the dummy object's EndObject. The last property name and the last string
			// seen win.
			while (reader.Read())
			{
				if (reader.TokenType == JsonToken.EndObject)
					break;

				if (reader.Value != null)
				{
					if (reader.TokenType == JsonToken.PropertyName)
					{
						typeName = reader.Value.ToString();
					}
					else if (reader.TokenType == JsonToken.String)
					{
						IDstring = reader.Value.ToString();
					}
				}
			}

			// This should return the instance of the class with the matching ID.
			object result = SerializeByID.GetObjectFromID(typeName, IDstring);
			if (result == null)
			{
				// A failed lookup is logged, and null is still returned to the serializer.
				Debugging.MyDebug.Error("Load/Save", "Error reading Json. Type " + typeName + " : " + IDstring);
			}
			return result;
		}

		/// <summary>
		/// Partial implementation of custom deserialization for SMap class - enough to load old format save games.
		/// </summary>
		private object ReadSMap(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Legacy save games can have custom map files, in which case we have to load the map data in a custom manner because
			// SMap doesn't store the type id name for the terrain data
			string name = null;
			string currentPropertyName = null;
			int width = 0;
			int height = 0;
			byte[] dataBytes = null;
			List<string> terrainIDs = null;
			List<string> climateIDs = null;


			while (reader.Read())
			{
				if (reader.TokenType == JsonToken.EndObject)
					break;

				if (reader.Value != null)
				{
					if (reader.TokenType == JsonToken.PropertyName)
					{
						currentPropertyName = reader.Value.ToString();
					}
					else if (reader.TokenType == JsonToken.String)
					{
						if (currentPropertyName == "Name")
						{
							name = reader.Value.ToString();
						}
						else if (currentPropertyName == "MapData")
						{
							string dataAsString = reader.Value.ToString();
							dataBytes = Convert.FromBase64CharArray(dataAsString.ToCharArray(), 0, dataAsString.Length);
						}
					}
					else if (reader.TokenType == JsonToken.Integer)
					{
						// Any integer not under "Width" is taken as the height. An extra integer
						// property in the written object would overwrite it.
						int value = Convert.ToInt32(reader.Value);
						if (currentPropertyName == "Width")
						{
							width = value;
						}
						else
						{
							height = value;
						}
					}
				}
				else if (reader.TokenType == JsonToken.StartArray)
				{
					// An array under any other name is still read through to its end so the reader
					// stays in step, but its contents are dropped.
					List<string> strings = new List<string>();
					if (currentPropertyName == "TerrainIDs")
					{
						strings = terrainIDs = new List<string>();
					}
					else if (currentPropertyName == "ClimateIDs")
					{
						strings = climateIDs = new List<string>();
					}
					while (reader.Read())
					{
						if (reader.TokenType == JsonToken.EndArray)
						{
							break;
						}
						if (reader.TokenType == JsonToken.String)
						{
							strings.Add(reader.Value.ToString());
						}
					}
				}
			}

			Terrain.SMap.MapSaveHelper helper;
			// Both lists are needed. If either is absent, the legacy default IDs are used.
			if (terrainIDs != null && climateIDs != null)
			{
				helper = new Terrain.SMap.MapSaveHelper(terrainIDs, climateIDs);
			}
			else
			{
				// Legacy - no saved ID data, assume standard ids are in use. 
				helper = Terrain.SMap.MapSaveHelper.GetDefaultLegacyHelper();
			}
			// dataBytes stays null when no "MapData" string was read.
			Terrain.SMap result = new Terrain.SMap(name, width, height, dataBytes, helper);
			return result;
		}

		private object ReadSPos(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Integer)
			{ 
				UInt32 encoded = Convert.ToUInt32(reader.Value.ToString());
				// Reverses the WriteJson packing: 131075 gives x=3, y=2.
				int x = (int)(encoded & 0xffff);
				int y = (int)(encoded >> 16) & 0xffff;
				return new Terrain.SPos(x, y);
			}
			return null;
		}

		public override bool CanConvert(Type objectType)
		{
			if (objectType.IsSubclassOf(typeof(SerializeByID)))
			{
				return true;
			}
			else if (objectType == typeof(BitArray))
			{
				return true;
			}
			else if (objectType == typeof(Terrain.MapMask))
			{
				return true;
			}
			else if (objectType == typeof(Terrain.SMap))
			{
				return true;
			}
			else if (objectType == typeof(Terrain.SPos))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
	}

	/// <summary>
	/// Override ctor for system random number generator, because Json.net can't serialise the random number state
	/// so we have to generate a random one ourselves
	/// </summary>
	public class SystemRandomCounstructor : CustomCreationConverter<Random>
	{
		/// <summary>
		/// Each load gets a new, time-seeded Random, so its sequence after loading differs from the
		/// one before saving.
		/// </summary>
		public override Random Create(Type objectType)
		{
			return new Random();
		}
	}
}
