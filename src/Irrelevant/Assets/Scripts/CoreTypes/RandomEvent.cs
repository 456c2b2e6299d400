using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// An event that may strike a settlement at the start of a turn, read from XML/RandomEvents:
	/// &lt;Event ID= Chance= [Positive=] [Picture=]&gt; with Effect Type= Value= Turns= children,
	/// optional Requirements, and Tech ID= Chance= children that multiply the chance for players
	/// who have that technology.
	/// </summary>
	public class RandomEvent : SerializeByID
	{
		public class Effect
		{
			public EventEffectType Type;
			public float Value;
			public int Turns;
		}

		public static List<RandomEvent> Events = new List<RandomEvent>();

		public string ScreenName;
		/// <summary>
		/// Chance per settlement and turn, 0 to 1.
		/// </summary>
		public float Chance;
		public bool Positive;
		public string Picture = "OE_Event_Default_01";
		public List<Effect> Effects = new List<Effect>();
		public Requirements Requirements = new Requirements();
		public Dictionary<Technology, float> TechChanceMultipliers = new Dictionary<Technology, float>();

		private RandomEvent(IXMLNode xr)
		{
			SetSerializtionData(typeof(RandomEvent), "RandomEvent", GetFromID);
			foreach (XMLAttribute xa in xr.Attributes)
			{
				switch (xa.name)
				{
					case "ID": ID = xa.value; break;
					case "Chance": Chance = XmlHelper.ParseFloat(xa.value); break;
					case "Positive": Positive = XmlHelper.ParseYesNoBool(xa.value); break;
					case "Picture": Picture = xa.value; break;
					default: XmlErrorHelper.UnexpectedAttribute(xa, "Random Event " + ID); break;
				}
			}
			XmlHelper.ReadXmlElements(xr, ReadEventElement);
			ScreenName = TextManager.Translate("EV " + ID);
		}

		public static void ReadData()
		{
			if (XmlHelper.ReadXmlResource("XML/RandomEvents", ReadTopLevelElement))
			{
				MyDebug.Info("Progress", "Read " + Events.Count + " Random Events");
			}
		}

		public static RandomEvent GetFromID(string id)
		{
			return Events.Find(x => x.ID == id);
		}

		private static bool ReadTopLevelElement(IXMLNode node)
		{
			if (node.value != "Event") return false;
			Events.Add(new RandomEvent(node));
			return true;
		}

		private bool ReadEventElement(IXMLNode node)
		{
			switch (node.value)
			{
				case "Effect":
					// Enum.Parse and int.Parse throw on bad values, which aborts the file.
					Effects.Add(new Effect
					{
						Type = (EventEffectType)System.Enum.Parse(typeof(EventEffectType), XmlHelper.GetAttributeValue(node, "Type")),
						Value = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(node, "Value")),
						Turns = int.Parse(XmlHelper.GetAttributeValue(node, "Turns"))
					});
					return true;

				case "Requirements":
					Requirements.ReadXMLElement(node);
					return true;

				case "Tech":
					string techID = XmlHelper.GetAttributeValue(node, "ID");
					Technology tech = Technology.GetItem(techID);
					if (tech == null)
						XmlErrorHelper.UnknownReference(techID, "Technology", "Random Event " + ID);
					else
						TechChanceMultipliers[tech] = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(node, "Chance"));
					return true;
			}
			return false;
		}

		public static void RegisterCommands()
		{
			CommandManager.AddCommand("DoEvent", "Make a random event happen in a settlement\nUsage DoEvent EventID SettlementName", ComDoEvent);
		}

		private static bool ComDoEvent(string args, out string msg)
		{
			int space = args.IndexOf(' ');
			RandomEvent ev = space == -1 ? null : GetFromID(args.Substring(0, space));
			Settlement set = ev == null ? null : Settlement.FindFromName(args.Substring(space + 1).Trim());
			if (set == null)
			{
				msg = "Usage DoEvent EventID SettlementName";
				return false;
			}
			ev.Happen(set);
			ListDisplay.UpdateMessagesIfPlayerTurn();
			msg = ev.ScreenName + " in " + set.Name;
			return true;
		}

		/// <summary>
		/// Rolls every event for every settlement whose owner meets its requirements.
		/// </summary>
		public static void DoEventsForTurn()
		{
			foreach (Settlement set in new List<Settlement>(Settlement.Settlements))
			{
				foreach (RandomEvent ev in Events)
				{
					if (ev.Requirements.Met(set.Owner, set) && GameController.GameRandom.NextFloat() < ev.GetChance(set.Owner))
					{
						ev.Happen(set);
					}
				}
			}
		}

		public float GetChance(Player p)
		{
			float chance = Chance;
			foreach (KeyValuePair<Technology, float> tm in TechChanceMultipliers)
			{
				if (p.TechManager.HasTechnology(tm.Key)) chance *= tm.Value;
			}
			return chance;
		}

		/// <summary>
		/// Adds the event's effects to the settlement (the Global effects to every settlement of its
		/// owner) and tells a local human owner; other local humans who know the owner get it as
		/// news of another faction.
		/// </summary>
		public void Happen(Settlement set)
		{
			MyDebug.Info("Events", ID + " at " + set.Name);
			foreach (Effect eff in Effects)
			{
				if (eff.Type == EventEffectType.GlobalPeasantUnrest || eff.Type == EventEffectType.GlobalNobleUnrest)
				{
					EventEffectType local = eff.Type == EventEffectType.GlobalPeasantUnrest ? EventEffectType.PeasantUnrest : EventEffectType.NobleUnrest;
					foreach (Settlement s in Settlement.Settlements.FindAll(x => x.Owner == set.Owner))
						s.AddEventEffect(new EventEffectRecord(this, local, eff.Value, eff.Turns));
				}
				else
				{
					set.AddEventEffect(new EventEffectRecord(this, eff.Type, eff.Value, eff.Turns));
				}
			}
			string text = TextManager.Translate("EV " + ID + " Msg");
			if (set.Owner.IsLocalHuman)
			{
				set.Owner.AddMessage(Positive ? (EventMessage)new PositiveEventMessage(ScreenName, set.Square, ScreenName, text, Picture)
					: new DisaasterMessageBase(ScreenName, set.Square, ScreenName, text, Picture));
			}
			foreach (Player p in Player.Players)
			{
				if (p != set.Owner && p.IsLocalHuman && p.Relations.Known(set.Owner))
					p.AddMessage(new OtherFactionEventMessage(ScreenName, ScreenName, text, set.Square, Picture, set.Owner));
			}
		}

		/// <summary>
		/// One line per event whose chance the technology changes, or the empty string.
		/// </summary>
		public static string GetTechEffectsDescription(Technology tech)
		{
			var lines = new List<string>();
			foreach (RandomEvent ev in Events)
			{
				float mult;
				if (ev.TechChanceMultipliers.TryGetValue(tech, out mult))
					lines.Add(TextManager.TranslateFormatted("EV Tech Chance", ev.ScreenName, UnityEngine.Mathf.RoundToInt((mult - 1f) * 100f)));
			}
			return string.Join("\n", lines.ToArray());
		}
	}
}
