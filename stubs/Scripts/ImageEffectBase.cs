// Stands in for Unity's standard-assets ImageEffectBase: it makes the effect's material from its
// shader; nothing is drawn here.
using UnityEngine;

public partial class ImageEffectBase : MonoBehaviour
{
	public Shader shader;

	Material m_Material;

	protected Material material
	{
		get
		{
			if (m_Material == null)
			{
				m_Material = new Material(shader);
				m_Material.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_Material;
		}
	}

	public virtual bool Support()
	{
		return shader != null;
	}

	protected virtual void OnEnable() { }

	protected virtual void OnDisable()
	{
		if (m_Material)
			DestroyImmediate(m_Material);
	}
}
