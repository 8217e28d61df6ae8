using UnityEngine;

public class dalvevikGlobalVariables : MonoBehaviour 
{
	public static dalvevikGlobalVariables GetSceneGlobalVariables()
	{
		GameObject globals = GameObject.Find("_GlobalVariables");
		return globals.GetComponent<dalvevikGlobalVariables>();
	}
	
	public static bool IsUnityEditor()
	{
#if UNITY_EDITOR
		return true;
#else
		return false;
#endif
	}
	
	// The int that s holds, or 0 when it holds none.
	public static int CheckInt(string s)
	{
		int value = 0;
		int.TryParse(s, out value);
		return value;
	}
}
