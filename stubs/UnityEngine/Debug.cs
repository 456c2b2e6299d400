// Stands in for Unity's UnityEngine.Debug: messages go to the console (warnings and errors to the
// error stream) and to the handler given to Application.RegisterLogCallback.
using System;

namespace UnityEngine
{
	public partial class Debug
	{
		public static void Log(object m) { Write(LogType.Log, m); }
		public static void LogWarning(object m) { Write(LogType.Warning, m); }
		public static void LogError(object m) { Write(LogType.Error, m); }

		internal static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			(type == LogType.Log ? Console.Out : Console.Error).WriteLine(text);
			Application.LogCallback callback = Application.s_logCallback;
			if (callback != null) callback(text, Environment.StackTrace, type);
			UnityHost.OnLogged(text, type);
		}
	}
}
