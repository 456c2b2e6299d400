// Stands in for UnityEngine.AudioRolloffMode: how a sound fades with distance.
namespace UnityEngine
{
	public enum AudioRolloffMode { Logarithmic }
}
