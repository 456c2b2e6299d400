using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

/// <summary>
/// Listed on GameObject in scene
/// Creates an formation of soldier models where the mouse clicks.
/// </summary>
internal class FormationAtMouse: MonoBehaviour
{
    /// <summary>
    /// ID of the soldier model to place
    /// </summary>
    public string SoldierModelName;
	public int SymbolSetIndex;
	public AnimationClip Anim;
    /// <summary>
    /// Num acts as "not set". Update then uses the model's DefaultConfig.
    /// </summary>
    public SoldierModel.Configuration Configuration = SoldierModel.Configuration.Num;
    public int Rows = 5;
    public int Columns = 12;
    /// <summary>
    /// Temporary multi-placement limit
    /// </summary>
    private const int maxNum = 999;
    /// <summary>
    /// Counts formations, not soldiers, and only those actually created. Failed lookups and off-map
    /// clicks do not count toward maxNum.
    /// </summary>
    private int numPlaced;

    public void Update()
    {
        if (!GameController.InGame)
            return;
        // Acts on release, once per click.
        if (Input.GetButtonUp("Fire1")) // Mouse click
        {
            // Out of number?
            if (numPlaced >= maxNum)
                return;

            SMap map = SMap.Current;
            var mousePosition = Input.mousePosition;
            Ray deviceRay = Camera.main.ScreenPointToRay(mousePosition);
            // A ray that is level or pointing up cannot meet the ground, so the click is ignored.
            if (deviceRay.direction.y >= 0)
            {
                return;
            }
            Vector3 xyz = map.GetRayIntersection(deviceRay);
            SPos pos = SMap.WorldToSquare(xyz.x, xyz.z);
            // Clicks resolving to squares outside the map are ignored.
            if (!map.OnMap(pos))
                return;

            if (!string.IsNullOrEmpty(SoldierModelName))
            {
                SoldierModel model = SoldierModel.FindFromIDExact(SoldierModelName);
                if (model == null)
                    Debug.LogWarning("Not Found: Soldier Model " + SoldierModelName);
                else
                {
                    Debug.Log("Attempting to create formation of " + model.ID);

                    var config = Configuration;
                    if (config == SoldierModel.Configuration.Num)
                        config = model.DefaultConfig;

                    CreateFormationFromSoldierModel(model, xyz, map, SymbolSetIndex, config, Rows, Columns, Anim);
                    numPlaced++;
                }
            }
        }
    }

	/// <summary>
	/// Creates a formation of model objects and arranges them on the map.
	/// </summary>
	///<param name="Rows">Rows of units in formation (perpendicular to facing)</param>
	///<param name="Columns">Units per rows (facing)</param>
	///<param name="Anim">Idle animation clip</param>
	internal static void CreateFormationFromSoldierModel(SoldierModel sModel, Vector3 basePos, SMap smap, int symbolSetIndex, SoldierModel.Configuration config, int Rows, int Columns, AnimationClip Anim)
    {
        // Requests exactly Columns*Rows objects, e.g. 12*5 = 60. LayoutFormation reads that many
        // entries, so the array must be at least this long.
        GameObject[] soldiers = sModel.CreateObjectsFromVariations(Columns * Rows, symbolSetIndex, config);
        LayoutFormation(soldiers, basePos, Columns, Rows, smap);
    }

    /// <summary>
    /// Arranges the soldiers as a formation
    /// </summary>
    private static void LayoutFormation(GameObject[] objects, Vector3 basePos, int Columns, int Rows, SMap smap)
    {
        // The object index runs column by column: with 5 rows, column 1 starts at object 5.
        int cur = 0;

        for (int iColumn = 0; iColumn < Columns; iColumn++)
        {
            for (int iRow = 0; iRow < Rows; iRow++)
            {
                GameObject obj = objects[cur];
                // The fallback height of 6 is kept only when there is no map or the point is off
                // the map.
                float height = 6;
                // One world unit between soldiers, columns along +X and rows along +Z, with no
                // rotation applied. For example, column 3, row 2 lands at basePos + (3, 6, 2)
                // before the height is taken from the terrain.
                Vector3 pos = new Vector3(iColumn, height, iRow) + basePos;
                if (smap != null)
                {
                    SPos square = SMap.WorldToSquare(pos.x, pos.z);
                    if (smap.OnMap(square))
                    {
                        height = HeightMapManager.GetHeightAtPoint(pos.x, pos.z);
                        pos.y = height;
                    }
                }
                Vector3 adjust = pos;
                obj.transform.position = adjust;

                ++cur;
            }
        }
    }

}
