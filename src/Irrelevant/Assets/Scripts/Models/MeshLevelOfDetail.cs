using System;

namespace Irrelevant.Assets.Scripts.Models
{
    /// <summary>
    /// A level of detail of a settlement's meshes (SettlementDescription.NearFarLOD and
    /// DistantLOD). Nothing in the scripts reads its contents.
    /// </summary>
    [Serializable]
    public class MeshLevelOfDetail
    {
    }
}
