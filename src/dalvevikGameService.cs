using UnityEngine;

public class dalvevikGameService : MonoBehaviour 
{
	// The name the player signs in with; the sign-in service itself is not part of these files.
	public string userName = string.Empty;
	
	public static dalvevikGameService GetSceneGameService()
	{
		GameObject gameService = GameObject.Find("_GameService");
		return gameService.GetComponent<dalvevikGameService>();
	}
}
