// Stands in for UnityEngine.Animation (legacy animation): keeps one state per clip name, made when
// first asked for; moves nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Animation : Behaviour
	{
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		public AnimationState this[string name]
		{
			get
			{
				if (!states.TryGetValue(name, out AnimationState s))
					states[name] = s = new AnimationState();
				return s;
			}
			set { states[name] = value; }
		}

		// Plays the named clip alone: its state is enabled and every other state disabled.
		public bool Play(string n)
		{
			foreach (AnimationState s in states.Values)
				s.enabled = false;
			this[n].enabled = true;
			return true;
		}

		public void Sample() { }
	}
}
