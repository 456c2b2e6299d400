// Stands in for Steamworks.NET's SteamUtils: Steam is not running here, so there is no app ID.
namespace Steamworks
{
	public static partial class SteamUtils
	{
		public static AppId_t GetAppID() { return default(AppId_t); }
	}
}
