/*
 * Plain concrete row type for the pooled list: Allocate gets a row with a SimpleListItem component
 * from ExpandableListItem's pool and then sets its header height to the given value, replacing the
 * height taken from the sprite.
 */
namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    using UnityEngine;
    internal class SimpleListItem : ExpandableListItem
    {
        private static CreateScriptDelegate createScript;

        public static SimpleListItem Allocate(GameObject template, UITable table, int height)
        {
            if (createScript == null)
            {
                // The delegate is cached in a static field, so no new delegate is made on each
                // call.
                createScript = CreateScript;
            }

            var eli = AllocateInternal(template, table, createScript) as SimpleListItem;
            eli.headerHeight = height;
            return eli;
        }

        protected override void InitComponents()
        {
            base.InitComponents();
        }

        protected override void FindComponents()
        {
            base.FindComponents();
        }

        private static ExpandableListItem CreateScript(GameObject go)
        {
            return go.AddComponent<SimpleListItem>();
        }
    }
}
