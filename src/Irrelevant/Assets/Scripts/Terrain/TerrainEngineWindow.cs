using UnityEngine;
using Debug = UnityEngine.Debug;



namespace Irrelevant.Assets.Scripts.Terrain
{	
	using UnityUtils;
	using Data_Management;
	using CoreTypes;
	using CoreGame.Rules;
	using CoreGame.Settlements;
	using CoreGame;
}
