/*
 * Loads culture-specific lists of given and family names from XML into the shared static Sets list
 * and answers random-name and validity queries against it. ReadPersonalNameSets must run first: it
 * registers GetFromID as the serialization lookup and builds one set per Set element, keyed by
 * culture and name type. Every query then searches Sets linearly by culture and type.
 */
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public class PersonalNameSet : SerializeByID
	{
		/// <summary>
		/// Nothing clears this list, so each load appends and reading twice duplicates every set.
		/// </summary>
		public static List<PersonalNameSet> Sets = new List<PersonalNameSet> ();


		public enum NameType
		{
			Given,
			Family,
		}

		public NameType Type;
		public string Culture;
		public List<string> names = new List<string> ();
	
		private PersonalNameSet (IXMLNode xr)
		{
			Culture = XmlHelper.GetAttributeValue (xr, "Culture");
			Type = (NameType)Enum.Parse (typeof(NameType), XmlHelper.GetAttributeValue (xr, "Use"));
			// Yields IDs such as X#Family; GetFromID splits at the first '#' to recover the
			// culture and the type.
			ID = Culture + "#" + Type.ToString (); // Descriptive ID not used in XML

			foreach (IXMLNode xn in xr.Children)
			{
				if (xn.type != XMLNodeType.Element)
					XmlErrorHelper.UnexpectedElement (xn, "PersonalNameSet");
				else
				{
					char [] delim = { ',' };
					string s = xn.value;
					// Each child's value is a comma-separated list, so "Ann, Bob,,Ann" gives Ann
					// and Bob: names are trimmed, empty entries are asserted and dropped, and a
					// repeat within this set is reported and skipped.
					string [] splitname = s.Split (delim);
					foreach (string name in splitname)
					{
						string pname = name.Trim ();
						MyDebug.Assert (pname.Length != 0, "Resources", "Zero length name in " + s);
						bool unique = names.Contains (pname) == false;
						MyDebug.Assert (unique,
						               "Resources", "Duplicate Name in Personal names " + Culture + " " + pname);
						if ((pname.Length != 0) && unique)
							names.Add (pname);
					}
				}
			}


		}

		public static bool ReadPersonalNameSets (IXMLNode node)
		{
			SetSerializtionData (typeof(PersonalNameSet), "PersonalNameSet", GetFromID);


			foreach (IXMLNode xn in node.Children)
			{
				if (xn.value != "Set")
					XmlErrorHelper.UnexpectedElement (xn, "PersonalNameSet");
				else 
				{
					var set = new PersonalNameSet (xn);
					Sets.Add (set);
				}
			}
			MyDebug.Info ("Progress", "Personal Name Sets " + Sets.Count);

			return true;
		}

		public static bool Exists (string s)
		{
			return Sets.Exists (x => x.Culture == s);
		}

		public static string GetDefaultCultureName ()
		{
			// Throws if no set has been loaded; the default culture is whichever set came first in
			// the XML.
			return Sets [0].Culture;

		}

		public static string GetRandomGivenName (string culture)
		{
			var set = Sets.Find (x => (x.Type == NameType.Given) && (x.Culture == culture));
			if (set == null)
			{
				MyDebug.Error ("Misc", "No given name set for culture " + culture);
				// A placeholder string rather than null, unlike GetRandomFamilyName.
				return "No Name Set";
			}

			var index = GameController.GameRandom.Range (set.names.Count);

			return set.names [index];
		}

		public static string GetRandomFamilyName (string culture)
		{
			var set = Sets.Find (x => (x.Type == NameType.Family) && (x.Culture == culture));
			if (set == null)
			{
				// No error is logged here; IsValid treats a culture with no family set as one
				// using a given name alone.
				return null;
			}

			var index = GameController.GameRandom.Range (set.names.Count);

			return set.names [index];
		}

		public static PersonalNameSet GetFromID (string id)
		{
			// The id must contain '#', otherwise IndexOf returns -1 and Substring throws.
			int index = id.IndexOf ('#');
			string culture = id.Substring (0, index);
			string use = id.Substring (index + 1);
			return Sets.Find (x => (x.Culture == culture) && (x.Type.ToString () == use));


		}

		public static bool IsValid (string culture, string firstName, string lastName)
		{
			PersonalNameSet familySet = Sets.Find (x => (x.Type == NameType.Family) && (x.Culture == culture));
			// An empty last name is accepted only when the culture has no family set and the first
			// name is in its given set.
			if (string.IsNullOrEmpty (lastName))
			{
				if (familySet != null)
					return false;
				else
				{
					// A culture with no family names. Is the first name sufficient as the only name
					var givenSet = Sets.Find (x => (x.Type == NameType.Given) && (x.Culture == culture));
					return givenSet.names.Contains (firstName);
				}
			}
			// lastName exists
			if (familySet == null)
				return false;

			if (string.IsNullOrEmpty (firstName))
				return false;

			if (!familySet.names.Contains (firstName))
			{
				return false;
			}

			var gSet = Sets.Find (x => (x.Type == NameType.Given) && (x.Culture == culture));
			return gSet.names.Contains (lastName);
		}


	}
}
