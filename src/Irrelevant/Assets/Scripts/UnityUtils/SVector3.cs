using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// A Vector3 that binary serialization can store, for data kept in animation paks.
    /// </summary>
    [Serializable]
    public struct SVector3
    {
        public float x, y, z;

        public SVector3(Vector3 v)
        {
            x = v.x;
            y = v.y;
            z = v.z;
        }

        public static implicit operator Vector3(SVector3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }
}
