// Stands in for Steamworks.NET's UserAchievementStored_t, the callback data of a stored achievement.
namespace Steamworks
{
	public partial struct UserAchievementStored_t
	{
		public ulong m_nGameID;
		public string m_rgchAchievementName;
		public uint m_nCurProgress;
		public uint m_nMaxProgress;
	}
}
