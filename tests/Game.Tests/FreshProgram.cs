using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Game.Tests
{
	/// <summary>
	/// A new run of the program for one test: the game, its stand-ins, the example and these tests
	/// loaded afresh, so every static starts as a new process has it. The game sets up its HUD and
	/// screens once in a program's life (CreateHUD, CityCommon... keep an initialized flag, pools
	/// of scene objects and hooks on UIManager's events); UnityHost.Reset destroys the scene's
	/// objects but not those statics, so a second start in one process works on destroyed objects.
	/// Json.NET and the BinaryFormatter are loaded afresh too: both keep the game's types by name for
	/// the whole process, so a second run would read its saves and animation paks as the first run's types.
	/// </summary>
	sealed class FreshProgram : AssemblyLoadContext
	{
		static readonly string[] Own = { "Game", "Stubs", "Example", "Game.Tests", "Newtonsoft.Json", "System.Runtime.Serialization.Formatters" };
		static readonly string Folder = Path.GetDirectoryName(typeof(FreshProgram).Assembly.Location);

		internal FreshProgram() : base("Fresh program") { }

		protected override Assembly Load(AssemblyName name)
		{
			return Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(Folder, name.Name + ".dll")) : null;
		}

		/// <summary>Runs a static method of these tests, taking no arguments, in a new run of the program.</summary>
		public static void Run(Type type, string method)
		{
			var program = new FreshProgram();
			using (program.EnterContextualReflection())
			{
				Type copy = program.LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName);
				try
				{
					copy.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
				}
				catch (TargetInvocationException e)
				{
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
			}
		}
	}
}
