// Stand-in for NGUI's UISprite: a widget showing one named sprite of an atlas.
using UnityEngine;

public partial class UISprite : UIBasicSprite
{
	[field: SerializeField] public UIAtlas atlas { get; set; }
	[field: SerializeField] public string spriteName { get; set; }

	/// <summary>The atlas entry of the sprite, or null.</summary>
	public UISpriteData GetAtlasSprite() { return atlas != null ? atlas.GetSprite(spriteName) : null; }

	/// <summary>A simple or filled sprite takes the size of its atlas entry, paddings included.</summary>
	public override void MakePixelPerfect()
	{
		UISpriteData sd = GetAtlasSprite();
		if (sd != null && (type == Type.Simple || type == Type.Filled))
		{
			width = sd.width + sd.paddingLeft + sd.paddingRight;
			height = sd.height + sd.paddingTop + sd.paddingBottom;
		}
		base.MakePixelPerfect();
	}
}
