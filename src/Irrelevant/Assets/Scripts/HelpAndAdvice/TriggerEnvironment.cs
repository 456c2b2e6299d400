/*
 * Holds the context of one trigger event, such as the player, position, target, settlement, stack,
 * battle, button or message, for conditions to read. Each constructor fills only the fields that
 * its kind of event supplies, and the rest stay null, or 0 for the side numbers. GetKey builds an
 * identifying string from the player's faction, the settlement and the position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Battle;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice {

    class TriggerEnvironment {

        /// <summary>
        /// Nullable so that "no square" can be told apart from a real square. GetKey checks for it.
        /// </summary>
        public SPos? Pos;
        public SPos? Target;
        public Settlement Settlement;
        public Player Player;
        public Facility Facility;
        public BuildingType BuildingType;
        public UnitStack Stack;
        public BattleInstance Battle;
        public string ButtonName;
        public string Action;
        public int EnemySide;
        public int PlayerSide;
        public EventMessage EventMessage;

        /// <summary>
        /// Dereferences c, so it needs a non-null settlement. The garrison stack becomes the
        /// environment's stack.
        /// </summary>
        public TriggerEnvironment(Settlement c) {
            Settlement = c;
            Pos = c.Square;
            Player = c.Owner;
            Stack = c.GarrisonStack;
        }

        public TriggerEnvironment(SPos sq, Player p) {
            Settlement = null;
            Pos = sq;
            Player = p;
        }

        public TriggerEnvironment(Player p) {
            Player = p;
            Settlement = null;
            Pos = null;
        }

        /// <summary>
        /// Reaches through f.Settlement to its square and owner, so the facility must belong to a
        /// settlement.
        /// </summary>
        public TriggerEnvironment(Facility f) {
            Facility = f;
            Settlement = f.Settlement;
            Pos = Settlement.Square;
            Player = Settlement.Owner;
        }

        public TriggerEnvironment(SPos source , SPos target, Player p) {
            Pos = source;
            Target = target;
            Player = p;
        }

        public TriggerEnvironment(UnitStack st) {
            Stack = st;
            Player = st.Player;
            Pos = st.LastMapPos;
            Target = st.DestinationSquare;
        }

        /// <summary>
        /// PlayerSide is 0 when p is the primary attacker and 1 otherwise, and EnemySide is the
        /// other side. Example: a defending player gets PlayerSide 1 and EnemySide 0. A non-primary
        /// attacker also gets side 1.
        /// </summary>
        public TriggerEnvironment(BattleInstance b, Player p) {
            Battle = b;
            Player = p;
            Pos = b.SeedPoint;
            PlayerSide = (b.Attackers.Primary == Player) ? 0 : 1;
            EnemySide = 1 - PlayerSide;
        }

        public TriggerEnvironment(string action, BattleInstance b, Player p) :
            this(b, p) {
            Action = action;
        }

        /// <summary>
        /// Unlike the constructor above, this one leaves PlayerSide and EnemySide at 0.
        /// </summary>
        public TriggerEnvironment(BattleInstance b, Player p, string buttonName) {
            Battle = b;
            Player = p;
            Pos = b.SeedPoint;
            ButtonName = buttonName;
        }

        public TriggerEnvironment(Player p, string buttonName) {
            Player = p;
            ButtonName = buttonName;
        }


        public TriggerEnvironment(EventMessage msg) {
            EventMessage = msg;
        }

        /// <summary>
        /// Needs a non-null Player. Example: faction "F", settlement "S" and position (3,7) give
        /// "F_S_3:7", while a bare player with no settlement and no position gives just "F".
        /// </summary>
        public string GetKey() {
            string key = Player.Faction.FullName;
            if (Settlement != null) {
                key += "_" + Settlement.Name;
            }
            if (Pos != null) {
                key += "_" + Pos.Value.X + ":" + Pos.Value.Y;
            }
            return key;
        }

    }
}
