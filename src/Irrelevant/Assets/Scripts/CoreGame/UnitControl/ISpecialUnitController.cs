/*
 * Internal contract for unit controllers that need special handling. It has a parameterless Update
 * and a GraphicUpdate given the elapsed time. It can start firing at a unit or at a building on a
 * soldier grid, and can stop firing. It is told when one of the unit's elements dies.
 */
using Debug = UnityEngine.Debug;


using ElementController = Irrelevant.Assets.Scripts.CoreGame.ElementControl.ElementController;
using BuildingCollider = Irrelevant.Assets.Scripts.CoreGame.Battle.BuildingCollisionObject;
using SoldierGridManager = Irrelevant.Assets.Scripts.CoreGame.Battle.SoldierGridManager;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    interface ISpecialUnitController
    {
        void Update();
        void GraphicUpdate(float deltaTime);

        void BeginFiring(GameUnit target, SoldierGridManager grid);
		void BeginFiringAtBuilding( BuildingCollider target, SoldierGridManager grid );
        void StopFiring();

        void NotifyElementDied(ElementController el);
    }
}
