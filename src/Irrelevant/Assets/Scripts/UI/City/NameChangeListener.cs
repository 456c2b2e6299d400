using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Relays city-name field edits; it has no effect unless OnInputChanged is wired as the input's
    /// change handler.
    /// </summary>
    internal class NameChangeListener : MonoBehaviour
    {
        /// <summary>
        /// Input field of city name
        /// </summary>
        [SerializeField]
        public UIInput input;

        /// <summary>
        /// When the name is changed by UI input component
        /// </summary>
        public void OnInputChanged()
        {
            // Called on every edit, so each keystroke forwards a partial name.
            string name = input.value;
            CityCommon.NameChangeCallback(name);
        }
    }
}
