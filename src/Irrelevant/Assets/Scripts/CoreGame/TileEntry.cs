using UnityEngine;
using Debug = UnityEngine.Debug;



namespace Irrelevant.Assets.Scripts.CoreGame
{
	using Data_Management;
    using Terrain;
}
