/*
 * Sends an entering object with an enabled PlayerControl to the destination scene and door,
 * raising the exit event first; Start logs missing destinations.
 */
using UnityEngine;

public class ExitPortal : MonoBehaviour
{
	public SceneReference destination;
	public string door;

	void Start()
	{
		if( destination.ScenePath == "" )
			Debug.LogError("No destination set for exit '"+gameObject.name+"'.", this);
	}

	void OnTriggerEnter( Collider other )
	{
		var go = other.gameObject;
		var controller = go.GetComponent<PlayerControl>();
		if( controller && controller.enabled )
		{
			Game.ExitEvent( go );
			Game.GotoScene( destination.ScenePath, door );
		}
	}
};
