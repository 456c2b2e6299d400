/*
 * Tags that mark the kinds of line in the dot data text file.
 */
namespace Irrelevant.Assets.Scripts.DotInfo
{
	public class DotInfoTag
	{
		public const string TEX_NAME = "TEXNAME:";

		public const string NUM_DOT = "NUMDOT:";

		public const string RGB = "RGB:";

		public const string COLOR_CODE = "COLOR:";

		/// <summary>
		/// Removes the first occurrence of the tag and any leading whitespace; returns an empty
		/// string when the tag is absent.
		/// </summary>
		public static string RemoveTag(string tag, string line)
		{
			int num = line.IndexOf(tag);
			string text = string.Empty;
			if (num >= 0)
			{
				text = line.Remove(num, tag.Length);
				text = text.TrimStart(new char[0]);
			}
			return text;
		}
	}
}
