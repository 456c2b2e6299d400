using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class UiTests
	{
		[Fact]
		public void ClickReachesTheEventListenerHandler()
		{
			var button = new GameObject("Button");
			GameObject clicked = null;
			button.Get().onClick += go => clicked = go;

			UICamera.Notify(button, "OnClick", null);

			Assert.Same(button, clicked);
		}
	}
}
