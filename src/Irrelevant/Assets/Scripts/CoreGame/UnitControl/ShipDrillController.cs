namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	using Irrelevant.Assets.Scripts.Animation;
	using static Irrelevant.Assets.Scripts.Animation.Skeleton;
	using static Irrelevant.Assets.Scripts.Animation.AnimSet;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.Terrain;
	using Irrelevant.Assets.Scripts.CoreGame.UnitControl;

	using System;
	using Neutronium;
	using UnityEngine;

	/// <summary>
	/// Handles a ship as one moving element with crew fixed to its bones; every manoeuvre becomes a
	/// direct move.
	/// </summary>
	internal class ShipDrillController : DrillControllerBase
	{
		private int shipIndex;

		private int[] leftCrewIndices;
		private int[] rightCrewIndices;

		public ShipDrillController( GameUnit gu ) : base( gu )
		{
			shipIndex = 0;

			// Books 1 and 2 are taken as left and right crew; indices are fixed at construction
			// from live counts and assumed contiguous from each base index.
			leftCrewIndices = new int[gu.LiveElementCounts[1]];
			rightCrewIndices = new int[gu.LiveElementCounts[2]];

			for ( int i = 0; i < leftCrewIndices.Length; i++ )
				leftCrewIndices[i] = gu.ElementBaseIndices[1] + i;

			for ( int i = 0; i < rightCrewIndices.Length; i++ )
				rightCrewIndices[i] = gu.ElementBaseIndices[2] + i;
		}

		/// <summary>
		/// For ships, this just sets up the relationship between the ship and its crew.
		/// We use the supplied single block formation, obviously the same for each unit.
		///
		/// The ship itself is always in ship index zero, so we place it first.
		/// </summary>
		public override void LayoutFormation()
		{
            // Index positions must be set before allocation and released at the end of layout.
            Formation.SetIndexPositions(gameUnit.LiveElementCounts);

			// Assign the elements to the formation rows and columns based on their books and tesseles
			byte[][,] elPositions = Formation.AllocateRowsAndColumns( gameUnit.LiveElementCounts );
			StorePositionsInFormation( elPositions );

			// Crew are parented before the ship is placed, so positioning the crew afterwards
			// follows the ship's bones.
			SetCrewParents( gameUnit );

			float facing = gameUnit.Facing;
			Vector3 startPos = gameUnit.WorldPos;

			Quaternion rotation = Quaternion.Euler( 0f, facing, 0f );

			ElementController el = Elements[shipIndex];

			Vector2 relPos = Formation.GetPosition( el.FormationRow, el.FormationColumn );
			Vector3 pos = new Vector3( relPos.x, 0, relPos.y );
			pos = rotation * pos;
			pos += startPos;
			// The ship always sits at sea level whatever the terrain height.
			pos.y = HeightMapManager.SeaLevel;

			el.SetPosition( pos );

			float elOffset = Formation.GetFacing( el.FormationRow, el.FormationColumn );
			float elementFinalFacing = GameUtils.AdjustFacing( facing, elOffset );
			el.SetFacing( elementFinalFacing );
			el.TargetFacing = elementFinalFacing;
			el.ClearAction( true );

			PositionCrewOnShip();

			SetMarkerElements();
			SetMarkerElementOffsets();

			Formation.ReleaseIndexPositions();
		}

		public override GameUnit.Position[] GetElementPositionsAt( GameUnit.Position p )
		{
			GameUnit.Position[] ret = new GameUnit.Position[Elements.Length];

			// Uses all element counts, not live ones, so rows and columns stay consistent with
			// stored positions.
			Formation.SetIndexPositions( gameUnit.ElementCounts );

			// Create a 3x3 matrix with just rotation in it
			Quaternion rotation = Quaternion.Euler( 0f, p.Facing, 0f );

			foreach ( int i in gameUnit.LiveElementIndices() )
			{
				// Get the element's relative position vectors and transform
				byte row = Elements[i].FormationRow;
				byte col = Elements[i].FormationColumn;

				Vector2 relPos = Formation.GetPosition( row, col );
				Vector3 pos = new Vector3( relPos.x, 0, relPos.y );
				pos = rotation * pos;
				// Position y comes from the target, unlike layout which forces sea level.
				pos += p.Pos3;

				float elOffset = Formation.GetFacing( row, col );
				float elementOverallFacing = GameUtils.AdjustFacing( p.Facing, elOffset );

				ret[i] = new GameUnit.Position( pos, elementOverallFacing );
			}

			Formation.ReleaseIndexPositions();

			return ret;
		}

		public override void ResetFormation()
		{
		}

		public override void OrderElementsToPosition( GameUnit.Position p, AnimAction speed )
		{
			if ( Elements != null && gameUnit.NumLiveElements > 0 )
			{
				// Ships are easy:
				// Get the ordered target position for each element, which is the position of the 
				// ship marker transformed into world space for each element in the unit structure
				GameUnit.Position[] positions = GetElementPositionsAt( p );

                // Order the ship to move, it's only one element, it will take the rowing animations with it
				ElementController element = Elements[shipIndex];

				if ( element == null )
				{
					return;
				}

				// Only the ship moves; crew move with it as children.
				element.BeginMoveToAction( positions[shipIndex].Pos3, positions[shipIndex].Facing, speed );

				// Order the crew to row at a constant pace
				foreach ( int index in leftCrewIndices )
				{
					ElementController element2 = Elements[index];

					// Now start this element rowing
                    element2.StartInPlaceAction(AnimAction.RowForwards, AnimMode.Loop, ElementAction.Wait, false);
				}

				foreach ( int index in rightCrewIndices )
				{
					ElementController element2 = Elements[index];

					// Now start this element rowing
                    element2.StartInPlaceAction(AnimAction.RowForwards, AnimMode.Loop, ElementAction.Wait, false);
				}
			}
		}

		/// <summary>
		/// Fleeing, turning and wheeling are all plain moves to the target at jog.
		/// </summary>
		public override void Flee( GameUnit.Position target )
		{
			OrderElementsToPosition( target, AnimAction.Jog );
		}

		public override void SetMarkerElements()
		{
			if ( Elements != null )
			{
				PositionMarkerElements.Clear();
				PositionMarkerElements.Add( Elements[shipIndex] );
			}
		}

		public override void Turn180( GameUnit.Position target )
		{
			OrderElementsToPosition( target, AnimAction.Jog );
		}

		public override void Wheel( GameUnit.Position target, Vector2 pivot )
		{
			OrderElementsToPosition( target, AnimAction.Jog );
		}

		/// <summary>
		/// Stores element row, column information in the formation object for later use.
		/// </summary>
		private void StorePositionsInFormation( byte[][,] elPositions )
		{
			for ( int bookIndex = 0; bookIndex < gameUnit.ElementCounts.Length; bookIndex++ )
			{
				int baseIndex = gameUnit.ElementBaseIndices[bookIndex];
				int nextIndex = baseIndex + gameUnit.ElementCounts[bookIndex];

				int sortedIndex = 0;

				for ( int index = baseIndex; index < nextIndex; index++ )
				{
					if ( Elements[index] == null )
						continue;

					// Dying or dead elements get 0xff as an unplaced marker and do not consume a
					// sorted slot.
					if ( Elements[index].Action == ElementAction.Dying ||
							Elements[index].Action == ElementAction.Dead )
					{
						Elements[index].FormationRow = 0xff;
						Elements[index].FormationColumn = 0xff;
						continue;
					}

					// sortedIndex counts only living elements, matching allocation from live
					// counts.
					byte row = elPositions[bookIndex][sortedIndex, 0];
					byte col = elPositions[bookIndex][sortedIndex, 1];

					Elements[index].FormationRow = row;
					Elements[index].FormationColumn = col;
					sortedIndex++;
				}
			}
		}

		private void PositionCrewOnShip()
		{
			foreach ( int index in leftCrewIndices )
				PositionCrewOnShip( index );

			foreach ( int index in rightCrewIndices )
				PositionCrewOnShip( index );
		}

		private void PositionCrewOnShip( int crewIndex )
		{
            // Crew indices must hold CrewElementController or the next line throws.
            CrewElementController cec = Elements[crewIndex] as CrewElementController;

			cec.SetPosition();
			cec.ClearAction( false );
			cec.StillMovingGraphically = true;
		}

		private void SetCrewParents( GameUnit gu )
		{
			// The formation must be a MultiBlockFormation or mbf is null.
			MultiBlockFormation mbf = Formation as MultiBlockFormation;

			ElementController sc = Elements[0];
			int[] crewBoxes = mbf.GetCrewOffsets( sc.FormationRow, sc.FormationColumn );

			foreach ( ElementController tes in gu.LiveElements() )
			{
				// Every live element is checked, including the ship; it binds only if its own
				// index is among the crew boxes.
				int cbi = mbf.GetIndex( tes.FormationRow, tes.FormationColumn );

				for ( int i = 0; i < crewBoxes.Length; i++ )
				{
					if ( crewBoxes[i] == cbi )
					{
						MultiBlockTemplate.CrewPosition cp = mbf.GetCrewPositionData( tes.FormationRow, tes.FormationColumn );
						CrewElementController ace = tes as CrewElementController;
						ace.SetParent( sc, cp.Bone );
						break;
					}
				}
			}
		}
	}
}
