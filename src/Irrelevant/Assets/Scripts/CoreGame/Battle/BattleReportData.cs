using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// The record of one battle that the battle report shows and the war records count: each
    /// side's stacks and units, their losses and kills, and who won. Kept in the report message,
    /// so it is saved with the game.
    /// </summary>
    [Serializable]
    public class BattleReportData
    {
        [Serializable]
        public class StackData
        {
            public int PlayerID;
            public List<UnitData> Units = new List<UnitData>();
        }

        [Serializable]
        public class UnitData
        {
            public int UnitID;
            public UnitType UnitType;
            /// <summary>
            /// Live elements when the unit joined the battle.
            /// </summary>
            public int StartStrength;
            /// <summary>
            /// Live elements at the end; 0 means the unit was destroyed.
            /// </summary>
            public int FinalStrength;
            public int Losses;
            public int Kills;
            public int LevelRise;
        }

        public string Name;
        /// <summary>
        /// The battle's seed hex.
        /// </summary>
        public SPos Square;
        public int PrimaryAttackerIndex;
        public int PrimaryDefenderIndex;
        public bool AttackerWon;
        public bool DefenderWon;
        public List<StackData> AttackerStacks = new List<StackData>();
        public List<StackData> DefenderStacks = new List<StackData>();

        public BattleReportData(string name, SPos seed)
        {
            Name = name;
            Square = seed;
        }

        public void AddStack(UnitStack stack, bool attacker)
        {
            StackData sd = new StackData();
            sd.PlayerID = stack.Player.Index;
            foreach (GameUnit gu in stack.Units)
            {
                UnitData ud = new UnitData();
                ud.UnitID = gu.UniqueID;
                ud.UnitType = gu.UnitType;
                ud.StartStrength = ud.FinalStrength = gu.NumLiveElements;
                sd.Units.Add(ud);
            }
            (attacker ? AttackerStacks : DefenderStacks).Add(sd);
        }

        /// <summary>
        /// Records a unit's result once the battle is over. Units not in the report are skipped.
        /// </summary>
        public void UpdateUnitData(int unitID, bool attacker, ushort losses, ushort kills, int levelRise)
        {
            foreach (StackData sd in attacker ? AttackerStacks : DefenderStacks)
            {
                UnitData ud = sd.Units.Find(x => x.UnitID == unitID);
                if (ud == null)
                    continue;
                ud.Losses = losses;
                ud.Kills = kills;
                ud.LevelRise = levelRise;
                ud.FinalStrength = ud.StartStrength - losses;
                return;
            }
        }
    }
}
