using UnityEngine;

/// <summary>
/// Ends the action once timer has counted down to 0 (ScriptVM's Waits).
/// </summary>
public class WaitDuration : EntityBehaviour
{
	public float timer;

	void Update()
	{
		timer -= Time.deltaTime;
		if( timer <= 0 )
			StopAction();
	}
};
