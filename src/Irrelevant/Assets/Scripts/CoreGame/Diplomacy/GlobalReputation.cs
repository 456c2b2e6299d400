/*
 * Exposes one static entry point that takes a player and a Feeling amount for lowering that
 * player's global trust.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy {
    using static Irrelevant.Assets.Scripts.AI.RelationshipManager;
    using Irrelevant.Assets.Scripts.CoreGame.Players;

    public static class GlobalReputation {
        public static void ReduceGlobalTrust(Player p, Feeling amount) {
        }
    }
}
