/*
 * Maps a unit's movement to the name of a looping movement sound, and keeps a list of element
 * controllers whose sounds are refreshed together. Each name table is a flat array of three size
 * bands with three speeds each, read at index band * 3 + speed. GetIndexForAction turns the
 * animation action into the speed column 0, 1 or 2. An action with no column (-1) makes every
 * lookup log a warning and return null, so callers must handle a missing name. The controller list
 * is shared static state: Add and Remove register controllers, UpdateDynamicSounds calls
 * UpdateSound on each one, and ClearForNewGame empties it.
 */
using System.Collections.Generic;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Sound
{
    public static class SoundHelper
    {
        /// <summary>
        /// Example of the index: the medium band (1) at jogging speed (1) gives 1 * 3 + 1 = 4,
        /// which is "CavalryJoggingMedium".
        /// </summary>
        static string[] cavActionNames = new string[] { //order is small, medium and large - each of walk, jog and run
            "CavalryWalkingSmall",
            "CavalryJoggingSmall",
            "CavalryRunningSmall",
            "CavalryWalkingMedium",
            "CavalryJoggingMedium",
            "CavalryRunningMedium",
            "CavalryWalkingLarge",
            "CavalryJoggingLarge",
            "CavalryRunningLarge"
        };

        static string[] footActionNames = new string[] { //order is small, medium and large - each of walk, jog and run
            "FootWalkingSmall",
            "FootJoggingSmall",
            "FootRunningSmall",
            "FootWalkingMedium",
            "FootJoggingMedium",
            "FootRunningMedium",
            "FootWalkingLarge",
            "FootJoggingLarge",
            "FootRunningLarge"
        };

        /// <summary>
        /// Band 0 holds non-combat vehicles, band 1 vehicles with fewer than four draught animals,
        /// and band 2 vehicles with four or more.
        /// </summary>
        static string[] vehicleActionNames = new string[] { //order is unit non-combat, 2-draught and 4- draught - each of walk, jog and run
            "OxCartWalking",
            "OxCartJogging",
            "OxCartJogging", //There are no oxen sounds for running
            "2HorseChariotWalking",
            "2HorseChariotJogging",
            "2HorseChariotRunning",
            "4HorseChariotWalking",
            "4HorseChariotJogging",
            "4HorseChariotRunning"
        };

        /// <summary>
        /// Static registry shared by the add, remove and update methods below, so it lives across
        /// all elements until ClearForNewGame.
        /// </summary>
        static List<ElementController> dynamicSoundElements = new List<ElementController>();

        /// <summary>
        /// NonCombat is checked before the draught count, so a non-combat vehicle with four animals
        /// still gets an oxcart sound. Band 1 covers any count below four, including zero. Example:
        /// a two-animal chariot running gives 1 * 3 + 2 = 5, which is "2HorseChariotRunning".
        /// </summary>
        static internal string GetVehicleSoundName(Element element, AnimAction speed)
        {
            int ind = GetIndexForAction(speed);
            if (ind == -1)
            {
                //error. We wont have a sound for this speed and element
                MyDebug.Warning("No sound for vehicle move action " + speed);
                return null;
            }
            int i1 = 0;
            if (element.UnitType.NonCombat)
            {
                i1 = 0;
                //oxen
            }
            else if (element.DraughtAnimals.Length >= 4)
            {
                i1 = 2; //large
                        //charriot
            }
            else
            {
                i1 = 1;
            }

            return vehicleActionNames[i1 * 3 + ind];
        }

        /// <summary>
        /// Size bands by count: 6 or fewer is small, 7 to 20 is medium, and above 20 is large, with
        /// zero or negative counts falling to small. Example: 21 riders charging gives 2 * 3 + 2 =
        /// 8, which is "CavalryRunningLarge".
        /// </summary>
        static internal string GetCavSoundName(int numCav, AnimAction speed)
        {
            int ind = GetIndexForAction(speed);
            if (ind == -1)
            {
                //error. We wont have a sound for this shape and pattern
                MyDebug.Warning("No sound for cavalry group action " + speed);
                return null;
            }
            int i1 = 0;
            if (numCav > 20)
            {
                i1 = 2;
            }
            else if (numCav > 6)
            {
                i1 = 1;
            }
            return cavActionNames[i1 * 3 + ind];
        }

        /// <summary>
        /// Size bands by count: 7 or fewer is small, 8 to 24 is medium, and 25 or more is large.
        /// Example: 10 men walking gives 1 * 3 + 0 = 3, which is "FootWalkingMedium".
        /// </summary>
        static internal string GetFootSoundName(int numFoot, AnimAction speed)
        {
            int ind = GetIndexForAction(speed);
            if (ind == -1)
            {
                //error. We wont have a sound for this shape and pattern
                MyDebug.Warning("No sound for infantry group action " + speed);
                return null;
            }
            int i1 = 0;
            if (numFoot > 24)
            {
                i1 = 2;
            }
            else if (numFoot > 7)
            {
                i1 = 1;
            }
            return footActionNames[i1 * 3 + ind];
        }

        /// <summary>
        /// Walk, WalkShielded and Shuffle share column 0, Jog is column 1, and Run and Charge share
        /// column 2. Every other action gives -1, which the three name lookups treat as having no
        /// sound.
        /// </summary>
        static int GetIndexForAction(AnimAction action)
        {
            int ind = -1;
            switch (action)
            {
                case (AnimAction.Jog):
                    ind = 1;
                    break;
                case (AnimAction.Run):
                    ind = 2;
                    break;
                case (AnimAction.Charge):
                    ind = 2;
                    break;
                case (AnimAction.Walk):
                    ind = 0;
                    break;
                case (AnimAction.WalkShielded):
                    ind = 0;
                    break;
                case (AnimAction.Shuffle):
                    ind = 0;
                    break;
                default:
                    ind = -1;
                    break;
            }
            return ind;
        }

        /// <summary>
        /// Duplicates are not checked, so a controller added twice is updated twice per pass and
        /// needs two removals.
        /// </summary>
        public static void AddDynamicSoundElement(ElementController el)
        {
            dynamicSoundElements.Add(el);
        }

        public static void RemoveDynamicSoundElement(ElementController el)
        {
            // List.Remove drops only the first match and does nothing if the controller is absent.
            dynamicSoundElements.Remove(el);
        }

        /// <summary>
        /// A controller must not add or remove registry entries from inside UpdateSound, because
        /// changing a List while foreach walks it throws InvalidOperationException.
        /// </summary>
        public static void UpdateDynamicSounds()
        {
            foreach (var el in dynamicSoundElements)
            {
                el.UpdateSound();
            }
        }

        /// <summary>
        /// Stops controllers from a previous game from still being updated.
        /// </summary>
        public static void ClearForNewGame()
        {
            dynamicSoundElements.Clear();
        }
    }


}
