namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    using UnityEngine;

    /// <summary>
    /// Receives the NGUI event messages that reach its object and passes them on to the handlers
    /// added to its delegates, each called with the object the event happened on.
    /// </summary>
    internal class EventListenerEx : MonoBehaviour
    {
        public UIEventListener.VoidDelegate onClick;
        public UIEventListener.VoidDelegate onDoubleClick;
        public UIEventListener.BoolDelegate onHover;
        public UIEventListener.BoolDelegate onSelect;
        public UIEventListener.BoolDelegate onTooltip;

        /// <summary>
        /// The listener of the object; one is added the first time it is asked for.
        /// </summary>
        public static EventListenerEx Get(GameObject go)
        {
            EventListenerEx listener = go.GetComponent<EventListenerEx>();
            if (listener == null)
            {
                listener = go.AddComponent<EventListenerEx>();
            }

            return listener;
        }

        private void OnClick()
        {
            if (onClick != null)
            {
                onClick(gameObject);
            }
        }

        private void OnDoubleClick()
        {
            if (onDoubleClick != null)
            {
                onDoubleClick(gameObject);
            }
        }

        private void OnHover(bool isOver)
        {
            if (onHover != null)
            {
                onHover(gameObject, isOver);
            }
        }

        private void OnSelect(bool selected)
        {
            if (onSelect != null)
            {
                onSelect(gameObject, selected);
            }
        }

        private void OnTooltip(bool show)
        {
            if (onTooltip != null)
            {
                onTooltip(gameObject, show);
            }
        }
    }

    internal static class EventListenerExExtensions
    {
        /// <summary>
        /// Same as EventListenerEx.Get(go).
        /// </summary>
        public static EventListenerEx Get(this GameObject go)
        {
            return EventListenerEx.Get(go);
        }
    }
}
