/*
 * Loads edicts from the XML/Edicts resource into a static list, turning each Edict element into an
 * object holding its effects, cancel effects, requirements and the names of edicts it cancels.
 * Each edict takes Cost and Upkeep from its Cost effects once parsing ends. Static helpers then
 * scan the loaded list to find whether a player can reach a given era through an edict, and how
 * many techs that still takes. Nested Effect objects parse their own attributes and give display
 * text and sign checks for the screen.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public class Edict : SerializeByID
	{

		/// <summary>
		/// One typed effect with a numeric Value; Turns and PerTurn stay at default values when
		/// their attributes are missing.
		/// </summary>
		public class Effect
		{
			public readonly EdictEffectType EffectType;
			public readonly string ScreenName;
			public readonly float Value;
			public readonly int Turns;
			public readonly bool PerTurn;
			/// <summary>
			/// Attributes may come in any order, so ScreenName is chosen only after the loop, once
			/// both Type and Value are known. An unknown attribute is reported and skipped, whereas
			/// an unrecognised Type name makes Enum.Parse throw.
			/// </summary>
			public Effect(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Type":
							EffectType = (EdictEffectType)System.Enum.Parse(typeof(EdictEffectType), xa.value);
							break;

						case "Value":
							Value = XmlHelper.ParseFloat(xa.value);
							break;

						case "Turns":
							Turns = int.Parse(xa.value);
							break;

						case "PerTurn":
							PerTurn = XmlHelper.ParseYesNoBool(xa.value);
							break;

						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Edict Effect");
							break;
					}
				}
				if (EffectType == EdictEffectType.AddLeader)
				{
					// For AddLeader, Value picks the leader kind: 1 and 2 get their own text keys,
					// and any other value gets the generic one.
					if (Value == 1)
					{
						ScreenName = TextManager.Translate("EFF Add General");
					}
					else if (Value == 2)
					{
						ScreenName = TextManager.Translate("EFF Add Admin");
					}
					else
					{
						ScreenName = TextManager.Translate("EFF Add Leader");
					}
				}
				else
				{
					ScreenName = TextManager.Translate("EFF " + EffectType.ToString());
				}
			}
			/// <summary>
			/// Cost and unrest count as bad when 0 or above, and food production and militia
			/// availability are multipliers, bad below 1. Example: Cost 5 is negative, and
			/// FoodProduction 0.8 is negative.
			/// </summary>
			public bool NegativeEffect
			{
				get
				{
					switch (EffectType)
					{
						case EdictEffectType.Cost:
						case EdictEffectType.PeasantUnrest:
						case EdictEffectType.NobleUnrest:
							return Value >= 0;

						case EdictEffectType.FoodProduction:
						case EdictEffectType.MilitiaAvailability:
							return Value < 1;

						default:
							return Value < 0;
					}
				}
			}
			/// <summary>
			/// AddLeader never takes effect at once, and MilitiaAvailability does not once its
			/// multiplier is above 1; every other case falls through to true.
			/// </summary>
			public bool ImmediateEffect()
			{
				switch (EffectType)
				{
					case EdictEffectType.AddLeader:
						return false;

					case EdictEffectType.MilitiaAvailability:
						if (Value > 1)
						{
							return false;
						}
						break;
				}
				return true;
			}

			/// <summary>
			/// Multipliers print with an "x" prefix and fixed decimals, and MilitiaSkill scales by
			/// 100, so 0.25 shows as "+25%". Income is truncated by the int cast, so 12.7 shows as
			/// 12. The default case signs the number: 3 gives "+3", -2 gives "-2" and 0 gives "0".
			/// </summary>
			public string GetFormattedValue()
			{
				switch (EffectType)
				{
					case EdictEffectType.FoodProduction:
					case EdictEffectType.Trade:
					case EdictEffectType.MilitiaAvailability:
					case EdictEffectType.TaxCollection:
						return string.Format("x {0:F} ", Value);

					case EdictEffectType.PeasantUnrest:
					case EdictEffectType.NobleUnrest:
						if (Value > 1)
						{
							return string.Format("{0:+#;-#;1}%", Value);
						}
						else
						{
							return string.Format("{0:+#.##;-#.##;1}%", Value);
						}

					case EdictEffectType.CollectAgricultureTax:
					case EdictEffectType.SpecialPopulationTax:
						return string.Format("{0}, ", Value) + TextManager.Translate("EFF Per Person");

					case EdictEffectType.Cost:
						return string.Format("{0}", Value);

					case EdictEffectType.MilitiaSkill:
						return string.Format("{0:+#;-#;1}%", Value * 100);

					case EdictEffectType.Income:
					case EdictEffectType.ImmediateIncome:
						return string.Format("{0}", (int)Value);

					case EdictEffectType.AddLeader:
					case EdictEffectType.AdvanceEra:
					case EdictEffectType.Recruitment:
						return "";

					default:
						return string.Format("{0:+#;-#;0}", Value);
				}
			}
		}

		//In data
		public int Index;
		/// <summary>
		/// Filled from the text keys "ED &lt;ID&gt;" and "ED &lt;ID&gt; Desc" after ReadData has
		/// set the ID.
		/// </summary>
		public string ScreenName;
		public string Description;
		public TechEdictArea Area;

		public bool MayBeCancellled = true;

		public int NumTurns;
		public List<Effect> Effects = new List<Effect>();
		public List<Effect> CancelEffects = new List<Effect>();
		public Requirements Requirements;
		public Requirements StaticRequirements;

		public List<string> CancelsEdicts = new List<string>();

		//derived
		public int Cost;
		public int Upkeep;

		// titles

		public string LeaderTitle;

		private Edict(Irrelevant.Assets.Scripts.Data_Management.IXMLNode xr, int index)
		{
			// Runs on every construction, so GetFromID is registered again for each edict that is
			// read.
			SerializeByID.SetSerializtionData(typeof(Edict), "Edict", GetFromID);
			Index = index;
			StaticRequirements = new Requirements();
			Requirements = new Requirements();
			// Must come before the Translate calls, because ID is only set while reading
			// attributes.
			ReadData(xr);
			ScreenName = TextManager.Translate("ED " + ID);
			Description = TextManager.Translate("ED " + ID + " Desc");
			Cost = 0;
			// A Cost effect without PerTurn sets Cost, and one with PerTurn sets Upkeep, with the
			// value truncated. Example: Cost 50 and per-turn Cost 5 give Cost 50 and Upkeep 5;
			// when an edict has several of one kind, the last one wins.
			foreach (Effect eff in this.Effects)
			{
				//Edict effects
				if (eff.EffectType == EdictEffectType.Cost)
				{
					if (!eff.PerTurn)
					{
						Cost = (int)eff.Value;
					}
					if (eff.PerTurn)
					{
						Upkeep = (int)eff.Value;
					}
				}
			}
		}

		/// <summary>
		/// Index of each edict equals its position here, because ReadTopLevelElement passes
		/// Edicts.Count before adding.
		/// </summary>
		public static List<Edict> Edicts = new List<Edict>(100);
		public static void LoadData()
		{
			LoadDataFromResource("XML/Edicts");
		}
		/// <summary>
		/// Appends to Edicts without clearing it, so the logged count includes any edicts read
		/// earlier.
		/// </summary>
		public static bool LoadDataFromResource(string resourceName)
		{
			bool ret = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
			if (ret)
			{
				MyDebug.Info("Progress", "Read " + Edicts.Count + " Edicts");
			}
			return ret;
		}
		public static Edict GetFromID(string id)
		{
			// Returns the first edict with a matching ID, or null when none match.
			return Edicts.Find(x => x.ID == id);
		}

		/// <summary>
		/// True as soon as any edict whose AdvanceEra value equals newEra has both its static and
		/// its regular requirements met. Edicts failing either check are skipped.
		/// </summary>
		public static bool PlayerCanAdvanceEraWithEdict(Player p, int newEra)
		{
			foreach (Edict edict in Edicts)
			{
				if (edict.Effects.Exists(x => x.EffectType == EdictEffectType.AdvanceEra && x.Value == newEra))
				{
					if (!edict.StaticRequirements.Met(p))
					{
						continue;
					}
					else if (edict.Requirements.Met(p))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns requiredNumber from the first RequireNumTechs entry of the first edict that
		/// matches and passes its static requirements. A matching edict without such an entry lets
		/// the scan go on, and 0 comes back if nothing is found.
		/// </summary>
		public static int GetNumItemsNeededToAdvanceToEra(Player p, int newEra)
		{
			foreach (Edict edict in Edicts)
			{
				if (edict.Effects.Exists(x => x.EffectType == EdictEffectType.AdvanceEra && x.Value == newEra))
				{
					if (!edict.StaticRequirements.Met(p))
					{
						continue;
					}
					else
					{
						var rnt = edict.Requirements.Find(x => x is RequireNumTechs) as RequireNumTechs;
						if (rnt != null)
						{
							return rnt.requiredNumber;
						}
					}
				}
			}
			return 0;
		}
		/// <summary>
		/// Each tech whose Era is at least newEra - 1 counts toward the total. Example: 6 needed
		/// for era 3 with four techs of era 2 or later leaves 2, and the result is never below 0.
		/// </summary>
		public static int GetNumItemsStillNeededToAdvanceToEra(Player p, int newEra)
		{
			int num = GetNumItemsNeededToAdvanceToEra(p, newEra);
			foreach (var r in p.TechManager.Tech)
			{
				if (r.Item.Era >= newEra - 1)
				{
					--num;
				}
			}
			if (num < 0)
			{
				num = 0;
			}
			return num;
		}

		/// <summary>
		/// True when every effect is immediate, which includes an edict with no effects.
		/// </summary>
		public bool AllEffectsImmediate()
		{
			bool flag = Effects.Exists(x => !x.ImmediateEffect());
			return !flag;
		}

		private static bool ReadTopLevelElement(Irrelevant.Assets.Scripts.Data_Management.IXMLNode node)
		{
			// Any element other than Edict returns false and adds nothing.
			bool ret = false;
			switch (node.value)
			{
				case "Edict":
					var e = new Edict(node, Edicts.Count);
					Edicts.Add(e);
					ret = true;
					break;
			}
			return ret;
		}
		/// <summary>
		/// Attributes are read first, then child elements. The unexpected-attribute message uses
		/// whatever ID has been read so far.
		/// </summary>
		private void ReadData(Irrelevant.Assets.Scripts.Data_Management.IXMLNode xr)
		{
			foreach (XMLAttribute xa in xr.Attributes)
			{
				switch (xa.name)
				{
					case "ID":
						ID = xa.value;
						break;

					case "Area":
						Area = (TechEdictArea)System.Enum.Parse(typeof(TechEdictArea), xa.value);
						break;

					case "NumTurns":
						NumTurns = int.Parse(xa.value);
						break;

					case "MayBeCancelled":
						// Parsed with bool.Parse, unlike Effect's PerTurn, which goes through
						// ParseYesNoBool.
						MayBeCancellled = bool.Parse(xa.value);
						break;

					case "LeaderTitle":
						LeaderTitle = xa.value;
						break;

					default:
						XmlErrorHelper.UnexpectedAttribute(xa, "Edict " + ID);
						break;
				}
			}
			XmlHelper.ReadXmlElements(xr, ReadEdictElements);
		}

		/// <summary>
		/// Requirements and StaticRequirements are filled in place on the objects the constructor
		/// made. Unrecognised element names return false.
		/// </summary>
		private bool ReadEdictElements(Irrelevant.Assets.Scripts.Data_Management.IXMLNode node)
		{
			bool ret = false;
			switch (node.value)
			{
				case "Effect":
					Effects.Add(new Effect(node));
					ret = true;
					break;

				case "CancelEffect":
					CancelEffects.Add(new Effect(node));
					ret = true;
					break;

				case "Requirements":
					this.Requirements.ReadXMLElement(node);
					ret = true;
					break;

				case "StaticRequirements":
					StaticRequirements.ReadXMLElement(node);
					ret = true;
					break;

				case "CancelsEdict":
					string name = XmlHelper.GetAttributeValue(node, "Name");
					CancelsEdicts.Add(name);
					ret = true;
					break;
			}
			return ret;
		}
	}
}
