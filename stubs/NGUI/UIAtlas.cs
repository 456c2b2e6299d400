// Stand-in for NGUI's UIAtlas: the list of sprites of one atlas texture and its material.
using System.Collections.Generic;
using UnityEngine;

public partial class UIAtlas : MonoBehaviour
{
	public List<UISpriteData> spriteList = new List<UISpriteData>();

	[field: SerializeField] public Material spriteMaterial { get; set; }

	/// <summary>Null when the atlas has no sprite of that name.</summary>
	public UISpriteData GetSprite(string name)
	{
		if (string.IsNullOrEmpty(name)) return null;
		return spriteList.Find(s => s.name == name);
	}
}
