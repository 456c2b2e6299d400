/*
 * Diplomatic relation values, each a distinct single bit, so several can be held together in one
 * int.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.Players;




namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    //----------------------------------------------------------------------
    public enum DipRelations
    {
        Known= 1 << 0,
        AtWar= 1 << 1,
        KeepPeace= 1 << 2,
        Vassal= 1 << 3,
        Overlord= 1 << 4,
        DefensiveAlliance = 1 << 5,
        OffensiveAlliance = 1 << 6,
        EverContacted = 1 << 7,
        /// <summary>
        /// Mask is 0xffff and covers the low 16 bits, while the members above use only bits 0 to 7
        /// (1 to 128).
        /// </summary>
        Mask = 0xffff        
    }

}
