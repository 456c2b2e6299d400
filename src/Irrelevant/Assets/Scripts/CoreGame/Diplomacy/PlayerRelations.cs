/*
 * Tracks one player's diplomatic standing toward every other player: a per-player mask of
 * DipRelations flags, lists of enemies and direct vassals, treaty obligations and war records.
 * Most changes are applied to both players of a pair at once, so a call on one PlayerRelations
 * also edits the other's, and wars and peaces spread through vassal chains and defensive allies by
 * recursive calls to DeclareWar and SetAtPeace. Overlord and Vassal bits are set toward every
 * level of a hierarchy, so a single bit test tells whether a player is anywhere above or below
 * another. UpdateForTurn must run each turn to age obligations and drop expired ones, and
 * OnPlayerAdded must run when a player joins so the per-player arrays cover the new index.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    using System;
    using System.Collections.Generic;
    using Irrelevant.Assets.Scripts.AI;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Terrain;

    public class PlayerRelations
    {
        /// <summary>
        /// Index of the owning player in Player.Players; every per-player array and index list in
        /// this class uses the same indexing.
        /// </summary>
        public readonly int PlayerIndex;

        // -1 if no overlord
        public int OverlordIndex = -1;
        /// <summary>
        /// Index of the player this one recognizes as emperor, or -1 for none. It is changed here
        /// through RecognizeNewEmperor, which also keeps the other player's
        /// NumRecognizingUsAsEmperor count in step.
        /// </summary>
        public int RecognizedEmperorIndex = -1;
        
        /// <summary>
        /// Indices of players we are at war with. SetAtWar adds an index once and SetAtPeace
        /// removes it, on both sides.
        /// </summary>
        public List<int> EnemyIndices = new List<int>();
        /// <summary>
        /// Kept in step with EnemyIndices by SetAtWar and SetAtPeace in this class.
        /// </summary>
        public List<int> ActiveEnemyIndices = new List<int>();

        /// <summary>
        /// Treaty obligations this player holds, each naming a Receiver. Relation bits such as
        /// KeepPeace or DefensiveAlliance are derived from them: AddObligation sets the bits and
        /// ObligationFinished clears them once no obligation of that kind to the receiver is left.
        /// </summary>
        private List<ObligationBase> obligations = new List<ObligationBase>();
        /// <summary>
        /// Direct vassals only; deeper levels are reached by recursing through each vassal's own
        /// list. BecomeVassal adds to the overlord's list and RemoveVassal removes from it.
        /// </summary>
        private List<int> VassalIndices = new List<int>();
        /// <summary>
        /// Ongoing wars; GetWarRecord returns the first whose OpponentIndex matches. SetAtPeace
        /// stamps TurnFinished and appends the record to previousWarRecords, so the history stays
        /// in the order wars ended.
        /// </summary>
        private List<WarRecord> activeWarRecords = new List<WarRecord>();
        private List<WarRecord> previousWarRecords = new List<WarRecord>();
        
        /// <summary>
        /// Not serialized; the Player property restores it on first use from PlayerIndex.
        /// </summary>
        [NonSerialized]
        private Player _player;

        /// <summary>
        /// One ushort of DipRelations flags per player index, describing our relation toward that
        /// player. Sized to the player count at construction and grown by OnPlayerAdded; every bit
        /// helper indexes it directly, so an index past its end throws.
        /// </summary>
        private ushort[] relations;
        /// <summary>
        /// Turn stored when SetKnown or MakeAllPlayersKnown last marked that player known, cast to
        /// ushort; zero otherwise.
        /// </summary>
        private ushort[] turnMet;

        /// <summary>
        /// Both arrays are sized from the current Player.Players count, so indices of players added
        /// later are out of range until OnPlayerAdded runs.
        /// </summary>
        public PlayerRelations(Player p)
        {
            this.PlayerIndex = p.Index;
            this._player = p;
            this.relations = new ushort[Player.Players.Count];
            this.turnMet = new ushort[Player.Players.Count];
        }

        /// <summary>
        /// Sets no fields, so both arrays start null; OnDeserialized rebuilds turnMet only when it
        /// is null.
        /// </summary>
        private PlayerRelations()
        {
        }

        public Player Player
        {
            get
            {
                // Lazy lookup, so an instance without the cached reference still resolves its
                // player through PlayerIndex.
                if (this._player == null)
                {
                    this._player = Player.Players[this.PlayerIndex];
                }

                return this._player;
            }
        }

        public bool IsVassal
        {
            get
            {
                return this.OverlordIndex != -1;
            }
        }

        /// <summary>
        /// Number of players currently recognizing this one as emperor. Other players'
        /// RecognizeNewEmperor calls raise and lower it, and OnDeserialized recounts it when it
        /// reads zero.
        /// </summary>
        public int NumRecognizingUsAsEmperor { get; private set; }

        /// <summary>
        /// Reads only our side of the pair; SetKnown does not make us known to the other player.
        /// </summary>
        public bool Known(Player other)
        {
            return (this.relations[other.Index] & (ushort)DipRelations.Known) != 0;
        }

        /// <summary>
        /// Marks only our side of the pair as known and stamps the meeting turn; the other player's
        /// flags are untouched. The encounter message goes only to a human owner and is suppressed
        /// by passing showMessage false.
        /// </summary>
        public void SetKnown(Player other, bool showMessage = true)
        {
            // set known flag 
            // send message 
            ushort val = this.relations[other.Index];
            val |= (ushort)DipRelations.Known;
            this.relations[other.Index] = val;

            this.turnMet[other.Index] = (ushort)GameController.CurrentTurn;

            if (showMessage && this.Player.IsHuman)
            {
                FactionNewsMessage message = new FactionNewsMessage(
                    TextManager.Translate("DIP3P New Player Encountered Title"),
                    TextManager.Translate("DIP3P New Player Encountered Message"),
                    other,
                    "OE_Event_NewPower_01");
                this.Player.AddMessage(message);
            }
        }

        /// <summary>
        /// Marks every player known in both directions with no messages, including our own index.
        /// Players whose Relations is still null get only our side set.
        /// </summary>
        public void MakeAllPlayersKnown()
        {
            for (int i = 0; i < Player.Players.Count; i++)
            {
                this.SetRelationBit(i, DipRelations.Known);
                this.turnMet[i] = (ushort)GameController.CurrentTurn;
                if (Player.Players[i].Relations != null)
                {
                    Player.Players[i].Relations.SetRelationBit(this.PlayerIndex, DipRelations.Known);
                    Player.Players[i].Relations.turnMet[this.PlayerIndex] = (ushort)GameController.CurrentTurn;
                }
            }
        }

        /// <summary>
        /// EverContacted is a separate flag from Known and is set here only through
        /// RememberWeHaveContacted. TestAllRelationBits with a single flag gives the same answer as
        /// testing that bit.
        /// </summary>
        public bool WeHaveEverContacted(Player other)
        {
            return this.TestAllRelationBits(other.Index, DipRelations.EverContacted);
        }

        public void RememberWeHaveContacted(Player other)
        {
            this.SetRelationBit(other.Index, DipRelations.EverContacted);
        }

        /// <summary>
        /// Returns 0 for an index beyond turnMet, which covers a player added after the array was
        /// sized and before OnPlayerAdded ran.
        /// </summary>
        public int GetTurnMet(Player other)
        {
            if (other.Index >= this.turnMet.Length)
            {
                return 0;
            }
            return this.turnMet[other.Index];
        }

        public bool AtWar(Player other)
        {
            return (this.relations[other.Index] & (ushort)DipRelations.AtWar) != 0;
        }

        /// <summary>
        /// The exact negation of AtWar on the same bit, so a player never met also counts as at
        /// peace.
        /// </summary>
        public bool AtPeace(Player other)
        {
            return (this.relations[other.Index] & (ushort)DipRelations.AtWar) == 0;
        }

        /// <summary>
        /// Public entry point: our own vassals are summoned, and with no primaryWar the new war
        /// heads its own chain.
        /// </summary>
        public void DeclareWar(Player target, SPos? location, WarRecord.Reason cause)
        {
            this.DeclareWar(target, location, cause, true);
        }

        /// <summary>
        /// Order matters. Vassal ties and emperor recognition between the two sides are broken
        /// first, then both sides get war records, the target's AI opinion of us drops, both masks
        /// flip to war and war-cancelled obligations go. Only then do the cascades run: the
        /// target's vassals are attacked, our vassals are summoned when includeOwnVassals is true,
        /// and the target's defensive allies are called in. Recursive calls pass the first record
        /// as primaryWar so each linked war points back to the original one.
        /// </summary>
        private void DeclareWar(Player target, SPos? location, WarRecord.Reason cause, bool includeOwnVassals, WarRecord primaryWar = null)
        {
            // attacking an overlord stops being a vassal
            if (this.IsDirectOrIndirectVassalOf(target))
            {
                // Rebelling detaches us from the whole chain above and drops our emperor
                // recognition, so the else branch only covers an emperor we recognize without
                // being their vassal.
                this.RebelAgainstOverlord();
            }
            else
            {
                // don't recognise any other emperor
                if (this.RecognizedEmperorIndex == target.Index)
                {
                    // true makes the target, as the emperor we drop, lose some liking and trust
                    // toward us.
                    this.RecognizeNewEmperor(null, true);
                }
            }

            // attacking a vassal means they stop being a vassal
            if (target.Relations.IsDirectOrIndirectVassalOf(this.Player))
            {
                MyDebug.Error("Diplomacy", "Declaring war on own vassal " + this.Player + " vs " + target);
                // Same treatment from the target's side: it leaves its overlord chain, or else
                // withdraws recognition of us as emperor.
                target.Relations.RebelAgainstOverlord();
            }
            else
            {
                // don't recognise any other emperor
                if (target.Relations.RecognizedEmperorIndex == this.PlayerIndex)
                {
                    // false spares the target any liking or trust penalty from us, the emperor it
                    // stops recognizing.
                    target.Relations.RecognizeNewEmperor(null, false);
                }
            }

            // create a record of the war
            WarRecord rec = new WarRecord(this.Player, target, true, cause);

            // primaryWar is null for a direct declaration and set only when this call comes from a
            // cascade.
            rec.SetPrimaryWar(primaryWar);

            this.activeWarRecords.Add(rec);
            WarRecord defendingRec = new WarRecord(target, this.Player, false, cause);

            // The defender's record must point at the defender-side record of the primary war.
            // Example: A attacks B, then A attacks B's vassal C in the cascade; C's record against
            // A gets the record that B, the opponent in A's primary record, keeps against A.
            if (primaryWar != null)
            {
                // find the primary war record that that the defender has
                Player primaryWarDefender = Player.Players[primaryWar.OpponentIndex];
                WarRecord rec2 = primaryWarDefender.Relations.GetWarRecord(Player.Players[primaryWar.PlayerIndex]);
                defendingRec.SetPrimaryWar(rec2);
            }

            target.Relations.activeWarRecords.Add(defendingRec);

            // Only obligations we owe the target count here, through TurnsToKeepPeace, so a pact
            // that only the target owes us does not bring the treaty-breaking penalties.
            bool bothHaveNonAggression = this.TurnsToKeepPeace(target) > 0;
            if (bothHaveNonAggression)
            {
                // TurnsSinceLastKeepPeaceTreaty returns the latest StartTurn of a treaty, not a
                // count of elapsed turns, so the elapsed count is taken from the current turn.
                int sinceLastTreaty = GameController.CurrentTurn - this.TurnsSinceLastKeepPeaceTreaty(target);
                // Example: a pact started on turn 38 and war declared on turn 40 gives 2, below 3,
                // so huge penalties apply. A pact that is only non-aggression makes
                // TurnsSinceLastKeepPeaceTreaty return 0, so the difference is the whole current
                // turn and the milder branch is taken from turn 3 onward.
                if (sinceLastTreaty < 3)
                {
                    // made pact then broken quickly, huge repercussions
                    target.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Huge);
                    target.AIPlayer.AIRelations.ReduceTrust(this.Player, RelationshipManager.Feeling.Huge);
                    GlobalReputation.ReduceGlobalTrust(this.Player, RelationshipManager.Feeling.Large);
                }
                else
                {
                    // made pact then broken, then that's bad too
                    target.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Large);
                    target.AIPlayer.AIRelations.ReduceTrust(this.Player, RelationshipManager.Feeling.Large);
                    GlobalReputation.ReduceGlobalTrust(this.Player, RelationshipManager.Feeling.Medium);
                }
            }
            else
            {
                // No pact: only the target's opinion of us drops, and global trust is left alone.
                target.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Medium);
                target.AIPlayer.AIRelations.ReduceTrust(this.Player, RelationshipManager.Feeling.Small);
            }

            // SetAtWar on both sides also clears alliance, keep-peace, overlord and vassal bits,
            // so these bits are already reset when CancelObligationsForWar drops obligations
            // without resetting any.
            this.SetAtWar(target);

            target.Relations.SetAtWar(this.Player);

            this.CancelObligationsForWar(target);

            target.Relations.CancelObligationsForWar(this.Player);

            MyDebug.Info(
                "Diplomacy",
                this.Player.ToString() + " declared war on " + target + " turn "
                + GameController.CurrentTurn);

            // Noble rebellions send no speech and, further down, summon no allies.
            if (target.IsHuman && cause != WarRecord.Reason.NobleRebellion)
            {
                string response = DipSpeech.DeclareWarSpeech(this.Player, target);
                DiplomaticMessage diplomaticMessage = new DiplomaticMessage(
                    this.Player, TextManager.Translate("UI Declare War Title"), TextManager.Translate("UI Declare War Text"), response);
                target.AddMessage(diplomaticMessage);
            }

            DipHelper.SendFactionNews("DIP3D War Title", "DIP3D War Message", this.Player, target, "OE_Event_War_01");

            // Each vassal of the target is attacked too, unless we already fight it. These calls
            // pass includeOwnVassals false because our vassals are summoned once below against the
            // target and reach the target's vassals through their own declarations; deeper levels
            // follow because each recursive call loops over its own target's vassals.
            foreach (int vassalIndex in target.Relations.VassalIndices)
            {
                Player vassal = Player.Players[vassalIndex];
                if (this.AtWar(vassal))
                {
                    continue;
                }

                if (this.Player.IsHuman)
                {
                    FactionNewsMessage message = new FactionNewsMessage(
                        TextManager.Translate("DIP3D War With Vassal Title"),
                        TextManager.Translate("DIP3D War With Vassal Message"),
                        vassal);
                    this.Player.AddMessage(message);
                }

                // The first record of a cascade stays the primary for every level below, instead
                // of each level's own record.
                WarRecord primaryWarToUse = primaryWar == null ? rec : primaryWar;
                this.DeclareWar(vassal, location, cause, false, primaryWarToUse);
            }

            // Our vassals join with VassalSupportsLord and pass true, so their vassals follow in
            // turn; a vassal already at war with the target is skipped.
            if (includeOwnVassals)
            {
                foreach (int vassalIndex in this.VassalIndices)
                {
                    Player vassal = Player.Players[vassalIndex];
                    if (vassal.Relations.AtWar(target))
                    {
                        continue;
                    }

                    WarRecord primaryWarToUse = primaryWar == null ? rec : primaryWar;
                    vassal.Relations.DeclareWar(
                        target, null, WarRecord.Reason.VassalSupportsLord, true, primaryWarToUse);
                    if (vassal.IsHuman)
                    {
                        string title = TextManager.Translate("DIP Summoned To War Title");
                        string message = TextManager.Translate("DIP Summoned To War Msg");
                        string speech = TextManager.Translate("DIP Summoned To War Speech");
                        DiplomaticMessage diplomaticMessage = new DiplomaticMessage(this.Player, title, message, speech, target);
                        vassal.AddMessage(diplomaticMessage);
                    }
                }
            }

            // The target's defensive allies are invited or forced into the war against us.
            if (cause != WarRecord.Reason.NobleRebellion)
            {
                target.Relations.TriggerDeclarationsOfWarByAllies(this.Player);
            }

            TradeManager.OnTradeSuspended(this.Player, target);
        }

        /// <summary>
        /// Sets war bits on both sides with no war records, obligation cancelling, messages or
        /// cascades. With no record, a later SetAtPeace for this pair takes its logged
        /// missing-record branch.
        /// </summary>
        public void SetAutoWar(Player other)
        {
            this.SetAtWar(other);
            other.Relations.SetAtWar(this.Player);
        }

        /// <summary>
        /// Ends the war on both sides and archives each side's war record with the current turn as
        /// TurnFinished. Peace then extends to any of the other player's vassals we still fight,
        /// and with includeVassals true our vassals at war with other make peace too. Each
        /// recursive call runs only while AtWar holds and clears it, so the recursion ends.
        /// </summary>
        public void SetAtPeace(Player other, bool includeVassals)
        {
            // update relation bits 
            this.ResetRelationBit(other, DipRelations.AtWar);
            other.Relations.ResetRelationBit(this.Player, DipRelations.AtWar);

            this.EnemyIndices.Remove(other.Index);
            other.Relations.EnemyIndices.Remove(this.PlayerIndex);

            this.ActiveEnemyIndices.Remove(other.Index);
            other.Relations.ActiveEnemyIndices.Remove(this.PlayerIndex);

            WarRecord toUs = this.GetWarRecord(other);
            if (toUs != null)
            {
                toUs.TurnFinished = GameController.CurrentTurn;
                // Every active record against this opponent is dropped, while toUs, the first
                // match, is the one moved to the history.
                this.activeWarRecords.RemoveAll(x => x.OpponentIndex == other.Index);
                this.previousWarRecords.Add(toUs);
            }
            else
            {
                MyDebug.Error("Diplomacy", "Making peace, but no war record " + this.Player + " and " + other);
            }

            WarRecord toThem = other.Relations.GetWarRecord(this.Player);
            if (toThem != null)
            {
                toThem.TurnFinished = GameController.CurrentTurn;
                other.Relations.activeWarRecords.RemoveAll(x => x.OpponentIndex == this.PlayerIndex);
                other.Relations.previousWarRecords.Add(toThem);
            }
            else
            {
                MyDebug.Error("Diplomacy", "Making peace, but no war record " + other + " and " + this.Player);
            }

            DipHelper.SendFactionNews("DIP3P Peace Title", "DIP3P Peace Message", this.Player, other, "OE_Event_Peace_01");

            // Recursive calls pass true, so peace spreads down the other side's hierarchy and
            // through our vassals as well.
            foreach (int vassalIndex in other.Relations.VassalIndices)
            {
                Player vassal = Player.Players[vassalIndex];
                if (this.AtWar(vassal))
                {
                    this.SetAtPeace(vassal, true);
                }
            }

            if (includeVassals)
            {
                foreach (int vassalIndex in this.VassalIndices)
                {
                    Player vassal = Player.Players[vassalIndex];
                    if (vassal.Relations.AtWar(other))
                    {
                        vassal.Relations.SetAtPeace(other, true);
                    }

                    // The forced-peace message goes to each human vassal, including one that was
                    // not at war with other.
                    if (vassal.IsHuman)
                    {
                        string title = TextManager.Translate("DIP Forced Peace Title");
                        string message = TextManager.Translate("DIP Forced Peace Msg");
                        string speech = TextManager.Translate("DIP Forced Peace Speech");
                        vassal.AddMessage(new DiplomaticMessage(this.Player, title, message, speech, other));
                    }
                }
            }

            MyDebug.Info(
                "Diplomacy",
                this.Player.ToString() + " made peace with " + other + " on turn " + GameController.CurrentTurn);
        }

        /// <summary>
        /// Counts EnemyIndices only; GetNumberOfActiveEnemies counts AtWar bits instead.
        /// </summary>
        public bool AtWarWithAny()
        {
            return this.EnemyIndices.Count > 0;
        }

        public int NumEnemies()
        {
            return this.EnemyIndices.Count;
        }

        public int NumActiveEnemies()
        {
            return this.ActiveEnemyIndices.Count;
        }

        /// <summary>
        /// Sets only our side's bits, both DefensiveAlliance and KeepPeace; the partner's mask and
        /// the obligation list are untouched.
        /// </summary>
        public void SetDefensiveAlliance(Player other)
        {
            this.SetRelationBit(other.Index, DipRelations.DefensiveAlliance);
            this.SetRelationBit(other.Index, DipRelations.KeepPeace);
        }

        /// <summary>
        /// Drops the defensive alliance obligations each side owes the other; ObligationFinished
        /// then clears a side's DefensiveAlliance bit once none remains there. KeepPeace is not
        /// touched.
        /// </summary>
        public void DefensiveAllianceNotHonored(Player ally)
        {
            // cancel obligations
            this.CancelObligationsOfType(typeof(ObligationDefensiveAlliance), ally);
            ally.Relations.CancelObligationsOfType(typeof(ObligationDefensiveAlliance), this.Player);
        }

        /// <summary>
        /// Adds the obligation and derives relation bits from its kind. Keep-peace and
        /// non-aggression set KeepPeace on both sides; attack and defensive alliance set a bit on
        /// our side only. A new non-aggression pact or defensive alliance also passes older ones of
        /// the same kind, giver and receiver whose TurnsLeft is not greater to ObligationFinished:
        /// an old 5-turn pact goes for a new 10-turn one, an old 12-turn one does not.
        /// </summary>
        public void AddObligation(ObligationBase ob)
        {
            this.obligations.Add(ob);

            // should make separate thing to explicitly indicate relations, but can work out relations from obligations its fine
            if (ob is ObligationKeepPeace || ob is ObligationNonAggression)
            {
                this.SetRelationBit(ob.Receiver, DipRelations.KeepPeace);
                ob.Receiver.Relations.SetRelationBit(this.PlayerIndex, DipRelations.KeepPeace);

                // na is null for a keep-peace obligation, so the search below finds nothing in
                // that case.
                ObligationNonAggression na = ob as ObligationNonAggression;

                // remove any previous obligations
                List<ObligationBase> obs = this.obligations.FindAll(x => x != ob && x.Receiver == ob.Receiver
                                                                         && x.Giver == ob.Giver && x is ObligationNonAggression && na != null && !((x as ObligationNonAggression).TurnsLeft > na.TurnsLeft));
                foreach (ObligationBase ob2 in obs)
                {
                    this.ObligationFinished(ob2);
                }
            }
            else if (ob is ObligationAttack)
            {
                this.SetRelationBit(ob.Receiver, DipRelations.OffensiveAlliance);
            }
            else if (ob is ObligationDefensiveAlliance)
            {
                this.SetRelationBit(ob.Receiver, DipRelations.DefensiveAlliance);

                ObligationDefensiveAlliance da = ob as ObligationDefensiveAlliance;

                // remove any previous obligations
                List<ObligationBase> obs = this.obligations.FindAll(x => x != ob && x.Receiver == ob.Receiver
                                                                         && x.Giver == ob.Giver && x is ObligationDefensiveAlliance && !((x as ObligationDefensiveAlliance).TurnsLeft > da.TurnsLeft));
                foreach (ObligationBase ob2 in obs)
                {
                    this.ObligationFinished(ob2);
                }
            }
        }

        /// <summary>
        /// Longest remaining TurnsLeft among keep-peace and non-aggression obligations we owe p, 0
        /// when there are none, and int.MaxValue when p carries our Vassal bit. Example: keep-peace
        /// with 5 turns and non-aggression with 8 give 8.
        /// </summary>
        public int TurnsToKeepPeace(Player p)
        {
            int maxPeaceTurns = 0;
            if ((this.relations[p.Index] & (ushort)DipRelations.Vassal) != 0)
            {
                return int.MaxValue;
            }

            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Receiver != p)
                {
                    continue;
                }

                if (ob is ObligationKeepPeace)
                {
                    ObligationKeepPeace kp = ob as ObligationKeepPeace;
                    if (kp.TurnsLeft > maxPeaceTurns)
                    {
                        maxPeaceTurns = kp.TurnsLeft;
                    }
                }
                else if (ob is ObligationNonAggression)
                {
                    ObligationNonAggression nac = ob as ObligationNonAggression;
                    if (nac.TurnsLeft > maxPeaceTurns)
                    {
                        maxPeaceTurns = nac.TurnsLeft;
                    }
                }
            }

            return maxPeaceTurns;
        }

        public ObligationAttack GetObligationToAttack(Player p)
        {
            return null;
        }

        /// <summary>
        /// Any non-aggression obligation to p in the list counts, without a look at Expired or
        /// TurnsLeft.
        /// </summary>
        public bool HasNonAggressionPact(Player p)
        {
            return this.obligations.Exists(x => x is ObligationNonAggression && x.Receiver == p);
        }

        /// <summary>
        /// Unlike the other obligation queries here, expired entries are skipped.
        /// </summary>
        public List<ObligationBase> GetObligationsTo(Player other)
        {
            List<ObligationBase> obs = new List<ObligationBase>();
            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Expired)
                {
                    continue;
                }

                if (ob.Receiver == other)
                {
                    obs.Add(ob);
                }
            }

            return obs;
        }

        /// <summary>
        /// Clears the relation bit tied to the obligation's kind only when no obligation of that
        /// kind to the same receiver remains, then asks RemoveDependentPayment to drop an
        /// open-ended payment from the same agreement. UpdateForTurn and the cancel helpers remove
        /// the obligation from the list first, so these checks and the payment count see only what
        /// remains.
        /// </summary>
        public void ObligationFinished(ObligationBase ob)
        {
            // remove any relation bits
            Player receiver = ob.Receiver;

            if (ob is ObligationDefensiveAlliance)
            {
                if (!this.obligations.Exists(x => x.Receiver == receiver && x is ObligationDefensiveAlliance))
                {
                    this.ResetRelationBit(receiver.Index, DipRelations.DefensiveAlliance);
                }

                this.RemoveDependentPayment(ob);
            }
            else if (ob is ObligationKeepPeace)
            {
                if (!this.obligations.Exists(x => x.Receiver == receiver && x is ObligationKeepPeace))
                {
                    this.ResetRelationBit(receiver.Index, DipRelations.KeepPeace);
                }

                this.RemoveDependentPayment(ob);
            }
            else if (ob is ObligationAttack)
            {
                if (!this.obligations.Exists(x => x.Receiver == receiver && x is ObligationAttack))
                {
                    this.ResetRelationBit(receiver.Index, DipRelations.OffensiveAlliance);
                }

                // For an attack obligation the payment is sought in the receiver's list, and for
                // emperor or vassal obligations in both lists.
                receiver.Relations.RemoveDependentPayment(ob);
            }
            else if (ob is ObligationRecognizeEmperor || ob is ObligationBecomeVassal)
            {
                this.RemoveDependentPayment(ob);
                receiver.Relations.RemoveDependentPayment(ob);
            }
        }

        /// <summary>
        /// Sums Amount over every regular payment in the list, whatever its receiver or expiry.
        /// </summary>
        public int GetTotalRegularPaymentsWeOwe()
        {
            int total = 0;
            foreach (ObligationBase ob in this.obligations)
            {
                ObligationRegularPayment orp = ob as ObligationRegularPayment;
                if (orp != null)
                {
                    total += orp.Amount;
                }
            }

            return total;
        }

        /// <summary>
        /// Returns a fresh list, so callers can make peace or war while looping over it without
        /// changing what they iterate.
        /// </summary>
        public List<Player> GetEnemyList()
        {
            List<Player> enemyList = new List<Player>();
            if (this.EnemyIndices.Count > 0)
            {
                foreach (int index in this.EnemyIndices)
                {
                    enemyList.Add(Player.Players[index]);
                }
            }

            return enemyList;
        }

        public List<Player> GetActiveEnemyList()
        {
            List<Player> enemyList = new List<Player>();
            if (this.ActiveEnemyIndices.Count > 0)
            {
                foreach (int index in this.ActiveEnemyIndices)
                {
                    enemyList.Add(Player.Players[index]);
                }
            }

            return enemyList;
        }

        /// <summary>
        /// Overlords and offensive allies count alongside defensive allies; the Vassal bit is not
        /// checked, so a vassal appears only if it also holds one of these bits toward us.
        /// </summary>
        public List<Player> GetAllyList()
        {
            DipRelations checkFlags = DipRelations.DefensiveAlliance | DipRelations.Overlord
                         | DipRelations.OffensiveAlliance;
            List<Player> allyList = new List<Player>();
            for (int i = 0; i < this.relations.Length; i++)
            {
                if (i == this.PlayerIndex)
                {
                    continue;
                }

                if (this.TestAnyRelationBits(i, checkFlags))
                {
                    allyList.Add(Player.Players[i]);
                }
            }

            return allyList;
        }

        /// <summary>
        /// Same three bits as GetAllyList: any overlord above us or any defensive or offensive ally
        /// counts, so TriggerDeclarationsOfWarByAllies calls on all of them.
        /// </summary>
        public bool IsAlliedDefensively(Player p)
        {
            ushort val = this.relations[p.Index];
            if ((val & (ushort)DipRelations.DefensiveAlliance) != 0)
            {
                return true;
            }

            if ((val & (ushort)DipRelations.Overlord) != 0)
            {
                return true;
            }

            if ((val & (ushort)DipRelations.OffensiveAlliance) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for players below us in our hierarchy and for offensive allies.
        /// </summary>
        public bool IsAlliedOffensively(Player p)
        {
            ushort val = this.relations[p.Index];
            return (val & (ushort)DipRelations.Vassal) != 0 || (val & (ushort)DipRelations.OffensiveAlliance) != 0;
        }

        /// <summary>
        /// KeepPeace is set by keep-peace and non-aggression obligations and by
        /// SetDefensiveAlliance, and cleared by SetAtWar or when the last keep-peace obligation to
        /// p finishes.
        /// </summary>
        public bool ShouldKeepPeaceWith(Player p2)
        {
            return this.TestAnyRelationBits(p2.Index, DipRelations.KeepPeace);
        }

        public WarRecord GetWarRecord(Player p)
        {
            return
                this.activeWarRecords.Find(x => x.OpponentIndex == p.Index);
        }

        /// <summary>
        /// Walks the whole history and keeps the last match, the most recently archived war, since
        /// SetAtPeace appends.
        /// </summary>
        public WarRecord GetLastWarRecord(Player p)
        {
            WarRecord rec = null;
            foreach (WarRecord r in this.previousWarRecords)
            {
                if (r.OpponentIndex == p.Index)
                {
                    rec = r;
                }
            }

            return rec;
        }

        /// <summary>
        /// Makes the ally's war against the attacker point at our war against it as primary;
        /// nothing happens if either record is missing.
        /// </summary>
        public void LinkAllyWarRecord(Player ally, Player attacker)
        {
            WarRecord warRecord = this.GetWarRecord(attacker);
            if (warRecord != null)
            {
                WarRecord allyRecord = ally.Relations.GetWarRecord(attacker);
                if (allyRecord != null)
                {
                    allyRecord.SetPrimaryWar(warRecord);
                }
            }
        }

        /// <summary>
        /// One bit test is enough because BecomeVassal sets the Overlord bit toward every player
        /// above us in the chain, not only the direct one.
        /// </summary>
        public bool IsDirectOrIndirectVassalOf(Player testOverlord)
        {
            ushort val = this.relations[testOverlord.Index];

            if ((val & (ushort)DipRelations.Overlord) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks up the overlord chain. Example: with A over B and B over C, C may not attack B or
        /// A, a fellow direct vassal of B, a player B owes peace to or is defensively allied with,
        /// or, through the recursive call on B, anyone B is barred from attacking by these same
        /// rules.
        /// </summary>
        public bool VassalPreventedFromAttacking(Player target)
        {
            if (this.OverlordIndex == -1)
            {
                return false;
            }

            if ((this.relations[target.Index] & (ushort)DipRelations.Overlord) != 0)
            {
                return true;
            }

            if (target.Relations.OverlordIndex == this.OverlordIndex)
            {
                return true;
            }

            Player overlord = Player.Players[this.OverlordIndex];
            if (overlord.Relations.TurnsToKeepPeace(target) > 0)
            {
                return true;
            }

            if (overlord.Relations.TestAllRelationBits(target.Index, DipRelations.DefensiveAlliance))
            {
                return true;
            }

            if (overlord.Relations.VassalPreventedFromAttacking(target))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of IsDirectOrIndirectVassalOf, read from the other player's mask.
        /// </summary>
        public bool IsDirectOrIndirectOverlordOf(Player other)
        {
            return other.Relations.TestAnyRelationBits(this.PlayerIndex, DipRelations.Overlord);
        }

        public Player GetOverlord()
        {
            if (this.OverlordIndex == -1)
            {
                return null;
            }

            return Player.Players[this.OverlordIndex];
        }

        /// <summary>
        /// Requires a current overlord, since OverlordIndex indexes Player.Players directly.
        /// RemoveVassal cuts us and our vassals off from the whole chain above, and withdrawing
        /// emperor recognition makes our vassals recognize us instead.
        /// </summary>
        public void RebelAgainstOverlord()
        {
            Player overlord = Player.Players[this.OverlordIndex];
            overlord.Relations.RemoveVassal(this.Player);
            this.RecognizeNewEmperor(null, false);

            overlord.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Large);
            overlord.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Large);
        }

        /// <summary>
        /// Links this player, with everything below it, under newOverlord and everything above
        /// newOverlord. An existing overlord is left first, its vassal obligation cancelled and its
        /// opinion of both parties lowered. Example: C, holding vassal D, becomes vassal of B, who
        /// serves A; afterwards C and D carry Overlord bits toward B and A, and B and A carry
        /// Vassal bits toward C and D.
        /// </summary>
        public void BecomeVassal(Player newOverlord)
        {
            // Only logged; the branch below then detaches from the same overlord before linking
            // again, so the index is not listed twice.
            if (this.OverlordIndex == newOverlord.Index)
            {
                MyDebug.Warning("Diplomacy", "Setting player as vassal when already vassal " + this.Player + " " + newOverlord);
            }

            if (this.OverlordIndex != -1)
            {
                Player oldOverlord = Player.Players[this.OverlordIndex];

                // remove current obligation
                this.CancelObligationsOfType(typeof(ObligationBecomeVassal), oldOverlord);
                oldOverlord.Relations.RemoveVassal(this.Player);

                oldOverlord.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Small);
                oldOverlord.AIPlayer.AIRelations.ReduceTrust(this.Player, RelationshipManager.Feeling.Small);

                oldOverlord.AIPlayer.AIRelations.ReduceLiking(newOverlord, RelationshipManager.Feeling.Small);
            }

            this.OverlordIndex = newOverlord.Index;

            newOverlord.Relations.SetRelationBit(this.PlayerIndex, DipRelations.Vassal);
            this.SetRelationBit(newOverlord.Index, DipRelations.Overlord);

            newOverlord.Relations.VassalIndices.Add(this.PlayerIndex);

            // add mutual relations
            List<Player> vassalAndVassalsVassals = this.GetDirectAndIndirectVassalList();

            foreach (Player p in vassalAndVassalsVassals)
            {
                p.Relations.SetRelationBit(newOverlord, DipRelations.Overlord);
                newOverlord.Relations.SetRelationBit(p, DipRelations.Vassal);
            }

            List<Player> ourOverlords = newOverlord.Relations.GetDirectAndIndirectOverlordList();
            foreach (Player p in ourOverlords)
            {
                p.Relations.SetRelationBit(this.PlayerIndex, DipRelations.Vassal);
                this.SetRelationBit(p, DipRelations.Overlord);

                foreach (Player v in vassalAndVassalsVassals)
                {
                    v.Relations.SetRelationBit(p, DipRelations.Overlord);
                    p.Relations.SetRelationBit(v, DipRelations.Vassal);
                }
            }

            // emperor status
            Player emperorToRecognize = newOverlord.Relations.RecognizedEmperorIndex == -1 ? newOverlord : Player.Players[newOverlord.Relations.RecognizedEmperorIndex];
            // A newOverlord that recognizes no emperor is recognized itself, otherwise its emperor
            // is; passing true makes a dropped emperor think less of us.
            if (emperorToRecognize.Index != this.RecognizedEmperorIndex)
            {
                this.RecognizeNewEmperor(emperorToRecognize, true);
            }

            // faction news messages
            DipHelper.SendFactionNews("DIP3P Become Vassal Title", "DIP3P Become Vassal Message", this.Player, newOverlord, null);

            // These steps rely on the new links: the lord's enemies are attacked first, then wars
            // the new ties forbid are ended, and finally remaining enemies that do not yet fight
            // the lord settle between peace and a war with the lord.
            this.MakeVassalAttackOverlordsEnemies(newOverlord);
            this.MakeVassalMakePeaceWithOverlordsFriends(newOverlord);

            // enemies that our lord isnt at war with may not want to fight with us
            this.CheckIfEnemiesWantToFightOverlord(newOverlord);
        }

        /// <summary>
        /// Direct vassals come first, then each direct vassal's subtree in turn. Example: A with
        /// vassals B and C, B with vassal D, gives B, C, D.
        /// </summary>
        public List<Player> GetDirectAndIndirectVassalList()
        {
            List<Player> vassalAndVassalsVassals = new List<Player>();

            List<Player> vassalList = this.GetDirectVassalList();
            vassalAndVassalsVassals.AddRange(vassalList);

            foreach (Player vassal in vassalList)
            {
                List<Player> vl = vassal.Relations.GetDirectAndIndirectVassalList();
                if (vl.Count > 0)
                {
                    vassalAndVassalsVassals.AddRange(vl);
                }
            }

            return vassalAndVassalsVassals;
        }

        /// <summary>
        /// Nearest overlord first, then upward until a player with OverlordIndex -1.
        /// </summary>
        public List<Player> GetDirectAndIndirectOverlordList()
        {
            List<Player> ourOverlords = new List<Player>();
            if (this.OverlordIndex == -1)
            {
                return ourOverlords;
            }
            int overlordIndex = this.OverlordIndex;
            while (overlordIndex != -1)
            {
                Player newOverlord = Player.Players[overlordIndex];
                ourOverlords.Add(newOverlord);
                overlordIndex = newOverlord.Relations.OverlordIndex;
            }

            return ourOverlords;
        }

        public List<Player> GetDirectVassalList()
        {
            List<Player> vassalList = new List<Player>();

            foreach (int index in this.VassalIndices)
            {
                vassalList.Add(Player.Players[index]);
            }

            return vassalList;
        }

        /// <summary>
        /// Players that recognize us as emperor but hold no Overlord bit toward us, so they stand
        /// outside our hierarchy.
        /// </summary>
        public List<Player> GetNonVassalRecognizers()
        {
            List<Player> recognizedBy = new List<Player>();
            for (int i = 0; i < Player.Players.Count; i++)
            {
                Player p = Player.Players[i];
                if (p.Relations.RecognizedEmperorIndex == this.PlayerIndex && !this.IsDirectOrIndirectOverlordOf(p))
                {
                    recognizedBy.Add(p);
                }
            }

            return recognizedBy;
        }

        /// <summary>
        /// Example: A with vassals B and C, B with vassal D: 2 plus B's 1 plus C's 0 gives 3.
        /// </summary>
        public int GetNumDirectOrIndirectVassals()
        {
            if (this.VassalIndices.Count == 0)
            {
                return 0;
            }

            int count = this.VassalIndices.Count;
            foreach (int index in this.VassalIndices)
            {
                count += Player.Players[index].Relations.GetNumDirectOrIndirectVassals();
            }

            return count;
        }

        /// <summary>
        /// Moves recognition to newEmp, or to nobody when it is null. The old emperor loses the
        /// obligation and a count, and when adjustFeelingsOfPrevious is true some liking and trust
        /// toward us and liking toward newEmp. Our vassals then follow, recognizing newEmp, or us
        /// when we recognize nobody. Example: A with vassal B withdraws recognition, so B
        /// recognizes A.
        /// </summary>
        public void RecognizeNewEmperor(Player newEmp, bool adjustFeelingsOfPrevious)
        {
            int newIndex = newEmp == null ? -1 : newEmp.Index;

            // Repeating an existing recognition is logged and ignored; null with nothing
            // recognized still runs, so our vassals are pointed at us.
            if (this.RecognizedEmperorIndex == newIndex && newIndex != -1)
            {
                MyDebug.Warning("Diplomacy", "Recognizing emperor when already recognized " + this.Player + " " + newEmp);
                return;
            }

            if (this.RecognizedEmperorIndex != -1)
            {
                Player oldEmperor = Player.Players[this.RecognizedEmperorIndex];

                this.CancelObligationsOfType(typeof(ObligationRecognizeEmperor), oldEmperor);

                if (adjustFeelingsOfPrevious)
                {
                    oldEmperor.AIPlayer.AIRelations.ReduceLiking(this.Player, RelationshipManager.Feeling.Small);
                    oldEmperor.AIPlayer.AIRelations.ReduceTrust(this.Player, RelationshipManager.Feeling.Small);

                    if (newEmp != null)
                    {
                        oldEmperor.AIPlayer.AIRelations.ReduceLiking(newEmp, RelationshipManager.Feeling.Small);
                    }
                }

                oldEmperor.Relations.NumRecognizingUsAsEmperor--;

                if (oldEmperor.IsHuman)
                {
                    FactionNewsMessage message = new FactionNewsMessage(
                        TextManager.Translate("DIP Recogniztion Withdrawn Title"),
                        TextManager.Translate("DIP Recognition Withdrawn Message"),
                        this.Player);
                    oldEmperor.AddMessage(message);
                }
            }

            this.RecognizedEmperorIndex = newIndex;

            if (newEmp != null)
            {
                newEmp.Relations.NumRecognizingUsAsEmperor++;
            }

            // faction news messages
            if (newEmp != null && this.OverlordIndex == -1)
            {
                DipHelper.SendFactionNews("DIP3P News of Recognition Title", "DIP3P News of Recognition Message", this.Player, newEmp, null);
            }

            // recursively set our vassals to recognize the same emperor
            foreach (int index in this.VassalIndices)
            {
                Player vassal = Player.Players[index];
                if (newEmp != null)
                {
                    if (vassal.Relations.RecognizedEmperorIndex != newIndex)
                    {
                        vassal.Relations.RecognizeNewEmperor(newEmp, false);
                    }
                }
                else
                {
                    if (vassal.Relations.RecognizedEmperorIndex != this.PlayerIndex)
                    {
                        vassal.Relations.RecognizeNewEmperor(this.Player, false);
                    }
                }
            }
        }

        /// <summary>
        /// Array.Resize keeps existing entries and zero-fills the new slots, so a new player starts
        /// unknown, at peace and with turn met 0.
        /// </summary>
        public void OnPlayerAdded()
        {
            Array.Resize(ref this.relations, Player.Players.Count);
            Array.Resize(ref this.turnMet, Player.Players.Count);
        }

        /// <summary>
        /// Every obligation is updated first and expired ones collected, since removing from
        /// obligations inside its own foreach would throw. Each is removed before
        /// ObligationFinished so that call sees only the obligations left.
        /// </summary>
        public void UpdateForTurn()
        {
            List<ObligationBase> expired = new List<ObligationBase>();
            foreach (ObligationBase ob in this.obligations)
            {
                ob.EndOfRoundUpdate();

                if (ob.Expired)
                {
                    expired.Add(ob);
                }
            }

            foreach (ObligationBase ob in expired)
            {
                this.obligations.Remove(ob);
                this.ObligationFinished(ob);
            }
        }

        /// <summary>
        /// Counts AtWar bits across the whole mask, so it can differ from NumActiveEnemies, which
        /// counts the index list.
        /// </summary>
        public int GetNumberOfActiveEnemies()
        {
            int num = 0;
            for (int i = 0; i < this.relations.Length; i++)
            {
                if ((this.relations[i] & (ushort)DipRelations.AtWar) != 0)
                {
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Bandits refuse and are refused by everyone, peasant rebels talk only to peasant rebels,
        /// and noble rebels refuse the faction they rebel against. The peasant and noble checks
        /// read only this player's faction, so a non-rebel is willing toward a peasant rebel.
        /// </summary>
        public bool WillingToNegotiateWith(Player other)
        {
            // bandits wont negotiate with anyone
            if (this.Player.Faction.IsBandit || other.Faction.IsBandit)
            {
                return false;
            }

            // peasants only with other peasants
            if (this.Player.Faction.IsPeasantRebel && !other.Faction.IsPeasantRebel)
            {
                return false;
            }

            if (this.Player.Faction.IsNobleRebel && this.Player.Faction.RebellionAgainst == other.Faction)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restores turnMet when absent and recounts emperor recognitions when the count reads
        /// zero; players whose Relations is still null are skipped in the count.
        /// </summary>
        public void OnDeserialized()
        {
            if (this.turnMet == null)
            {
                this.turnMet = new ushort[Player.Players.Count];
            }

            if (this.NumRecognizingUsAsEmperor == 0)
            {
                foreach (Player p in Player.Players)
                {
                    if (p.Relations != null && p.Relations.RecognizedEmperorIndex == this.PlayerIndex)
                    {
                        this.NumRecognizingUsAsEmperor++;
                    }
                }
            }
        }

        private void ResetRelationBit(Player p, DipRelations relation)
        {
            // Casting the complement to ushort keeps every bit except the given ones, so ANDing
            // clears only those.
            ushort bitsToReset = (ushort)~relation;
            this.relations[p.Index] &= bitsToReset;
        }

        private void ResetRelationBit(int playerIndex, DipRelations relation)
        {
            ushort bitsToReset = (ushort)~relation;
            this.relations[playerIndex] &= bitsToReset;
        }

        private void SetRelationBit(Player p, DipRelations relation)
        {
            this.relations[p.Index] |= (ushort)relation;
        }

        private void SetRelationBit(int playerIndex, DipRelations relation)
        {
            this.relations[playerIndex] |= (ushort)relation;
        }

        private bool TestAnyRelationBits(int index, DipRelations bits)
        {
            return (this.relations[index] & (ushort)bits) != 0;
        }

        private bool TestAllRelationBits(int index, DipRelations bits)
        {
            // True only when every requested bit is set; for a single flag this matches
            // TestAnyRelationBits.
            return (this.relations[index] & (ushort)bits) == (int)bits;
        }

        /// <summary>
        /// Clears every cooperative bit toward other but keeps Known and EverContacted.
        /// OverlordIndex and VassalIndices are not touched, which is why DeclareWar breaks vassal
        /// ties before calling this. Each index list gets other at most once.
        /// </summary>
        private void SetAtWar(Player other)
        {
            this.SetRelationBit(other, DipRelations.AtWar);
            this.ResetRelationBit(other, DipRelations.DefensiveAlliance);
            this.ResetRelationBit(other, DipRelations.KeepPeace);
            this.ResetRelationBit(other, DipRelations.OffensiveAlliance);
            this.ResetRelationBit(other, DipRelations.Overlord);
            this.ResetRelationBit(other, DipRelations.Vassal);

            if (!this.EnemyIndices.Contains(other.Index))
            {
                this.EnemyIndices.Add(other.Index);
            }

            if (!this.ActiveEnemyIndices.Contains(other.Index))
            {
                this.ActiveEnemyIndices.Add(other.Index);
            }
        }

        /// <summary>
        /// Cuts p and everything below p off from us and from all our overlords, on both sides of
        /// each pair, while p keeps its own vassals. Example: A over B over C, C over D;
        /// B.RemoveVassal(C) clears B's and A's Vassal bits toward C and D and their Overlord bits
        /// toward B and A, and D stays C's vassal.
        /// </summary>
        private void RemoveVassal(Player p)
        {
            this.ResetRelationBit(p, DipRelations.Vassal);

            this.VassalIndices.Remove(p.Index);

            p.Relations.OverlordIndex = -1;
            p.Relations.ResetRelationBit(this.PlayerIndex, DipRelations.Overlord);

            List<Player> theVassalAndTheirVassals = p.Relations.GetDirectAndIndirectVassalList();

            foreach (Player p2 in theVassalAndTheirVassals)
            {
                this.ResetRelationBit(p2, DipRelations.Vassal);
                p2.Relations.ResetRelationBit(this.Player, DipRelations.Overlord);
            }

            // even if he will reformulate same relations, clear them off for peace of mind
            if (this.OverlordIndex != -1)
            {
                List<Player> ourOverlords = this.GetDirectAndIndirectOverlordList();

                foreach (Player p2 in ourOverlords)
                {
                    p2.Relations.ResetRelationBit(p, DipRelations.Vassal);
                    p.Relations.ResetRelationBit(p2, DipRelations.Overlord);

                    foreach (Player p4 in theVassalAndTheirVassals)
                    {
                        p2.Relations.ResetRelationBit(p4, DipRelations.Vassal);
                        p4.Relations.ResetRelationBit(p2, DipRelations.Overlord);
                    }
                }
            }
        }

        private void CancelObligationsForWar(Player target)
        {
            // CancelIfAtWar, the left operand, runs for every obligation before the receiver
            // check. Removal bypasses ObligationFinished, so no bits or dependent payments change
            // here.
            this.obligations.RemoveAll(x => x.CancelIfAtWar() && x.Receiver == target);
        }

        /// <summary>
        /// Latest StartTurn among keep-peace and defensive alliance obligations to target, 0 when
        /// none; non-aggression pacts are not considered.
        /// </summary>
        private int TurnsSinceLastKeepPeaceTreaty(Player target)
        {
            int sinceTreaty = 0;

            // obligation
            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Receiver != target)
                {
                    continue;
                }

                if (!(ob is ObligationKeepPeace || ob is ObligationDefensiveAlliance))
                {
                    continue;
                }

                if (ob.StartTurn > sinceTreaty)
                {
                    sinceTreaty = ob.StartTurn;
                }
            }

            return sinceTreaty;
        }

        /// <summary>
        /// Collects first, then removes each obligation made by the given negotiation and runs
        /// ObligationFinished on it.
        /// </summary>
        private void CancelAllObligationsFromAgreement(Negotiation neg)
        {
            List<ObligationBase> obligationsToRemove = new List<ObligationBase>();
            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Negotiation == neg)
                {
                    obligationsToRemove.Add(ob);
                }
            }

            foreach (ObligationBase ob2 in obligationsToRemove)
            {
                this.obligations.Remove(ob2);
                this.ObligationFinished(ob2);
            }
        }

        /// <summary>
        /// Removes the open-ended payment, NumTurns int.MaxValue, of the cancelled obligation's
        /// agreement only once it is the sole obligation left from that agreement. Example: an
        /// agreement gave an alliance and an endless payment; with the alliance already removed the
        /// count is 1, the payment, and it goes; with the alliance still listed the count is 2 and
        /// it stays.
        /// </summary>
        private void RemoveDependentPayment(ObligationBase cancelledOb)
        {
            int numObFromThisAgreement = 0;
            ObligationRegularPayment foundPayment = null;

            // remove any associated indefinite payments        
            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Negotiation != cancelledOb.Negotiation)
                {
                    continue;
                }

                ++numObFromThisAgreement;

                ObligationRegularPayment payment = ob as ObligationRegularPayment;
                if (payment == null || payment.NumTurns != int.MaxValue)
                {
                    continue;
                }

                // ok found
                foundPayment = payment;
            }

            if (foundPayment != null && numObFromThisAgreement <= 1)
            {
                this.obligations.Remove(foundPayment);
            }
        }

        // for player that is the receiver of the obligation
        private void CancelObligationsOfType(Type type, Player receiver)
        {
            List<ObligationBase> obligationsToRemove = new List<ObligationBase>();

            foreach (ObligationBase ob in this.obligations)
            {
                if (ob.Receiver == receiver && ob.GetType() == type)
                {
                    // don't remove while iterating obligations
                    obligationsToRemove.Add(ob);
                }
            }

            foreach (ObligationBase ob2 in obligationsToRemove)
            {
                this.obligations.Remove(ob2);
                this.ObligationFinished(ob2);
            }
        }

        private void MakeVassalMakePeaceWithOverlordsFriends(Player newOverlord)
        {
            // Loops over a copy from GetEnemyList, so SetAtPeace can remove entries from
            // EnemyIndices mid-loop; true extends the peace to our vassals.
            foreach (Player enemy in this.GetEnemyList())
            {
                if (this.VassalPreventedFromAttacking(enemy))
                {
                    // FORCED PEACE
                    this.SetAtPeace(enemy, true);
                    if (this.Player.IsHuman)
                    {
                        string title = TextManager.Translate("DIP Forced Peace Title");
                        string message = TextManager.Translate("DIP Forced Peace Msg");
                        string speech = TextManager.Translate("DIP Forced Peace Speech");
                        this.Player.AddMessage(new DiplomaticMessage(newOverlord, title, message, speech, enemy));
                    }
                }
            }
        }

        private void MakeVassalAttackOverlordsEnemies(Player newOverlord)
        {
            // force any existing enemies of the lord to go to war with you
            foreach (Player enemy in newOverlord.Relations.GetEnemyList())
            {
                if (this.AtWar(enemy))
                {
                    continue;
                }

                WarRecord primaryWarRec = newOverlord.Relations.GetWarRecord(enemy);
                this.DeclareWar(enemy, null, WarRecord.Reason.VassalSupportsLord, true, primaryWarRec);
                if (this.Player.IsHuman)
                {
                    string title = TextManager.Translate("DIP Summoned To War Title");
                    string message = TextManager.Translate("DIP Summoned To War Msg");
                    string speech = TextManager.Translate("DIP Summoned To War Speech");
                    DiplomaticMessage diplomaticMessage = new DiplomaticMessage(newOverlord, title, message, speech, enemy);
                    this.Player.AddMessage(diplomaticMessage);
                }
            }
        }

        // these guys weren't newOverlord's enemies, so wont attack you by default
        private void CheckIfEnemiesWantToFightOverlord(Player newOverlord)
        {
            // Only enemies without an overlord that do not already fight the lord are asked. A
            // human gets a MakePeaceWithVassal message; an AI either makes peace with us or is
            // attacked by the lord, after which our record against it takes the lord's record as
            // its primary war.
            foreach (Player enemyOfVassal in this.GetEnemyList())
            {
                // they don't attack count as well, as they can declare on you regardless
                if (enemyOfVassal.Relations.OverlordIndex != -1)
                {
                    continue;
                }

                if (enemyOfVassal.Relations.AtWar(newOverlord))
                {
                    continue;
                }

                if (enemyOfVassal.IsHuman)
                {
                    MakePeaceWithVassal cc = new MakePeaceWithVassal(enemyOfVassal, newOverlord, this.Player);
                    enemyOfVassal.AddMessage(cc);
                }
                else
                {
                    bool wantsPeace = enemyOfVassal.AIPlayer.AIRelations.ShouldStopAttackingVassal(this.Player, newOverlord);
                    if (wantsPeace)
                    {
                        this.SetAtPeace(enemyOfVassal, true);
                    }
                    else
                    {
                        newOverlord.Relations.DeclareWar(enemyOfVassal, null, WarRecord.Reason.DefensiveAlliance);
                        WarRecord primaryWar = this.GetWarRecord(enemyOfVassal);
                        WarRecord secondaryWar = newOverlord.Relations.GetWarRecord(enemyOfVassal);

                        if (primaryWar != null)
                        {
                            primaryWar.SetPrimaryWar(secondaryWar);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called on the defender with the attacker. Allies are gathered before any declaration,
        /// then each handled once: an AI ally outside multiplayer joins, always when it is our
        /// vassal, or else breaks the alliance; a vassal otherwise is forced in with a message; any
        /// other ally gets an HonorAlliance invitation. The AtWar check skips allies already pulled
        /// in, for example as vassals of an ally who just joined.
        /// </summary>
        private void TriggerDeclarationsOfWarByAllies(Player attacker)
        {
            List<Player> defensiveAllies = new List<Player>();

            for (int i = 0; i < Player.Players.Count; i++)
            {
                if (i == this.PlayerIndex || i == attacker.Index)
                {
                    continue;
                }

                Player p = Player.Players[i];
                if (this.IsAlliedDefensively(p))
                {
                    defensiveAllies.Add(p);
                }
            }

            foreach (Player ally in defensiveAllies)
            {
                if (ally.Relations.AtWar(attacker))
                {
                    continue;
                }

                // COMPUTER PASSIVE OR SLIGHTLY OFFENSIVE ALLIANCES
                if (ally.IsAI && !GameController.IsMultiPlayer)
                {
                    bool willHonor = ally.Relations.IsDirectOrIndirectVassalOf(this.Player) ? true : ally.AIPlayer.AIRelations.HonorDefensiveAlliance(attacker, this.Player);

                    if (willHonor)
                    {
                        ally.Relations.DeclareWar(attacker, null, WarRecord.Reason.DefensiveAlliance);
                        this.LinkAllyWarRecord(ally, attacker);
                        if (this.Player.IsHuman)
                        {
                            string title = TextManager.Translate("UI Other Honored Alliance");
                            string speech = TextManager.Translate("UI Other Honored Alliance Speech");
                            DiplomaticMessage message1 = new DiplomaticMessage(
                                ally, TextManager.Translate("UI Alliance Honored"), title, speech, attacker);
                            this.Player.AddMessage(message1);
                        }
                    }
                    else
                    {
                        if (this.Player.IsHuman)
                        {
                            string title = TextManager.Translate("UI Alliance Not Honored Mes");
                            string speech = TextManager.Translate("UI Alliance Not Honored Speech");
                            DiplomaticMessage message2 = new DiplomaticMessage(
                                ally, TextManager.Translate("UI Alliance Not Honored Title"), title, speech);
                            this.Player.AddMessage(message2);
                        }

                        // remove relation bits
                        this.DefensiveAllianceNotHonored(ally);

                        this.Player.AIPlayer.AIRelations.DefensiveAllianceNotHonoured(ally, attacker);
                    }
                }
                else if (ally.Relations.IsDirectOrIndirectVassalOf(this.Player))
                {
                    string title = TextManager.Translate("DIP Summoned To War Title");
                    string message = TextManager.Translate("DIP Summoned To War Msg");
                    string speech = TextManager.Translate("DIP Summoned To War Speech");
                    DiplomaticMessage diplomaticMessage = new DiplomaticMessage(this.Player, title, message, speech, attacker);
                    ally.AddMessage(diplomaticMessage);

                    // no oppotunity to refuse...
                    ally.Relations.DeclareWar(attacker, null, WarRecord.Reason.DefensiveAlliance);
                    this.LinkAllyWarRecord(ally, attacker);
                }
                else
                {
                    // HUMAN PLAYER OR AGGRESSIVIVE ALLIANCES 
                    HonorAlliance invitation = new HonorAlliance(ally, this.Player, attacker);
                    ally.AddMessage(invitation);
                }
            }
        }
    }
}
