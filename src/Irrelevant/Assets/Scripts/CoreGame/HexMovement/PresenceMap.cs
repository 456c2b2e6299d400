/*
 * Exposes MapBase marking publicly to callers that only need to know whether hexes are occupied,
 * with no items stored; each set or clear keeps the hex bit and its 4x4 block bit in step.
 */
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    public class PresenceMap : MapBase {
        public PresenceMap() { }

        public void SetItemAt(SPos pos) {
            ProtectedSetItemAt(pos);
        }

        public void SetItemAt(int x, int y) {
            ProtectedSetItemAt(new SPos(x, y));
        }

        public void AllItemsRemovedAt(int x, int y) {
            ProtectedAllItemsRemovedAt(new SPos(x, y));
        }

        public void AllItemsRemovedAt(SPos pos) {
            ProtectedAllItemsRemovedAt(pos);
        }

        public bool this[SPos p] {
            get { return presenceMap[p.Y*width + p.X]; }
            // Assigning true marks the hex; assigning false clears it as AllItemsRemovedAt does.
            set { if (value) SetItemAt(p); else AllItemsRemovedAt(p); }
        }
    }
}
