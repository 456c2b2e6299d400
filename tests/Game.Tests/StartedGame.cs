using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Game.Tests
{
	/// <summary>
	/// The game started as the example starts it (the scene, then two seconds of frames at 30 a
	/// second, and more until the player's turn has come), in a load context of its own: the game,
	/// the stand-ins, the example and these tests are loaded again there, so every static starts
	/// over, as in a new run of the program. The game keeps
	/// statics for a whole run (the HUD is built once, banners are pooled), so a second start over the
	/// same statics would find them built for the first scene's objects. A test class takes one as its
	/// fixture and runs its test bodies in it with <see cref="Run"/>.
	/// </summary>
	public sealed class StartedGame
	{
		/// <summary>The errors and exceptions logged in this run (read from a body run in it).</summary>
		public static readonly List<string> Errors = new List<string>();

		readonly FreshProgram context = new FreshProgram();
		readonly Module tests;

		public StartedGame()
		{
			tests = context.LoadFromAssemblyName(typeof(StartedGame).Assembly.GetName()).ManifestModule;
			Run(Start);
		}

		static void Start()
		{
			UnityHost.Logged += (text, type) =>
			{
				if (type == LogType.Error || type == LogType.Exception) Errors.Add(text);
			};
			UnityHost.Reset();
			Hud.StartGame();
		}

		/// <summary>Runs <paramref name="body"/> (a method of these tests, or a lambda that captures nothing) in this run.</summary>
		public void Run(Action body)
		{
			MethodBase method = tests.ResolveMethod(body.Method.MetadataToken);
			using (context.EnterContextualReflection())
			{
				try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null); }
				catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			}
		}
	}
}
