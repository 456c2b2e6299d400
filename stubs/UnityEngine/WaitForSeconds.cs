// Stands in for Unity's UnityEngine.WaitForSeconds: a coroutine yielding it resumes once game time
// (Time, scaled) has moved on by the given seconds.
namespace UnityEngine
{
	public partial class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_seconds;

		public WaitForSeconds(float seconds) { m_seconds = seconds; }
	}
}
