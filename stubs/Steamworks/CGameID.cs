// Stands in for Steamworks.NET's CGameID, a game ID made from an application ID.
namespace Steamworks
{
	public partial struct CGameID
	{
		ulong m_GameID;

		public CGameID(AppId_t nAppID)
		{
			m_GameID = nAppID.m_AppId;
		}

		public static explicit operator ulong(CGameID a)
		{
			return a.m_GameID;
		}
	}
}
