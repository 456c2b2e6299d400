/*
 * Season enum in which Any shares the value 4 with NumSeasons.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
    public enum SeasonType { Spring, Summer, Autumn, Winter, NumSeasons, Any = NumSeasons };
}
