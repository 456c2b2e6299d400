// Stand-in for NGUI's RealTime: the frame time that NGUI's fades and tweens use, taken from Time.
using UnityEngine;

public partial class RealTime
{
	public static float deltaTime { get { return Time.deltaTime; } }
}
