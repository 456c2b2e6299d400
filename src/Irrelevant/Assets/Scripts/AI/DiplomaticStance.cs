using UnityEngine;
using Debug = UnityEngine.Debug;

using ik.globalization;

using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;

using World = Irrelevant.Assets.Scripts.CoreGame.World;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// The overall intent toward another party. DiplomaticStance holds the finer per-party stances.
    /// </summary>
    public enum GrandDiplomaticStrategy
    {
        ContinueWar,
        OfferTerms,
        Disengage,
        SeekTerms,
        PrepareForWar,
        RemainAtPeace,
    }

    /// <summary>
    /// Num counts the stances and must stay last, so new stances go before it.
    /// </summary>
    public enum DiplomaticStance
    {
        ContinueWar,
        OfferTerms,
        OfferEqualPeace,
        SeekTerms,

        Attack,
        PrepareToAttack,
        Weaken,
        Support,
        ImproveRelations,
        
        Neutral,
        Crush,

        Num
    }
}
