namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Eight-way step directions of a path over the offset-row hex grid. North is +Y; the
    /// diagonals are legal only from rows of the matching parity (see SPos.Dir8ToDir6).
    /// </summary>
    public enum Dir8 : byte { None, North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest }
}
