/*
 * GUI types in the global namespace: window state and mode enums, plus an interface for
 * drag-and-drop targets.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;




internal enum GuiWindowState
{
    Normal,
    Minimize,
    Close
}

public interface IDragDropAdaptor
{
    bool CanAccept(Component ct);
    void Drop(Component ct);
}

internal enum guiMode
{
    TitleM,
    DebugM,
    CommandM,
};
