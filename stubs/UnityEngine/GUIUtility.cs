// Stands in for Unity's UnityEngine.GUIUtility: one state object per type and control id.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class GUIUtility
	{
		static readonly Dictionary<(Type, int), object> states = new Dictionary<(Type, int), object>();

		public static object GetStateObject(System.Type t, int controlID)
		{
			if (!states.TryGetValue((t, controlID), out object o)) states[(t, controlID)] = o = Activator.CreateInstance(t);
			return o;
		}
		public static int keyboardControl { get; set; }
	}
}
