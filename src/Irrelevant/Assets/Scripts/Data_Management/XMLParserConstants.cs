/*
 * Enums for an XML parser: the kind of token just read, and which part of an attribute is being
 * parsed, namely name, assignment or value.
 */
using System;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    #region Token Types
    public enum XMLTokenType
    {
        None,
        Declaration,
        EntityElement,
        StartElement,
        EndElement,
        Attribute,
        Text,
        Entity
    }
    #endregion

    #region State Modes
    public enum XMLParserAttrbuteMode
    {
        Name,
        Assignment,
        Value
    }
    #endregion

}
