// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class CameraFacingBillboard : UnityEngine.MonoBehaviour
{
	public UnityEngine.Camera m_Camera;
}
