// Stands in for the CameraFacingBillboard script (from outside the project): each frame it turns
// its transform to face m_Camera, taking the camera's rotation.
using UnityEngine;

public partial class CameraFacingBillboard : MonoBehaviour
{
	public Camera m_Camera;

	void Update()
	{
		transform.rotation = m_Camera.transform.rotation;
	}
}
