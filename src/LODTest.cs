using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;

/// <summary>
/// Shows some of the basic setup for LOD models 
/// </summary>
public class LODTest : MonoBehaviour
{
	public GameObject LOD1;
	public GameObject LOD2;
	public GameObject LOD3;
	public GameObject LOD4;
	private GameObject LOD0;
	
	public int distance1 = 200;	// small
	public int distance2 = 400;	// med
	public int distance3 = 600;	// large
	public int distance4 = 800;	// stack
	public int distanceHide = 1000;

	private Camera cam;
	/// <summary>
	/// Slot 0 holds this object, slots 1-4 hold the LOD1-LOD4 copies, and slot 5 holds an empty
	/// placeholder.
	/// </summary>
	private GameObject[] instances = new GameObject[6];

	void Start()
	{
		// Copies already have LOD0 set by CreateInstance before their Start runs, so only the
		// original claims slot 0.
		if (null == LOD0)
		{
			LOD0 = gameObject;
			instances[0] = LOD0;
		}

		// Takes whatever camera is found first, not necessarily Camera.main.
		cam = (Camera) FindObjectOfType(typeof(Camera));
	}
	
	// Better to use the new LOD manager for 4.5 and before solution here
	void Update()
	{
		GameObject tarObj = null;

		// Distance from this object. With the defaults, 350 selects LOD1 and 1000 or more selects
		// the placeholder.
		Vector3 toTarget = (cam.transform.position - gameObject.transform.position);
		float dist = toTarget.magnitude;
		if (dist < distance1)
		{
			tarObj = instances[0];
		}
		else if (dist < distance2 )
		{
			if ( LOD1 != null )
            {
                // Instantiate
                if (instances[1] == null)
                    CreateInstance(LOD1, 1);

                tarObj = instances[1];
			}
		}
		else if (dist < distance3 )
		{
			if ( LOD2 != null )
            {
                if (instances[2] == null)
                    CreateInstance(LOD2, 2);

                tarObj = instances[2];
			}
		}
		else if (dist < distance4 )
		{
			if ( LOD3 != null )
            {
                if (instances[3] == null)
                    CreateInstance(LOD3, 3);

                tarObj = instances[3];
			}
		}
		else if ( dist < distanceHide )
		{
			if ( LOD4 != null)
            {
                if (instances[4] == null)
                    CreateInstance(LOD4, 4);

                tarObj = instances[4];
			}

		}
		
		// Default too far right now until we have a gui element that changes this to single unit
		if ( tarObj == null )
		{			
            // A missing LOD prefab also lands here, so that band shows the empty placeholder
            // instead of another level.
            if (instances[5] == null)
                CreateInstance(null, 5);

            tarObj = instances[5];
		}

		// Switch out objects
		if ( tarObj != gameObject )
		{
            // This object is deactivated and its Update stops. The shown copy carries its own
            // LODTest, which takes over the switching.
            ObjectHelper.DeactivateHierarchy(gameObject);
            tarObj.transform.position = gameObject.transform.position;
            ObjectHelper.ActivateHierarchy(tarObj);
		}
	}

    private void CreateInstance(GameObject obj, int inst)
    {
        // NOTE: GameObject LOD1 and other "originals" are thrown away along with their mesh and texture data.  User must
        // supply these in the "prefab" style if used in an actual game for this to work.
        // May need a little more work for loading dynamically from disk.
        GameObject  newObj = (obj != null) ?
                            (GameObject)Instantiate(obj) :
                            new GameObject(gameObject.name + " hidden lod");
        
        instances[inst] = newObj;

        // add copy of script component after this strings have been processed and change state
        LODTest scriptComp = newObj.AddComponent<LODTest>();
        scriptComp.LOD0 = LOD0;
        scriptComp.LOD1 = LOD1;
        scriptComp.LOD2 = LOD2;
        scriptComp.LOD3 = LOD3;
        scriptComp.LOD4 = LOD4;
        scriptComp.distance1 = distance1;
        scriptComp.distance2 = distance2;
        scriptComp.distance3 = distance3;
        scriptComp.distance4 = distance4;
        scriptComp.distanceHide = distanceHide;
        // Copies the slots as they are now. Slots this object fills later are not seen by the
        // copy.
        for (int i = 0; i < instances.Length; i++)
            scriptComp.instances[i] = instances[i];
    }
}
