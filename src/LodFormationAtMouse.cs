/*
 * When the Fire1 button is released during play, casts the mouse ray onto the map and, if it lands
 * on a map square, lays out a grid of model instances there. The high-detail tier is placed first,
 * then medium, then low, all in one row-and-column sequence. Meshes and materials are looked up by
 * model ID on the first click that reaches the map and cached for later clicks. Each instance is a
 * new object set to terrain height and turned by the camera's yaw. Placement stops after
 * maxToPlace formations.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;

class LodFormationAtMouse : MonoBehaviour
{
    /// <summary>
    /// Caps formations, not models: each formation adds NumHighModels + NumMediumModels +
    /// NumLowModels objects, which is 10 + 0 + 90 = 100 with the defaults.
    /// </summary>
    const int maxToPlace = 999;

    /// <summary>
    /// IDs for SoldierModel.FindFromIDExact; a null or empty ID makes InitModels skip that tier and
    /// leaves its mesh and material unset.
    /// </summary>
    public string HighLODModel;
    public string MediumLODModel;
    public string LowLODModel;

    public int NumHighModels = 10;
    public int NumMediumModels = 0;
    public int NumLowModels = 90;

    public AnimationClip clip;

    public float ColumnSpacing = 2.0f;
    public float LineSpacing = 2.0f;

    /// <summary>
    /// Models per row, compared against the integer column counter; 100 models at 20 per row fill
    /// five rows.
    /// </summary>
    public float NumPerLine = 20;

    /// <summary>
    /// Set only after every non-empty ID has loaded, so a failed lookup is retried on the next
    /// click.
    /// </summary>
    bool modelsCreated;

    Mesh highLODMesh;
    Mesh mediumLODMesh;
    Mesh lowLODMesh;

    Material highLODMat;
    Material mediumLODMat;
    Material lowLODMat;

    int numPlaced = 0;

    /// <summary>
    /// Called once per frame
    /// </summary>
    public void Update()
    {
        if (!GameController.InGame)
        {
            return;
        }

        if (numPlaced >= maxToPlace)
        {
            return;
        }

        // GetButtonUp is true only on the frame of release, so one click places one formation.
        if (Input.GetButtonUp("Fire1"))
        {
            SMap map = SMap.Current;
            Vector3 mousePos = Input.mousePosition;
            Ray mouseRay = Camera.main.ScreenPointToRay(mousePos);
            // A ray that is level or points upward cannot meet the ground, so no intersection is
            // attempted.
            if (mouseRay.direction.y >= 0.0f)
            {
                return;
            }

            Vector3 newPos = map.GetRayIntersection(mouseRay);
            SPos sPos = SMap.WorldToSquare(newPos.x, newPos.z);
            if (!map.OnMap(sPos))
            {
                return;
            }

            // Loading waits until the click is known to hit the map; on failure numPlaced is not
            // incremented.
            if (!InitModels())
            {
                return;
            }


            CreateAndPlaceModels(newPos);

            numPlaced++;
        }
    }

    /// <summary>
    /// Column and lineStart carry over between the three loops, so each tier continues the grid
    /// where the previous one stopped. With NumPerLine 20 and 10 high plus 90 low models, the high
    /// models fill columns 0 to 9 of the first row, the low models fill columns 10 to 19, and then
    /// four more full rows.
    /// </summary>
    void CreateAndPlaceModels(Vector3 pos)
    {
        Vector3 startPos = pos;
        int column = 0;

        // Both axes are flattened onto the XZ plane and normalized before scaling, so the spacing
        // stays exactly ColumnSpacing and LineSpacing whatever the camera pitch. Rows advance away
        // from the camera.
        Vector3 camPosRight = Camera.main.transform.right;
        camPosRight.y = 0.0f;
        camPosRight.Normalize();
        camPosRight *= ColumnSpacing;

        Vector3 camPosForward = Camera.main.transform.forward;
        camPosForward.y = 0.0f;
        camPosForward.Normalize();
        camPosForward *= LineSpacing;

        Vector3 lineStart = startPos;

        for (int i = 0; i < NumHighModels; i++)
        {
            CreateAndPlaceModel(highLODMesh, highLODMat, startPos);

            column++;
            if (column < NumPerLine)
            {
                startPos += camPosRight;
            }
            else
            {
                lineStart += camPosForward;
                startPos = lineStart;
                column = 0;
            }
        }


        for (int i = 0; i < NumMediumModels; i++)
        {
            CreateAndPlaceModel(mediumLODMesh, mediumLODMat, startPos);

            column++;
            if (column < NumPerLine)
            {
                startPos += camPosRight;
            }
            else
            {
                lineStart += camPosForward;
                startPos = lineStart;
                column = 0;
            }
        }

        for (int i = 0; i < NumLowModels; i++)
        {
            CreateAndPlaceModel(lowLODMesh, lowLODMat, startPos);

            column++;
            if (column < NumPerLine)
            {
                startPos += camPosRight;
            }
            else
            {
                lineStart += camPosForward;
                startPos = lineStart;
                column = 0;
            }

        }
    }

    /// <summary>
    /// The y coordinate is replaced by the ground height at (x, z), and the yaw is the camera's
    /// minus 180 degrees, so the model faces opposite to the camera's view. The mesh is shared, but
    /// new Material(mat) gives each object its own copy, and that copy is also handed to
    /// SetBoneWeights, so changes made through it touch only this instance.
    /// </summary>
    public static GameObject CreateAndPlaceModel(Mesh mesh, Material mat, Vector3 cPos)
    {
        float height = HeightMapManager.GetHeightAtPoint(cPos.x, cPos.z);
        Vector3 iPos = new Vector3(cPos.x, height, cPos.z);
        float yRot = Camera.main.transform.rotation.eulerAngles.y;
        Quaternion rotation = Quaternion.AngleAxis(yRot - 180.0f, new Vector3(0, 1, 0));

        GameObject gameModel = new GameObject();
        gameModel.transform.position = iPos;
        gameModel.transform.rotation = rotation;

        MeshFilter filter = gameModel.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        MeshRenderer renderer = gameModel.AddComponent<MeshRenderer>();
        Material material = new Material(mat);
        renderer.sharedMaterial = material;

        SetBoneWeights bones = gameModel.AddComponent<SetBoneWeights>();
        bones.targetMaterial = material;

        return gameModel;
    }

    /// <summary>
    /// Returns true at once when the models are already loaded; otherwise, for each non-empty ID,
    /// takes the mesh and material of variation (0, 0).
    /// </summary>
    bool InitModels()
    {
        if (modelsCreated)
        {
            return true;
        }

        Shader skinning = Shader.Find("Soldiers/Soldier Skinned16");
        MyDebug.Assert(skinning != null, "Animation", "Skinning shader not found");

        if (!string.IsNullOrEmpty(HighLODModel))
        {
            SoldierModel soldierModel = SoldierModel.FindFromIDExact(HighLODModel);
            if (soldierModel == null)
            {
                Debug.LogWarning("Not Found: Soldier Model " + HighLODModel);
                return false;
            }
            // Only the first variation is used, with its mesh and material.
            GameObject gObj = soldierModel.GetVariation(0, 0);
            highLODMesh = gObj.GetComponent<MeshFilter>().sharedMesh;
            highLODMat = gObj.GetComponent<MeshRenderer>().sharedMaterial;
        }

        if (!string.IsNullOrEmpty(MediumLODModel))
        {
            SoldierModel soldierModel = SoldierModel.FindFromIDExact(MediumLODModel);
            if (soldierModel == null)
            {
                Debug.LogWarning("Not Found: Soldier Model " + MediumLODModel);
                return false;
            }
            GameObject gObj = soldierModel.GetVariation(0, 0);
            mediumLODMesh = gObj.GetComponent<MeshFilter>().sharedMesh;
            mediumLODMat = gObj.GetComponent<MeshRenderer>().sharedMaterial;
        }

        if (!string.IsNullOrEmpty(LowLODModel))
        {
            SoldierModel soldierModel = SoldierModel.FindFromIDExact(LowLODModel);
            if (soldierModel == null)
            {
                Debug.LogWarning("Not Found: Soldier Model " + LowLODModel);
                return false;
            }
            GameObject gObj = soldierModel.GetVariation(0, 0);
            lowLODMesh = gObj.GetComponent<MeshFilter>().sharedMesh;
            lowLODMat = gObj.GetComponent<MeshRenderer>().sharedMaterial;
        }
        
        modelsCreated = true;
        return true;
    }
}
