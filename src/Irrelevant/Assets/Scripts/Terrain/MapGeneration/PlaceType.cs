namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// Values of the sea/land template bytes.
    /// </summary>
    public enum PlaceType : byte { Sea, Land, Undefined }
}
