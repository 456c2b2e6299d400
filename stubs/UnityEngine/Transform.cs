// Stands in for Unity's UnityEngine.Transform: the parent/child hierarchy and the local position,
// rotation and scale; world values are worked out through the parents. Enumerating a transform gives
// its children (a snapshot, so the loop may move or destroy them).
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Transform : Component, System.Collections.IEnumerable
	{
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();

		public UnityEngine.Vector3 localPosition { get; set; }
		public UnityEngine.Quaternion localRotation { get; set; } = Quaternion.identity;
		public UnityEngine.Vector3 localScale { get; set; } = Vector3.one;

		public int childCount { get { return m_children.Count; } }
		/// <summary>
		/// An index out of range throws the list's ArgumentOutOfRangeException in this stub, where
		/// Unity throws a UnityException ("Transform child out of bounds").
		/// </summary>
		public UnityEngine.Transform GetChild(int index) { return m_children[index]; }
		public System.Collections.IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

		public UnityEngine.Transform parent { get { return m_parent; } set { SetParent(value, true); } }
		public void SetParent(UnityEngine.Transform p, bool worldPositionStays)
		{
			if (p == m_parent) return;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			bool was = gameObject.Live;
			m_parent?.m_children.Remove(this);
			m_parent = p;
			p?.m_children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				localScale = p == null ? scale : Divide(scale, p.lossyScale);
			}
			gameObject.ActiveChanged(was);
		}

		public UnityEngine.Vector3 position
		{
			get { return m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
			set { localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}
		public UnityEngine.Quaternion rotation
		{
			get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
			set { localRotation = m_parent == null ? value : Inverse(m_parent.rotation) * value; }
		}
		public UnityEngine.Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public UnityEngine.Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
		/// <summary>The parents' scales times this one, axis by axis (approximate under rotation, as in Unity).</summary>
		public UnityEngine.Vector3 lossyScale
		{
			get
			{
				if (m_parent == null) return localScale;
				Vector3 p = m_parent.lossyScale, s = localScale;
				return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
			}
		}
		public UnityEngine.Vector3 forward { get { return rotation * Vector3.forward; } }
		public UnityEngine.Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } }
		public UnityEngine.Vector3 up { get { return rotation * Vector3.up; } }

		public UnityEngine.Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return m_parent == null ? local : m_parent.localToWorldMatrix * local;
			}
		}
		/// <summary>The inverse of localToWorldMatrix: scale⁻¹ · rotation⁻¹ · translation⁻¹, then the parents'.</summary>
		public UnityEngine.Matrix4x4 worldToLocalMatrix
		{
			get
			{
				Quaternion inv = Inverse(localRotation);
				Matrix4x4 local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Divide(Vector3.one, localScale))
					* Matrix4x4.TRS(-(inv * localPosition), inv, Vector3.one);
				return m_parent == null ? local : local * m_parent.worldToLocalMatrix;
			}
		}

		static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
		static Vector3 Divide(Vector3 a, Vector3 b) { return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z); }
	}
}
