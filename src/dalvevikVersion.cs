using UnityEngine;

public class dalvevikVersion : MonoBehaviour 
{
	// "host:port" of the voice chat server; empty leaves the controller's own server and port.
	public string voicechatserver = string.Empty;
	
	public static dalvevikVersion GetSceneVersion()
	{
		GameObject version = GameObject.Find("_Version");
		return version.GetComponent<dalvevikVersion>();
	}
}
