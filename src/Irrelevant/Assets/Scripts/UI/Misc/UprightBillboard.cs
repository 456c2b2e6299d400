using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Misc
{
    /// <summary>
    /// A billboard that stays vertical: it turns only about the up axis to face the camera.
    /// </summary>
    public class UprightBillboard : Billboard
    {
        protected override Quaternion GetFacing(Transform camTrans)
        {
            return Quaternion.Euler(0f, camTrans.eulerAngles.y, 0f);
        }
    }
}
