/*
 * Gives empty virtual versions of the update, firing and element-death hooks, so a derived
 * controller such as the ship controller overrides just the ones it needs and any hook left alone
 * does nothing when called.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	using Irrelevant.Assets.Scripts.Animation;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.Battle;
	using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.Terrain;
	using Irrelevant.Assets.Scripts.CoreGame.UnitControl;

	using Neutronium;
	using UnityEngine;
	
	/// <summary>
	/// Base class for class controllers that need special behaviour beyond just marching, dressing, firing etc
	/// I.e. ship control
	/// </summary>
	internal abstract class SpecialUnitControllerBase : ISpecialUnitController
	{
		/// <summary>
		/// Protected and parameterless: only derived classes construct this, and they pass their
		/// own state to their own constructors.
		/// </summary>
		protected SpecialUnitControllerBase()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void GraphicUpdate( float deltaTime )
		{
		}

		public virtual void BeginFiring( GameUnit target, SoldierGridManager grid )
		{
		}

		public virtual void BeginFiringAtBuilding( BuildingCollisionObject target, SoldierGridManager grid )
		{
		}

		public virtual void StopFiring()
		{
		}

		public virtual void NotifyElementDied( ElementController el )
		{
		}
	}
}
