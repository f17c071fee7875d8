using UnityEngine;

/// <summary>
/// Walks the entity to target and then ends the action (ScriptVM's WalksTo and HeadsFor).
/// </summary>
public class WalkToPoint : EntityBehaviour
{
	public Vector3 target;

	void FixedUpdate()
	{
		if( entity.MoveToTarget( target, 0.5f ) )
			StopAction();
	}
};
