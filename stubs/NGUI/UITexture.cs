// Stand-in for NGUI's UITexture: a widget showing a whole texture.
using UnityEngine;

public partial class UITexture : UIBasicSprite
{
	[field: SerializeField] public Texture mainTexture { get; set; }
	[field: SerializeField] public Material material { get; set; }

	/// <summary>The widget takes the size of its texture.</summary>
	public override void MakePixelPerfect()
	{
		Texture tex = mainTexture;
		if (tex != null)
		{
			width = tex.width;
			height = tex.height;
		}
		base.MakePixelPerfect();
	}
}
