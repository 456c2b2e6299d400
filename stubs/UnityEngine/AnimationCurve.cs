// Stands in for UnityEngine.AnimationCurve: keys sorted by time, evaluated as a cubic Hermite
// spline between neighbouring keys; before the first key and after the last the curve is flat.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class AnimationCurve
	{
		readonly List<Keyframe> list = new List<Keyframe>();

		public AnimationCurve() { }
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

		public Keyframe[] keys
		{
			get => list.ToArray();
			set { list.Clear(); foreach (Keyframe k in value) AddKey(k); }
		}

		// Returns the index of the new key, or -1 when a key at that time is already there.
		public int AddKey(Keyframe k)
		{
			int i = 0;
			while (i < list.Count && list[i].time < k.time)
				i++;
			if (i < list.Count && list[i].time == k.time)
				return -1;
			list.Insert(i, k);
			return i;
		}

		public float Evaluate(float time)
		{
			if (list.Count == 0)
				return 0;
			if (time <= list[0].time)
				return list[0].value;
			int i = 1;
			while (i < list.Count && list[i].time < time)
				i++;
			if (i == list.Count)
				return list[i - 1].value;
			Keyframe a = list[i - 1], b = list[i];
			// An infinite tangent makes a step: the value holds until the next key.
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
				return a.value;
			float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
			return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
				+ (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
		}
	}
}
