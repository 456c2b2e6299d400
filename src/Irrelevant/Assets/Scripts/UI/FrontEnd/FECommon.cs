/*
 * Loads five front-end UI panels on first use and switches their visibility. Both public methods
 * call Init when the flag is false. Init loads each panel through CreateHUD.LoadAndAttachPanel at
 * its own anchor and keeps it in a static field, so later calls only change which panels are
 * active.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
	public static class FECommon
	{
		/// <summary>
		/// Init sets this only after LoadPrefabs returns, so the panels are loaded and attached
		/// once.
		/// </summary>
		private static bool initialized = false;
		
		private static GameObject centerBG = null;
		private static GameObject rightGradient = null;
		private static GameObject leftGradient = null;
		private static GameObject topBorder = null;
		private static GameObject bottomBorder = null;
		
		public static void EnablePanels( bool toggle )
		{
			if ( !initialized )
			{
				Init();
			}
			NGUITools.SetActive( centerBG, toggle );
			NGUITools.SetActive( rightGradient, toggle );
			NGUITools.SetActive( leftGradient, toggle );
			NGUITools.SetActive( topBorder, toggle );
			NGUITools.SetActive( bottomBorder, toggle );
		}
		
		public static void EnablePanelsExceptBackground( bool toggle )
		{
			if ( !initialized )
			{
				Init();
			}
			// The center background and both side gradients are hidden whatever toggle is; only
			// the top and bottom borders follow it.
			NGUITools.SetActive( centerBG, false );
			NGUITools.SetActive( rightGradient, false );
			NGUITools.SetActive( leftGradient, false );
			NGUITools.SetActive( topBorder, toggle );
			NGUITools.SetActive( bottomBorder, toggle );
		}
		
		private static void Init()
		{
			LoadPrefabs();
			initialized = true;
		}
		
		private static void LoadPrefabs()
		{
			string toLoad = "UI/Panels/UI_FrontEnd/Panel_CenterFE_BG";
			centerBG = CreateHUD.LoadAndAttachPanel( toLoad, CreateHUD.anchor_CC );
			
			toLoad = "UI/Panels/UI_FrontEnd/Panel_RightFE_BlackGradient";
			rightGradient = CreateHUD.LoadAndAttachPanel( toLoad, CreateHUD.anchor_MR );
			
			toLoad = "UI/Panels/UI_FrontEnd/Panel_LeftFE_BlackGradient";
			leftGradient = CreateHUD.LoadAndAttachPanel( toLoad, CreateHUD.anchor_ML );
			
			toLoad = "UI/Panels/UI_FrontEnd/Panel_TopFE_Border";
			topBorder = CreateHUD.LoadAndAttachPanel( toLoad, CreateHUD.anchor_TC );
			
			toLoad = "UI/Panels/UI_FrontEnd/Panel_BottomFE_Border";
			bottomBorder = CreateHUD.LoadAndAttachPanel( toLoad, CreateHUD.anchor_BC );
		}
	}
}
