/*
 * Enum of terrain engine errors: None at 0, then two buffer shortages.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
    public enum TerrainError { None, NotEnoughUpdateBuffers, NotEnoughMeshBuffers };
}
