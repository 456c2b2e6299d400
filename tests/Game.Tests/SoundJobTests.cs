using System.Linq;
using System.Threading.Tasks;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>Music and UI sounds, in the started game (nothing is heard; the sets and sources are set).</summary>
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

		static AudioSource Music()
		{
			return Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>()
				.Single(s => s.gameObject.name.StartsWith("Music") && s.enabled && s.isPlaying);
		}

		[Fact]
		public void TheMusicMovesOnAndChangesWithTheScreenAndEveryClickPlaysASound() { FreshProgram.Run(typeof(SoundJobTests), nameof(MusicAndClicks)); }

		static void MusicAndClicks()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Assert.Equal("OpenningMenu", SoundManager.CurrentMusicSet.Name);
			// A track (of a blank clip's second) ends and the set's next one starts.
			AudioClip track = Music().clip;
			Playing.Frames(45);
			Assert.NotSame(track, Music().clip);

			// Each click takes a source from the pool, and each finished sound gives it back.
			for (int i = 0; i < 60; i++)
			{
				int playing = PlayingUISounds();
				UICamera.Notify(Playing.Shown(i % 2 == 0 ? "Image Button Options" : "Image Button Back"), "OnClick", null);
				Assert.True(PlayingUISounds() > playing, "click " + i);
				Playing.Frames(30);
			}

			Playing.Click("Image Button Single Player");
			Playing.Click("Image Button GrandCampaign");
			Playing.Click("Image Button PlayGame");
			Hud.UntilPlayerTurn();
			Assert.Equal("Ambient", SoundManager.CurrentMusicSet.Name);
			Assert.True(PlayerSettings.Instance.fogOfWar);
			Assert.DoesNotContain(MyDebug.m_EffList.Concat(MyDebug.m_WarnList).SelectMany(l => l), e => e.m_area == "Sound");
		}

		[Fact]
		public void ThePlayersTurnPlaysTheAmbientSetAndAClickPlaysItsSoundUnlessMuted() => game.Run(() =>
		{
			Assert.Equal("Ambient", SoundManager.CurrentMusicSet.Name);
			Assert.Contains(Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>(),
				s => s.gameObject.name.StartsWith("Music") && s.enabled && s.isPlaying && s.clip != null);

			int playing = PlayingUISounds();
			UICamera.Notify(GameObject.Find("Image Button Diplomacy"), "OnClick", null);
			Assert.Equal(playing + 1, PlayingUISounds());
			Hud.Frames(30);
			Hud.Click("Image Button Tick");

			Hud.Key(KeyCode.F11);
			playing = PlayingUISounds();
			UICamera.Notify(GameObject.Find("Image Button Diplomacy"), "OnClick", null);
			Assert.Equal(playing, PlayingUISounds());
			Hud.Frames(30);
			Hud.Click("Image Button Tick");
			Hud.Key(KeyCode.F11);
		});

		[Fact]
		public void AMusicSetThatListsOneTrackTwicePlaysItAgainWhenItEnds() => game.Run(() =>
		{
			// A set whose tracks are all one file: when the track ends, the next pick can only be that file.
			var xml = new XMLParser("<Sounds><MusicSet Name=\"Twice\"><Track File=\"Music/Ambient\"/><Track File=\"Music/Ambient\"/></MusicSet></Sounds>");
			xml.Parse();
			MusicSet.ReadData(xml.XMLRootElement.Children.First(n => n.value == "MusicSet"));
			SoundManager.StartMusicSet("Twice", false);

			// Frames past the track's end (a blank clip's second), on a task so that a pick that never ends fails the test.
			Task frames = Task.Run(() => Hud.Frames(90));
			Assert.True(frames.Wait(System.TimeSpan.FromSeconds(60)), "the frame that picks the next track never ended");
			Assert.Equal("Twice", SoundManager.CurrentMusicSet.Name);
			Assert.NotNull(Music().clip);

			SoundManager.StartMusicSet("Ambient", false);
			Hud.Frames(30);
		});

		[Fact]
		public void AnEffectPlayedOnASourceThatLoopedBeforeEndsAndGivesTheSourceBack() => game.Run(() =>
		{
			int playing = PlayingUISounds();
			// An ambient loop as AmbientLoopPlayer plays it, stopped: its source goes back to the pool and is the next one taken.
			SoundManager.SoundInstance loop = SoundManager.Play2D(Sound2D.Get("AmbientUnexplored").ResourceName, true, 0);
			loop.Stop();
			Sound2D.PlaySFX("BattleBegins");
			Assert.Equal(playing + 1, PlayingUISounds());

			Hud.Frames(60);
			Assert.Equal(playing, PlayingUISounds());
		});
	}
}
