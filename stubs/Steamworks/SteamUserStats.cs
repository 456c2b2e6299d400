// Stands in for Steamworks.NET's SteamUserStats: Steam is not running here, so every call fails
// and gives defaults; nothing is stored or unlocked.
namespace Steamworks
{
	public static partial class SteamUserStats
	{
		public static bool RequestCurrentStats() { return false; }
		public static bool StoreStats() { return false; }
		public static bool ResetAllStats(bool bAchievementsToo) { return false; }
		public static bool GetStat(string pchName, out int pData) { pData = 0; return false; }
		public static bool SetStat(string pchName, int nData) { return false; }
		public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = false; return false; }
		public static bool GetAchievementAndUnlockTime(string pchName, out bool pbAchieved, out uint punUnlockTime) { pbAchieved = false; punUnlockTime = 0; return false; }
		public static bool SetAchievement(string pchName) { return false; }
		public static bool ClearAchievement(string pchName) { return false; }
	}
}
