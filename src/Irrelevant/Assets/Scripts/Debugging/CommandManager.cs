/*
 * Runs a text command console. The static constructor fills comList through RegisterCommands,
 * which adds the built-in commands here and asks other game systems to register their own.
 * ProcessCommand finds the registered name that prefixes the input, cuts it off, and hands the
 * remaining argument text to that command's handler. The handler's reply is left in m_msg for the
 * caller to show. Each public TryRead helper parses one leading argument and, on success, removes
 * it from the ref string, so a handler can call them in turn to consume its arguments left to
 * right.
 */
using Irrelevant.Assets.Scripts.ArtTest;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.Steamwork.NET;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	public class CommandManager
	{
		/// <summary>
		/// Registered commands in registration order; ProcessCommand scans the whole list on every
		/// call.
		/// </summary>
		public static List<CCommand> comList;
		/// <summary>
		/// Reply text of the last ProcessCommand call, written directly by the chosen handler
		/// through its out parameter.
		/// </summary>
		public static string m_msg;
		public static string m_msg2;

		static CommandManager()
		{
			// The list must exist before RegisterCommands runs, because each AddCommand call
			// appends to it.
			comList = new List<CCommand>();
			m_msg = string.Empty;
			m_msg2 = string.Empty;
			RegisterCommands();
		}

		/// <summary>
		/// Names are not checked for duplicates. When two entries share a name, ProcessCommand
		/// keeps the earlier one, because it only replaces a match with a strictly longer name.
		/// </summary>
		public static void AddCommand(string cmdname, string help, ConsoleCommandMethod func)
		{
			CCommand command = new CCommand
			{
				Method = func,
				m_helpmsg = help,
				comname = cmdname
			};
			comList.Add(command);
		}

		private static void RegisterCommands()
		{
			AddCommand("Help", string.Empty, ComHelp);
			AddCommand("SetSeason", "Help: SetSeason seasonname", ComSeasonType);
			AddCommand("CountWords", "Help: CountWords", ComCountWords);
			AddCommand("EnableVideoCapture", "Enables video capture. Capture is started/stopped with F12 key.\nOptionally specify sequence name as argument eg EnableVideoCapture MyFrameSequence\nTurn off wiht EnableVideoCapture Off", ComEnableVideoCapture);
			AddCommand("ExportNamesAsCSV", "Export place and person names as csv file", ComExportNamesAsCSV);
			SettlementTestCommands.RegisterCommands();
			PlayerSettings.RegisterCommands();
			EnvironmentPosManager.RegisterCommands();
			PlayerTestCommands.RegisterCommands();
			RandomEvent.RegisterCommands();
			MapEncounterInstance.RegisterCommands();
			SteamHelper.RegisterCommands();
		}

		/// <summary>
		/// Picks the longest registered name the input starts with, so "SetSeason Winter" chooses
		/// SetSeason over a shorter name such as "Set" and passes "Winter" as the arguments.
		/// Matching is case-sensitive and needs no space after the name, so "SetSeasonWinter" also
		/// yields "Winter". Returns the handler's result, or false when nothing matches or the
		/// handler throws.
		/// </summary>
		public static bool ProcessCommand(string cmd)
		{
			CCommand cCommand = null;
			for (int i = 0; i < comList.Count; i++)
			{
				string comname = comList[i].comname;
				if (cmd.StartsWith(comname) && (cCommand == null || comname.Length > cCommand.comname.Length))
				{
					cCommand = comList[i];
				}
			}
			if (cCommand == null)
			{
				m_msg = "Unknown Command";
				return false;
			}
			cmd = cmd.Substring(cCommand.comname.Length).Trim();
			// A lone "?" after the name shows the command's help instead of running it.
			if (cmd == "?")
			{
				m_msg = cCommand.m_helpmsg;
				return true;
			}
			// Any exception from a handler becomes a "Failed" reply followed by the help text, so
			// a bad argument does not escape to the console.
			try
			{
				return cCommand.Method(cmd, out m_msg);
			}
			catch
			{
				m_msg = "Failed\n" + cCommand.m_helpmsg;
				return false;
			}
		}

		private static bool ComHelp(string cmd, out string msg)
		{
			msg = "Select a command from the command box then type in whatever paramaters are needed.\n";
			msg = msg + "and press return. ";
			msg = msg + "Or just type in a command.\n";
			msg = msg + "Type the name of the command followed by a ? for help.";
			msg += "\nTo enter parameters either type them directly, or select from the combo boxes on the right";
			return true;
		}

		/// <summary>
		/// Parses the argument as a player index and assigns it to the SettlementAtMouse component
		/// on the "Main Camera" object. A non-numeric argument throws inside the try and returns
		/// false, as does an index that is not below the player count.
		/// </summary>
		private static bool SelectPlayer(string cmd)
		{
			try
			{
				int playerNumber = int.Parse(cmd);
				GameObject gameObject = GameObject.Find("Main Camera");
				if (gameObject == null)
				{
					MyDebug.Error("Resources", "Can't find gameObject");
					return false;
				}
				SettlementAtMouse settlementAtMouse = gameObject.GetComponent("SettlementAtMouse") as SettlementAtMouse;
				if (settlementAtMouse == null)
				{
					MyDebug.Error("Resources", "Can't find Script");
					return false;
				}
				if (playerNumber >= Player.Players.Count)
				{
					return false;
				}
				settlementAtMouse.PlayerNumber = playerNumber;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Accepts only an exact, case-sensitive name of the first four SeasonType values;
		/// otherwise the reply lists those names and the season is left unchanged.
		/// </summary>
		private static bool ComSeasonType(string cmd, out string msg)
		{
			int seasonCount = 4;
			bool knownSeason = false;
			for (int i = 0; i < seasonCount; i++)
			{
				if (cmd == ((SeasonType)(0 + i)).ToString())
				{
					knownSeason = true;
					break;
				}
			}
			if (!knownSeason)
			{
				msg = "Unknown season. Use one of:";
				for (int j = 0; j < 4; j++)
				{
					if (j != 4)
					{
						msg = msg + " " + (SeasonType)j;
					}
				}
				return false;
			}
			SeasonType seasonType = (SeasonType)Enum.Parse(typeof(SeasonType), cmd, true);
			GameWorldController.ChangeSeason(seasonType);
			msg = "Success";
			return true;
		}

		private static bool ComCountWords(string cmd, out string msg)
		{
			int wordCount = StringDB.CountWords();
			msg = "Total Word Count = " + wordCount;
			return true;
		}

		private static bool ComEnableVideoCapture(string args, out string msg)
		{
			bool enable = true;
			// Only "off", in any letter case, disables capture; any other argument, including
			// none, enables it.
			if (args.Trim().ToLower() == "off")
			{
				enable = false;
			}
			FrameCapture frameCapture = UnityEngine.Object.FindObjectOfType<FrameCapture>();
			frameCapture.enabled = enable;
			if (enable)
			{
				// A non-empty argument becomes the frame sequence name, e.g. "EnableVideoCapture
				// MyFrames" sets seqName to "MyFrames". With no argument the existing name is
				// kept.
				if (!string.IsNullOrEmpty(args))
				{
					frameCapture.seqName = args.Trim();
				}
				msg = "Video capture enabled. Use key F12 to start and stop recording";
				return true;
			}
			msg = "Video capture disabled";
			return true;
		}

		/// <summary>
		/// Writes two files into the save game folder, replacing any earlier copies. The first
		/// holds every place name from each NameSet. The second lists each PersonalNameSet under a
		/// "Culture : Family Names" or "Culture : Given Names" heading. Each name goes on its own
		/// line followed by a comma.
		/// </summary>
		private static bool ComExportNamesAsCSV(string args, out string msg)
		{
			string placeNamesPath = Path.Combine(PathConfigManager.SaveGameFolder, "Place Names.csv");
			string personalNamesPath = Path.Combine(PathConfigManager.SaveGameFolder, "Personal Names.csv");
			FileStream fileStream = File.Create(placeNamesPath);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			foreach (NameSet set in NameSet.Sets)
			{
				List<string> names = set.GetNames();
				foreach (string placeName in names)
				{
					streamWriter.WriteLine(placeName + ",");
				}
			}
			streamWriter.Close();
			fileStream.Close();
			FileStream personalNamesStream = File.Create(personalNamesPath);
			if (personalNamesStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter personalNamesWriter = new StreamWriter(personalNamesStream);
			foreach (PersonalNameSet personalNameSet in PersonalNameSet.Sets)
			{
				if (personalNameSet.Type == PersonalNameSet.NameType.Family)
				{
					personalNamesWriter.WriteLine(personalNameSet.Culture + " : Family Names");
				}
				else
				{
					personalNamesWriter.WriteLine(personalNameSet.Culture + " : Given Names");
				}
				foreach (string name in personalNameSet.names)
				{
					personalNamesWriter.WriteLine(name + ",");
				}
			}
			personalNamesWriter.Close();
			personalNamesStream.Close();
			msg = "Saved in save game folder as Personal Names.csv and Place Names.csv";
			return true;
		}

		/// <summary>
		/// Reads the first space-delimited word as a boolean, accepting true/on and false/off in
		/// any case; e.g. "On 5" gives true and leaves "5". Any other word returns false with args
		/// unchanged, and a leading space makes the word empty, so it fails too.
		/// </summary>
		public static bool TryReadBool(ref string args, out bool value)
		{
			value = false;
			string word = args;
			int spaceIndex = args.IndexOf(' ');
			if (spaceIndex != -1)
			{
				word = args.Substring(0, spaceIndex);
			}
			word = word.ToLower();
			if (word == "true")
			{
				value = true;
			}
			else if (word == "false")
			{
				value = false;
			}
			else if (word == "on")
			{
				value = true;
			}
			else
			{
				if (!(word == "off"))
				{
					return false;
				}
				value = false;
			}
			args = args.Substring(word.Length).Trim();
			return true;
		}

		/// <summary>
		/// Tests every prefix of args that ends before a space, then the whole string, and keeps
		/// the last one that names a building, so multi-word IDs are found. Each candidate starts
		/// at index 0, since start only moves the space search. For "Great Hall 3" it tests
		/// "Great", "Great Hall" and "Great Hall 3"; if only "Great Hall" is an ID, args becomes
		/// "3".
		/// </summary>
		public static bool TryReadBuildingName(ref string args, out BuildingType bt)
		{
			int start = 0;
			bt = null;
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string prefix = (spaceIndex != -1) ? args.Substring(0, spaceIndex) : args;
				BuildingType buildingType = BuildingType.IDToType(prefix);
				if (buildingType != null)
				{
					bt = buildingType;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (bt == null)
			{
				return false;
			}
			// Removes as many leading characters as the matched ID is long, then trims.
			args = args.Substring(bt.ID.Length).Trim();
			return true;
		}

		/// <summary>
		/// Uses the same longest-prefix scan as TryReadBuildingName, looking names up with
		/// Technology.GetItem.
		/// </summary>
		public static bool TryReadTechName(ref string args, out Technology tech)
		{
			int start = 0;
			tech = null;
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string name = (spaceIndex != -1) ? args.Substring(0, spaceIndex) : args;
				Technology technology = Technology.GetItem(name);
				if (technology != null)
				{
					tech = technology;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (tech == null)
			{
				return false;
			}
			args = args.Substring(tech.ID.Length).Trim();
			return true;
		}

		/// <summary>
		/// Longest-prefix scan over faction full names, falling back to short names; matchedShortName records
		/// which form matched last so the right length is removed from args.
		/// </summary>
		public static bool TryReadPlayerName(ref string args, out Player player)
		{
			int start = 0;
			player = null;
			bool matchedShortName = false;
			// Example with full name "Red River", short name "Red" and input "Red River 4". "Red"
			// matches the short name, so the flag is true. "Red River" matches the full name, so
			// the flag becomes false. "Red River 4" matches nothing, so the flag stays false, and
			// 9 characters are cut to leave "4".
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string prefix = (spaceIndex != -1) ? args.Substring(0, spaceIndex) : args;
				Player playerFromFullName = GetPlayerFromFullName(prefix);
				if (playerFromFullName == null)
				{
					playerFromFullName = GetPlayerFromShortName(prefix);
					if (playerFromFullName != null)
					{
						matchedShortName = true;
					}
				}
				else
				{
					matchedShortName = false;
				}
				if (playerFromFullName != null)
				{
					player = playerFromFullName;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (player == null)
			{
				return false;
			}
			if (matchedShortName)
			{
				args = args.Substring(player.Faction.ShortName.Length).Trim();
			}
			else
			{
				args = args.Substring(player.Faction.FullName.Length).Trim();
			}
			return true;
		}

		/// <summary>
		/// List.Find returns the first player whose faction full name equals the text exactly, or
		/// null.
		/// </summary>
		private static Player GetPlayerFromFullName(string name)
		{
			return Player.Players.Find((Player x) => x.Faction.FullName == name);
		}

		private static Player GetPlayerFromShortName(string name)
		{
			return Player.Players.Find((Player x) => x.Faction.ShortName == name);
		}

		/// <summary>
		/// Takes the longest run of digits at the start of the trimmed text, allowing a minus only
		/// as the first character. So "-42 abc" gives -42 and leaves "abc", and "12abc" gives 12
		/// and leaves "abc". A lone "-", no digits, or a number beyond int range fails TryParse and
		/// returns false with args unchanged.
		/// </summary>
		public static bool TryReadInt(ref string args, out int value)
		{
			value = 0;
			string trimmed = args.Trim();
			int pos = 0;
			List<char> digits = new List<char>();
			while (pos < trimmed.Length)
			{
				char c = trimmed[pos];
				if (!char.IsDigit(c) && (pos != 0 || c != '-'))
				{
					break;
				}
				digits.Add(c);
				pos++;
			}
			string s = new string(digits.ToArray());
			if (!int.TryParse(s, out value))
			{
				return false;
			}
			// digits.Count is measured on the trimmed text but cut from args, so this relies on args
			// having no leading whitespace.
			args = args.Substring(digits.Count).Trim();
			return true;
		}

		/// <summary>
		/// Reads three integers R G B, 0 to 255; on failure args is unchanged.
		/// </summary>
		public static bool TryReadColor(ref string args, out Color value)
		{
			value = Color.black;
			string remaining = args;
			int r, g, b;
			if (!TryReadInt(ref remaining, out r) || !TryReadInt(ref remaining, out g) || !TryReadInt(ref remaining, out b))
			{
				return false;
			}
			// Components are not range-checked, so 510 gives 2.0 and -255 gives -1.0; "255 128 0"
			// gives (1, about 0.502, 0).
			value = new Color(r / 255f, g / 255f, b / 255f);
			args = remaining;
			return true;
		}
	}
}
