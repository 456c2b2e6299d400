// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class SteamManager : UnityEngine.MonoBehaviour
{
	public static bool Initialized { get; set; }
}
