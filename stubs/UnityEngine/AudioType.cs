// Stands in for UnityEngine.AudioType: the file formats of audio clips.
namespace UnityEngine
{
	public enum AudioType { MPEG, OGGVORBIS, UNKNOWN, WAV }
}
