using UnityEngine;
using Debug = UnityEngine.Debug;

using ik.globalization;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

using Battle = Irrelevant.Assets.Scripts.CoreGame.Battle.Battle;

using Daylight = Irrelevant.Assets.Scripts.Graphics.Daylight.DaylightManager;

namespace Irrelevant.Assets.Scripts.Debugging
{
    // Must be same as GameData.ConsoleCommandMethod
    public delegate bool ConsoleCommandMethod(string args, out string msg);
}
