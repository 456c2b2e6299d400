/*
 * Reports XML loading problems through MyDebug on the "XML" channel. Most messages start with the
 * file name last given to SetCurrentFile, which ResourceManager.ReadXmlFile sets only for external
 * files. Unexpected elements and attributes and thrown exceptions are logged as errors. Unknown
 * references, data errors and duplicates are logged as warnings.
 */
using System;
using Neutronium;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    static class XmlErrorHelper
    {
        /// <summary>
        /// Keeps its last value until SetCurrentFile is called again, so a message can name an
        /// earlier file.
        /// </summary>
        static string currentFile = String.Empty;

        internal static void SetCurrentFile(string fileName)
        {
            currentFile = fileName;
        }

        /// <summary>
        /// An extension method, called as el.UnexpectedElement(where).
        /// </summary>
        internal static void UnexpectedElement(this IXMLNode el, string p)
        {
            string info = currentFile + " Unexpected element " + el.value + " in " + p;
            
            MyDebug.Error("XML", info);
        }

        internal static void UnexpectedAttribute(this XMLAttribute at, string p)
        {
            string info = currentFile + " Unexpected Attribute " + at.name + " in " + p;
            
            MyDebug.Error("XML", info);
        }

        internal static void Exception(Exception ex, string p)
        {
            string info = currentFile + " Exception Thrown in " + p + "\n" + ex;

            MyDebug.Error("XML", info);
        }

        internal static void UnknownReference(string name, string type, string inItem)
        {
            string info = currentFile + " Unknown Reference to " + type + " " + name +
                          "\nIn " + inItem;

            MyDebug.Warning("XML", info);
        }

        /// <summary>
        /// Has no file prefix, since the resource name is already part of the message.
        /// </summary>
        internal static void UnableToOpenResource(string resourceName)
        {
            MyDebug.Error("XML", "Unable to open resource " + resourceName);
        }
		
        /// <summary>
        /// The message follows the current file name; the node is not part of the text.
        /// </summary>
        internal static void DataError(IXMLNode el, string message)
        {
            string info = currentFile + " " + message;

            MyDebug.Warning("XML", info);
        }

        internal static void DuplicateEntry(string duplicate, string location)
        {
            string info = currentFile + " Duplicate entry " + duplicate + " in " + location;
            MyDebug.Warning("XML", info);
        }
    }
}
