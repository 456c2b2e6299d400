using System;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// Sea-adjacency bits of a hex, one per direction in which a sea hex lies, in order round the
    /// hex. Any is all six: a hex with sea on every side.
    /// </summary>
    [Flags]
    public enum CoastBits : byte
    {
        NorthWest = 1,
        NorthEast = 2,
        East = 4,
        SouthEast = 8,
        SouthWest = 16,
        West = 32,
        Any = 63
    }
}
