using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
	/// <summary>
	/// Finds the NGUI atlases by name: the ones the UI already uses, else the atlas prefabs in
	/// Resources/UI/Atlases. Each atlas is looked up once.
	/// </summary>
	static class AtlasAndFontHelper
	{
		private static readonly Dictionary<string, UIAtlas> atlases = new Dictionary<string, UIAtlas>();

		/// <summary>
		/// Takes note of the atlases of every sprite under uiRoot, so GetAtlas hands out the same
		/// ones. The atlases are the reference atlases that stand for both resolutions, so hd
		/// changes nothing here.
		/// </summary>
		public static void GetFontsAndAtlases(GameObject uiRoot, bool hd)
		{
			foreach (UISprite sprite in uiRoot.GetComponentsInChildren<UISprite>(true))
			{
				if (sprite.atlas != null)
				{
					atlases[sprite.atlas.name] = sprite.atlas;
				}
			}
		}

		/// <summary>
		/// Null if there is no atlas of that name.
		/// </summary>
		public static UIAtlas GetAtlas(string name)
		{
			UIAtlas atlas;
			if (!atlases.TryGetValue(name, out atlas))
			{
				GameObject prefab = Resources.Load("UI/Atlases/" + name) as GameObject;
				atlas = prefab != null ? prefab.GetComponent<UIAtlas>() : null;
				atlases[name] = atlas;
			}
			return atlas;
		}

		/// <summary>
		/// The sprite of this name from the first known atlas that has it, with that atlas; null
		/// and a null atlas if none has it.
		/// </summary>
		public static UISpriteData GetSprite(this string spriteName, out UIAtlas atlas)
		{
			foreach (UIAtlas a in atlases.Values)
			{
				UISpriteData sprite = a != null ? a.GetSprite(spriteName) : null;
				if (sprite != null)
				{
					atlas = a;
					return sprite;
				}
			}
			atlas = null;
			return null;
		}
	}
}
