using System.Linq;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>J35: music and UI sounds, in the started game (nothing is heard; the sets and sources are set).</summary>
	[Collection("Game")]
	public class SoundJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public SoundJobTests(StartedGame game)
		{
			this.game = game;
		}

		static int PlayingUISounds()
		{
			return Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>()
				.Count(s => s.gameObject.name == "Sound Instance" && s.enabled && s.isPlaying && s.clip != null);
		}

		[Fact]
		public void ThePlayersTurnPlaysTheAmbientSetAndAClickPlaysItsSoundUnlessMuted() => game.Run(() =>
		{
			Assert.Equal("Ambient", SoundManager.CurrentMusicSet.Name);
			Assert.Contains(Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>(),
				s => s.gameObject.name.StartsWith("Music") && s.enabled && s.isPlaying && s.clip != null);

			int playing = PlayingUISounds();
			Hud.Click("Image Button Diplomacy");
			Assert.Equal(playing + 1, PlayingUISounds());
			Hud.Click("Image Button Tick");

			Hud.Key(KeyCode.F11);
			playing = PlayingUISounds();
			Hud.Click("Image Button Diplomacy");
			Assert.Equal(playing, PlayingUISounds());
			Hud.Click("Image Button Tick");
			Hud.Key(KeyCode.F11);
		});
	}
}
