using UnityEngine;
using Debug = UnityEngine.Debug;

using ik.globalization;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    /// <summary>
    /// Num is the count of difficulty levels and must stay last.
    /// </summary>
    public enum DifficultyLevel { Easy, Normal, Hard, VeryHard, Num }
}
