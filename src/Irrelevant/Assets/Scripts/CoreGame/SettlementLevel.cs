namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Named values of SettlementDescription.Level (0 town, 1 city, 2 large city). From Fortress
    /// up a settlement is a city with walls worth taking.
    /// </summary>
    static class SettlementLevel
    {
        public const int Fortress = 1;
    }
}
