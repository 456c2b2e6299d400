/*
 * Holds a name/value pair for one XML attribute; the one-argument constructor sets the value to
 * empty, and ToString returns only the value, not the name.
 */
using System;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    [Serializable]
    public struct XMLAttribute
    {
        public string name;
        public string value;

        public XMLAttribute(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public XMLAttribute(string name)
        {
            this.name = name;
            value = String.Empty;
        }

        // works for properties that are single words.
        public override string ToString()
        {
            return value;
        }
    }
}
