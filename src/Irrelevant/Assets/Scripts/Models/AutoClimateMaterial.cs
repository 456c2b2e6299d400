/*
 * Builds climate-specific versions of one base material named in an XML node, and finds them again
 * later. The constructor reads the node's Material attribute and Override children, loads that
 * proxy material from Resources, and splits its path into name and folder parts. It then adds the
 * instance to a shared static list. CheckClimateMaterials searches that list for the instance
 * whose proxy is the given material and asks it for a climate version. GetClimateMaterial loads
 * each climate's material on first request and caches a plain and a seasonal copy.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Models
{
	class AutoClimateMaterial
	{
		/// <summary>
		/// Resources path of the proxy material; the constructor splits it into materialName,
		/// materialPath and materialClimateFolder.
		/// </summary>
		string materialPathAndName;
		string materialPath;
		string materialName;
		string materialClimateFolder;
		Material proxyMaterial;
		Material variableMaterial;
		Material nonVariableMaterial;

		/// <summary>
		/// Indexed by ClimateType.Index. GetClimateMaterial treats a non-null entry as the climate
		/// to use instead, and seasonalSettings at the same index then chooses the seasonal or
		/// plain copy.
		/// </summary>
		ClimateType[] overrides;
		bool[] seasonalSettings;

		/// <summary>
		/// Per-climate cache: column 0 holds the plain material and column 1 the seasonal copy.
		/// Both are filled together, so a null in column 0 means that climate is not loaded yet.
		/// </summary>
		Material[,] materials;

		public AutoClimateMaterial(IXMLNode node)
		{
			overrides = new ClimateType[ClimateType.Types.Count];
			seasonalSettings = new bool[ClimateType.Types.Count];
			materials = new Material[ClimateType.Types.Count, 2];

			foreach (XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Material":
					materialPathAndName = attr.value;
					break;
					default:
					XmlErrorHelper.UnexpectedAttribute(attr, "AutoClimateMaterial");
					break;
				}
			}

			foreach (IXMLNode el in node.Children)
			{
				if (el.type != XMLNodeType.Element)
					continue;
				switch(el.value)
				{
					case "Override":
					ReadOverride(el);
					break;
					default:
					XmlErrorHelper.UnexpectedElement(el, "AutoClimateMaterial");
					break;
				}
			}

			proxyMaterial = Resources.Load(materialPathAndName, typeof(Material)) as Material;
			if (proxyMaterial == null)
			{
				XmlErrorHelper.UnknownReference(materialPathAndName, "Material",
												"AutoClimateMaterial");
			}

			// Example: "Materials/Temperate/Rock" gives materialName "Rock", materialPath
			// "Materials/Temperate" and materialClimateFolder "Materials". The path needs at least
			// two '/' separators; otherwise LastIndexOf returns -1 and Substring(0, -1) throws.
			int index = materialPathAndName.LastIndexOf("/");
			materialName = materialPathAndName.Substring(index + 1);

			materialPath = materialPathAndName.Substring(0, index );

			index = materialPath.LastIndexOf("/");
			materialClimateFolder = materialPath.Substring(0, index);

			// Make non-Variable Material
			nonVariableMaterial = new Material(proxyMaterial);

			// Make Variable Material
			string textureFolder = materialPath.Replace("Materials", "Textures");
			variableMaterial = new Material(proxyMaterial);
			// The seasonal wrapper takes textures from the folder computed above, so
			// "Materials/Temperate" becomes "Textures/Temperate".
			SeasonalMaterial varSeasonal = new SeasonalMaterial(variableMaterial,
																textureFolder,
																"_MainTex");
			// Add to list of materials for override checking.
			autoMaterials.Add(this);
		}

		static List<AutoClimateMaterial> autoMaterials = new List<AutoClimateMaterial>();

		void ReadOverride(IXMLNode el)
		{
			ClimateType climate = null;
			ClimateType replacement = null;

			foreach (XMLAttribute attr in el.Attributes)
			{
				switch (attr.name)
				{
					case "Climate":
					climate = ClimateType.StringToType(attr.value);
					if (climate == null)
					{
						XmlErrorHelper.UnknownReference(attr.value, "Climate Type",
														"AutoClimateMaterial/Overrride");
					}

					break;

					case "UseClimate":
					replacement = ClimateType.StringToType(attr.value);
					if (replacement == null)
					{
						XmlErrorHelper.UnknownReference(attr.value, "Climate Type",
														"AutoClimateMaterial/Overrride");
					}
					break;
					case "Seasonal":
					break;

					default:
					XmlErrorHelper.UnexpectedAttribute(attr, "AutoClimateMaterial/Override");
					break;
				}
			}
		}

		/// <summary>
		/// Returns null both when m is no registered proxy and when the climate resolves to m
		/// itself. Callers therefore get a non-null result only when a different material should
		/// replace m.
		/// </summary>
		public static Material CheckClimateMaterials(Material m, ClimateType ct)
		{
			foreach (AutoClimateMaterial acm in autoMaterials)
			{
				if (m == acm.proxyMaterial)
				{
					Material x = acm.GetClimateMaterial(m, ct);
					if (x == m)
						return null;
					return x;
				}
			}
			return null;
		}

		Material GetClimateMaterial(Material m, ClimateType ct)
		{
			bool seasonal = true;

			if (overrides[ct.Index] != null)
			{
				seasonal = seasonalSettings[ct.Index];
				// Set Climate
				ct = overrides[ct.Index];
			}

			int index = ct.Index;
		
			// Example: a climate with FolderName "Arid" loads "Materials/Arid/Rock". If that is
			// missing, both slots fall back to the copies of the proxy made in the constructor.
			if (materials[index, 0] == null )
			{
				// Create the folder path	
				string mpath = materialClimateFolder + "/" + ct.FolderName + "/" + materialName;

				// Load Material
				Material temp = Resources.Load(mpath, typeof(Material)) as Material;
				if (temp == null)
				{
					materials[index, 1] = variableMaterial;
					materials[index, 0] = nonVariableMaterial;
				}
				else
				{
					// Store Non-Variable Material
					materials[index, 0] = temp;

					// Store Seasonal Material
					Material ntemp = new Material(temp);
					// With the example above, the seasonal copy reads its textures from
					// "Textures/Arid".
					string tpath = materialClimateFolder + "/" + ct.FolderName;
					// Convert Material Path to Texture Path
					tpath = tpath.Replace("Materials", "Textures");

					SeasonalMaterial tSeasonal = new SeasonalMaterial(ntemp, tpath, "_MainTex");
					materials[index, 1] = ntemp;
				}

			}
			// seasonal starts as true, so without an override the seasonal copy is returned.
			if (seasonal)
			{
				return materials[index, 1];
			}
			return materials[index, 0];
		}
	}
}
