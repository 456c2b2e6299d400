/*
 * Keeps a running expense tally per category plus a grand total. Add and Subtract update one slot
 * and the total together, so the total stays the sum of the slots.
 */
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    [Serializable]
    public class ExpenseSummary
    {
		public enum Category
		{
			Diplomacy,
			FacilitiesUpkeep,
			NavalUpkeep,
			ArmyUpkeep,
			Construction,
			NavalProduction,
			LandUnitProduction,
			Bureaucracy,
			Edicts,
			Unknown,
			Max,
		}
		private int _total;
		/// <summary>
		/// One slot per named category, Diplomacy through Unknown. Passing Max as a category
		/// indexes past the end and throws.
		/// </summary>
		private int[] totals = new int[10];

		public ExpenseSummary()
		{
		}

		/// <summary>
		/// Copies every slot and the total, so later changes to either object don't affect the
		/// other.
		/// </summary>
		public ExpenseSummary(ExpenseSummary ex)
		{
			for (int i = 0; i < totals.Length; i++)
			{
				totals[i] = ex.totals[i];
			}
			_total = ex._total;
		}

		public int Total
		{
			get { return _total; }
		}

		public int GetTotal(ExpenseSummary.Category src)
		{
			return totals[(int)src];
		}

		public void Add(ExpenseSummary.Category src, int amount)
		{
			totals[(int)src] += amount;
			_total += amount;
		}

		public void Subtract(ExpenseSummary.Category src, int amount)
		{
			totals[(int)src] -= amount;
			_total -= amount;
		}

		public void Clear()
		{
			// The loop bound resolves to 10, the array length, so every slot is zeroed.
			for (int i = 0; i < (int)IncomeSummary.Source.Max; i++)
			{
				totals[i] = 0;
			}
			_total = 0;
		}		
	}
}
