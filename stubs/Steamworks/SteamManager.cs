// Stands in for Steamworks.NET's sample SteamManager script: Steam is not running here, so it is
// never initialized.
using UnityEngine;

public partial class SteamManager : MonoBehaviour
{
	public static bool Initialized { get; private set; }
}
