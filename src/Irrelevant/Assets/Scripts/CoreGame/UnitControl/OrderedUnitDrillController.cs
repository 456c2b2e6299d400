namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	using Irrelevant.Assets.Scripts.Animation;
	using static Irrelevant.Assets.Scripts.Animation.AnimSet;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
	using Irrelevant.Assets.Scripts.CoreTypes;
	using Irrelevant.Assets.Scripts.Terrain;

	using Neutronium;
	using UnityEngine;
	
	/// <summary>
	/// Turning is like turning a column left or right -- all units turn to the same new orientation simultaneously.
	/// We can treat wheeling, marching, and fleeing similarly.
	/// </summary>
	internal class OrderedUnitDrillController : BasicDrillController
	{
		public OrderedUnitDrillController( GameUnit unit ) : base( unit )
		{
		}

		/// <summary>
		/// Builds one shared path per column, then starts every live element on its column's path
		/// and sets its final target from the reversed formation.
		/// </summary>
		public override void Turn180( GameUnit.Position target )
		{
			if ( Elements != null )
			{
				// Spokes of the turning circle
				float spokeAngle = 25f;
				// C# % keeps the sign, so a facing below 90 gives a negative angle here rather
				// than one wrapped into 0..360.
				float leftFinalFacing = (gameUnit.Facing - 90f) % 360f;
				float rightFinalFacing = (gameUnit.Facing - 180f) % 360f;
				float outerFinalFacing = (gameUnit.Facing + 180f - spokeAngle) % 360f;
				float targetFacing = (gameUnit.Facing + 180f) % 360f;

				Vector2 startPos = new Vector2( gameUnit.WorldPos.x, gameUnit.WorldPos.z );
				Vector2 targetPos = target.Pos2;
				Vector2 toFront = GameUtils.FacingToVec2( gameUnit.Facing );

				// Vector to right of unit
				Vector2 toRight = new Vector2( toFront.y, -toFront.x );

				float halfSpace = UnitType.SpacingX / 2f;

				float sectorSin = Mathf.Sin( spokeAngle * Mathf.Deg2Rad );
				float chordSin = Mathf.Sin( (90f - spokeAngle) * Mathf.Deg2Rad );
				float sectorCos = Mathf.Cos( spokeAngle * Mathf.Deg2Rad );
				float halfSpace_Sin = halfSpace * sectorSin;
				float halfSpace_Cos = halfSpace * sectorCos;
				// Chord of the outer arc scaled from the spoke angle; with a 25 degree spoke, sin
				// 65 / sin 25 is about 2.14, so halfChord is about 4.29 * halfSpace_Cos.
				float halfChord = 2f * halfSpace_Cos * chordSin / sectorSin;

				// First middle-of-block position, i.e. turning axis
				float width = Formation.Depth / 2f;

				// The turning axis must clear the chord plus the spoke offsets plus one unit, or
				// the later curves would overlap the start of the path.
				if ( width < halfChord + 2f * halfSpace_Sin + 1f )
				{
					width = halfChord + 2f * halfSpace_Sin + 1f;
				}

				// Distance to translate across
				float translationDist = (startPos - targetPos).magnitude;

				// Total path length = translation plus twice the turning depth plus the half circle of the turn
				float totalPathLength = translationDist + 2f * width + halfSpace * Mathf.PI;

				// Allow a little longer for movement in case of guides etc per unit
				float speed = UnitType.Elements[0].GetSpeed( AnimAction.Jog );
				// Zero speed for the jog action would make this infinite; the extra half second
				// covers guides and other per-unit delays.
				float waitTime = totalPathLength / speed;
				waitTime += 0.5f;

				ActionPath[] turnColumn = new ActionPath[Formation.Columns];

				for ( byte c = 0; c < Formation.Columns; c++ )
				{
					// Nine segments fit the even-column path; odd columns add one for the leading
					// wait.
					int crossCount = 9;
					float centreOffset = Formation.GetOffset( 0, c ).x;

					// Odd columns wait for the even columns to pass before setting off,
					// so that the columns don't move to within collision distance of each other.
					bool odd = Neutronium.Utils.IsOdd( Mathf.RoundToInt( Mathf.Abs( centreOffset / UnitType.SpacingX ) ) );

					if ( odd )
					{
						crossCount++;
					}

					Vector2 aboutTurn1 = startPos + toRight * centreOffset;
					Vector2 middleOfBlock1 = aboutTurn1 + toFront * width; // Middle of block
					Vector2 centre1 = middleOfBlock1 - toRight * halfSpace;
					Vector2 end1 = GameUtils.RotateAboutPoint2DDegrees( middleOfBlock1, centre1, 90f );
					// End point of first right turn

					Vector2 middleOfBlock2 = GameUtils.RotateAboutPoint2DDegrees( middleOfBlock1, centre1, 180f ); // Middle of block
					Vector2 end2 = aboutTurn1 - toRight * halfSpace + toFront * (halfChord + 2f * halfSpace_Sin);
					// End point of second right turn
					Vector2 centre2 = end2 - toRight * halfSpace;

					Vector2 end3 = end2 - toRight * halfSpace_Cos - toFront * halfSpace_Sin;
					Vector2 middleOfBlock3 = aboutTurn1 - toRight * halfSpace;
					Vector2 end4 = aboutTurn1 + toFront * halfSpace_Sin - toRight * (halfSpace - halfSpace_Cos);

					Vector2 centre3 = targetPos + toRight * centreOffset;

					/* And the resulting path: */
					ActionPath path = new ActionPath( crossCount );

					// Odd columns wait the whole estimated path time, so they start only once the
					// even columns have cleared.
					if ( odd )
						path.AddWaitSegment( waitTime );

					// Segment order is the route itself: out to the axis, two right turns about
					// centre1, the outer arc, back to the start line, then across to the target.
					path.AddStraightSegment( aboutTurn1, AnimAction.Jog );
					path.AddStraightSegment( middleOfBlock1, AnimAction.Jog );
					path.AddCurveSegment( end1, centre1, leftFinalFacing, AnimAction.Jog );
					path.AddCurveSegment( middleOfBlock2, centre1, rightFinalFacing, AnimAction.Jog );
					path.AddStraightSegment( centre2, AnimAction.Jog );
					path.AddCurveSegment( end3, end2, outerFinalFacing, AnimAction.Jog );
					path.AddStraightSegment( end4, AnimAction.Jog );
					path.AddCurveSegment( aboutTurn1, middleOfBlock3, targetFacing, AnimAction.Jog );
					path.AddStraightSegment( centre3, AnimAction.Jog );

					turnColumn[c] = path;
				}

				foreach ( ElementController element in gameUnit.LiveElements() )
				{
					float relativeRightDistance = -Formation.GetOffset( element.FormationRow, element.FormationColumn ).y;

					// Keep left elements moving vaguely ahead of the middle, and stop the rightmost elements 
					// turning on the spot for ages waiting for the last few to catch up.
					float maxTurnTime = translationDist > 0f ? 1f - (relativeRightDistance / translationDist) : 1f;

					if ( maxTurnTime < 0f )
						maxTurnTime = 0f;

					// The last segment index is passed so the whole path, wait included, is
					// followed.
					element.BeginActionPath( turnColumn[element.FormationColumn], turnColumn[element.FormationColumn].NumSegments - 1, maxTurnTime );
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

			// Runs even with no elements so markers always reflect the target.
			SetMarkerElements();
			SetMarkerElementOffsets( target );
		}
	}
}
