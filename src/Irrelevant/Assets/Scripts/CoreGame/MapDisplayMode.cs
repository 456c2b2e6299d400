/*
 * Enum choosing how the map is drawn: normal, by terrain type or by climate type.
 */
namespace Irrelevant.Assets.Scripts.CoreGame
{
    public enum MapDisplayMode
    {
        Normal,
        TerrainType,
        ClimateType
    }
}
