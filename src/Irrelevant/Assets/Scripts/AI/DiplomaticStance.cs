/*
 * Two enums of AI diplomatic choices: a broad grand strategy and a finer stance toward another
 * party.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;



namespace Irrelevant.Assets.Scripts.AI
{
    public enum GrandDiplomaticStrategy
    {
        ContinueWar,
        OfferTerms,
        Disengage,
        SeekTerms,
        PrepareForWar,
        RemainAtPeace,
    }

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

        /// <summary>
        /// Num is not a stance; as the last member its value, 11, equals the count of stances
        /// before it.
        /// </summary>
        Num
    }
}
