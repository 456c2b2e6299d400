/*
 * Loads named settings from an XML resource into one of two profile dictionaries chosen by each
 * Profile element's Name, then serves typed lookups and stores against whichever profile is
 * current. The first enabled instance triggers the read and then selects the Default profile, so
 * stores and gets made before that see an empty Default dictionary. All profile state is static,
 * so every instance and every static caller share the same dictionaries. UpdateValues copies the
 * current profile's entries into public fields of scene MonoBehaviours that carry SaveInSettings,
 * using reflection and a prefix taken from the type's attribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Settings
{
	/// <summary>
	/// ExecuteInEditMode makes OnEnable run in the editor too, so the static profiles are filled
	/// while editing, not only in play mode.
	/// </summary>
	[ExecuteInEditMode]
	public class SettingsManager : MonoBehaviour
	{
		/// <summary>
		/// The names must match a Profile element's Name attribute exactly, because ReadProfile
		/// turns that text into this enum with Enum.Parse.
		/// </summary>
		public enum ProfileType
		{
			Default,
			Tablet
		}

		public bool AutoUpdate = true;

		/// <summary>
		/// Each profile maps a setting key to a boxed value whose runtime type decides which typed
		/// getter accepts it.
		/// </summary>
		static private Dictionary<string, object> defaultProfile = new Dictionary<string, object>();
		static private Dictionary<string, object> tabletProfile = new Dictionary<string, object>();
		/// <summary>
		/// This holds a reference to one of the two dictionaries above, not a copy, so stores
		/// through the public wrappers change that profile directly; it starts on Default.
		/// </summary>
		static private Dictionary<string, object> currentProfile = defaultProfile;
		static private ProfileType currentProfileType;

		static private bool updateSettingsImpending = false;
		/// <summary>
		/// Set once by the first OnEnable and never cleared here, so later instances do not read
		/// the XML again.
		/// </summary>
		static private bool initialized = false;

		static private string lastLoadedLevel = null;

		static public void ReadData()
		{
			ReadDataFromResource("XML/Settings");
		}

		static public bool ReadDataFromResource(string resourceName)
		{
			// ReadTopLevelElement is passed as the handler for top-level nodes; the result only
			// decides whether the success message is logged and is returned unchanged.
			bool ret = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
			if (ret)
				MyDebug.Info("Progress", "Loaded Settings " + resourceName);
			return ret;
		}

		/// <summary>
		/// Scans the loaded MonoBehaviours that FindObjectsOfType returns, keeping those whose type
		/// or a base type carries SaveInSettings, and pushes the current profile into each. It has
		/// to be called again after SetCurrentProfile or any Store call for fields to see the
		/// change.
		/// </summary>
		static public void UpdateValues()
		{
			MonoBehaviour[] allObjects = UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour)) as MonoBehaviour[];

			foreach (var go in allObjects)
			{
				System.Type t = go.GetType();
				if (!t.IsDefined(typeof(SaveInSettings), true))
					continue;

				Debug.Log("Updating ISettingsScript " + go.GetType().Name);

				UpdateMarkedFields(go);
			}
		}

		static public void UpdateValuesWhenFinishedRunning()
		{
		}

		/// <summary>
		/// Builds each key as prefix plus field name; for example, prefix "Cam" and field "Speed"
		/// look up "CamSpeed". Fields that lack the attribute or whose key is missing keep their
		/// current value. FieldInfo.SetValue throws ArgumentException when the stored value's type
		/// does not fit the field.
		/// </summary>
		static internal void UpdateMarkedFields(System.Object target)
		{
			System.Type t = target.GetType();

			string prefix = string.Empty;
			// The prefix comes from the attribute on the concrete type or, failing that, from the
			// nearest base class that carries it, matching the inherit true used by UpdateValues.
			object[] pfixes = t.GetCustomAttributes(typeof(SaveInSettings), true);
			if (pfixes != null && pfixes.Length > 0)
			{
				var prux = pfixes[0] as SaveInSettings;
				prefix = prux.Prefix;
			}
			else
			{
				MyDebug.Warning("Settings", t.Name + " No Prefix Found");
			}


			// GetFields with no arguments returns only public fields, so private fields marked
			// with the attribute are never filled.
			var fields = t.GetFields();
			foreach (var f in fields)
			{
				if (!f.IsDefined(typeof(SaveInSettings), true))
					continue;

				object obj;
				if (!currentProfile.TryGetValue(prefix + f.Name, out obj))
					continue;

				if(f.FieldType == typeof(float[]))
				{
					// Never skip arrays - floats are immutable
					f.SetValue(target, obj);
				}
				else if (f.FieldType == typeof(AnimationCurve))
				{
					// The curve object stored in the profile is assigned itself, so the field and
					// the profile share one instance and edits to either show in both.
					f.SetValue(target, obj);
				}
				else if (f.GetValue(target) != obj)
				{
					f.SetValue(target, obj);
				}
			}
		}

		static public ProfileType GetCurrentProfile(){return currentProfileType;}
		/// <summary>
		/// An undefined enum value makes GetPropertySet return null, and then both the type and the
		/// dictionary stay as they were. Switching does not refresh fields; UpdateValues does that.
		/// </summary>
		static public void SetCurrentProfile(ProfileType nt)
		{
			var nset = GetPropertySet(nt);
			if (nset != null)
			{
				currentProfileType = nt;
				currentProfile = nset;
			}
		}

		static public void SetAppropriateProfileType()
		{
			// Only Default is ever chosen here, whatever device is running.
			SetCurrentProfile(ProfileType.Default);
		}
		#region Static Getting and Setting
		/// <summary>
		/// These static stores write into whichever profile is current at call time and replace any
		/// earlier value under the same key, even one of another type.
		/// </summary>
		static public void StoreString(string key, string val) { StoreString(currentProfile, key, val); }
		static public void StoreFloat(string key, float val) { StoreFloat(currentProfile, key, val); }
		/// <summary>
		/// Despite the name, this stores an int under the key.
		/// </summary>
		static public void Int(string key, int val) { StoreInt(currentProfile, key, val); }
		static public void StoreBool(string key, bool val) { StoreBool(currentProfile, key, val); }
		static public void StoreColor(string key, Color val) { StoreColor(currentProfile, key, val); }
		static public void StoreColor32(string key, Color32 val) { StoreColor32(currentProfile, key, val); }
		static public void StoreFloatArray(string key, float[] val) { StoreFloatArray(currentProfile, key, val); }
		static public void StoreColorArray(string key, Color[] val) { StoreColorArray(currentProfile, key, val); }
		static public void StoreColor32Array(string key, Color32[] val) { StoreColor32Array(currentProfile, key, val); }
		static public void StoreVector2(string key, Vector2 val) { StoreVector2(currentProfile, key, val); }
		static public void StoreVector3(string key, Vector3 val) { StoreVector3(currentProfile, key, val); }
		static public void StoreVector4(string key, Vector4 val) { StoreVector4(currentProfile, key, val); }
		static public void Store<T>(string key, T val) { Store<T>(currentProfile, key, val); }
		#endregion

		#region Getting and Setting
		/// <summary>
		/// The getters are instance methods but read the shared static profile; a missing key or a
		/// value of the wrong type logs an error and returns the fallback of the matching raw
		/// getter.
		/// </summary>
		public string GetString(string key){return GetString(currentProfile, key);}
		public float GetFloat(string key) { return GetFloat(currentProfile, key); }
		public int GetInt(string key) { return GetInt(currentProfile, key); }
		public bool GetBool(string key) { return GetBool(currentProfile, key); }
		public Color GetColor(string key) { return GetColor(currentProfile, key); }
		/// <summary>
		/// Looks up a Color32 entry and hands it back through Unity's implicit Color32 to Color
		/// conversion, so channels arrive in the 0 to 1 range.
		/// </summary>
		public Color GetColor32(string key) { return GetColor32(currentProfile, key); }
		public float[] GetFloatArray(string key) { return GetFloatArray(currentProfile, key); }
		public Color[] GetColorArray(string key) { return GetColorArray(currentProfile, key); }
		public Color32[] GetColor32Array(string key) { return GetColor32Array(currentProfile, key); }
		public Vector2 GetVector2(string key) { return GetVector2(currentProfile, key); }
		public Vector3 GetVector3(string key) { return GetVector3(currentProfile, key); }
		public Vector4 GetVector4(string key) { return GetVector4(currentProfile, key); }
		public AnimationCurve GetCurve(string key) { return GetCurve(currentProfile, key); }
		#endregion

		void OnEnable()
		{
			// Reading before choosing the profile means the first lookup already sees the parsed
			// Default values.
			if(!initialized)
			{
				ReadData();
				SetAppropriateProfileType();

				initialized = true;
			}

			Debug.Log("Settings Manager Enabled");
		}
		void OnDisable()
		{
			Debug.Log("Settings Manager Disabled");
		}

		/// <summary>
		/// Only Profile elements are handled and return true; any other top-level name returns
		/// false and is left to XmlHelper.
		/// </summary>
		static bool ReadTopLevelElement(IXMLNode node)
		{
			bool ret = false;

			switch (node.value)
			{
			case "Profile":
				ReadProfile(node);
				ret = true;
				break;
			}

			return ret;
		}


		/// <summary>
		/// Reads the Name attribute and dispatches each child element to the reader for its type,
		/// storing into that profile's dictionary. Two Profile elements with the same Name merge
		/// into one dictionary, and later entries overwrite earlier ones with the same key.
		/// </summary>
		static void ReadProfile(IXMLNode node)
		{
			string name = string.Empty;

			foreach (XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
				case "Name":
					name = attr.value;
					break;
				default:
					// An unexpected attribute is reported but does not stop the profile from being
					// read.
					XmlErrorHelper.UnexpectedAttribute(attr, "Settings/Profile");
					break;
				}
			}

			Dictionary<string, object> ns = null;
			try
			{
			// Enum.Parse is case sensitive and throws for an empty or unknown name, which the
			// catch turns into a logged error that skips the whole element and its children.
			ProfileType pt = (ProfileType)System.Enum.Parse(typeof(ProfileType), name);
				    
			ns = GetPropertySet(pt);
			}
			catch
			{
				Debug.LogError("Unknown profile name in settings SKIPPING " + name);
				return;
			}

			foreach (IXMLNode child in node.Children)
			{
				// Text, comments and other non-element children between entries are ignored.
				if (child.type != XMLNodeType.Element)
					continue;

				switch (child.value)
				{
				case "String":
					ReadString(child, ns);
					break;
				case "Float":
					ReadFloat(child, ns);
					break;
				case "Bool":
					ReadBool(child, ns);
					break;
				case "Int":
					ReadInt(child, ns);
					break;
				case "FloatArray":
					ReadFloatArray(child, ns);
					break;
				case "ColorArray":
					ReadColorArray(child, ns);
					break;
				case "Color32Array":
					ReadColor32Array(child, ns);
					break;
				case "Color":
					ReadColor(child, ns);
					break;
				case "Color32":
					ReadColor32(child, ns);
					break;
				case "Vector2":
					ReadVector2(child, ns);
					break;
				case "Vector3":
					ReadVector3(child, ns);
					break;
				case "Vector4":
					ReadVector4(child, ns);
					break;
                case "Curve":
                    ReadCurve(child, ns);
                    break;
				default:
					// An unknown element name is reported and parsing goes on with the next child.
					XmlErrorHelper.UnexpectedElement(child, "Settings/" + name);
					break;
				}
			}
		}

		static void ReadString(IXMLNode el, Dictionary<string, object> profile)
		{
			// Each scalar entry takes its key from Name and its text from Value; the string is
			// stored exactly as written.
			string val = el.Attributes.Find(x => x.name == "Value").value;
			string name = el.Attributes.Find(x => x.name == "Name").value;
			StoreString(profile, name, val);
		}

		static void ReadFloat(IXMLNode el, Dictionary<string, object> profile)
		{
			string val = el.Attributes.Find(x => x.name == "Value").value;
			string name = el.Attributes.Find(x => x.name == "Name").value;

			float fVal = XmlHelper.ParseFloat(val);
			StoreFloat(profile, name, fVal);
		}

		static void ReadInt(IXMLNode el, Dictionary<string, object> profile)
		{
			string val = el.Attributes.Find(x => x.name == "Value").value;
			string name = el.Attributes.Find(x => x.name == "Name").value;

			// int.Parse throws a FormatException or OverflowException on bad text, and nothing
			// catches it here.
			int iVal = int.Parse(val);
			StoreInt(profile, name, iVal);
		}

		static void ReadBool(IXMLNode el, Dictionary<string, object> profile)
		{
			string val = el.Attributes.Find(x => x.name == "Value").value;
			string name = el.Attributes.Find(x => x.name == "Name").value;

			// bool.Parse accepts "true" or "false" in any letter case, after trimming, and throws
			// on anything else.
			bool bVal = bool.Parse(val);
			StoreBool(profile, name, bVal);
		}

		static void ReadColor(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			string rgb_r = el.Attributes.Find(x => x.name == "R").value;
			string rgb_g = el.Attributes.Find(x => x.name == "G").value;
			string rgb_b = el.Attributes.Find(x => x.name == "B").value;
			string rgb_a = el.Attributes.Find(x => x.name == "A").value;

			float r = XmlHelper.ParseFloat(rgb_r);
			float g = XmlHelper.ParseFloat(rgb_g);
			float b = XmlHelper.ParseFloat(rgb_b);
			float a = XmlHelper.ParseFloat(rgb_a);

			// The four floats go to Color unchanged, so this entry expects channels on the 0 to 1
			// scale, unlike Color32.
			Color color = new Color(r, g, b, a);

			StoreColor(profile, name, color);
		}

		static void ReadColor32(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			string rgb_r = el.Attributes.Find(x => x.name == "R").value;
			string rgb_g = el.Attributes.Find(x => x.name == "G").value;
			string rgb_b = el.Attributes.Find(x => x.name == "B").value;
			string rgb_a = el.Attributes.Find(x => x.name == "A").value;

			// byte.Parse rejects values outside 0 to 255 with an OverflowException; for example,
			// "255" is accepted and "256" throws.
			byte r = byte.Parse(rgb_r);
			byte g = byte.Parse(rgb_g);
			byte b = byte.Parse(rgb_b);
			byte a = byte.Parse(rgb_a);

			Color32 color = new Color32(r, g, b, a);

			StoreColor32(profile, name, color);
		}

		static void ReadVector2(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			string xs = el.Attributes.Find(x => x.name == "X").value;
			string y = el.Attributes.Find(x => x.name == "Y").value;

			float xval = XmlHelper.ParseFloat(xs);
			float yval = XmlHelper.ParseFloat(y);

			// Entries need X and Y attributes; Vector3 also needs Z and Vector4 also needs W.
			Vector2 vec4 = new Vector2(xval, yval);

			StoreVector2(profile, name, vec4);
		}

		static void ReadVector3(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			string xs = el.Attributes.Find(x => x.name == "X").value;
			string y = el.Attributes.Find(x => x.name == "Y").value;
			string z = el.Attributes.Find(x => x.name == "Z").value;

			float xval = XmlHelper.ParseFloat(xs);
			float yval = XmlHelper.ParseFloat(y);
			float zval = XmlHelper.ParseFloat(z);

			Vector3 vec4 = new Vector3(xval, yval, zval);

			StoreVector3(profile, name, vec4);
		}

		static void ReadVector4(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			string xs = el.Attributes.Find(x => x.name == "X").value;
			string y = el.Attributes.Find(x => x.name == "Y").value;
			string z = el.Attributes.Find(x => x.name == "Z").value;
			string w = el.Attributes.Find(x => x.name == "W").value;

			float xval = XmlHelper.ParseFloat(xs);
			float yval = XmlHelper.ParseFloat(y);
			float zval = XmlHelper.ParseFloat(z);
			float wval = XmlHelper.ParseFloat(w);

			Vector4 vec4 = new Vector4(xval, yval, zval, wval);

			StoreVector4(profile, name, vec4);
		}



		/// <summary>
		/// The first text child holds the numbers; with no text child the key still gets an empty
		/// array.
		/// </summary>
		static void ReadFloatArray(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;

			float[] floats;
			var textNode = el.Children.Find(x => x.type == XMLNodeType.Text) as XMLText;

			if (textNode == null)
			{
				floats = new float[0];
			}
			else{
				string fullText = textNode.value;
				fullText = fullText.Trim();
				// The split uses a single space only, so for example "1 2 3" gives [1, 2, 3],
				// while extra spaces or line breaks inside the text stay in the words handed to
				// ParseFloat.
				string[] words = fullText.Split(' ');

				floats = new float[words.Length];

				for (int i = 0; i < words.Length; ++i)
				{
					floats[i] = XmlHelper.ParseFloat(words[i]);
				}
			}

			StoreFloatArray(profile, name, floats);
		}

		/// <summary>
		/// Expects one color per line of the text child, each line holding four space-separated
		/// floats in r, g, b, a order; blank lines are skipped.
		/// </summary>
		static void ReadColorArray(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;

			Color[] colors;
			var textNode = el.Children.Find(x => x.type == XMLNodeType.Text) as XMLText;
			if (textNode == null)
			{
				colors = new Color[0];
			}
			else{
				
				var sr = new System.IO.StringReader (textNode.value);
				string ln = sr.ReadLine ();

				List<Color> cols = new List<Color> ();

				while(ln != null)
				{
					ln = ln.Trim();
					if(!string.IsNullOrEmpty(ln))
					{
						string[] words = ln.Split(' ');
						// One malformed line aborts the whole entry before storing, so the key
						// keeps any earlier value or stays missing.
						if(words.Length != 4)
						{
							Debug.LogError("Invalid color format.");
							return;
						}

						Color col;
						col = new Color();

						for(int i = 0; i<4; ++i)
						{
							// The Color indexer maps 0 to 3 onto r, g, b and a; for example, the
							// line "1 0 0 1" becomes opaque red.
							col[i] = XmlHelper.ParseFloat(words[i]);
						}

						cols.Add(col);
					}
					ln = sr.ReadLine();
				}

				colors = cols.ToArray();
			}

			StoreColorArray(profile, name, colors);
		}

		/// <summary>
		/// Same line-per-color layout as ReadColorArray, but each of the four words must parse as a
		/// byte from 0 to 255.
		/// </summary>
		static void ReadColor32Array(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;

			Color32[] colors;
			var textNode = el.Children.Find(x => x.type == XMLNodeType.Text) as XMLText;
			if (textNode == null)
			{
				colors = new Color32[0];
			}
			else{

				var sr = new System.IO.StringReader (textNode.value);
				string ln = sr.ReadLine ();

				List<Color32> cols = new List<Color32> ();

				while(ln != null)
				{
					ln = ln.Trim();
					if(!string.IsNullOrEmpty(ln))
					{
						string[] words = ln.Split(' ');
						if(words.Length != 4)
						{
							Debug.LogError("Invalid color format.");
							return;
						}

						Color32 col;
						col = new Color32();

						col.r = byte.Parse(words[0]);
						col.g = byte.Parse(words[1]);
						col.b = byte.Parse(words[2]);
						col.a = byte.Parse(words[3]);

						cols.Add(col);
					}
					ln = sr.ReadLine();
				}

				colors = cols.ToArray();
				
			}

			StoreColor32Array(profile, name, colors);
		}

		/// <summary>
		/// The text is a flat list of numbers read four at a time as time, value, in tangent and
		/// out tangent for one keyframe each.
		/// </summary>
		static void ReadCurve(IXMLNode el, Dictionary<string, object> profile)
		{
			string name = el.Attributes.Find(x => x.name == "Name").value;
			
			float[] floats;
			var textNode = el.Children.Find(x => x.type == XMLNodeType.Text) as XMLText;
			if (textNode == null)
			{
				floats = new float[0];
			}
			else{
				string fullText = textNode.value;
				
				fullText = fullText.Trim();
				// Unlike ReadFloatArray, this split treats spaces and line breaks alike and drops
				// empty entries, so keyframes may be spread over several lines.
				string[] words = fullText.Split(new char[]{' ', '\n', '\r'},System.StringSplitOptions.RemoveEmptyEntries);

				floats = new float[words.Length];

				for (int i = 0; i < words.Length; ++i)
				{
					floats[i] = XmlHelper.ParseFloat(words[i].Trim());
				}
			}
			// px y tan lc

			AnimationCurve crv = new AnimationCurve();

			// There shouldnt be any offest in data
				for (int i = 0; i < floats.Length; i += 4){
					// The number count must be a multiple of four, because each pass reads four
					// consecutive values; for example, "0 0 0 1 1 1 1 0" gives keys at times 0 and
					// 1.
					float px = floats[i];
					float y = floats[i + 1];

					float tlc = floats[i + 2];
					float tc = floats[i + 3];

					Keyframe kf = new Keyframe(px, y, tlc, tc);
						
					crv.AddKey(kf);
				}


			// The curve goes in through the generic Store, so the entry holds an AnimationCurve
			// that GetCurve and UpdateMarkedFields accept.
			Store(profile, name, crv);
		}

		#region Raw Getting and Setting
		/// <summary>
		/// Every raw store replaces an existing key's value or adds a new key, and works on the
		/// dictionary it is given, not necessarily the current one.
		/// </summary>
		static void StoreString(Dictionary<string, object> profile, string key, string val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		/// <summary>
		/// A missing key and a non-string value both log an error and return an empty string, so
		/// callers cannot tell them apart from a stored empty string.
		/// </summary>
		static string GetString(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is string))
				{
					MyDebug.Error("Settings", "Setting is not a string : " + key);
				}
				else
				{
					return (string)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			return string.Empty;
		}

		static void StoreFloat(Dictionary<string, object> profile, string key, float val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static float GetFloat(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				// The test is on the exact boxed type, so a key stored as an int is rejected here
				// and the caller gets 0.
				if (!(obj is float))
				{
					MyDebug.Error("Settings", "Setting is not a float : " + key);
				}
				else
				{
					return (float)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			return 0.0f;
		}

		static void StoreBool(Dictionary<string, object> profile, string key, bool val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static bool GetBool(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is bool))
				{
					MyDebug.Error("Settings", "Setting is not a bool : " + key);
				}
				else
				{
					return (bool)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			return false;
		}

		static void StoreColor(Dictionary<string, object> profile, string key, Color val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static void StoreColor32(Dictionary<string, object> profile, string key, Color32 val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static Color GetColor(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Color))
				{
					MyDebug.Error("Settings", "Setting is not a color : " + key);
				}
				else
				{
					return (Color)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			// Magenta is the fallback for a missing or mistyped color.
			return Color.magenta;
		}
		
		static Color GetColor32(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				// Only a stored Color32 passes; a Color stored under the same key is reported as
				// the wrong type and magenta comes back.
				if (!(obj is Color32))
				{
					MyDebug.Error("Settings", "Setting is not a color 32: " + key);
				}
				else
				{
					return (Color32)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return Color.magenta;
		}

		static void StoreInt(Dictionary<string, object> profile, string key, int val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static int GetInt(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is int))
				{
					MyDebug.Error("Settings", "Setting is not an int : " + key);
				}
				else
				{
					return (int)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			return 0;
		}
		
		static void StoreFloatArray(Dictionary<string, object> profile, string key, float[] val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static float[] GetFloatArray(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is float[]))
				{
					MyDebug.Error("Settings", "Setting is not a float[] : " + key);
				}
				else
				{
					// The stored array itself is returned, so changing its elements changes the
					// profile; the fallback is a new empty array on each call.
					return (float[])obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}

			return new float[0];
		}

		static void StoreColorArray(Dictionary<string, object> profile, string key, Color[] val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		static Color[] GetColorArray(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Color[]))
				{
					MyDebug.Error("Settings", "Setting is not a Color[] : " + key);
				}
				else
				{
					return (Color[])obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return new Color[0];
		}
		
		static void StoreColor32Array(Dictionary<string, object> profile, string key, Color32[] val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}
		
		static Color32[] GetColor32Array(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Color32[]))
				{
					MyDebug.Error("Settings", "Setting is not a Color32[] : " + key);
				}
				else
				{
					return (Color32[])obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return new Color32[0];
		}

		static void StoreVector2(Dictionary<string, object> profile, string key, Vector2 val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}
		
		static Vector2 GetVector2(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Vector2))
				{
					MyDebug.Error("Settings", "Setting is not a Vector2 : " + key);
				}
				else
				{
					return (Vector2)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return Vector2.zero;
		}

		static void StoreVector3(Dictionary<string, object> profile, string key, Vector3 val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}
		
		static Vector3 GetVector3(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Vector3))
				{
					MyDebug.Error("Settings", "Setting is not a Vector3 : " + key);
				}
				else
				{
					return (Vector3)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return Vector3.zero;
		}

		static void StoreVector4(Dictionary<string, object> profile, string key, Vector4 val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}
		
		static Vector4 GetVector4(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is Vector4))
				{
					MyDebug.Error("Settings", "Setting is not a Vector4 : " + key);
				}
				else
				{
					return (Vector4)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return Vector4.zero;
		}
		
		static AnimationCurve GetCurve(Dictionary<string, object> profile, string key)
		{
			object obj;
			if (profile.TryGetValue(key, out obj))
			{
				if (!(obj is AnimationCurve))
				{
                    MyDebug.Error("Settings", "Setting is not an AnimationCurve : " + key);
				}
				else
				{
					return (AnimationCurve)obj;
				}
			}
			else
			{
				MyDebug.Error("Settings", "Setting not found " + key);
			}
			
			return new AnimationCurve();
		}
		
		
		
		/// <summary>
		/// Boxes value types as object; it is used for curves and for the static Store wrapper.
		/// </summary>
		static void Store<T>(Dictionary<string, object> profile, string key, T val)
		{
			if (profile.ContainsKey(key))
				profile[key] = val;
			else
				profile.Add(key, val);
		}

		#endregion

		/// <summary>
		/// Returns the shared dictionary for the profile, not a copy; a value outside the two named
		/// members is logged and gives null, which SetCurrentProfile treats as no change.
		/// </summary>
		static Dictionary<string, object> GetPropertySet(ProfileType pt)
		{
			switch (pt)
			{
			case ProfileType.Default:
				return defaultProfile;
			case ProfileType.Tablet:
				return tabletProfile;
			default:
				Debug.LogError("Unknown Profile " + pt);
				break;
			}

			return null;
		}
	}
}
