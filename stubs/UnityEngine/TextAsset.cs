// Stands in for Unity's UnityEngine.TextAsset: a text or binary file from Resources (.xml, .txt,
// .bytes...); text is its UTF-8 content without the byte order mark.
using System.Text;

namespace UnityEngine
{
	public partial class TextAsset : Object
	{
		public byte[] bytes { get; internal set; }
		public string text { get { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); } }
	}
}
