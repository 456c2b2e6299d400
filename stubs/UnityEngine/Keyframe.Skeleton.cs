// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Keyframe
	{
		public Keyframe(float time, float value, float inTangent, float outTangent) { }
	}
}
