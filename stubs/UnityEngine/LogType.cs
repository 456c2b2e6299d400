// Stands in for Unity's UnityEngine.LogType: the kind of a Debug message (Unity's numbers).
namespace UnityEngine
{
	public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }
}
