// Stands in for UnityEngine.Keyframe: one key of an AnimationCurve, its time, value and the slopes
// of the curve coming into it and going out of it.
namespace UnityEngine
{
	public partial struct Keyframe
	{
		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
		}

		public float time { get; set; }
		public float value { get; set; }
		public float inTangent { get; set; }
		public float outTangent { get; set; }
	}
}
