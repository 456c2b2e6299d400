/*
 * Plain record for one stored debug message: its text, area, caller location, global timestamp and
 * type name.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.DebuggingInfo
{
	public class DebugInfo
	{
		public string m_msg
		{
			get;
			set;
		}

		public string m_area
		{
			get;
			set;
		}

		public string m_debugdest
		{
			get;
			set;
		}

		public int m_timeStamp
		{
			get;
			set;
		}

		public string m_type
		{
			get;
			set;
		}

		private void Start()
		{
		}

		private void Update()
		{
		}
	}
}
