using UnityEngine;
using ik.globalization;
using Debug = UnityEngine.Debug;

using TIsland = Irrelevant.Assets.Scripts.CoreGame.TerrainIsland;

using Profiler = global::Profiler;

namespace Irrelevant.Assets.Scripts.Terrain
{	
	using UnityUtils;
	using IO;
	using Data_Management;
	using CoreTypes;
	using CoreGame.Rules;
	using CoreGame.Settlements;
	using CoreGame;
	using UI_Map;
}
