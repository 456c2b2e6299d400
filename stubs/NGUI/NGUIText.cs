// Stand-in for NGUI's NGUIText: the shared text settings that a label loads, line wrapping and the printed size.
// There are no fonts here, so a character is taken as half the font size wide and a line as the font size high.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class NGUIText
{
	public enum SymbolStyle { None, Normal, Colored }

	public static int regionWidth = 1000000;
	public static int regionHeight = 1000000;
	internal static int fontSize = 16;
	internal static int maxLines;
	internal static bool encoding = true;

	static float CharWidth { get { return fontSize * 0.5f; } }

	public static Vector2 CalculatePrintedSize(string text)
	{
		if (string.IsNullOrEmpty(text)) return Vector2.zero;
		string[] lines = text.Split('\n');
		float width = 0f;
		foreach (string line in lines) width = Mathf.Max(width, Visible(line).Length * CharWidth);
		return new Vector2(Mathf.Ceil(width), lines.Length * fontSize);
	}

	/// <summary>Breaks the text at spaces to fit regionWidth; false when the lines don't fit regionHeight and maxLines, and the rest is cut.</summary>
	public static bool WrapText(string text, out string finalText)
	{
		int maxChars = Mathf.Max(1, (int)(regionWidth / CharWidth));
		int lineLimit = Mathf.Max(1, regionHeight / Mathf.Max(1, fontSize));
		if (maxLines > 0) lineLimit = Mathf.Min(lineLimit, maxLines);
		List<string> lines = new List<string>();
		foreach (string paragraph in (text ?? "").Split('\n'))
		{
			string line = "";
			foreach (string word in paragraph.Split(' '))
			{
				string longer = line.Length == 0 ? word : line + " " + word;
				if (line.Length > 0 && Visible(longer).Length > maxChars)
				{
					lines.Add(line);
					line = word;
				}
				else line = longer;
			}
			lines.Add(line);
		}
		bool fits = lines.Count <= lineLimit;
		finalText = string.Join("\n", fits ? lines : lines.GetRange(0, lineLimit));
		return fits;
	}

	/// <summary>"RRGGBB" or "RRGGBBAA" in hexadecimal.</summary>
	public static Color ParseColor(string text)
	{
		int rgb = System.Convert.ToInt32(text.Substring(0, 6), 16);
		float a = text.Length >= 8 ? System.Convert.ToInt32(text.Substring(6, 2), 16) / 255f : 1f;
		return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, a);
	}

	/// <summary>The text without its colour and style codes, when codes are on.</summary>
	static string Visible(string text)
	{
		return encoding ? Regex.Replace(text, @"\[(-|[0-9a-fA-F]{6}([0-9a-fA-F]{2})?|/?[bisuc])\]", "") : text;
	}
}
