// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class WWW
	{
		public WWW(string url) { }
		public void Dispose() { throw null; }
		public UnityEngine.AudioClip GetAudioClip(bool threeD, bool stream, UnityEngine.AudioType audioType) { throw null; }
		public bool isDone { get { throw null; } set { } }
		public UnityEngine.Texture2D textureNonReadable { get { throw null; } set { } }
	}
}
