/*
 * Keeps a running income tally per source plus a grand total. Add and Subtract update one slot and
 * the total together.
 */
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    [Serializable]
    public class IncomeSummary
    {
		public enum Source
		{
			Starting,
			Agriculture,
			Tax,
			Diplomacy,
			Mining,
			Trade,
			Loot,
			Resources,
            Basic,
			Unknown,
			Max,
		}
		private int _total;
		/// <summary>
		/// One slot per named source, Starting through Unknown. Passing Max as a source indexes
		/// past the end and throws.
		/// </summary>
		private int[] totals = new int[10];

		public IncomeSummary()
		{
		}

		public IncomeSummary(IncomeSummary ic)
		{
			for (int i = 0; i < totals.Length; i++)
			{
				totals[i] = ic.totals[i];
			}
			_total = ic._total;
		}

		public int Total
		{
			get { return _total; }
		}

		/// <summary>
		/// Sums only Tax, Mining, Trade, Agriculture and Basic. For example, Tax 10, Trade 5 and
		/// Loot 20 give a Total of 35 but a SteadyTotal of 15.
		/// </summary>
		public int SteadyTotal
		{
			get
			{
                int total = totals[(int)Source.Tax] + totals[(int)Source.Mining]
                    + totals[(int)Source.Trade] + totals[(int)Source.Agriculture] + totals[(int)Source.Basic];
				return total;
			}
		}

		public int GetTotal(IncomeSummary.Source src)
		{
			return totals[(int)src];
		}

		public void Add(IncomeSummary.Source src, int amount)
		{
			totals[(int)src] += amount;
			_total += amount;
		}

		public void Subtract(IncomeSummary.Source src, int amount)
		{
			totals[(int)src] -= amount;
			_total -= amount;
		}

		public void Clear()
		{
			// Zeroes all 10 slots and then the total.
			for (int i = 0; i < (int)IncomeSummary.Source.Max; i++)
			{
				totals[i] = 0;
			}
			_total = 0;
		}		
	}
}
