/*
 * Node interface for a parsed XML tree: each node is text or an element, with a read-only parent
 * and replaceable child and attribute lists.
 */
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    public enum XMLNodeType
    {
        Text,
        Element
    }

	public interface IXMLNode
	{
		string value{ get; set; }
		XMLNodeType type{ get; }
		IXMLNode Parent { get; }
        List<IXMLNode> Children { get; set; }
		List<XMLAttribute> Attributes { get; set; }
	}
}
