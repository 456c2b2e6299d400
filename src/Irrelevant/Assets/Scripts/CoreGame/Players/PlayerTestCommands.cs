/*
 * Registers debug console commands that change players directly: they grant money, technologies
 * and eras, force diplomatic states, switch human or AI control, show victory and defeat screens,
 * and repair character names in the current scenario. Each handler gets the rest of the typed text
 * and reads player, technology or number tokens from it through the CommandManager readers. It
 * reports back through an out message and a bool success flag. Treaties are built as one-item
 * negotiations that conclude at once, while war and peace go straight to the relations object. The
 * handlers are private, so RegisterCommands is their only route into the command table.
 */
using System;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// Holds no state of its own; every command acts on GameController, Player, Scenario and HUD
    /// state.
    /// </summary>
    static class PlayerTestCommands
    {
        /// <summary>
        /// Binds each command name to its help text and handler. In the help text, a newline
        /// separates the description from the usage line.
        /// </summary>
        static public void RegisterCommands()
        {
            CommandManager.AddCommand("AddMoney", "Add money to current or specified player\nUsage AddMoney amount or AddMoney player amount", CmdAddMoney);
            CommandManager.AddCommand("AddTech", "Add a technology to a player\nUsage AddTech player tech", CmdAddTech);
            CommandManager.AddCommand("AddAllTech", "Adds all technology to a player\nUsage AddTech player", CmdAddAllTech);
            CommandManager.AddCommand("SetEra", "Sets the era for current or specified player. Era is 0, 1 or 2\nUsage SetEra era or SetEra player era", CmdSetEra);
            CommandManager.AddCommand("SetValidCharacterNamesInScenario", "Check all names are valid, changing invalid ones. Save scenario after.\nUsage SetValidCharacterNamesInScenario", CmdSetValidCharacterNamesInScenario);
            CommandManager.AddCommand("DeclareWar", "Make first player declare war on second\nUsage DeclareWar player1 player2", CmdDeclareWar);
            CommandManager.AddCommand("MakePeace", "Make peace between the players\nUsage MakePeace player1 player2", CmdMakePeace);
            CommandManager.AddCommand("MakeNAPact", "Make a non aggression pact between two players\nUsage MakeNAPact player1 player2", CmdMakeNAPact);
            CommandManager.AddCommand("MakeDefensiveAlliance", "Make a defensive alliance between two players\nUsage MakeDefensiveAlliance player1 player2", CmdMakeDefensiveAlliance);
            CommandManager.AddCommand("MakeVassal", "Make first player a vassal of second\nUsage MakeVassal player1 player2", CmdMakeVassal);
            CommandManager.AddCommand("RecognizeEmperor", "Make first player recognize second as emperor\nUsage RecognizeEmperor player1 player2", CmdMakeRecognizeEmperor);
            CommandManager.AddCommand("Control", "Make player human controlled\nUsage Control player", CmdControl);
            CommandManager.AddCommand("AIControl", "Make player ai controlled. Can be used to make computer play all\nUsage AIControl player", CmdAIControl);
            // The handler checks only the first character of the remaining text against the
            // letters H, C, K and P.
            CommandManager.AddCommand("ShowVictory", "Show victory screen as if the current player or named faction win. Victory type is one letter, H (Son of Heaven), C(Conquest), K(Culture) P(Points\nUsage ShowVictory HCKP or ShowVictory player HCKP", CmdShowVictory);
            CommandManager.AddCommand("ShowDefeat", "Show screen as if player or named faction have been eliminated\nUsage ForceDefeat or ShowDefeat player", CmdShowDefeat);
        }
        /// <summary>
        /// Both the player and the technology are required, in that order, with no fallback to the
        /// current player. Unlike AddAllTech, it makes no ownership or requirement check before
        /// adding.
        /// </summary>
        static bool CmdAddTech(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadTechName(ref args, out Technology tech))
            {
                msg = "Unknown technology";
                return false;
            }
            // The technology is recorded as Invented, the same method AddAllTech uses.
            player.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Invented);
            msg = tech.ID + " Added for " + player.Faction.FullName;
            return true;
        }
        /// <summary>
        /// The player name is optional here; when it can't be read, the current player is used
        /// instead.
        /// </summary>
        static bool CmdAddAllTech(string args, out string msg)
        {
            // This fails only when no name parses and there is also no current player.
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                player = GameController.CurrentPlayer;
                if (player == null)
                {
                    msg = "Unknown player";
                    return false;
                }
            }
            int count = 0;
            // Each technology is checked once, in list order. Ones already owned, or whose static
            // requirements the player fails, are skipped and not counted. For example, with 40
            // techs of which 10 are owned and 5 fail requirements, 25 are added and the message
            // reports 25.
            foreach (Technology tech in Technology.Items)
            {
                if (!player.TechManager.HasTechnology(tech) && tech.StaticRequirements.Met(player))
                {
                    player.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Invented);
                    count++;
                }
            }
            msg = count.ToString() + " Techs added for " + player.Faction.FullName;
            return true;
        }

        /// <summary>
        /// The player name comes first and is optional, so both "AddMoney 500" and "AddMoney player
        /// 500" are meant to work; the amount is read from whatever text remains.
        /// </summary>
        static bool CmdAddMoney(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                player = GameController.CurrentPlayer;
            }
            // One check covers both cases: a name that failed to read with no current player to
            // fall back on, and no player at all.
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadInt(ref args, out int amt))
            {
                msg = "no amount given";
                return false;
            }
            // The money is booked under the Unknown income source.
            player.AddMoney(IncomeSummary.Source.Unknown, amt);
            msg = amt.ToString() + " added for " + player.Faction.FullName;
            // The HUD is refreshed for the current player, not for the target, so adding money to
            // another faction still redraws the current player's money display.
            CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
            return true;
        }

        /// <summary>
        /// Like AddMoney, the player is optional and falls back to the current player before the
        /// era number is read.
        /// </summary>
        static bool CmdSetEra(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                player = GameController.CurrentPlayer;
            }
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadInt(ref args, out int era))
            {
                msg = "no era given";
                return false;
            }
            // The era is assigned as read. The help text names eras 0, 1 and 2, but this method
            // makes no range check itself.
            player.CurrentEra = era;
            // The faction stats display is redrawn only when the target is the current player.
            if (player == GameController.CurrentPlayer)
                CreateHUD.UpdateFactionStatsDisplay(player);
            msg = player.Faction.FullName + " is now in era " + era;
            return true;
        }

        /// <summary>
        /// Both names are required; the first player is the one that declares war on the second.
        /// </summary>
        static bool CmdDeclareWar(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            // Passes null for the second argument and TestAndDebug as the reason for the war
            // record.
            player1.Relations.DeclareWar(player2, null, WarRecord.Reason.TestAndDebug);
            msg = player1.Faction.FullName + " declares war vs " + player2.Faction.FullName;
            return true;
        }
        static bool CmdMakePeace(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            // Peace is set through the first player's relations only, with true as the second
            // argument.
            player1.Relations.SetAtPeace(player2, true);
            msg = player1.Faction.FullName + " makes peace with " + player2.Faction.FullName;
            return true;
        }

        static bool CmdMakeNAPact(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            // The pact goes through a negotiation: build one between the pair, add a single item,
            // then Conclude(true). The same pattern is used for alliance, vassal and emperor.
            Negotiation negotiation = new Negotiation(player1, player2);
            // The pact length is GeneralRules.LongAgreementTerm, the same term the defensive
            // alliance uses.
            NegotiationNonAggression item = new NegotiationNonAggression(GeneralRules.LongAgreementTerm, player1, player2);
            negotiation.AddOfferItem(item);
            negotiation.Conclude(true);
            msg = player1.Faction.FullName + " makes a non aggression agreement with " + player2.Faction.FullName;
            return true;
        }

        static bool CmdMakeDefensiveAlliance(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            Negotiation negotiation = new Negotiation(player1, player2);
            // Unlike the other treaty commands, the alliance item also takes the negotiation in
            // its constructor.
            NegotiationDefensiveAlliance negotiationAlliance = new NegotiationDefensiveAlliance(player1, player2, negotiation, GeneralRules.LongAgreementTerm);
            // This is added as a demand item, whereas the pact, vassal and emperor items are added
            // as offer items.
            negotiation.AddDemandItem(negotiationAlliance);
            negotiation.Conclude(true);
            msg = player1.Faction.FullName + " makes a defensive alliance with " + player2.Faction.FullName;
            return true;
        }

        static bool CmdMakeVassal(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            Negotiation negotiation = new Negotiation(player1, player2);
            // The first player is the one who becomes the vassal; the third constructor argument
            // is false.
            NegotiationBecomeVassal item = new NegotiationBecomeVassal(player1, player2, false);
            negotiation.AddOfferItem(item);
            negotiation.Conclude(true);
            msg = player1.Faction.FullName + " is now a vassal of " + player2.Faction.FullName;
            return true;
        }

        static bool CmdMakeRecognizeEmperor(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player1))
            {
                msg = "Unknown player";
                return false;
            }
            if (!CommandManager.TryReadPlayerName(ref args, out Player player2))
            {
                msg = "Unknown player";
                return false;
            }
            Negotiation negotiation = new Negotiation(player1, player2);
            // The first player recognizes the second; the same false flag is passed as in the
            // vassal command.
            NegotiationRecognizeEmperor item = new NegotiationRecognizeEmperor(player1, player2, false);
            negotiation.AddOfferItem(item);
            negotiation.Conclude(true);
            msg = player1.Faction.FullName + " recognizes the Emperor " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// A player that is already AI controlled counts as success, with only a notice returned.
        /// </summary>
        static bool CmdAIControl(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                msg = "Unknown player";
                return false;
            }
            if (player.IsAI)
            {
                msg = "Player is already AI controlled";
                return true;
            }
            // Only IsHuman is cleared here; the player is expected to report IsAI afterwards
            // through that flag.
            player.IsHuman = false;
            msg = player.Faction.FullName + " set to AI control";
            return true;
        }
        /// <summary>
        /// Keeps at most one human player: taking control of a faction releases every other
        /// human-controlled player first.
        /// </summary>
        static bool CmdControl(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                msg = "Unknown player";
                return false;
            }
            if (player.IsHuman)
            {
                msg = "Player is already human controlled";
                return true;
            }
            // Clears IsHuman on every other player, so after this loop the target is the only
            // human in Player.Players.
            foreach (Player p in Player.Players)
            {
                if (p.IsHuman)
                {
                    p.IsHuman = false;
                }
            }
            player.IsHuman = true;
            // The UI switches to the new player only during the player-turn phase; in any other
            // phase only the IsHuman flag changes.
            if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
                GameController.SetUIPlayer(player);
            msg = player.Faction.FullName + " set to human control";
            return true;
        }

        /// <summary>
        /// The player is optional and falls back to the current player, as in AddMoney.
        /// </summary>
        static bool CmdShowVictory(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                player = GameController.CurrentPlayer;
            }
            // The text is trimmed so that a leading space left after the name doesn't hide the
            // letter. For example, "ShowVictory K" gives Culture.
            args = args.Trim();
            // Points is only the starting value; every matching branch assigns its own type and
            // any other letter returns failure.
            VPCounter.VictoryType victoryType = VPCounter.VictoryType.Points;
            if (args.StartsWith("H"))
                victoryType = VPCounter.VictoryType.SonOfHeaven;
            else if (args.StartsWith("C"))
                victoryType = VPCounter.VictoryType.Conquest;
            else if (args.StartsWith("K"))
                victoryType = VPCounter.VictoryType.Culture;
            else if (args.StartsWith("P"))
                victoryType = VPCounter.VictoryType.Points;
            else
            {
                msg = "Victory type must be HPC or K";
                return false;
            }
            // Only the current player's victory uses the player screen and records the game-won
            // achievement; any other player gets the other-player victory screen.
            if (player == GameController.CurrentPlayer)
            {
                VictoryDefeatScreen.PlayerVictory(victoryType);
                msg = "Player Victory";
                Achievement.OnGameWon(victoryType);
            }
            else
            {
                VictoryDefeatScreen.OtherPlayerVictory(player, victoryType);
                msg = "Forced victory for " + player.Faction.FullName;
            }
            return true;
        }

        /// <summary>
        /// The player is optional, falling back to the current player.
        /// </summary>
        static bool CmdShowDefeat(string args, out string msg)
        {
            if (!CommandManager.TryReadPlayerName(ref args, out Player player))
            {
                player = GameController.CurrentPlayer;
            }
            // A screen is shown only for the current player.
            if (player == GameController.CurrentPlayer)
            {
                VictoryDefeatScreen.PlayerEliminated();
                msg = "Player Eliminated";
            }
            else
            {
                // For any other player nothing is shown, but the command still returns success
                // along with this notice.
                msg = "Message for other player elimiated is not yet implemented";
            }
            return true;
        }

        /// <summary>
        /// Walks every faction in the current scenario, finds the player whose Faction is that same
        /// object, and sums the names each one changes. The help text asks for the scenario to be
        /// saved afterwards.
        /// </summary>
        static bool CmdSetValidCharacterNamesInScenario(string args, out string msg)
        {
            int total = 0;
            foreach (Faction faction in Scenario.Current.Factions)
            {
                Player player = Player.Players.Find(x => x.Faction == faction);
                // Stops at the first faction with no matching player and returns failure. Factions
                // handled before it keep their renamed characters.
                if (player == null)
                {
                    msg = "Unable to find player for faction " + faction.FullName;
                    return false;
                }
                int changed = player.Faction.ForceValidPersonalNames(player);
                total += changed;
            }
            // A total of zero is reported as all names being valid; otherwise the count is shown,
            // for example "Changed 3 Names".
            if (total == 0)
                msg = "All names are valid";
            else
                msg = "Changed " + total.ToString() + " Names";
            return true;
        }

    }
}
