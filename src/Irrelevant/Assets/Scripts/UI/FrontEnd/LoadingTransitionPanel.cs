/*
 * OpenScenario runs Initialize only on its first call, and Initialize only sets the initialized
 * flag, so a later call finds the flag set and does nothing.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd {
    class LoadingTransitionPanel {
        static bool initialized;
        static bool open;

        public static void OpenScenario(string scenarioName) {
            if (!initialized) Initialize();
        }

        static void Initialize() {
            initialized = true;
        }
    }
}
