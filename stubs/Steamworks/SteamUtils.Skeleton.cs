// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace Steamworks
{
	public partial class SteamUtils
	{
		public static Steamworks.AppId_t GetAppID() { throw null; }
	}
}
