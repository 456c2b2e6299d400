/*
 * Moves a unit's 2D position and facing from a start value toward a target over time. It keeps two
 * independent progress values for each: a logical one and a graphical one, each running from 0 to
 * 1 and resting at 1 when done. A Begin method sets the start, the offset or turn amount, and a
 * rate of 1 / time. UpdateLogical and UpdateGraphical then each advance their own progress by rate
 * × deltaTime × Rate, and the position and facing properties interpolate from that progress. A
 * negative moveRate, set only by BeginWheel, switches the position properties to an arc around a
 * pivot.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Animation
{
	public class PositionAnimator
	{
		Vector2 _startPos;
		public Vector2 StartPos
		{
			get
			{
				// A negative moveRate marks wheel mode, where _startPos is the pivot. In that mode
				// the start, end and current points come from GetWheelPos at 0, at 1 or at the
				// current progress.
				if (moveRate < 0)
				{
					return GetWheelPos(0f);
				}
				return _startPos;
			}
		}

		public Vector2 Destination
		{
			get
			{
				if (moveRate < 0)
				{
					return GetWheelPos(1f);
				}
				return _startPos + movementVector;
			}
		}
		
		public Vector2 LogicalPos
		{
			get 
			{
				if (moveRate < 0)
				{
					return GetWheelPos(logicalMoveParam);
				}
				return _startPos + logicalMoveParam * movementVector; 
			}
		}

		public Vector2 GraphicsPos
		{
			get 
			{ 
				
				if (moveRate < 0)
				{
					return GetWheelPos(graphicalMoveParam);
				}
				return _startPos + graphicalMoveParam * movementVector; 
			}
		}

		/// <summary>
		/// In straight moves this is the offset from _startPos to the end point. In wheel mode it
		/// holds (radius, starting facing around the pivot) instead.
		/// </summary>
		Vector2 movementVector;
		
		float _startFacing;
		public float StartFacing { get { return _startFacing; } }
		/// <summary>
		/// Signed turn in degrees, added to _startFacing at full progress.
		/// </summary>
		float amountToTurn;
		public float TargetFacing { get { return _startFacing + amountToTurn; } }
		public float LogicalFacing { get { return _startFacing + amountToTurn * logicalTurnParam; } }
		public float GraphicalFacing { get { return _startFacing + amountToTurn * graphicalTurnParam; } }

		/// <summary>
		/// Progress per second, which is 1 / duration. It is negative only in wheel mode, and both
		/// update methods use its absolute value.
		/// </summary>
		float moveRate;
		float turnRate;

		float _timeRate = 1.0f;
		public float Rate { get { return _timeRate; } }
		
		public bool DoneLogical { get { return logicalMoveParam >= 1.0f && logicalTurnParam >= 1.0f; } }
		public bool DoneGraphical 
		{ 
			get { 	return graphicalMoveParam >= 1.0f && graphicalTurnParam >= 1.0f; } 
		}

		/// <summary>
		/// Progress starts at 1, so a new animator reports done until a Begin method resets the
		/// value to 0.
		/// </summary>
		float logicalMoveParam = 1.0f;
		public float LogicalMoveProgress { get { return logicalMoveParam; } }
		float logicalTurnParam = 1.0f;
		public float LogicalTurnProgress { get { return logicalTurnParam; } }

		float graphicalMoveParam = 1.0f;
		public float GraphicalMoveProgress { get { return graphicalMoveParam; } }
		float graphicalTurnParam = 1.0f;
		public float GraphicalTurnProgress { get { return graphicalTurnParam; } }

		public Vector2 Velocity
		{ 
			get 
			{ 
				// Gives units per second from the logical move without the Rate factor, and zero
				// once that move has finished.
				if (logicalMoveParam >= 1.0f)
					return Vector2.zero;
				return movementVector * moveRate; 
			} 
		}

		/// <summary>
		/// Marks all four progress values complete without touching the start or offset, so
		/// positions and facings jump to their targets.
		/// </summary>
		public void Clear()
		{
			logicalMoveParam
				= graphicalMoveParam = 1.0f;
			logicalTurnParam 
				= graphicalTurnParam = 1.0f;
		}

		public bool UpdateLogical(float deltaTime)
		{
			// Progress is clamped to exactly 1.0f, so this test skips finished moves. Example:
			// moveTime 0.5 gives a rate of 2, so with deltaTime 0.1 and Rate 1 each call adds 0.2
			// and the move finishes on the fifth call.
			if (logicalMoveParam != 1.0f)
			{
				float actualRate = (moveRate < 0) ? -moveRate : moveRate;
				float delta = actualRate * deltaTime * _timeRate;
				logicalMoveParam += delta;
				if (logicalMoveParam >= 1.0f)
				{
					logicalMoveParam = 1.0f;
				}
			}

			if (logicalTurnParam != 1.0f)
			{
				float delta = turnRate * deltaTime * _timeRate;
				logicalTurnParam += delta;
				if (logicalTurnParam >= 1.0f)
				{
					logicalTurnParam = 1.0f;
				}
			}

			return DoneLogical;
		}

		public bool UpdateGraphical(float deltaTime)
		{
			if (graphicalMoveParam != 1.0f)
			{
				float actualRate = (moveRate < 0) ? -moveRate : moveRate;
				float delta = actualRate * deltaTime * _timeRate;
				graphicalMoveParam += delta;
				if (graphicalMoveParam >= 1.0f)
				{
					graphicalMoveParam = 1.0f;
				}
			}
			if (graphicalTurnParam != 1.0f)
			{
				float delta = turnRate * deltaTime * _timeRate;
				graphicalTurnParam += delta;
				if (graphicalTurnParam >= 1.0f)
				{
					graphicalTurnParam = 1.0f;
				}
			}
			return DoneGraphical;
		}

		public void BeginMove(Vector2 from, Vector2 to, float moveTime)
		{
			_startPos = from;
			// A zero-length move finishes at once and sets moveRate to 0, which also takes the
			// animator out of wheel mode.
			if (to != from)
			{
				movementVector = to - from;
				moveRate = 1.0f / moveTime;
				logicalMoveParam = 0.0f;
				graphicalMoveParam = 0.0f;
			}
			else
			{
				moveRate = 0f;
				movementVector = Vector2.zero;
				logicalMoveParam = 1f;
				graphicalMoveParam = 1f;
			}
		}

		public void BeginTurn(float fromFacing, float to, float turnTime)
		{
			_startFacing = fromFacing;
			// DeltaAngle picks the shortest signed turn, so turning from 350 to 10 gives +20
			// rather than -340. A zero turn finishes at once.
			amountToTurn = Mathf.DeltaAngle(fromFacing, to);
			if (amountToTurn != 0f)
			{
				turnRate = 1.0f / turnTime;
				logicalTurnParam = 0.0f;
				graphicalTurnParam = 0.0f;
			}
			else
			{
				amountToTurn = 0.0f;
				turnRate = 0.0f;
				logicalTurnParam = 1.0f;
				graphicalTurnParam = 1.0f;
			}
		}

		public void BeginWheel(Vector2 from, float startFacing, float wheelAngle, Vector2 pivot, float moveTime)
		{
			// A NaN or infinite facing or angle, or a time of zero or less, is logged and ends up
			// in the branch below that stays in place.
			if (float.IsNaN(startFacing) || float.IsInfinity(startFacing))
			{
				Debug.LogError("Start facing is NAN " + startFacing);
				moveTime = wheelAngle = 0;
			}
			if (float.IsNaN(wheelAngle) || float.IsInfinity(wheelAngle))
			{
				Debug.LogError("Wheel angle is NAN " + wheelAngle);
				moveTime = wheelAngle = 0;
			}
			if (moveTime <= 0)
			{
				Debug.LogError("Move time invalid " + moveTime);
			}
			if (wheelAngle != 0f && moveTime > 0)
			{
				//wheel turn
				_startPos = pivot;
				_startFacing = startFacing;
				// The unit's offset from the pivot gives the arc radius and its starting angle,
				// which is stored as a facing in movementVector.y.
				Vector2 off = from - pivot;
				float dist = (off).magnitude;

				float azimuth = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
				float facing = GameUtils.AngleToFacing(azimuth);

				// The negative sign makes the position properties use GetWheelPos. turnRate takes
				// the positive value so that facing and position finish together.
				moveRate = -1.0f / moveTime;
				logicalMoveParam = 0.0f;
				graphicalMoveParam = 0.0f;

				amountToTurn = wheelAngle;
				turnRate = - moveRate;
				logicalTurnParam = 0.0f;
				graphicalTurnParam = 0.0f;
				movementVector = new Vector2(dist, facing);
			}
			else
			{
				//float wheel
				_startPos = from;
				// Stays at from with the given facing and marks everything complete.
				_startFacing = startFacing;
				amountToTurn = 0.0f;
				turnRate = 0.0f;
				logicalTurnParam = 1.0f;
				graphicalTurnParam = 1.0f;
				moveRate = 0f;
				movementVector = Vector3.zero;
				logicalMoveParam = 1f;
				graphicalMoveParam = 1f;
			}
		}

		public void BeginAnimation(CoreAnimation ca, Vector2 startPos, float facing)
		{
			// Moves by the clip's root translation and turns by its root rotation, both spread
			// over the clip's duration. The translation is rotated by the facing, and its x and z
			// become the 2D x and y.
			float duration = ca.Duration;
			moveRate = 1.0f / duration;
			logicalMoveParam = 0;
			graphicalMoveParam = 0;
			_startPos = startPos;
			if (ca.HasRootLinearTranslation)
			{
				Quaternion q = Misc.FacingToQuaternion(facing);
				Vector3 v = q * ca.RootLinearTranslation;
				movementVector = new Vector2(v.x, v.z);
			}
			else
			{
				movementVector = Vector2.zero;
			}
			amountToTurn = ca.RootLinearRotation;
			turnRate = 1.0f / duration;
			logicalTurnParam = 0;
			graphicalTurnParam = 0;
			_startFacing = facing;
		}

		public void BeginWait(float waitTime, Vector2 startPos, float facing)
		{
			// Works as a timer: nothing moves or turns, but progress runs from 0, so DoneLogical
			// and DoneGraphical become true after waitTime.
			moveRate = 1.0f / waitTime;
			logicalMoveParam = 0;
			graphicalMoveParam = 0;
			_startPos = startPos;
			movementVector = Vector2.zero;
			amountToTurn = 0;
			turnRate = moveRate;
			logicalTurnParam = 0;
			graphicalTurnParam = 0;
			_startFacing = facing;
		}

		public void SetRate(float factor)
		{
			_timeRate = factor;
		}

		public void SetGraphicalPosFromLogical()
		{
			graphicalMoveParam = logicalMoveParam;
			graphicalTurnParam = logicalTurnParam;
		}

		/// <summary>
		/// The angle is the starting facing plus amountToTurn × param in degrees, with sin on x and
		/// cos on y, so facing 0 points along +y. Example: radius 2, facing 0, turn 90 and param
		/// 0.5 give 45 degrees and pivot + (1.41, 1.41).
		/// </summary>
		private Vector2 GetWheelPos(float param)
		{
			float azimuth = movementVector.y;
			float radius = movementVector.x;
			float angle = amountToTurn * param + azimuth;
			angle *= Mathf.Deg2Rad;
			Vector2 pos = new Vector2(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius);
			pos += _startPos;
			return pos;
		}

		/// <summary>
		/// By putting in this function it is easy to track down when the animator gets a bad wheel calculation
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void CheckAmountToTurn()
		{
			// The Conditional attribute drops calls to this method outside UNITY_EDITOR builds. It
			// logs a NaN turn, or a turn outside ±180 degrees.
			if (float.IsNaN(amountToTurn) || float.IsNaN(turnRate))
			{
				MyDebug.Error("Soldiers", "Invalid Turn");
			}
			else if (amountToTurn > 180 || amountToTurn < -180)
			{
				MyDebug.Error("Soliders", "Turn larger than 180 " + amountToTurn);
			}
		}
	}
}
