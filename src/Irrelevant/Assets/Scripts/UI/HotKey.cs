/*
 * Keeps a table of keyboard shortcuts that maps each command to a main key, an optional alternate
 * key and a set of modifier keys for each. The static constructor fills one shared static list
 * with the default bindings. CreateHotKey adds an entry or rebinds an existing one by command, and
 * the Remap methods change only entries that already exist. Each modifier string is turned into
 * Unity EventModifiers flags whenever a key is set. TestMatches then compares an event's key and
 * modifiers exactly, while TestKeyDown polls whether either key is held and ignores modifiers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    public class HotKey
    {
        public enum HotKeyCommand
        {
            CameraLeft,
            CameraRight,
            CameraForward,
            CameraBack,
            CameraZoomIn,
            CameraZoomOut,
            ToggleGrid,
            ToggleUI,
            ToggleBanner,
            EndTurn,
            MaxSpeed,
            Pause,
            Mute,
            ShowHelp,
            PauseMenu,
            SaveGame,
            LoadGame,
            FirstDebugCommand,
            /// <summary>
            /// ObjectEditor is an alias, so it and FirstDebugCommand share the value 17, and later
            /// members keep counting from there.
            /// </summary>
            ObjectEditor = FirstDebugCommand,
            BattleDebugWindow,
            ToggleDevMenu,
            /// <summary>
            /// Num gets the value 20, one past ToggleDevMenu, because the alias does not move the
            /// count forward.
            /// </summary>
            Num,
        }

        public KeyCode KeyCode;
        /// <summary>
        /// The symbols are &amp; for Alt, ^ for Control, # for Shift and % for Command; an empty
        /// string means no modifier.
        /// </summary>
        public string Modifiers;
        /// <summary>
        /// This stays KeyCode.None until RemapAltHotKey sets it, and TestKeyDown skips it in that
        /// case.
        /// </summary>
        public KeyCode AltKeyCode;
        public string AltModifiers;
        public HotKeyCommand Command;
        /// <summary>
        /// This is set once by the constructor; a later CreateHotKey call for the same command does
        /// not change it.
        /// </summary>
        public bool NotifyOnKeyDown;
        public bool AutoRepeat;
        public float RepeatTime;

        /// <summary>
        /// Lookups scan this list with Find, so for each command only the first entry with that
        /// command is ever used.
        /// </summary>
        public static List<HotKey> HotKeys = new List<HotKey>();

        static HotKey()
        {
            // A nonzero repeat time makes the camera moves auto-repeat, and each one also gets a
            // letter key as its alternate.
            CreateHotKey(HotKeyCommand.CameraLeft, KeyCode.LeftArrow, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraLeft, KeyCode.A, string.Empty);

            CreateHotKey(HotKeyCommand.CameraRight, KeyCode.RightArrow, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraRight, KeyCode.D, string.Empty);

            CreateHotKey(HotKeyCommand.CameraForward, KeyCode.UpArrow, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraForward, KeyCode.W, string.Empty);

            CreateHotKey(HotKeyCommand.CameraBack, KeyCode.DownArrow, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraBack, KeyCode.S, string.Empty);

            CreateHotKey(HotKeyCommand.CameraZoomIn, KeyCode.PageUp, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraZoomIn, KeyCode.Z, string.Empty);

            CreateHotKey(HotKeyCommand.CameraZoomOut, KeyCode.PageDown, string.Empty, true, 0.033333335f);
            RemapAltHotKey(HotKeyCommand.CameraZoomOut, KeyCode.X, string.Empty);

            CreateHotKey(HotKeyCommand.ToggleUI, KeyCode.U, "&", false, 0f);
            CreateHotKey(HotKeyCommand.ToggleGrid, KeyCode.G, "&", false, 0f);
            CreateHotKey(HotKeyCommand.ToggleBanner, KeyCode.B, "&", false, 0f);
            CreateHotKey(HotKeyCommand.LoadGame, KeyCode.L, "^", false, 0f);
            // S also moves the camera back with no modifier; this entry differs only by needing
            // Control, which TestMatches tells apart.
            CreateHotKey(HotKeyCommand.SaveGame, KeyCode.S, "^", false, 0f);

            CreateHotKey(HotKeyCommand.EndTurn, KeyCode.Return, string.Empty, false, 0f);
            CreateHotKey(HotKeyCommand.MaxSpeed, KeyCode.Space, string.Empty, false, 0f);
            CreateHotKey(HotKeyCommand.Pause, KeyCode.P, string.Empty, false, 0f);
            CreateHotKey(HotKeyCommand.Mute, KeyCode.F11, string.Empty, false, 0f);
            CreateHotKey(HotKeyCommand.ShowHelp, KeyCode.F1, string.Empty, false, 0f);
            CreateHotKey(HotKeyCommand.PauseMenu, KeyCode.Escape, string.Empty, false, 0f);

            // When this setting is off, the list has no ObjectEditor entry, so remapping that
            // command logs an error.
            if (PlayerSettings.Instance.TestItemsInBuild)
            {
                CreateHotKey(HotKeyCommand.FirstDebugCommand, KeyCode.O, "^&", false, 0f);
            }

            // This uses the same B as ToggleBanner, but with Control and Alt together instead of
            // Alt alone.
            CreateHotKey(HotKeyCommand.BattleDebugWindow, KeyCode.B, "^&", false, 0f);
            CreateHotKey(HotKeyCommand.ToggleDevMenu, KeyCode.D, "^&", false, 0f);
        }

        public static void CreateHotKey(HotKeyCommand command, KeyCode key, string modifiers, bool notifyDown, float repeatTime)
        {
            // When the command already exists, only its key and modifiers are replaced; its notify
            // flag and repeat time stay as they were.
            HotKey hotKey = HotKeys.Find(x => x.Command == command);

            if (hotKey == null)
            {
                hotKey = new HotKey(command, key, modifiers, notifyDown, repeatTime);
                HotKeys.Add(hotKey);
            }
            else
            {
                hotKey.SetKey(key, modifiers);
            }
        }

        public static void RemapHotKey(HotKeyCommand command, KeyCode key, string modifiers)
        {
            HotKey hotKey = HotKeys.Find(x => x.Command == command);

            if (hotKey == null)
            {
                // An unknown command is only logged and is not added to the list, unlike with
                // CreateHotKey.
                Debugging.MyDebug.Error("UI", "Remapping hot key for unknown command " + command);
                return;
            }

            hotKey.SetKey(key, modifiers);
        }

        public static void RemapAltHotKey(HotKeyCommand command, KeyCode key, string modifiers)
        {
            HotKey hotKey = HotKeys.Find(x => x.Command == command);

            if (hotKey == null)
            {
                Debugging.MyDebug.Error("UI", "Remapping alt hot key for unknown command " + command);
                return;
            }

            hotKey.SetAltKey(key, modifiers);
        }

        public bool TestMatches(KeyCode kc, EventModifiers modifiers)
        {
            // The modifier test is exact equality, so for a binding of Alt+G, pressing Shift+Alt+G
            // does not match.
            if ((this.KeyCode == kc) && (this.modifierBits == modifiers))
            {
                return true;
            }

            if ((this.AltKeyCode == kc) && (this.altModifierBits == modifiers))
            {
                return true;
            }

            return false;
        }

        public bool TestKeyDown()
        {
            // Input.GetKey stays true on every frame the key is held, and modifiers are not
            // checked here.
            if (Input.GetKey(this.KeyCode))
            {
                return true;
            }

            if ((this.AltKeyCode != KeyCode.None) && Input.GetKey(this.AltKeyCode))
            {
                return true;
            }

            return false;
        }

        private HotKey(HotKeyCommand command, KeyCode key, string modifiers, bool notifyDown, float repeatTime)
        {
            this.Command = command;
            this.NotifyOnKeyDown = notifyDown;
            this.SetKey(key, modifiers);
            this.RepeatTime = repeatTime;
            // A zero repeat time leaves AutoRepeat false.
            if (repeatTime != 0f)
            {
                this.AutoRepeat = true;
            }
        }

        private void SetKey(KeyCode key, string modifiers)
        {
            this.KeyCode = key;
            this.Modifiers = modifiers;
            this.modifierBits = SetModifiersFromString(this.Modifiers);
        }

        private void SetAltKey(KeyCode key, string modifiers)
        {
            this.AltKeyCode = key;
            this.AltModifiers = modifiers;
            this.altModifierBits = SetModifiersFromString(this.AltModifiers);
        }

        /// <summary>
        /// Each symbol sets one flag, so order and repeats have no effect; for example, "^&amp;"
        /// gives Control | Alt. A null string throws when Contains is called.
        /// </summary>
        private EventModifiers SetModifiersFromString(string modifiers)
        {
            EventModifiers result = EventModifiers.None;
            if (modifiers.Contains("&"))
            {
                result |= EventModifiers.Alt;
            }
            if (modifiers.Contains("^"))
            {
                result |= EventModifiers.Control;
            }
            if (modifiers.Contains("#"))
            {
                result |= EventModifiers.Shift;
            }
            if (modifiers.Contains("%"))
            {
                result |= EventModifiers.Command;
            }
            return result;
        }

        /// <summary>
        /// These cached flags are written only by SetKey and SetAltKey, which keeps them in step
        /// with the public modifier strings.
        /// </summary>
        private EventModifiers modifierBits;
        private EventModifiers altModifierBits;
    }
}
