/*
 * Loads, holds and saves the setup for one game scenario: rules, map choice, preset map resources,
 * extras and factions. LoadFromSimpleName searches several places for the XML and reads the text
 * through ReadDataFromFile or ReadDataFromResource. It then hands the text to ReadDataFromString,
 * which parses it and runs the private constructor: defaults first, then element-by-element
 * reading, then the translated name lookup. The result is kept in the static Current and passed to
 * ObjectEditor. At game start, CreateAllFactions and CreateResources turn the data into players,
 * settlements, forces and resources. The Add methods edit the data, and Save writes it back in the
 * element layout the reader accepts, without a Description element.
 */
using System.IO;
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public class Scenario
	{
		/// <summary>
		/// Set by every LoadFromSimpleName call, including to null when loading fails, so a failed
		/// load also clears the previous scenario.
		/// </summary>
		public static Scenario Current;
		
		#region Fields

		/// <summary>
		/// Order matters: defaults create the lists that ReadData adds to, and GetNames runs last
		/// so its translations override the XML description. A Game element's ID attribute replaces
		/// the asset name before GetNames builds its lookup keys.
		/// </summary>
		private Scenario(IXMLNode xr, String assetName)
		{
			ID = assetName;// name is not stored in the xml. Instead it's the same as assetname
			SetDefaultData();
			ReadData(xr);
			GetNames();
		}

        /// <summary>
        /// Builds an empty scenario without XML; unlike the loading path, no translation lookup is
        /// done, so Name simply equals the given ID.
        /// </summary>
        public Scenario(String name)
        {
            this.ID = name;
            SetDefaultData();
            this.Name = name;
            this.Description = "No Description";
        }
		
		public String ID { get; private set; }
		
		public String Name { get; private set; }
		
		public String Description { get; private set; }
		
		public bool ShowSetupScreen { get; private set; }

        public bool Tutorial { get; private set; }
		
		public StartCameraLookAt CameraLookAt { get; private set; }

        public int MaxTurnForRandomBandits { get; private set; }

        public bool CanWinByDomination { get; private set; }
		
		public int TurnLimit { get; private set; }

        public float ResearchRate { get; private set; }
		
		/// <summary>
		/// True whenever no Map element supplied a FileName, because SetDefaultData leaves
		/// MapFileName null; WriteData uses this to choose between a RandomMap and a Map element.
		/// </summary>
		public bool RandomMap { get { return string.IsNullOrEmpty(MapFileName); } }

        /// <summary>
        /// MapWidth and MapHeight default to 100 and are read and written only through the
        /// RandomMap element.
        /// </summary>
        public int MapWidth { get; private set; }
		
		public int MapHeight { get; private set; }
		
		public String MapFileName { get; private set; }
		
		public bool RandomResources { get; private set; }
		
		/// <summary>
		/// Each pair holds a resource type and its square; entries come from MapResource elements
		/// or AddMapResource, and CreateResources places them.
		/// </summary>
		public List<Pair<MapResource,SPos>> PresetResources { get; private set; }
		
		public List<Extra> Extras { get; private set; }
		
		public List<Faction> Factions { get; private set; }

        /// <summary>
        /// Read only from the Map element and written only when the map is not random, so a
        /// random-map scenario saves without it.
        /// </summary>
        public String FactionSelectionImage = string.Empty;

		#endregion
				
		#region Operations

		/// <summary>
		/// Searches in order: the name as given, the default scenario folder, the old editor
		/// folder, and finally Unity Resources under "Scenarios/". For example, "Foo" becomes
		/// "Foo.xml" for the folder checks. Afterwards, path holds the location the editor should
		/// save to, not necessarily the place the data was read from.
		/// </summary>
		public static Scenario LoadFromSimpleName(string scenarioName)
        {
            Scenario rc = null;
			
			//First check if it is an absolute path, or a path to a xml file relative to the runpath
			string path = Path.ChangeExtension(scenarioName, "xml");
            MyDebug.Info("Progress", "Attempting to load " + path);
			if(File.Exists(scenarioName))
				rc = ReadDataFromFile(path);
			// Then try to load from default scenario folder
			else if(File.Exists(Path.Combine(PathConfigManager.DefaultScenarioFolder, path)))
			{
				path = Path.Combine(PathConfigManager.DefaultScenarioFolder, path);
				rc = ReadDataFromFile(path);
			}
			else if(File.Exists(Path.Combine(PathConfigManager.oldEditorDefaultScenarioFolder, path)))
			{
				string oldPath = Path.Combine(PathConfigManager.oldEditorDefaultScenarioFolder, path);
				rc = ReadDataFromFile(oldPath);
				// Reading came from the old editor folder, but path is repointed to the default
				// folder, so the editor saves there instead.
				path = Path.Combine(PathConfigManager.DefaultScenarioFolder, path);
			} 
			else 
			{
                // Resources.Load expects a path relative to a Resources folder and without an
                // extension, so the name is used unchanged here.
                path = "Scenarios/" + scenarioName;
                rc = ReadDataFromResource(path);
				path = Path.Combine(PathConfigManager.DefaultScenarioFolder, scenarioName);
				path = Path.ChangeExtension(path, "xml");
			}
            // Current and the editor are updated even when rc is null; only the faction count log
            // is skipped.
            Current = rc;
            if (rc != null)
            {
                MyDebug.Info("Progress", "Factions = " + rc.Factions.Count);
            }
            ObjectEditor.SetScenario(rc, path);
            return rc;
		}
		
		/// <summary>
		/// Any failure opening or reading the file is reported and returns null, and the reader is
		/// disposed in every case. The file name without extension becomes the scenario ID, so
		/// "Scenarios/Foo.xml" yields "Foo".
		/// </summary>
		public static Scenario ReadDataFromFile(String path){
			
			StreamReader sr = null;
			String data = null;
			try{
				sr = new StreamReader(path);
				data = sr.ReadToEnd();
			}
			catch {
				XmlErrorHelper.UnableToOpenResource(path);
				return null;
			}
			finally {
				if(sr != null)
					sr.Dispose();
			}
			
			// Registering the file before parsing lets later XML error reports name it.
			XmlErrorHelper.SetCurrentFile(path);
			string name = Path.GetFileNameWithoutExtension(path);
			return ReadDataFromString(name, data);
		}

        /// <summary>
        /// Unlike the file path, the whole resource name, folder included, is passed on as the ID:
        /// "Scenarios/Foo" stays "Scenarios/Foo", which then forms the translation keys in
        /// GetNames.
        /// </summary>
        public static Scenario ReadDataFromResource(String resourceName)
        {
            TextAsset ta = Resources.Load(resourceName, typeof(TextAsset)) as TextAsset;
            if (ta == null)
            {
                XmlErrorHelper.UnableToOpenResource(resourceName);
                return null;
            }
            XmlErrorHelper.SetCurrentFile(resourceName);
            return ReadDataFromString(resourceName, ta.text);
        }

        /// <summary>
        /// Works in two stages with separate reporting: a parse failure goes to XmlErrorHelper,
        /// while an exception while building the Scenario is logged and gives null. A single bad
        /// bool or int attribute therefore discards the whole scenario.
        /// </summary>
        public static Scenario ReadDataFromString(String name, String data)
        {
            XMLParser xm;
            try
            {
                xm = new XMLParser(data);
                xm.Parse();
            }
            catch (Exception exc)
            {
                XmlErrorHelper.Exception(exc, "Root Element");
                return null;
            }
            Scenario rc = null;
            try
            {
                rc = new Scenario(xm.XMLRootElement, name);
            }
            catch
            {
                MyDebug.Error("Scenerio", "Exception reading scenerio " + name);
            }
            return rc;
        }

        /// <summary>
        /// Returns false if opening or writing throws anything, and true otherwise; the writer is
        /// disposed in both cases.
        /// </summary>
        public bool Save(string path)
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(path);
                WriteData(sw);
              
            }
            catch
            {
                MyDebug.Error("Scenario", "Error saving scenario to file " + path);
                return false;
            }
            finally
            {
                if(sw != null)
                    sw.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Adds an extra at a float position directly, with no check on the name; ReadExtras, by
        /// contrast, drops nameless items.
        /// </summary>
        public void AddExtra(String name, float x, float y)
        {
            Extra ex = new Extra();
            ex.Name = name;
            ex.Pos = new Vector2(x, y);
            Extras.Add(ex);
        }

        /// <summary>
        /// Goes through GetOrCreateCustomFactionForPlayer, so a standard faction is replaced by a
        /// custom copy before the unit is added to it.
        /// </summary>
        public void AddUnit(Player p, SPos pos, GameUnit gu)
        {
            Faction f = GetOrCreateCustomFactionForPlayer(p);
            f.AddUnit(pos, gu);
        }

        public void AddMapResource(MapResource mr, SPos pos)
        {
            PresetResources.Add(new Pair<MapResource,SPos>(mr, pos));
        }

        public void AddSettlement(Player p, SPos pos, Settlement set)
        {
            Faction f = GetOrCreateCustomFactionForPlayer(p);
            f.AddSettlement(pos, set);
        }

        /// <summary>
        /// Order matters: every player must exist before InitAferAllPlayersCreated, and before
        /// relations are all made known when fog of war is off. Settlements and forces are created
        /// only after all players are set up. Food production hexes and unrest are updated last,
        /// once every settlement exists.
        /// </summary>
        internal static void CreateAllFactions(Scenario scenario, bool startup)
        {
            foreach (Faction f in scenario.Factions)
            {
                CreatePlayerForFaction(f);
            }
            EnsurePeasantRebelAndBanditFactions();
            foreach (Player p in Player.Players)
            {
                p.InitAferAllPlayersCreated();
            }

            if (PlayerSettings.Instance.fogOfWar == false)
            {
                foreach (Player player in Player.Players)
                {
                    player.Relations.MakeAllPlayersKnown();
                } 
            }

            foreach (Player p in Player.Players)
            {
                CreateItemsForPlayer(p);
            }
            foreach (Settlement set in Settlement.Settlements)
            {
                set.PopManager.UpdateFoodProductionHexes();
            }
            UnrestManager.UpdateAll();
        }

        /// <summary>
        /// Reuses an existing player whose faction has the same ID; otherwise it creates one seeded
        /// from GameRandom. A new player becomes active if its faction starts with any settlement
        /// or force. With neither, it is eliminated unless the faction is a bandit one, which is
        /// left as constructed. Starting technologies are added only if missing, so calling this
        /// again for the same player adds no duplicates.
        /// </summary>
        internal static void CreatePlayerForFaction(Faction f)
        {
            Player p = Player.Players.Find(x => x.Faction.ID == f.ID);
            if (p == null)
            {
                uint seed = GameController.GameRandom.Next();
                p = new Player(f, (int)seed);
                if (f.Settlements.Count > 0 || f.Forces.Count > 0)
                    p.SetActive();
                else
                    if(!f.IsBandit)
                    {
                        p.SetEliminated();
                    }
            }
            foreach (Technology t in f.StartingTech)
            {
                if (!p.TechManager.HasTechnology(t))
                {
                    p.TechManager.AddTechnology(t, TechManager.InventionRecord.InventionMethod.Start);
                }
            }
            p.Capabilities.AddList(f.Capabilities);
        }

        /// <summary>
        /// Builds the faction's settlements first, then its forces. The first settlement becomes
        /// the capital if the player has none yet. The area around each settlement is marked
        /// explored, and each name is marked used so generated names avoid it.
        /// </summary>
        internal static void CreateItemsForPlayer(Player player)
        {
            Faction f = player.Faction;
            foreach (Faction.FacSettlement fs in f.Settlements)
            {
                Settlement set = fs.Create(player);
                NameSet.MarkUsedIfName(set.Name);
                if (player.Capital == null)
                {
                    player.ChangeCapital(set);
                }
                player.Knowledge.SetExploredRegion(set.Square, SettlementRules.SettlementVisionRadius);
            }
            foreach (Faction.Force fu in f.Forces)
            {
                // A force whose Create returns null is skipped; otherwise the region around the
                // stack's last position is explored for the stack's own player, using its vision
                // radius.
                UnitStack stack = fu.Create(player);
                if (stack == null)
                    continue;
                stack.Player.Knowledge.SetExploredRegion(stack.LastMapPos, stack.GetVisionRadius());
            }
        }

        /// <summary>
        /// Only the first base faction flagged IsBandit gets a player, but every base faction
        /// flagged IsPeasantRebel does. Each check is skipped when any player of that kind already
        /// exists.
        /// </summary>
        internal static void EnsurePeasantRebelAndBanditFactions()
        {
            bool peasantRebelFound = Player.Players.Exists(x => x.Faction.IsBandit);
            if (peasantRebelFound == false)
            {
                Faction f = Faction.BaseFactions.Find(x => x.IsBandit);
                CreatePlayerForFaction(f);
            }
            peasantRebelFound = Player.Players.Exists(x => x.Faction.IsPeasantRebel);
            if (peasantRebelFound == false)
            {
                foreach (Faction f in Faction.BaseFactions)
                {
                    if (f.IsPeasantRebel)
                    {
                        CreatePlayerForFaction(f);
                    }
                }
            }
        }

        /// <summary>
        /// Preset resources are placed first, then random ones are generated if RandomResources is
        /// set.
        /// </summary>
        internal void CreateResources()
        {
            foreach (Pair<MapResource,SPos> pair in PresetResources)
            {
                MapResourceInstance.Add(pair.second, pair.first);
            }
            if (RandomResources)
                MapResourceInstance.GenerateRandom();
        }
		/// <summary>
		/// Non-element children such as text are skipped; an unknown element is reported but
		/// reading continues. Description takes the first text child, and GetNames may later
		/// replace it.
		/// </summary>
		private void ReadData(IXMLNode xr)
        {
			foreach (IXMLNode xn in xr.Children)
            {
                if (xn.type != XMLNodeType.Element)
                    continue;
				string s = xn.value;
                switch (s)
                {
                    case "Description" :
                        if(xn.Children != null){
							IXMLNode temp = xn.Children.Find(x => x.type == XMLNodeType.Text);
							if(temp != null)	
                            	Description = temp.value;
						}
                        break;
                    case "Game" : ReadGame(xn); break;
                    case "Rules": ReadRules(xn); break;
                    case "Map": ReadMap(xn); break;
                    case "MapResource" : ReadMapResource(xn); break;
                    case "RandomMap": ReadRandomMap(xn); break;
                    case "Extras": ReadExtras(xn); break;
                    case "StandardFaction" : ReadStandardFaction(xn); break;
                    case "CustomFaction" : ReadCustomFaction(xn); break;
                    default : XmlErrorHelper.UnexpectedElement(xn, "Scenario " + ID); break; 
                }
            }
        }

        /// <summary>
        /// An ID attribute overwrites the asset-derived ID, and later error labels and GetNames use
        /// the new value. bool.Parse accepts only true or false, ignoring case, and throws
        /// otherwise.
        /// </summary>
        private void ReadGame(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "ID": ID = xa.value; break;
                    case "ShowSetupScreen": ShowSetupScreen = bool.Parse(xa.value); break;
                    case "Tutorial": Tutorial = bool.Parse(xa.value); break;
                    default : XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/Game " + ID); break;
                }
            }
            // Only StartCameraLookAt is accepted inside Game; any other element is reported and
            // ignored.
            foreach (IXMLNode xn in xr.Children)
            {
                if (xn.type != XMLNodeType.Element)
                    continue;
                switch (xn.value)
                {
                    case "StartCameraLookAt": CameraLookAt = new StartCameraLookAt(xn); break;
                    default: XmlErrorHelper.UnexpectedElement(xn, "Scenario/Game " + ID); break;
                }
            }
        }

        /// <summary>
        /// Attributes left out keep the SetDefaultData values, for example a ResearchRate of 1.0
        /// and a TurnLimit of 999999.
        /// </summary>
        private void ReadRules(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "CanWinByDomination": CanWinByDomination = bool.Parse(xa.value); break;
                    case "TurnLimit": TurnLimit = int.Parse(xa.value); break;
                    case "ResearchRate": this.ResearchRate = XmlHelper.ParseFloat(xa.value); break;
                    case "MaxTurnForRandomBandits": MaxTurnForRandomBandits = int.Parse(xa.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/Rules " + ID); break;
                }
            }
        }

        /// <summary>
        /// Both Map and RandomMap set RandomResources, so whichever element comes later in the file
        /// decides it.
        /// </summary>
        private void ReadMap(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "FileName": MapFileName = xa.value; break;
                    case "RandomResources": RandomResources = bool.Parse(xa.value); break;
                    case "FactionSelectionImage": this.FactionSelectionImage = xa.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/Map " + ID); break;
                }
            }
        }

        private void ReadRandomMap(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Width": MapWidth = int.Parse(xa.value); break;
                    case "Height": MapHeight = int.Parse(xa.value); break;
                    case "RandomResources": RandomResources = bool.Parse(xa.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/RandomMap " + ID); break;
                }
            }
        }

        /// <summary>
        /// A missing X or Y stays 0. An unknown or missing Type gives a null resource, and the
        /// entry is dropped without a report here.
        /// </summary>
        private void ReadMapResource(IXMLNode xr)
        {
            int x = 0, y = 0;
            string typeID = string.Empty;
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch(xa.name)
                {
                    case "X": x = int.Parse(xa.value); break;
                    case "Y": y = int.Parse(xa.value); break;
                    case "Type": typeID = xa.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/MapResource " + ID); break;
                }
            }
            MapResource mr = MapResource.GetFromID(typeID);
            if (mr != null)
            {
                SPos pos = new SPos(x, y);
                PresetResources.Add(new Pair<MapResource, SPos>(mr, pos));
            }
        }

        /// <summary>
        /// The faction object that GetFromID returns is added as is;
        /// GetOrCreateCustomFactionForPlayer swaps it for a copy before it is edited. An unknown
        /// name is reported and skipped.
        /// </summary>
        private void ReadStandardFaction(IXMLNode xr)
        {
            foreach (XMLAttribute xa in xr.Attributes)
            {
                switch (xa.name)
                {
                    case "Name":
                        Faction f = Faction.GetFromID(xa.value);
                        if (f == null)
                        {
                            XmlErrorHelper.UnknownReference(xa.value, "Faction", "Scenario");
                        }
                        else
                        {
                            Factions.Add(f);
                        }
                        break;
                    default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario " + ID); break;
                }
            }
        }

        /// <summary>
        /// Every element child counts as an item, whatever its tag, with a position starting at
        /// (0,0). For example, an item with only x="5" ends at (5,0). Items without a name are
        /// dropped.
        /// </summary>
        private void ReadExtras(IXMLNode xr)
        {
            foreach(IXMLNode n in xr.Children)
            {
                if(n.type == XMLNodeType.Element)
                {
                    Extra extra = new Extra();
                    foreach (XMLAttribute xa in n.Attributes)
                    {
                        switch(xa.name)
                        {
                            case "Name": extra.Name = xa.value; break;
                            case "x": 
                                float x = XmlHelper.ParseFloat(xa.value);
                                extra.Pos = new Vector2(x, extra.Pos.y);
                                break;
                            case "y":
                                float y = XmlHelper.ParseFloat(xa.value);
                                extra.Pos = new Vector2(extra.Pos.x, y);
                                break;
                            default: XmlErrorHelper.UnexpectedAttribute(xa, "Scenario/Extras " + ID); break;
                        }
                    }
                    if (string.IsNullOrEmpty(extra.Name) == false)
                    {
                        Extras.Add(extra);
                    }
                }
            }
        }

        /// <summary>
        /// A custom faction whose constructor throws is reported and skipped, so one bad faction
        /// does not discard the whole scenario.
        /// </summary>
        private void ReadCustomFaction(IXMLNode xr)
        {
            Faction f = null;
            try
            {
                f = new Faction(xr);
            }
            catch (Exception exc)
            {
                XmlErrorHelper.Exception(exc, "Custom Faction");
            }
            if (f!=null)
            {
                Factions.Add(f);
            }
        }

        /// <summary>
        /// Looks up "&lt;ID&gt; SCName" and "&lt;ID&gt; SCDesc", e.g. "Foo SCName". Name falls back
        /// to the ID. A found description translation overrides the XML text, and "Description
        /// Missing" is used only when both are absent.
        /// </summary>
        private void GetNames()
        {
            Name = TextManager.TranslateNoError(ID + " SCName");
            if (Name == null)
                Name = ID;
            String s = TextManager.TranslateNoError(ID + " SCDesc");
            if (s != null)
                Description = s;
            if (Description == null)
                Description = "Description Missing";
        }

        /// <summary>
        /// Tutorial, RandomResources and MaxTurnForRandomBandits are not set here, so they stay
        /// false or 0 unless the XML supplies them.
        /// </summary>
        private void SetDefaultData()
        {
            ShowSetupScreen = true;
            CanWinByDomination = true;
            CameraLookAt = null;
            ResearchRate = 1.0f;
            TurnLimit = 999999;
            Extras = new List<Extra>();
            Factions = new List<Faction>();
            MapWidth = MapHeight = 100;
            PresetResources = new List<Pair<MapResource,SPos>>();
        }
		
		/// <summary>
		/// Writes Game, Rules, the map element, MapResource entries, Extras, then factions. Extras
		/// are written only when there are any.
		/// </summary>
		private void WriteData(StreamWriter sw)
        {
            XmlHelper.WriteHeader(sw, "Scenario", "OrientalEmpires", "OrientalEmpires Scenario.xsd");

            XmlHelper.OpenElement(sw, "Game");
            XmlHelper.WriteAttribute(sw, "ID", ID);
            XmlHelper.WriteAttribute(sw, "ShowSetupScreen", ShowSetupScreen);
            XmlHelper.WriteAttribute(sw, "Tutorial", Tutorial);
            XmlHelper.EndOpenElement(sw);
            if (CameraLookAt != null)
                CameraLookAt.WriteXml(sw);
            XmlHelper.CloseElement(sw, "Game");

            XmlHelper.OpenElement(sw, "Rules");
            XmlHelper.WriteAttribute(sw, "CanWinByDomination", this.CanWinByDomination);
            XmlHelper.WriteAttribute(sw, "TurnLimit", TurnLimit);
            XmlHelper.WriteAttribute(sw, "ResearchRate", ResearchRate);
            XmlHelper.WriteAttribute(sw, "MaxTurnForRandomBandits", MaxTurnForRandomBandits);
            XmlHelper.CloseElement(sw);

            // The width and height are saved only for random maps, while the file name and faction
            // selection image are saved only for file maps.
            if (RandomMap)
            {
                XmlHelper.OpenElement(sw, "RandomMap");
                XmlHelper.WriteAttribute(sw, "Width", this.MapWidth);
                XmlHelper.WriteAttribute(sw, "Height", this.MapHeight);
                XmlHelper.WriteAttribute(sw, "RandomResources", this.RandomResources);
                XmlHelper.CloseElement(sw);
            }
            else
            {
                XmlHelper.OpenElement(sw, "Map");
                XmlHelper.WriteAttribute(sw, "FileName", MapFileName);
                XmlHelper.WriteAttribute(sw, "RandomResources", RandomResources);
                XmlHelper.WriteAttribute(sw, "FactionSelectionImage", this.FactionSelectionImage);
                XmlHelper.CloseElement(sw);
            }

            foreach (Pair<MapResource, SPos> pair in PresetResources)
            {
                XmlHelper.OpenElement(sw, "MapResource");
                XmlHelper.WriteAttribute(sw, "Type", pair.first.ID);
                XmlHelper.WriteAttribute(sw, "X", pair.second.X);
                XmlHelper.WriteAttribute(sw, "Y", pair.second.Y);
                XmlHelper.CloseElement(sw);
            }

            if (Extras.Count > 0)
            {
                XmlHelper.OpenElementLine(sw, "Extras");
                {
                    foreach (Extra extra in Extras)
                    {
                        XmlHelper.OpenElement(sw, "Item");
                        XmlHelper.WriteAttribute(sw, "Name", extra.Name);
                        XmlHelper.WriteAttribute(sw, "x", extra.Pos.x);
                        XmlHelper.WriteAttribute(sw, "y", extra.Pos.y);
                        XmlHelper.CloseElement(sw);
                    }
                }
                XmlHelper.CloseElement(sw, "Extras");
            }

            // Standard factions are saved by ID alone, and standard bandit or peasant rebel
            // factions are left out, since CreateAllFactions adds those at start. Custom factions
            // write their full definition.
            foreach (Faction f in Factions)
            {
                if (f.Standard)
                {
                    if (!((f.IsPeasantRebel) || (f.IsBandit)))
                    {
                        XmlHelper.OpenElement(sw, "StandardFaction");
                        XmlHelper.WriteAttribute(sw, "Name", f.ID);
                        XmlHelper.CloseElement(sw);
                    }
                }
                else
                    f.WriteCustomFaction(sw, "CustomFaction");
            }

            XmlHelper.CloseElement(sw, "Scenario");
        }

        /// <summary>
        /// Finds the scenario faction for the player: the player's own faction instance if listed,
        /// else one whose BasedOn is the player's faction ID, else the player's faction, which is
        /// then added. If the result is standard, a new Faction built from the player's faction
        /// replaces it at the same list index. That keeps the order of Factions, and later edits
        /// change the copy, not the standard faction.
        /// </summary>
        private Faction GetOrCreateCustomFactionForPlayer(Player p)
        {
            Faction f = null;
            if (Factions.Contains(p.Faction))
            {
                f = p.Faction;
            }
            else
            {
                f = Factions.Find(x => x.BasedOn == p.Faction.ID);
                if (f == null)
                {
                    Factions.Add(p.Faction);
                    f = p.Faction;
                }
            }
            if (f.Standard)
            {
                Faction f2 = new Faction(p.Faction, p.Faction.ID);
                int index = Factions.IndexOf(f);
                Factions[index] = f2;
                f = f2;
            }
            return f; 
        }

		#endregion

		#region SubClasses

		/// <summary>
		/// A named item placed at a float position, read from Extras and written back as Item
		/// elements.
		/// </summary>
		public class Extra
		{
			public String Name;
			public Vector2 Pos;
		}
		
		/// <summary>
		/// The starting camera target square, distance and facing, read from and written to a
		/// StartCameraLookAt element.
		/// </summary>
		public class StartCameraLookAt
		{
			public SPos TargetSquare;
			public float Distance;
			public float Facing;
			
			public StartCameraLookAt(IXMLNode xr)
			{
				int x = int.Parse(XmlHelper.GetAttributeValue(xr, "X"));
                int y = int.Parse(XmlHelper.GetAttributeValue(xr, "Y"));
                TargetSquare = new SPos(x, y);
				// All four attributes go through int.Parse, so a fractional value such as "12.5"
				// throws and aborts reading the scenario.
				Distance = int.Parse(XmlHelper.GetAttributeValue(xr, "Dist"));
				Facing = int.Parse(XmlHelper.GetAttributeValue(xr, "Facing"));
			}
			
			public void WriteXml(StreamWriter sw)
            {
                XmlHelper.OpenElement(sw, "StartCameraLookAt");
                XmlHelper.WriteAttribute(sw, "X", TargetSquare.X);
                XmlHelper.WriteAttribute(sw, "Y", TargetSquare.Y);
                // The casts truncate, so a Distance of 12.7 is saved as 12 and matches the integer
                // form the constructor reads.
                XmlHelper.WriteAttribute(sw, "Dist", (int)Distance);
                XmlHelper.WriteAttribute(sw, "Facing", (int)Facing);
                XmlHelper.CloseElement(sw);
			}
		}

		#endregion
	}
}
