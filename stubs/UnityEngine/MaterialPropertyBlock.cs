// Stands in for Unity's UnityEngine.MaterialPropertyBlock: holds the values by property id.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();

		public void AddMatrix(int id, UnityEngine.Matrix4x4 m) { values[id] = m; }
	}
}
