namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// The eras that Player.CurrentEra holds: 0 city states, 1 medieval, 2 the last era. The
    /// values are int constants, because callers compare them directly with the int era.
    /// </summary>
    public static class Era
    {
        public const int Civ1 = 0;
        public const int Civ2 = 1;
        public const int Civ3 = 2;
    }
}
