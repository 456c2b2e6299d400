using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Misc
{
    /// <summary>
    /// Turns its object to face the camera every frame and scales it with the distance to the
    /// camera, so it keeps about the same size on screen between minScale and maxScale.
    /// </summary>
    public class Billboard : MonoBehaviour
    {
        public float minScale = 1f;
        public float maxScale = 100f;
        /// <summary>
        /// Camera distance per unit of scale. Example: 5 with scales 20 to 80 gives scale 50 at a
        /// distance of 250, and the limits at 100 and 400.
        /// </summary>
        public float scaleRange = 100f;
        /// <summary>
        /// The world position the object stands at; it is moved this far towards the camera by
        /// floatingRadius, so it floats in front of what is there.
        /// </summary>
        public Vector3 basePosition;
        public float floatingRadius;
        /// <summary>
        /// Turns the object round, for models whose front faces the other way.
        /// </summary>
        public bool reverseFacing;
        /// <summary>
        /// The scale set on the last frame.
        /// </summary>
        public float scale = 1f;

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Transform camTrans = cam.transform;
            Vector3 toCamera = camTrans.position - basePosition;
            scale = Mathf.Clamp(toCamera.magnitude / scaleRange, minScale, maxScale);
            transform.position = basePosition + toCamera.normalized * floatingRadius;
            transform.localScale = new Vector3(scale, scale, scale);
            Quaternion facing = GetFacing(camTrans);
            if (reverseFacing)
            {
                facing = facing * Quaternion.Euler(0f, 180f, 0f);
            }
            transform.rotation = facing;
        }

        protected virtual Quaternion GetFacing(Transform camTrans)
        {
            return camTrans.rotation;
        }
    }
}
