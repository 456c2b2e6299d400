using UnityEngine;
using Debug = UnityEngine.Debug;

using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;
using Egg = Irrelevant.Assets.Scripts.UIControls.Egg;
using EggType = Irrelevant.Assets.Scripts.UIControls.Egg.EggType;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using MinimapArrow = Irrelevant.Assets.Scripts.UI_Map.MinimapArrow;

using UD = Irrelevant.Assets.Scripts.UIControls.UIDander;

internal enum GuiWindowState
{
    Normal,
    Minimize,
    Close
}

/// <summary>
/// The target decides acceptance with CanAccept before Drop is called with the same component.
/// </summary>
public interface IDragDropAdaptor
{
    bool CanAccept(Component ct);
    void Drop(Component ct);
}

/// <summary>
/// Identifies which GUI mode is active: title, debug or command.
/// </summary>
internal enum guiMode
{
    TitleM,
    DebugM,
    CommandM,
};
