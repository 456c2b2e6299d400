// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace Steamworks
{
	public partial struct CGameID
	{
		public CGameID(Steamworks.AppId_t nAppID) { }
		public static explicit operator ulong(Steamworks.CGameID a) { throw null; }
	}
}
