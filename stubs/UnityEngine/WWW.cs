// Stands in for Unity's UnityEngine.WWW, for the file:// URLs the code uses: the file is there at once
// (isDone is true from the start). The texture is read from the .png file; an audio clip is a
// placeholder that plays nothing, of the file's length (AudioClip.Read).
using System.IO;

namespace UnityEngine
{
	public partial class WWW
	{
		readonly string m_path;

		/// <summary>"file:///C:/x" is "C:/x"; "file:///home/x" (or with more slashes) is "/home/x".</summary>
		public WWW(string url)
		{
			m_path = url.StartsWith("file://") ? url.Substring(7) : url;
			if (m_path.Length > 2 && m_path[0] == '/' && m_path[2] == ':') m_path = m_path.Substring(1);
		}

		public bool isDone { get { return true; } }
		/// <summary>As in Unity, a file that can't be read gives an 8x8 placeholder texture.</summary>
		public UnityEngine.Texture2D textureNonReadable
		{
			get { return File.Exists(m_path) ? Texture2D.LoadPngFile(m_path) : new Texture2D(8, 8); }
		}
		public UnityEngine.AudioClip GetAudioClip(bool threeD, bool stream, UnityEngine.AudioType audioType)
		{
			return AudioClip.Read(m_path);
		}
		public void Dispose() { }
	}
}
