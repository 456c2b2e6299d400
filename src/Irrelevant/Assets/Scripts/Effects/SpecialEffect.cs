using UnityEngine;
using ik.globalization;
using Debug = UnityEngine.Debug;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

namespace Irrelevant.Assets.Scripts.Effects
{
	using Terrain;
	using CoreTypes;
	using UnityUtils;
	using CoreGame;
	using CoreGame.Battle;
	using CoreGame.Battle.Projectiles;
}
