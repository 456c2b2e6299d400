// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Animation : Behaviour
	{
		public bool Play(string n) { throw null; }
		public void Sample() { throw null; }
		public UnityEngine.AnimationState this[string name] { get { throw null; } set { } }
	}
}
