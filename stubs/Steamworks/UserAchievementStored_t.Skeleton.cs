// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace Steamworks
{
	public partial struct UserAchievementStored_t
	{
		public uint m_nCurProgress;
		public ulong m_nGameID;
		public uint m_nMaxProgress;
		public string m_rgchAchievementName;
	}
}
