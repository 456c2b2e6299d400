// Stands in for the string decoder that the project's StringDB calls and that can't be had here.
// It is not written: the text tables that pass through it ship empty.
using System;

public class jk
{
	public string diaoyong(string text)
	{
		throw new NotSupportedException("The hidden text is not decoded here.");
	}
}
