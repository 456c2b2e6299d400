using System;
using System.IO;
using UnityEngine;
using System.Globalization;
using Irrelevant.Assets.Scripts.Debugging;



namespace Irrelevant.Assets.Scripts.Data_Management
{
	/// <summary>
	/// Static Helper functions for parsing XML events
	/// </summary>
	static class XmlHelper
	{
		// indent prefix for writing XML in human readable format.
		static string indent = string.Empty;

		/// <summary>
		/// Fixed en-US number format so "1.5" parses and writes the same whatever the player's
		/// locale; a comma-decimal culture would otherwise misread or emit "1,5".
		/// </summary>
		static NumberFormatInfo decimalFloatFormatter = CultureInfo.GetCultureInfo("en-US").NumberFormat;

		/// <summary>
		/// Returns false when the node was not recognised; ReadXmlElements then reports it as an
		/// unexpected element but keeps going.
		/// </summary>
		public delegate bool ReadXmlNode(IXMLNode node);

		/// <summary>
		/// Handle a Color Definition element
		/// </summary>
		/// <returns></returns>
		static public Color ReadColorElement(IXMLNode el)
		{
			// Missing channels default to 0, and a missing A leaves the colour fully opaque.
			float R = 0;
			float G = 0;
			float B = 0;
			float A = 1;

			foreach (XMLAttribute att in el.Attributes)
			{
				switch (att.name)
				{
					case "R":
						// Channels are integers 0..255 scaled to 0..1, e.g. R="128" gives about
						// 0.502. A non-integer value throws from int.Parse.
						R = (float)int.Parse(att.value) / 255.0f;
						break;
					case "G":
						G = (float)int.Parse(att.value) / 255.0f;
						break;
					case "B":
						B = (float)int.Parse(att.value) / 255.0f;
						break;
					case "A":
						A = (float)int.Parse(att.value) / 255.0f;
						break;
					default:
						// Unknown attributes only assert; parsing continues and the attribute is
						// ignored.
						MyDebug.Assert(false, "Unknown attribute in Color Element " + att.name);
						break;
				}
			}
			return new Color(R, G, B, A);
		}


		// XML Resource Functions
		/// <summary>
		/// Opens resourceName from any XML Resouce file. 
		/// Parses and skips the root element event.
		/// calls readXmlNode for each child element in the XML root.
		/// </summary>
		/// <param name="resourceName">Name and path of XML resource</param>
		/// <param name="callback">Callback for reading each root level element in the XML document</param>
		/// <returns>true if successful</returns>
		static public bool ReadXmlResource(string resourceName, ReadXmlNode callback)
		{
			// Resources.Load takes the path without file extension, relative to a Resources
			// folder.
			TextAsset xmlDocAsset = Resources.Load(resourceName, typeof(TextAsset)) as TextAsset;
			if (xmlDocAsset == null)
			{
				XmlErrorHelper.UnableToOpenResource(resourceName);
				return false;
			}

			// Set before parsing so that errors reported during the callbacks name this file.
			XmlErrorHelper.SetCurrentFile(resourceName);

			return ReadXmlString(xmlDocAsset.text, callback);
		}

		static public bool ReadXmlString(string xmlData, ReadXmlNode callback)
		{
			// Any exception from the parser or a callback is caught here and reported against the
			// root, so one bad element aborts the whole document with false.
			try
			{
				var xmlParser = new XMLParser(xmlData);
				xmlParser.Parse();

				// Root level children are handed to the callback; the root element itself is never
				// passed to it.
				ReadXmlElements(xmlParser.XMLRootElement, callback);
			}
			catch (Exception e)
			{
				XmlErrorHelper.Exception(e, "Root Element");

				return false;
			}

			return true;
		}

		/// <summary>
		/// Helper function to call readXmlNode for each XML element.
		/// Call ReadXmlResource to start reading an XML resource (the root amd first child elements
		/// are skipped)
		/// </summary>
		/// <param name="node"></param>
		/// <param name="callback"></param>
		/// <returns></returns>
		static public bool ReadXmlElements(IXMLNode node, ReadXmlNode callback)
		{
			// iterate the child elements of the node passed in.
			foreach (var xe in node.Children)
			{
				// Non-element nodes such as text or comments are skipped.
				if (xe.type == XMLNodeType.Element)
				{
					bool ok = callback(xe);
					if (!ok)
					{
						XmlErrorHelper.UnexpectedElement(xe, XmlHelper.GetNodeContextName(node));
					}
				}
			}

			// Always true; failures are only reported, never returned.
			return true;
		}


		static public string GetNodeContextName(IXMLNode node)
		{
			string s = node.value;
			// Builds a path like "Root/Parent/Node" by prefixing each ancestor's value.
			for (IXMLNode parent= node.Parent; parent != null; parent = parent.Parent)
				s = parent.value + "/" + s;
			return s;
		}
		// attribute parsing
		/// <summary>
		/// Get the value of the XML attribute with the name attributeName for this node
		/// </summary>
		/// <param name="xr"></param>
		/// <param name="attributeName"></param>
		/// <returns></returns>
		static public string GetAttributeValue(this IXMLNode xr, string attributeName)
		{
			foreach (var att in xr.Attributes)
			{
				if (att.name == attributeName)
					return att.value;
			}

			// Null means the attribute is absent; callers must check before parsing.
			return null;
		}


		static public float ParseFloat(string s)
		{
			return float.Parse(s, NumberStyles.Float, decimalFloatFormatter);
		}

		static public double ParseDouble(string s)
		{
			return double.Parse(s, NumberStyles.Float, decimalFloatFormatter);
		}

		static public bool ParseYesNoBool(string s)
		{
			// Accepts y/Y/n/N, then falls back to bool.Parse, which takes "true"/"false" in any
			// case and throws on anything else.
			if (s == "y" || s == "Y")
				return true;

			if (s == "n" || s == "N")
				return false;

			return bool.Parse(s);

		}

		static public Vector3 ReadVector3(IXMLNode el)
		{
			// Missing components stay 0.
			float x = 0, y = 0, z = 0;

			foreach (var node in el.Attributes)
			{
				switch (node.name)
				{
					case "X":
						x = ParseFloat(node.value);
						break;
					case "Y":
						y = ParseFloat(node.value);
						break;
					case "Z":
						z = ParseFloat(node.value);
						break;
					default:
						MyDebug.Assert(false, "Unknown attribute in Vector Element " + node.name);
						break;
				}
			}

			return new Vector3(x, y, z);
		}



		//
		// XML writing utility functions
		// *******************************

		static public void OpenElement(StreamWriter sw, string name)
		{
			sw.Write(indent + "<" + name);
		}
		static public void OpenElementLine(StreamWriter sw, string name)
		{
			sw.WriteLine(indent + "<" + name + ">");
			// Each opened line element adds two spaces; a matching CloseElement(sw, name) must
			// remove them or later output drifts.
			indent = indent + "  ";
		}
		// Close an XML element which already been opened. Put a > at the end
		// and increase indent by 2
		static public void EndOpenElement(StreamWriter sw)
		{
			sw.WriteLine(">");
			indent = indent + "  ";
		}
		// Close an element which has no children. so put a "/>" there
		// then close it.
		static public void CloseElement(StreamWriter sw)
		{
			sw.WriteLine("/>");
		}
		// Close an element with child elements. so decrease the indent
		// and write the close at the same indent as the open
		static public void CloseElement(StreamWriter sw, string name)
		{
			// Guarded so an extra close cannot make the indent negative.
			if (indent.Length >= 2)
				indent = indent.Substring(0, indent.Length - 2);
			sw.WriteLine(indent + "</" + name + ">");
		}

		static public void WriteAttribute(StreamWriter sw, string name, string value)
		{
			sw.Write(" " + name + " = \"" + value + "\"");
		}

		static public void WriteAttribute(StreamWriter sw, string name, bool value)
		{
			// Lower-cased to match XML boolean form "true"/"false" rather than "True".
			sw.Write(" " + name + " = \"" + value.ToString().ToLower() + "\"");
		}

		static public void WriteAttribute(StreamWriter sw, string name, int value)
		{
			sw.Write(" " + name + " = \"" + value.ToString() + "\"");
		}

		static public void WriteAttribute(StreamWriter sw, string name, float value)
		{
			sw.Write(" " + name + " = \"" + value.ToString(decimalFloatFormatter) + "\"");
		}



		static public void WriteHeader(StreamWriter sw, string elementName, string nameSpace, string schemaLocation)
		{
			sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			sw.WriteLine("<" + elementName + " xmlns=\"" + nameSpace + "\"");
			sw.WriteLine("xmlns:xsi = \"http://www.w3.org/2001/XMLSchema-instance\"");
			sw.WriteLine("xsi:schemaLocation =\"" + schemaLocation + "\">");
			sw.WriteLine();

			// Resets the shared indent, so a new document always starts one level in regardless of
			// earlier writes. The indent is static, so two writers at once would interleave.
			indent = "  ";
		}

	}
}
