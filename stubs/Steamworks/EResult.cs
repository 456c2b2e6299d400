// Stands in for Steamworks.NET's EResult, the result codes of Steam calls (the two that are read).
namespace Steamworks
{
	public enum EResult { k_EResultOK = 1, k_EResultInvalidParam = 8 }
}
