/*
 * One dot's colour and pixel position; row holds x and col holds y.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.DotInfo
{
	public class CDot
	{
		public Color color;

		public int row;

		public int col;
	}
}
