/*
 * Pairs a capability type with a level and builds its translated name and description from tags
 * derived from the type ID; TestNamesAndDescriptions runs every type through both.
 */
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreTypes {
    [Serializable]
    public class Capability {
        
        public CapabilityType Ability { get; protected set; }
        public int Level { get; set; }

        public Capability(CapabilityType ct, int level) {
            Ability = ct;
            Level = level;
        }

        public string Description
        {
            get
            {
                string s = null;
                // Per-level descriptions append the level to the tag; for example, ID Heal at
                // level 2 looks up "CAP Heal Desc2". Either way, the level is passed to
                // String.Format as a float.
                string cs = MakeDescTag(Ability.ID);
                float l = Level;
                if (Ability.PerLevelDescription) {
                    cs += Level.ToString();
                    s = String.Format(TextManager.Translate(cs), l);
                } else {
                    s = String.Format(TextManager.Translate(cs), l);
                }
                return s;
            }
        }
        
        public override string ToString() {
            string s = "CAP " + Ability.ID;
            string n = TextManager.Translate(s);
            // Single-level or level-independent capabilities show just the translated name.
            if (Ability.MaxLevel == 1 || !Ability.PerLevelDescription)
                return n;
            return n + ": " + StringDB.LOC[0] + " " + Level.ToString();
        }

        public static string MakeDescTag(string s) {
            return "CAP " + s + " Desc";
        }

        public static void TestNamesAndDescriptions() {
            string s = null;
            string s2 = null;
            foreach (var c in CapabilityType.Types) {
                // Covers levels 1 to MaxLevel, stopping after level 6.
                for (int i = 1; i <= c.MaxLevel; ++i) {
                    var x = new Capability(c, i);
                    s = x.ToString();
                    s2 = x.Description;
                    if (i > 5) break;
                }
            }
            // Only the last strings built are checked; with no types loaded, both stay null and
            // the asserts fire.
            MyDebug.Assert(s != null, "No names");
            MyDebug.Assert(s2 != null, "No descriptions");
        }
    }
}
