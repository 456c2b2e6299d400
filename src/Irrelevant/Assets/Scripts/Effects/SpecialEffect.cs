using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.Effects
{
	using Terrain;
	using CoreTypes;
	using UnityUtils;
	using CoreGame;
	using CoreGame.Battle;
	using CoreGame.Battle.Projectiles;
}
