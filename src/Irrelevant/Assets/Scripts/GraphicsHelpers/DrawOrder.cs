using System.Collections.Generic;

using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    /// <summary>
    /// Materials are only ever given offsets from the standard render-queue bases, so shaders
    /// tagged with the standard queues still sort correctly alongside them.
    /// </summary>
    public static class DrawOrder
    {
        //
        // Only add render queue offsets, so that materials 
        // with Queue shaders of standard/background still work
        // with this.
        //

        #region Freely usable render queues

        // Render queue 1000-1999 - space for background objects.
        const int BACKROUND_RENDER_QUEUE = 1000;

        // Render queue 2000-2449 - space for geometry.
        const int GEOMETRY_RENDER_QUEUE = 2000;

        // Render queue 2450-2999 - space for alpha test geometry.
        const int ALPHATEST_RENDER_QUEUE = 2450;

        // Render queue 3000-3499 - space for  transparent objects.
        const int TRANSPARENT_RENDER_QUEUE = 3000;

        #endregion

        #region Render queues in use

        /// <summary>
        /// Roads, grid, borders, paths and selection sit at 1980 to 1985, which is just below the
        /// geometry base of 2000, so they draw before all geometry.
        /// </summary>
        public const int closeRoaddRenderQueue = BACKROUND_RENDER_QUEUE + 980;
        public const int gridRenderQueue = BACKROUND_RENDER_QUEUE + 982;
        public const int territoryBorderRenderQueue = BACKROUND_RENDER_QUEUE + 983;
        public const int pathRenderQueue = BACKROUND_RENDER_QUEUE + 984;
        public const int selectionRenderQueue = BACKROUND_RENDER_QUEUE + 985;
        /// <summary>
        /// This lands on the geometry base itself, 2000.
        /// </summary>
        public const int armyStandard1RenderQueue = GEOMETRY_RENDER_QUEUE;
        /// <summary>
        /// 2009 sits just after the base geometry at 2000.
        /// </summary>
        public const int farRoaddRenderQueue = GEOMETRY_RENDER_QUEUE + 9;
        /// <summary>
        /// 3010 and above draw after every opaque and alpha-tested queue, in the order given by the
        /// offsets.
        /// </summary>
        public const int territoryBorderRenderQueue2 = TRANSPARENT_RENDER_QUEUE + 10;
        public const int armyIconRenderQueue = TRANSPARENT_RENDER_QUEUE + 20;
        public const int cityIconRenderQueue = TRANSPARENT_RENDER_QUEUE + 21;
        public const int armyStandard2RenderQueue = TRANSPARENT_RENDER_QUEUE + 30;
        public const int cityTabRenderQueue = TRANSPARENT_RENDER_QUEUE + 35;
        /// <summary>
        /// City names at 3036 draw above city tabs at 3035, which draw above icons at 3020 and
        /// 3021.
        /// </summary>
        public const int cityNameRenderQueue = TRANSPARENT_RENDER_QUEUE + 36;

        #endregion
    }
}
