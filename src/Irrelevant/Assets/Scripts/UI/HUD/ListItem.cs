/*
 * Base for HUD list entries: holds the entry's GameObject and sprites, tracks selection by
 * toggling selectedSprite, and requires subclasses to implement Release.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    abstract class ListItem
    {
        protected ListItem()
        {
            
        }

        public UnityEngine.GameObject gameObject;
        protected UISprite background, selectedSprite, icon;

        /// <summary>
        /// Keeps Selected and the highlight sprite in step.
        /// </summary>
        public void Select(bool state)
        {
            Selected = state;
            selectedSprite.enabled = state;
        }

        public bool Selected
        {
            get;
            private set;
        }

        public abstract void Release();
    }
}
