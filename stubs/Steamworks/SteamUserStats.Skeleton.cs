// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace Steamworks
{
	public partial class SteamUserStats
	{
		public static bool ClearAchievement(string pchName) { throw null; }
		public static bool GetAchievement(string pchName, out bool pbAchieved) { throw null; }
		public static bool GetAchievementAndUnlockTime(string pchName, out bool pbAchieved, out uint punUnlockTime) { throw null; }
		public static bool GetStat(string pchName, out int pData) { throw null; }
		public static bool RequestCurrentStats() { throw null; }
		public static bool ResetAllStats(bool bAchievementsToo) { throw null; }
		public static bool SetAchievement(string pchName) { throw null; }
		public static bool SetStat(string pchName, int nData) { throw null; }
		public static bool StoreStats() { throw null; }
	}
}
