// Stands in for Steamworks.NET's UserStatsStored_t, the callback data of a stats store.
namespace Steamworks
{
	public partial struct UserStatsStored_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}
}
