// Stands in for UnityEngine.LayerMask: layer names and numbers. Unity's built-in layers keep their
// numbers; the project's own layers (set in its editor settings, which are not here) take the
// free user layers from 8 up, in the order they are first asked for.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial struct LayerMask
	{
		static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null };

		public static int NameToLayer(string n)
		{
			if (!layers.Contains(n) && layers.Count < 32)
				layers.Add(n);
			return layers.IndexOf(n);
		}
	}
}
