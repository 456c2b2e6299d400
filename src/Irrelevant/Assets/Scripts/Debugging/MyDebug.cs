/*
 * Collects debug messages in memory and copies errors to a log file. Info, Warning and Error find
 * their caller from the stack trace, or take a location string, and pass the message to
 * AddInfoToList. That method drops a repeat of the same text within the same area of the same type
 * list, and reports whether it stored a new entry. Only then is the matching counter raised. Each
 * stored entry lands in its type's list grouped by area, in m_globalDebugList in arrival order,
 * and in m_debugareaList grouped by area across all types.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using Irrelevant.Assets.Scripts.UnityUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	internal static class MyDebug
	{
		private const bool RunningEditorScript = false;

		/// <summary>
		/// Error entries, one inner list per area. Every inner list holds at least one entry, which
		/// AddInfoToList relies on when it reads [0] to learn the area.
		/// </summary>
		public static List<List<DebugInfo>> m_EffList = new List<List<DebugInfo>>();

		public static List<List<DebugInfo>> m_WarnList = new List<List<DebugInfo>>();

		public static List<List<DebugInfo>> m_InfoList = new List<List<DebugInfo>>();

		public static List<DebugInfo> m_globalDebugList = new List<DebugInfo>();

		/// <summary>
		/// Entries of all three types grouped by area, in timestamp order within each area.
		/// </summary>
		public static List<List<DebugInfo>> m_debugareaList = new List<List<DebugInfo>>();

		/// <summary>
		/// Every area name seen so far, starting with "All" from the static constructor.
		/// </summary>
		public static List<string> m_areaname = new List<string>();

		public static int m_numWarning = 0;

		public static int m_numError = 0;

		public static int m_numInfo = 0;

		/// <summary>
		/// Shared across all types, so timestamps give one global order of first occurrences.
		/// </summary>
		public static int m_timestamp = 0;

		/// <summary>
		/// Serialises all list and area-name updates inside AddInfoToList.
		/// </summary>
		private static object _locker = new object();

		private static bool AppPlaying = false;

		private static StreamWriter errorLogFile;

		static MyDebug()
		{
			m_areaname.Add("All");
			OpenErrorLogFile();
		}

		public static void SetPlaying(bool toggle)
		{
			AppPlaying = toggle;
		}

		public static void Info(string area, string msg)
		{
			// Frame 1 is the method that called Info, so the entry records where the message came
			// from.
			StackFrame frame = new StackTrace(true).GetFrame(1);
			string callerLocation = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: " + frame.GetFileLineNumber();
			if (AddInfoToList(m_InfoList, area, msg, callerLocation, 1))
			{
				m_numInfo++;
			}
		}

		/// <summary>
		/// Every call writes "area::" and the message to the log file, even when the message is a
		/// repeat that is not listed again.
		/// </summary>
		public static void Error(string area, string msg)
		{
			StackFrame frame = new StackTrace(true).GetFrame(1);
			string callerLocation = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: " + frame.GetFileLineNumber();
			if (AddInfoToList(m_EffList, area, msg, callerLocation, 0))
			{
				m_numError++;
			}
			string logMessage = area + "::\n" + msg;
			SendMessageToErrorLogFile(logMessage);
		}

		public static void Warning(string area, string msg)
		{
			StackFrame frame = new StackTrace(true).GetFrame(1);
			string callerLocation = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: " + frame.GetFileLineNumber();
			if (AddInfoToList(m_WarnList, area, msg, callerLocation, 2))
			{
				m_numWarning++;
			}
		}

		/// <summary>
		/// These overloads take the location text from the caller instead of reading the stack.
		/// </summary>
		public static void Info(string area, string msg, string dest)
		{
			if (AddInfoToList(m_InfoList, area, msg, dest, 1))
			{
				m_numInfo++;
			}
		}

		public static void Error(string area, string msg, string dest)
		{
			if (AddInfoToList(m_EffList, area, msg, dest, 0))
			{
				m_numError++;
			}
			string logMessage = area + "::\n" + msg;
			SendMessageToErrorLogFile(logMessage);
		}

		public static void Warning(string area, string msg, string dest)
		{
			if (AddInfoToList(m_WarnList, area, msg, dest, 2))
			{
				m_numWarning++;
			}
		}

		/// <summary>
		/// Calls to these checks are compiled away unless UNITY_EDITOR or the other listed symbol
		/// is defined.
		/// </summary>
		[Conditional("BOB"), Conditional("UNITY_EDITOR")]
		public static void CheckNaN(float val, string area, string msg)
		{
			if (float.IsNaN(val))
			{
				Error(area, msg);
			}
		}

		[Conditional("UNITY_EDITOR"), Conditional("BOB")]
		public static void CheckNaN(Vector3 val, string area, string msg)
		{
			if (Misc.IsInvalid(val))
			{
				Error(area, msg);
			}
		}

		[Conditional("BOB"), Conditional("UNITY_EDITOR")]
		public static void CheckNaN(Vector2 val, string area, string msg)
		{
			if (Misc.IsInvalid(val))
			{
				Error(area, msg);
			}
		}

		/// <summary>
		/// dbtype 0, 1 and 2 set the entry type to Error, Info and Warning. Say "Path failed" is
		/// already stored in the "AI" group of the error list. A second Error call with that text
		/// finds the match, adds nothing anywhere and returns false, so m_numError is unchanged. A
		/// new text gets the next timestamp and goes into all three collections.
		/// </summary>
		public static bool AddInfoToList(List<List<DebugInfo>> list, string area, string msg, string dest, int dbtype)
		{
			DebugInfo debugInfo = null;
			lock (_locker)
			{
				int count = m_areaname.Count;
				bool areaNameKnown = false;
				for (int i = 0; i < count; i++)
				{
					if (area == m_areaname[i])
					{
						areaNameKnown = true;
						break;
					}
				}
				if (!areaNameKnown || count == 0)
				{
					m_areaname.Add(area);
				}
				bool isNewMessage = true;
				if (list.Count == 0)
				{
					List<DebugInfo> firstAreaList = new List<DebugInfo>();
					list.Add(firstAreaList);
					debugInfo = new DebugInfo();
					debugInfo.m_msg = msg;
					debugInfo.m_area = area;
					debugInfo.m_debugdest = dest;
					m_timestamp++;
					debugInfo.m_timeStamp = m_timestamp;
					list[0].Add(debugInfo);
				}
				else
				{
					bool areaListFound = false;
					for (int j = 0; j < list.Count; j++)
					{
						string listArea = list[j][0].m_area;
						if (listArea == area)
						{
							areaListFound = true;
							debugInfo = new DebugInfo();
							debugInfo.m_msg = msg;
							debugInfo.m_area = area;
							debugInfo.m_debugdest = dest;
							int areaEntryCount = list[j].Count;
							if (areaEntryCount == 0)
							{
								isNewMessage = true;
							}
							else
							{
								for (int m = 0; m < areaEntryCount; m++)
								{
									if (list[j][m].m_msg == msg)
									{
										isNewMessage = false;
										break;
									}
								}
							}
							if (isNewMessage)
							{
								m_timestamp++;
								debugInfo.m_timeStamp = m_timestamp;
								list[j].Add(debugInfo);
							}
							break;
						}
					}
					// A group just created is empty, so the duplicate scan below never matches and
					// the entry is always stored.
					if (!areaListFound)
					{
						List<DebugInfo> newAreaList = new List<DebugInfo>();
						list.Add(newAreaList);
						int index = list.Count - 1;
						debugInfo = new DebugInfo();
						debugInfo.m_msg = msg;
						debugInfo.m_area = area;
						debugInfo.m_debugdest = dest;
						int newAreaEntryCount = list[index].Count;
						if (newAreaEntryCount == 0)
						{
							isNewMessage = true;
						}
						else
						{
							for (int k = 0; k < newAreaEntryCount; k++)
							{
								string storedMsg = list[index][k].m_msg;
								if (storedMsg == msg)
								{
									isNewMessage = false;
									break;
								}
							}
						}
						if (isNewMessage)
						{
							m_timestamp++;
							debugInfo.m_timeStamp = m_timestamp;
							list[index].Add(debugInfo);
						}
					}
				}
				if (isNewMessage)
				{
					if (dbtype == 0)
					{
						debugInfo.m_type = "Error";
					}
					else if (dbtype == 1)
					{
						debugInfo.m_type = "Info";
					}
					else if (dbtype == 2)
					{
						debugInfo.m_type = "Warning";
					}
					m_globalDebugList.Add(debugInfo);
					// Groups here are by area only, so an area's errors, warnings and infos share
					// one group.
					if (m_debugareaList.Count == 0)
					{
						List<DebugInfo> firstDebugAreaList = new List<DebugInfo>();
						firstDebugAreaList.Add(debugInfo);
						m_debugareaList.Add(firstDebugAreaList);
					}
					else
					{
						bool debugAreaListFound = false;
						for (int l = 0; l < m_debugareaList.Count; l++)
						{
							string debugListArea = m_debugareaList[l][0].m_area;
							if (debugListArea == area)
							{
								m_debugareaList[l].Add(debugInfo);
								debugAreaListFound = true;
								break;
							}
						}
						if (!debugAreaListFound)
						{
							List<DebugInfo> newDebugAreaList = new List<DebugInfo>();
							newDebugAreaList.Add(debugInfo);
							m_debugareaList.Add(newDebugAreaList);
						}
					}
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Only logs a Unity console warning with the caller's location; it neither throws nor adds
		/// to the lists.
		/// </summary>
		public static void Assert(bool cond, string message)
		{
			if (!cond)
			{
				StackFrame frame = new StackTrace(true).GetFrame(1);
				string callerLocation = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: " + frame.GetFileLineNumber();
				UnityEngine.Debug.LogWarning(message + "\n" + callerLocation);
			}
		}

		public static void Assert(bool cond, string area, string msg)
		{
			if (!cond)
			{
				StackFrame frame = new StackTrace(true).GetFrame(1);
				string callerLocation = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: " + frame.GetFileLineNumber();
				if (AddInfoToList(m_WarnList, area, msg, callerLocation, 2))
				{
					m_numWarning++;
				}
			}
		}

		/// <summary>
		/// The single-argument overloads bypass the lists and counters and go straight to the Unity
		/// console. Error also writes to the log file under the "Unknown" area.
		/// </summary>
		public static void Warning(string s)
		{
			UnityEngine.Debug.LogWarning(s);
		}

		public static void Error(string s)
		{
			UnityEngine.Debug.LogError(s);
			string msg = "Unknown::\n" + s;
			SendMessageToErrorLogFile(msg);
		}

		public static void Info(string s)
		{
			UnityEngine.Debug.Log(s);
		}

		internal static bool WriteToJsonStream(JsonSerializer serializer, JsonTextWriter jw)
		{
			serializer.Serialize(jw, m_globalDebugList);
			return true;
		}

		/// <summary>
		/// Closes any open writer, then creates the file afresh, truncating an earlier log, and
		/// writes a header line with the current time. Any exception here is swallowed.
		/// </summary>
		public static void OpenErrorLogFile()
		{
			try
			{
				if (errorLogFile != null)
				{
					errorLogFile.Close();
				}
				FileStream fileStream = File.Create(PathConfigManager.ErroLogFilePath);
				if (fileStream != null)
				{
					errorLogFile = new StreamWriter(fileStream);
					string msg = "Oriental Empires Error Log " + DateTime.Now.ToString();
					SendMessageToErrorLogFile(msg);
				}
				else
				{
					errorLogFile = null;
				}
			}
			catch
			{
			}
		}

		public static void OnQuit()
		{
			if (errorLogFile != null)
			{
				errorLogFile.Close();
			}
		}

		/// <summary>
		/// Flushing after each line keeps the file current even if OnQuit is never reached.
		/// </summary>
		private static void SendMessageToErrorLogFile(string msg)
		{
			if (errorLogFile == null)
			{
				return;
			}
			errorLogFile.WriteLine(msg);
			errorLogFile.Flush();
		}
	}
}
