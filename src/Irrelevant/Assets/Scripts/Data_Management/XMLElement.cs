/*
 * Two IXMLNode types form an in-memory XML tree: XMLElement holds a name, child nodes and
 * attributes, and XMLText is a leaf holding text. Each constructor adds the new node to its
 * parent's Children, so a tree is built top-down by passing the parent when each node is made. The
 * value property holds the element name for elements and the text for text nodes.
 */
using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    [Serializable]
    public class XMLText : IXMLNode
    {
        protected string valueString;
        protected IXMLNode parentNode;

        public XMLText(string text, IXMLNode parent)
        {
            valueString = text;
            parentNode = parent;
            // If parent is an XMLText, its Children getter returns a fresh list, so this add is
            // lost; text nodes keep no children.
            if (parent != null) parent.Children.Add(this);
        }

        #region IXMLNode Members

        public string value
        {
            get { return valueString; }
            set { valueString = value; }
        }

        public XMLNodeType type
        {
            get { return XMLNodeType.Text; }
        }

        public IXMLNode Parent
        {
            get { return parentNode; }
        }

        public List<IXMLNode> Children
        {
            // Each call returns a new empty list and the setter ignores its value, so changes to
            // it have no effect.
            get { return new List<IXMLNode>(); }
            set { }
        }

        public List<XMLAttribute> Attributes
        {
            get { return new List<XMLAttribute>(); }
            set { }
        }

        #endregion

        public override string ToString()
        {
            return valueString;
        }
    }

    [Serializable]
    public class XMLElement : IXMLNode
    {
        protected string valueString;
        protected IXMLNode parentNode;
        protected List<IXMLNode> childList;
        protected List<XMLAttribute> attributeList;

        /// <summary>
        /// The given lists are stored as they are, not copied, so any list passed to two elements
        /// is shared by both.
        /// </summary>
        public XMLElement(string name, IXMLNode parent, List<IXMLNode> children, List<XMLAttribute> attributes)
        {
            valueString = name;
            parentNode = parent;
            childList = children;
            attributeList = attributes;
            if (parent != null) parent.Children.Add(this);
        }

        public XMLElement(string name, IXMLNode parent, List<IXMLNode> children)
        {
            valueString = name;
            parentNode = parent;
            childList = children;
            attributeList = new List<XMLAttribute>();
            if (parent != null) parent.Children.Add(this);
        }

        /// <summary>
        /// Starts with empty child and attribute lists, so children can be added at once.
        /// </summary>
        public XMLElement(string name, IXMLNode parent)
        {
            valueString = name;
            parentNode = parent;
            childList = new List<IXMLNode>();
            attributeList = new List<XMLAttribute>();
            if (parent != null) parent.Children.Add(this);
        }
        #region IXMLNode Members

        public string value
        {
            get { return valueString; }
            set { valueString = value; }
        }

        public XMLNodeType type
        {
            get { return XMLNodeType.Element; }
        }

        public IXMLNode Parent
        {
            get { return parentNode; }
        }

        public List<IXMLNode> Children
        {
            get { return childList; }
            set { childList = value; }
        }

        public List<XMLAttribute> Attributes
        {
            get { return attributeList; }
            set { attributeList = value; }
        }

        #endregion
    }
}
