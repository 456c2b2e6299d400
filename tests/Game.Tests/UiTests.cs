using System.Reflection;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class UiTests
	{
		[Fact]
		public void ClickMessageReachesTheEventListenerHandler()
		{
			var button = new GameObject("Button");
			GameObject clicked = null;
			button.Get().onClick += go => clicked = go;

			// NGUI delivers a click as the message OnClick sent to the object's components.
			typeof(EventListenerEx).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(EventListenerEx.Get(button), null);

			Assert.Same(button, clicked);
		}
	}
}
