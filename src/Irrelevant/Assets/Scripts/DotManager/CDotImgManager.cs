/*
 * Builds and stores dot lists keyed by texture name. GetDotFromImage scans a texture for non-black
 * pixels and files each one as a dot under its colour in a DotColorDict. SaveDotToFile writes all
 * stored lists as text, and Load rebuilds the dictionary from such a text asset under Resources.
 * Each texture section starts with a "TEXNAME:" header. While loading, an "RGB:" line sets the
 * colour for the "row col" lines that follow it.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DotInfo;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.DotManager
{
	public static class CDotImgManager
	{
		/// <summary>
		/// True by default; when false, every coloured pixel becomes a dot.
		/// </summary>
		public static bool m_skipAdjacent;

		private static Dictionary<string, DotColorDict> m_dotDict;

		public static Dictionary<string, DotColorDict> dotDict => m_dotDict;

		static CDotImgManager()
		{
			m_skipAdjacent = true;
			m_dotDict = new Dictionary<string, DotColorDict>();
		}

		private static bool IsValidFormat(Texture2D tex)
		{
			TextureFormat format = tex.format;
			// Textures in any other format are logged and ignored before any GetPixel call.
			if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.BGRA32 || format == TextureFormat.RGB24 || format == TextureFormat.DXT1 || format == TextureFormat.DXT5 || format == TextureFormat.ATF_RGB_DXT1)
			{
				return true;
			}
			return false;
		}

		public static void GetDotFromImage(Texture2D tex, string texname)
		{
			if (tex == null || string.IsNullOrEmpty(texname))
			{
				return;
			}
			if (!IsValidFormat(tex))
			{
				Debug.LogError("[CDotImgManager] GetDotFromImage() - Invalid texture format: " + tex.format);
				return;
			}
			// Removing first lets a texture be scanned again, since Dictionary.Add throws on an
			// existing key.
			RemoveDotList(texname);
			DotColorDict dotColorDict = new DotColorDict(tex.width, tex.height);
			m_dotDict.Add(texname, dotColorDict);
			int width = tex.width;
			int height = tex.height;
			bool[,] coloured = new bool[width, height];
			// Columns are the outer loop, so each pixel's left and lower neighbours have already
			// been visited when it is tested.
			for (int i = 0; i < width; i++)
			{
				for (int j = 0; j < height; j++)
				{
					Color pixel = tex.GetPixel(i, j);
					// Unity compares colours on all four channels, so only opaque black is skipped
					// and transparent black counts as coloured.
					if (!(pixel != Color.black))
					{
						continue;
					}
					bool keep = true;
					// With skipping on, a pixel is dropped when the pixel to its left or below is
					// coloured, so a run of coloured pixels yields one dot.
					if (m_skipAdjacent)
					{
						keep &= (i == 0 || (i > 0 && !coloured[i - 1, j]));
						keep &= (j == 0 || (j > 0 && !coloured[i, j - 1]));
					}
					// A pixel is marked even when dropped, so the chain continues. In a vertical
					// run (3,5), (3,6), (3,7) only (3,5) becomes a dot, and (4,5) beside it is
					// dropped as well.
					coloured[i, j] = true;
					if (keep)
					{
						CDot cDot = new CDot();
						cDot.row = i;
						cDot.col = j;
						dotColorDict.Add(pixel, cDot);
					}
				}
			}
		}

		public static void RemoveDotList(string texname)
		{
			if (m_dotDict.ContainsKey(texname))
			{
				m_dotDict.Remove(texname);
			}
		}

		public static void ClearDotDict()
		{
			m_dotDict.Clear();
		}

		public static void SaveDotToFile(string filepath)
		{
			if (m_dotDict == null || m_dotDict.Count == 0)
			{
				return;
			}
			StreamWriter streamWriter = File.CreateText(filepath);
			foreach (KeyValuePair<string, DotColorDict> entry in m_dotDict)
			{
				DotColorDict dotColorDict = entry.Value;
				// Header "TEXNAME: name width height" with sizes truncated to whole numbers;
				// DotColorDict.Write supplies the section body.
				streamWriter.WriteLine("TEXNAME: " + entry.Key + " " + (int)dotColorDict.texSize.x + " " + (int)dotColorDict.texSize.y);
				entry.Value.Write(streamWriter);
			}
			streamWriter.Close();
		}

		public static void Load(string filePath)
		{
			if (m_dotDict == null)
			{
				Debug.LogWarning("[DotInfo] CDotImgManager: m_dotDict is null.");
				return;
			}
			// Existing entries are discarded before loading, even when the asset then fails to
			// load.
			m_dotDict.Clear();
			TextAsset textAsset = Resources.Load(filePath, typeof(TextAsset)) as TextAsset;
			if (textAsset == null)
			{
				Debug.LogWarning("[DotInfo] CDotImgManager: Invalid file path. " + filePath);
				return;
			}
			StringReader stringReader = new StringReader(textAsset.text);
			DotColorDict dotColorDict = null;
			char[] separator = new char[2]
			{
				' ',
				'\t'
			};
			Color col = new Color(0f, 0f, 0f, 0f);
			float channelScale = 1f / 255f;
			int lineNumber = 0;
			string line;
			while ((line = stringReader.ReadLine()) != null)
			{
				lineNumber++;
				line = line.Trim();
				if (line == string.Empty)
				{
					continue;
				}
				// Tags are found with Contains, so a tag anywhere on a line selects its branch.
				// "TEXNAME: map 512 256" creates texture "map" of size 512 by 256, and later dots
				// go into it. A repeated texture name throws from Dictionary.Add. Splitting on a
				// single space or tab means doubled separators give empty fields, which fail to
				// parse.
				if (line.Contains("TEXNAME:"))
				{
					line = DotInfoTag.RemoveTag("TEXNAME:", line).TrimStart(new char[0]);
					string[] headerFields = line.Split(separator);
					if (!string.IsNullOrEmpty(headerFields[0]))
					{
						float x = float.Parse(headerFields[1]);
						float y = float.Parse(headerFields[2]);
						dotColorDict = new DotColorDict(x, y);
						m_dotDict.Add(headerFields[0], dotColorDict);
					}
					continue;
				}
				if (line.Contains("RGB:"))
				{
					MyDebug.Assert(dotColorDict != null, "DotInfo", "CDotImgManager: Error parsing dot data at line " + lineNumber + ". Invalid file format.");
					line = DotInfoTag.RemoveTag("RGB:", line).TrimStart(new char[0]);
					if (!string.IsNullOrEmpty(line))
					{
						string[] rgbFields = line.Split(separator);
						// Channels are scaled by 1/255 and clamped, so "RGB: 255 128 0" gives (1,
						// about 0.502, 0) and values above 255 stay at 1. Alpha 1 marks that a
						// colour has been read, since it starts at 0.
						col.r = Mathf.Clamp01((float)int.Parse(rgbFields[0]) * channelScale);
						col.g = Mathf.Clamp01((float)int.Parse(rgbFields[1]) * channelScale);
						col.b = Mathf.Clamp01((float)int.Parse(rgbFields[2]) * channelScale);
						col.a = 1f;
					}
					continue;
				}
				if (line.Contains("COLOR:"))
				{
					// COLOR and NUMDOT lines carry nothing this loader uses.
					continue;
				}
				if (line.Contains("NUMDOT:"))
				{
					continue;
				}
				// The assert only records a warning and parsing continues. Each dot copies the
				// current colour value, so a later RGB line does not change dots already read.
				MyDebug.Assert(dotColorDict != null && col.a != 0f, "DotInfo", "CDotImgManager: Error parsing dot data at line " + lineNumber + ". Invalid file format.");
				string[] dotFields = line.Split(separator);
				CDot cDot = new CDot();
				cDot.color = col;
				cDot.row = int.Parse(dotFields[0]);
				cDot.col = int.Parse(dotFields[1]);
				dotColorDict.Add(col, cDot);
			}
		}
	}
}
