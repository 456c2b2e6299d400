// Stands in for Steamworks.NET's AppId_t, a Steam application ID.
namespace Steamworks
{
	public partial struct AppId_t
	{
		public uint m_AppId;
	}
}
