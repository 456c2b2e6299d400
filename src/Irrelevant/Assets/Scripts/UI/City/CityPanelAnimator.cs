/*
 * Animates a panel along one axis: Open, Close and Extend set the start, target, span and rate,
 * and Update steps toward the target each frame, eases the move with a smoothstep curve and
 * reports the position through the callback.
 */
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
	internal class CityPanelAnimator : MonoBehaviour
	{
		public delegate void PositionChanged(float v);
		private float IDCurrent;
		private float IDTarget;
		private float MoveDist;
		private float iDMoveRate;
		private CityPanelAnimator.PositionChanged callback;
		private Action closedCallback;
		
		public void Open(float moveDist, float time)
		{
			this.IDTarget = 0f;
			this.IDCurrent = moveDist;
			this.MoveDist = moveDist;
			// The rate is units per second, so Open(200, 0.5) moves 400 per second.
			this.iDMoveRate = Mathf.Abs(moveDist / time);
		}
		
		public void Close()
		{
			this.IDTarget = this.MoveDist;
		}
		
		/// <summary>
		/// Keeps the rate from the last Open or Extend.
		/// </summary>
		public void Close(float moveDist)
		{
			this.IDTarget = moveDist;
			this.MoveDist = moveDist;
		}
		
		public void Extend(float moveDist, float time)
		{
			// Extend shifts both the target and the span, so a move under way eases across the
			// larger distance; from rest the span starts at the new distance alone.
			if (this.IDCurrent == this.IDTarget)
			{
				this.MoveDist = 0f;
			}
			this.IDTarget += moveDist;
			this.MoveDist += moveDist;
			this.iDMoveRate = Mathf.Abs(moveDist / time);
		}
		
		public void SetCallback(CityPanelAnimator.PositionChanged cb, Action closedCb)
		{
			this.callback = cb;
			this.closedCallback = closedCb;
		}
		
		private void Update()
		{
			if (this.IDCurrent != this.IDTarget)
			{
				float step = RealTime.deltaTime * this.iDMoveRate;
				float position;
				if (this.IDCurrent > this.IDTarget)
				{
					this.IDCurrent -= step;
					if (this.IDCurrent < this.IDTarget)
					{
						this.IDCurrent = this.IDTarget;
					}
					// Smoothstep 3t²-2t³ eases the fraction done; with span 200, target 0 and
					// current 100, t is 0.5 and the position is 100.
					float eased = 1f - (this.IDCurrent - this.IDTarget) / this.MoveDist;
					eased = 3f * eased * eased - 2f * eased * eased * eased;
					position = (1f - eased) * this.MoveDist + this.IDTarget;
				}
				else
				{
					this.IDCurrent += step;
					if (this.IDCurrent >= this.IDTarget)
					{
						this.IDCurrent = this.IDTarget;
						if (this.closedCallback != null)
						{
							// Returning skips the last position report; without a closed callback,
							// the target itself is reported.
							this.closedCallback();
							return;
						}
					}
					float eased = 1f - (this.IDTarget - this.IDCurrent) / this.MoveDist;
					eased = 3f * eased * eased - 2f * eased * eased * eased;
					position = this.IDTarget - (1f - eased) * this.MoveDist;
				}
				// There is no null check, so SetCallback must run before any move.
				this.callback(position);
			}
		}
	}
}
