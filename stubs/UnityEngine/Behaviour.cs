// Stands in for Unity's UnityEngine.Behaviour: a component that can be enabled and disabled; a script
// (MonoBehaviour) on an object active in the scene gets OnEnable or OnDisable when the flag changes.
namespace UnityEngine
{
	public partial class Behaviour : Component
	{
		bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value) return;
				m_enabled = value;
				MonoBehaviour mb = this as MonoBehaviour;
				if (mb != null && mb.m_awoken && !m_destroyed && gameObject.Live) UnityHost.Send(mb, value ? "OnEnable" : "OnDisable");
			}
		}
		public bool isActiveAndEnabled { get { return m_enabled && gameObject.activeInHierarchy; } }
	}
}
