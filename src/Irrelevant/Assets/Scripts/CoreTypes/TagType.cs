namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Faction tags that the code tests by name (Faction.Tags keys).
    /// </summary>
    public enum TagType { Farmers, Herders }
}
