/*
 * Enum of difficulty levels; Num is 4 and counts the four levels from Easy to VeryHard.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;


namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    public enum DifficultyLevel { Easy, Normal, Hard, VeryHard, Num }
}
