namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	using Irrelevant.Assets.Scripts.Animation;
	using static Irrelevant.Assets.Scripts.Animation.AnimSet;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.Debugging;
	using Irrelevant.Assets.Scripts.Terrain;

	using Neutronium;
	using UnityEngine;

	/// <summary>
	/// Turns should always be 180 degrees, so we prepare predefined paths to represent 
	/// any column of the formation, based on the actual positions of the formation.
	/// </summary>
	internal class VehicleDrillController : BasicDrillController
	{
		public VehicleDrillController( GameUnit gu ) : base( gu )
		{
		}

		public override void Turn180( GameUnit.Position target )
		{
			if ( Elements != null )
			{
				// Three 60, -90 and 120 degree turn facings trace the loop of a vehicle
				// about-turn.
				float turnAngle1 = (gameUnit.Facing + 60f) % 360f;
				float turnAngle2 = (gameUnit.Facing - 90f) % 360f;
				float turnAngle3 = (gameUnit.Facing + 120f) % 360f;

				Vector2 startPos = new Vector2( gameUnit.WorldPos.x, gameUnit.WorldPos.z );
				Vector2 targetPos = target.Pos2;
				Vector2 toFront = GameUtils.FacingToVec2( gameUnit.Facing );

				// Vector to right of unit
				Vector2 toRight = new Vector2( toFront.y, -toFront.x );

				// Named half but equals the full X spacing, which sets the turning radius.
				float halfSpace = UnitType.SpacingX;

				// Single-row formations skip the first straight leg and the timing spread.
				bool firstRowTurns = (Formation.Rows > 1);
				int crossCount = firstRowTurns ? 6 : 5;

				ActionPath[] turnColumn = new ActionPath[Formation.Columns];

				// The sqrt(3) offset places the far turning centre on an equilateral layout; with
				// radius 2, middleOfBlock3 is about 3.46 ahead of the axis.
				float s3 = Mathf.Sqrt( 3f );

				for ( byte c = 0; c < Formation.Columns; c++ )
				{
					float centreOffset = Formation.GetOffset( 0, c ).x;

					Vector2 aboutTurn = startPos + toRight * centreOffset;
					Vector2 middleOfBlock1 = aboutTurn + toRight * halfSpace; // Middle of block
					Vector2 end1 = GameUtils.RotateAboutPoint2DDegrees( aboutTurn, middleOfBlock1, -60f );

					Vector2 middleOfBlock3 = aboutTurn + toFront * s3 * halfSpace; // Middle of block
					Vector2 end2 = middleOfBlock3 + toFront * halfSpace;
					Vector2 middleOfBlock2 = aboutTurn - toRight * halfSpace; // Middle of block
					Vector2 end3 = GameUtils.RotateAboutPoint2DDegrees( aboutTurn, middleOfBlock2, 60f );

					Vector2 end4 = targetPos + toRight * centreOffset; // end of final turn

					ActionPath path = new ActionPath( crossCount );

					/* Only formations with more than one row start with a straight leg to the turning point */
					if ( firstRowTurns )
					{
						path.AddStraightSegment( aboutTurn, AnimAction.Jog );
					}

					path.AddCurveSegment( end1, middleOfBlock1, turnAngle1, AnimAction.Jog );
					path.AddCurveSegment( end2, middleOfBlock3, turnAngle2, AnimAction.Jog );
					path.AddCurveSegment( end3, middleOfBlock3, turnAngle3, AnimAction.Jog );
					path.AddCurveSegment( aboutTurn, middleOfBlock2, target.Facing, AnimAction.Jog );
					path.AddStraightSegment( end4, AnimAction.Jog );

					turnColumn[c] = path;
				}

				float halfWidth = Formation.FirstToLastRowDist();

				foreach ( ElementController element in gameUnit.LiveElements() )
				{
					float relativeRightDistance = -Formation.GetOffset( element.FormationRow, element.FormationColumn ).y;

					// Keep right elements moving vaguely ahead of the middle, and stop the left elements 
					// turning on the spot for ages waiting for the last few to catch up.
					float maxTurnTime = 1f;

					if ( firstRowTurns )
					{
						// FirstToLastRowDist of zero with several rows would divide by zero here.
						maxTurnTime = 1f - (relativeRightDistance / halfWidth);
					}

					if ( maxTurnTime < 0f )
						maxTurnTime = 0f;

					// Out-of-range columns are reported and skipped instead of indexing past the
					// path array.
					if ( element.FormationColumn >= turnColumn.Length )
					{
						MyDebug.Error( "Soldiers", "Invalid element column in vehicle controller. Element col " + element.FormationColumn + 
						               " of " + Formation.Columns + " " + gameUnit );
					}
					else
					{
						// crossCount - 1 is the last segment, matching the 5 or 6 segments built
						// above.
						element.BeginActionPath( turnColumn[element.FormationColumn], crossCount - 1, maxTurnTime );
					}
				}

				// We need to propagate the turn through the marker offsets
				SetReversedPositionsInFormation();
				GameUnit.Position[] endpoints = GetElementPositionsAt( target );

				foreach ( int el in gameUnit.LiveElementIndices() )
				{
					ElementController element = Elements[el];
					element.TargetFacing = target.Facing;
					element.TargetPos = endpoints[el].Pos2;
				}
			}

			SetMarkerElements();
			SetMarkerElementOffsets( target );
		}
	}
}
