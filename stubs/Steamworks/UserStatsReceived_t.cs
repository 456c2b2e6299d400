// Stands in for Steamworks.NET's UserStatsReceived_t, the callback data of a stats request.
namespace Steamworks
{
	public partial struct UserStatsReceived_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}
}
