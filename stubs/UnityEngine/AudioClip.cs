// Stands in for UnityEngine.AudioClip: a placeholder for a sound; holds no samples, only its length in
// seconds, read from a .wav or .ogg (Vorbis) file's headers; a blank or other file lasts BlankLength.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public partial class AudioClip : Object
	{
		/// <summary>The length of a clip whose file gives none (the blank placeholders).</summary>
		internal const float BlankLength = 1f;

		internal float m_length = BlankLength;

		/// <summary>A clip of the file's length: a WAV's data size over its byte rate, an Ogg Vorbis stream's last granule over its sample rate.</summary>
		internal static AudioClip Read(string file)
		{
			AudioClip clip = new AudioClip { name = Path.GetFileNameWithoutExtension(file) };
			byte[] b = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
			string text = Encoding.ASCII.GetString(b);
			double length = 0;
			if (text.StartsWith("RIFF") && text.IndexOf("WAVE", StringComparison.Ordinal) == 8)
			{
				int fmt = text.IndexOf("fmt ", 12, StringComparison.Ordinal), data = text.IndexOf("data", 12, StringComparison.Ordinal);
				if (fmt > 0 && data > 0 && data + 8 <= b.Length)
					length = (double)BitConverter.ToUInt32(b, data + 4) / BitConverter.ToUInt32(b, fmt + 16);
			}
			else if (text.StartsWith("OggS"))
			{
				int id = text.IndexOf("\u0001vorbis", StringComparison.Ordinal), last = text.LastIndexOf("OggS", StringComparison.Ordinal);
				if (id > 0 && id + 16 <= b.Length && last + 14 <= b.Length)
					length = (double)BitConverter.ToInt64(b, last + 6) / BitConverter.ToUInt32(b, id + 12);
			}
			if (length > 0 && !double.IsInfinity(length)) clip.m_length = (float)length;
			return clip;
		}
	}
}
