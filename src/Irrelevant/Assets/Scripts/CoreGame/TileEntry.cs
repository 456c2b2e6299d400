using UnityEngine;
using ik.globalization;
using Debug = UnityEngine.Debug;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

using Profiler = global::Profiler;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	using Data_Management;
    using Terrain;
}
