// Stands in for Unity's UnityEngine.HideFlags: how the editor shows and saves an object; held, not used.
namespace UnityEngine
{
	public enum HideFlags { HideAndDontSave }
}
