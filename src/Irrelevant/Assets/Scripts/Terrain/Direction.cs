/*
 * Two enums of the same six directions, one numbered from 0 and one from 1.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
    public enum Direction { NorthWest, NorthEast, East, SouthEast, SouthWest, West, Num, None = Num, First = NorthWest }
    public enum Dir6 : byte { None, NorthWest, NorthEast, East, SouthEast, SouthWest, West, Num, FirstDir = NorthWest}
}
