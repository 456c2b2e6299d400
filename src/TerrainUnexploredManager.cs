/*
 * Crossfades between two random texture transforms held in global shader matrices texmat1 and
 * texmat2. Each time count reaches 1, which is every 5 seconds at a rate of 0.2, one matrix gets a
 * new random offset and rotation, and the two matrices take turns.
 */
using UnityEngine;
using System;

public class TerrainUnexploredManager : MonoBehaviour {
	float count;
	public float rateofChange = 0.2f;
	float _switch=1f;
	
	// Use this for initialization
	void Start () {
		rateofChange = 0.2f;
		count = 0.0f;
		_switch = 0.0f;
		
	}
	
	public void Update(){
		float updatecycle= Time.deltaTime;
		UpdateUnExplore(updatecycle);
	}
	
	void UpdateUnExplore(float t){
		count+=t*rateofChange;
		if(count >= 1){
			count = 0.0f;
			Matrix4x4 texmat;
			texmat = new Matrix4x4();
			Vector3 texoffset;
			float angle = UnityEngine.Random.Range(0.0f, 360.0f);
			texoffset = new Vector3(UnityEngine.Random.Range(- 1f, 1f), UnityEngine.Random.Range(- 1f, 1f), 0.0f);
			texmat.SetTRS(texoffset, Quaternion.Euler(new Vector3(0.0f,0.0f,angle*3.14f/180.0f)), Vector3.one);
			if( _switch == 0){
				_switch = 1.0f;
				Shader.SetGlobalMatrix("texmat1",texmat);
			}else{
				_switch = 0.0f;
				Shader.SetGlobalMatrix("texmat2", texmat);
		}	
		}
		// This is a cosine ease on count, giving 0 at count 0, 0.5 at count 0.5 and nearly 1 just
		// before the reset. The weight moves onto the matrix most recently rewritten.
		float fac = (1.0f - Mathf.Cos(count*3.14f))/2;
		
		if(_switch == 0){
			Shader.SetGlobalFloat("_blendfac1", 1-fac);
			Shader.SetGlobalFloat("_blendfac2", fac);
		}else if(_switch ==1){
			Shader.SetGlobalFloat("_blendfac2", 1-fac);
			Shader.SetGlobalFloat("_blendfac1", fac);
		}
	}
	public float getrateofChange(){
		return rateofChange;
	}
	
	public void setrateofChange(float val){
		rateofChange = val;
	}
}
