/*
 * Pairs each ship in a unit with the crew standing in that ship's crew boxes, then drives the crew
 * that carry projectiles when firing starts or stops. The constructor takes element 0 as the ship
 * element, then walks the unit type's element entries; for every live element of a Ship entry, it
 * claims each still-unbound live element whose formation cell matches one of that ship's crew
 * boxes. A claimed element is parented to the ship at the crew position's bone and filed as a
 * shooter if it has a projectile, else as a rower. BeginFiring and StopFiring then work only on
 * the shooter list, skipping dead elements.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	using Irrelevant.Assets.Scripts.Animation;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.Battle;
	using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
	using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.Terrain;

	using System;
	using System.Collections.Generic;
	using Neutronium;
	using UnityEngine;
	
	/// <summary>
	/// We need to find the ships and assign the non-ship elements to their crew boxes.
	/// </summary>
	internal class ShipActionController : SpecialUnitControllerBase
	{
		private GameUnit parentUnit;
		private ShipElementController shipElement;
		private List<ElementController> rowers;
		private List<ElementController> shooters;

		public ShipActionController( GameUnit gu, MultiBlockFormation bf ) : base()
		{
			parentUnit = gu;
			Boolean[] bound = new Boolean[gu.Elements.Length];

			FindShipElement();
			FindCrewElements( bf );
		}

		private void FindShipElement()
		{
			shipElement = parentUnit.Elements[0] as ShipElementController;
		}

		private void FindCrewElements( MultiBlockFormation bf )
		{
			GameUnit gu = parentUnit;
			UnitType unitType = parentUnit.UnitType;

			// Indexed by overall element index and shared across all ships, so a ship, or a crew
			// member already claimed by an earlier ship, is not claimed a second time.
			Boolean[] bound = new Boolean[gu.Elements.Length];

			// Allocate crew to crew boxes
			for ( int tesselesIndex = 0; tesselesIndex < unitType.Elements.Count; tesselesIndex++ )
			{
				UnitType.Element tesseles = unitType.Elements[tesselesIndex];

				if ( tesseles.Type == UnitType.ElementType.Ship )
				{
					foreach ( ElementController shipEl in gu.LiveElements( tesselesIndex ) )
					{
						// Marking the ship first means the scan below over all live elements skips
						// the ship itself.
						bound[gu.GetOverallElementIndex( shipEl )] = true;

						int[] crewBoxes = bf.GetCrewOffsets( shipEl.FormationRow, shipEl.FormationColumn );

						rowers = new List<ElementController>();
						shooters = new List<ElementController>();

						foreach ( ElementController crewEl in gu.LiveElements() )
						{
							if ( bound[gu.GetOverallElementIndex( crewEl )] )
							{
								continue;
							}

							// cbi is the formation's flat index for the crew element's row and
							// column, which is the value the crew-box offsets are compared with.
							int cbi = bf.GetIndex( crewEl.FormationRow, crewEl.FormationColumn );

							for ( int i = 0; i < crewBoxes.Length; i++ )
							{
								if ( cbi == crewBoxes[i] )
								{
									// An element with a projectile type fires, so it is driven by
									// BeginFiring; one without is treated as rowing crew.
									if ( crewEl.Element.Projectile != null )
									{
										shooters.Add( crewEl );
									}
									else
									{
										rowers.Add( crewEl );
									}

									bound[gu.GetOverallElementIndex( crewEl )] = true;
									MultiBlockTemplate.CrewPosition cp = bf.GetCrewPositionData( crewEl.FormationRow, crewEl.FormationColumn );
									CrewElementController ace = crewEl as CrewElementController;
									ace.SetParent( shipEl, cp.Bone );
									// Stop at the first matching box, since the element is now
									// bound and its parent is set.
									break;
								}
							}
						}
					}
				}
			}
		}

		public override void BeginFiring( GameUnit target, SoldierGridManager grid )
		{
			foreach ( ElementController element in shooters )
			{
				if ( !element.Alive )
				{
					continue;
				}

				// We need to select the correct ammo types for the icons, not a general sequence
				ProjectileType ammo = ProjectileManager.ChooseAmmo( parentUnit.OwningPlayer, element.Element.Projectile, target );

				ActionPath fireSequence = ElementHelper.GetFiringSequenceForElement( element.Element, ammo );
				element.BeginShooting( fireSequence );
			}
		}

		public override void StopFiring()
		{
			foreach ( ElementController element in shooters )
			{
				if ( !element.Alive )
				{
					continue;
				}

				// Only shooters are returned to idle; rowers keep whatever action they have.
				element.BeginIdle();
			}
		}
	}
}
