/*
 * Packs elements shoulder to shoulder in a block whose column count comes from a maximum width
 * instead of the preferred depth. Spacing equals the largest element width and depth, and only
 * forward jitter remains.
 */
using System.Diagnostics;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl {
    internal class PackedBlockFormation : BlockFormation {
        private float elWidth = 1;
        private float elDepth = 1;
        private float maxWidth = 10;

        /// <summary>
        /// The base constructor has already run SetDimensions through the override below, using the
        /// fields' initial values (width 1, max width 10); it runs again at the end once the real
        /// sizes are known. The second GetJitterSettings call overwrites the first, leaving xJitter
        /// at 0.
        /// </summary>
        public PackedBlockFormation (UnitType ut, int[] elementCounts, float maxWidth) : base(ut, elementCounts) {
            Vector3 avSize = FindMaxElementDimensions(ut, elementCounts);
            elWidth = avSize.x;
            elDepth = avSize.z;
            xSpacing = elWidth;
            ySpacing = elDepth;
            this.maxWidth = maxWidth;
            GetJitterSettings(ut.Forming, xSpacing / 2, ySpacing / 2, out jitterBase, out xJitter, out yJitter);
            GetJitterSettings(ut.Forming, 0, ySpacing / 2, out jitterBase, out xJitter, out yJitter);
            SetDimensions(elementCounts);
        }

        /// <summary>
        /// Ignores preferredDepth. Example: maxWidth 10 and element width 0.8 give 12 columns, so
        /// 30 elements need 3 rows. At least one column is used whenever there are elements.
        /// </summary>
        protected override void CalculateNumRowsAndColumns(int totalElements, int preferredDepth, out int numRows, out int numCols) {
            numCols = Mathf.FloorToInt(maxWidth/elWidth);
            if(numCols == 0 && totalElements > 0) numCols = 1;
            numRows = numCols == 0 ? 0 : Utils.DivideRoundingUp(totalElements, numCols);
        }
    }
}
