/*
 * Draws a box of five buttons that move the main camera instantly to fixed positions and
 * rotations. Start caches the CameraController from the main camera. OnGUI draws only while the UI
 * is shown and the game is in play. It registers the box's screen area with the InputManager on
 * the first pass that draws, and releases it once the game leaves play.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI;

/// <summary>
/// Attach to main camera object to enable bookmarks
/// </summary>
[System.Serializable]
internal class CameraBookmarks: MonoBehaviour
{
    /// <summary>
    /// Whether uiBox is currently registered with the InputManager, so it is registered once and
    /// released only when held.
    /// </summary>
    private bool uiBlockerRegistered;
    private Rect uiBox = new Rect(10, 300, 100, 165);
    private CameraController cameraController;

    public Vector3 bookmark1Position = new Vector3(4600f, 450f, 5100f);
    public Vector3 bookmark1Rotation = new Vector3(42f, 0f, 0f);

    public Vector3 bookmark2Position = new Vector3(4900f, 3000f, 4624f);
    public Vector3 bookmark2Rotation = new Vector3(76f, 0f, 0f);

    public Vector3 bookmark3Position = new Vector3(5133f, 208f, 5710f);
    public Vector3 bookmark3Rotation = new Vector3(83f, 0f, 0f);

    public Vector3 bookmark4Position = new Vector3(5051f, 26f, 5701f);
    public Vector3 bookmark4Rotation = new Vector3(14.3f, 357f, 0f);

    public Vector3 bookmark5Position = new Vector3(5158f, 24.27f, 5647f);
    public Vector3 bookmark5Rotation = new Vector3(33.6f, 344.8f, 0f);

    private void Start()
    {
        cameraController = Camera.main.GetComponent<CameraController>();
    }

    private void OnGUI()
    {
        // Returns before the in-game check, so an area that is already registered stays registered
        // while the UI is hidden.
        if (UIManager.UIHidden)
            return;

        if (!GameController.InGame)
        {
            if (uiBlockerRegistered)
            {
                // Releases every area this component registered, not just uiBox.
                InputManager.ReleaseAllUnityGUIAreas(this);
                uiBlockerRegistered = false;
            }
            return;
        }

        if (!uiBlockerRegistered)
        {
            InputManager.EnsureInstanceExists();
            InputManager.RegisterUnityGUIArea(this, uiBox);
            uiBlockerRegistered = true;
        }

        // Buttons sit 25 pixels apart, starting 30 below the box top; with y = 300, Mark 1 is at
        // 330 and Mark 5 ends at 450, inside the box's bottom edge at 465.
        float y = uiBox.y;
        GUI.Box(uiBox, "Bookmarks");

        if (GUI.Button(new Rect(20, y + 30, 80, 20), "Mark 1"))
        {
            cameraController.MoveInstant(bookmark1Position, bookmark1Rotation);
        }
        if (GUI.Button(new Rect(20, y + 55, 80, 20), "Mark 2"))
        {
            cameraController.MoveInstant(bookmark2Position, bookmark2Rotation);
        }
        if (GUI.Button(new Rect(20, y + 80, 80, 20), "Mark 3"))
        {
            cameraController.MoveInstant(bookmark3Position, bookmark3Rotation);
        }
        if (GUI.Button(new Rect(20, y + 105, 80, 20), "Mark 4"))
        {
            cameraController.MoveInstant(bookmark4Position, bookmark4Rotation);
        }
        if (GUI.Button(new Rect(20, y + 130, 80, 20), "Mark 5"))
        {
            cameraController.MoveInstant(bookmark5Position, bookmark5Rotation);
        }
    }
}
