/*
 * Groups CDot entries by color, keeping the texture size alongside, and writes each color's dots
 * as a block of text. DotTableEntry has no members.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using System.IO;
using Irrelevant.Assets.Scripts;

namespace Irrelevant.Assets.Scripts.DotInfo {
	public class DotTableEntry {
	}

	public class DotColorDict {
		Vector2 m_texSize = Vector2.zero;
		Dictionary<Color, List<CDot>> m_dict = new Dictionary<Color, List<CDot>>();

		public DotColorDict(float texWidth, float texHeight) {
			m_texSize.x = texWidth;
			m_texSize.y = texHeight;
		}

		public Vector2 texSize {
			get { return m_texSize; }
		}

		/// <summary>
		/// Returns null with a warning for an unknown color, instead of throwing as a Dictionary
		/// lookup would.
		/// </summary>
		public List<CDot> this[Color color] {
			get {
				List<CDot> list = null;

				if (m_dict.ContainsKey(color)) {
					list = m_dict[color];
				} else {
					Debug.LogWarning("[DotInfo] DotDict: Color code is invalid");
				}

				return list;
			}
		}
	

		/// <summary>
		/// The first dot added for a color creates that color's list.
		/// </summary>
		public void Add(Color color, CDot dot) {
			List<CDot> list = null;

			if (m_dict.ContainsKey(color)) {
				list = m_dict[color];
			} else {
				list = new List<CDot>();
				m_dict.Add(color, list);
			}

			list.Add(dot);
		}

		public bool ContainsKey(Color color) {
			return m_dict.ContainsKey(color);
		}

		/// <summary>
		/// Copies the keys into a new list in the dictionary's enumeration order, so changing the
		/// returned list leaves the dictionary unchanged.
		/// </summary>
		public List<Color> GetKeyList() {
			List<Color> list = new List<Color>();

			foreach (Color color in m_dict.Keys) {
				list.Add(color);
			}

			return list;
		}

		/// <summary>
		/// The inner lists are the dictionary's own lists, so changes to them show up in later
		/// lookups and in Write.
		/// </summary>
		public List<List<CDot>> GetValueList() {
			List<List<CDot>> list = new List<List<CDot>>();

			foreach (List<CDot> value in m_dict.Values) {
				list.Add(value);
			}

			return list;
		}

		/// <summary>
		/// Writes the dot info using the given StreamWriter.
		/// 
		/// Format:
		/// RGB: 123 64 66
		/// COLOR: #00000
		/// NUMDOT: 5
		/// </summary>
		/// <param name="writer"></param>
		public void Write(StreamWriter writer) {
			foreach (KeyValuePair<Color, List<CDot>> pair in m_dict) {
				List<CDot> list = pair.Value;
				// Colors with no dots are left out of the output.
				if (list.Count == 0) { continue; }

				Color color = pair.Key;

				// Each channel is scaled to 0–255 and truncated, e.g. 0.5 becomes 127.
				writer.WriteLine("RGB: " + (int)(color.r * 255) + " " + (int)(color.g * 255) + " " + (int)(color.b * 255));
				writer.WriteLine("COLOR: " + color.RGBToHex());
				writer.WriteLine("NUMDOT: " + list.Count);

				foreach (CDot dot in list) {
					// One line per dot, row then column. A blank line closes each color's block.
					writer.WriteLine(dot.row + " " + dot.col);
				}
				writer.WriteLine();
			}
		}
	}
}
