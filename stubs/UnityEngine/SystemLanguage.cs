// Stands in for Unity's UnityEngine.SystemLanguage: the user's language (Unity's number).
namespace UnityEngine
{
	public enum SystemLanguage { English = 10 }
}
