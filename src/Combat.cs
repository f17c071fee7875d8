/*
 * Chases the first tagged entity that enters its vision trigger and walks back to its spawn point
 * when it has no target. A home-bound creature drops its target once it leaves its home bounds.
 */
using UnityEngine;

public class Combat : EntityBehaviour
{
	[TagSelector]
	public string attackTag;

	public bool canLeaveHome = false;

    Entity enemy;

    Vector3 spawnPos;

    Matrix4x4 inverseSpawnMatrix;

    void Start()
    {
        // The spawn transform is cached once, so home bounds stay fixed in the world even as the
        // creature moves.
        inverseSpawnMatrix = transform.worldToLocalMatrix;

        spawnPos = transform.position;

        entity.triggerVision.onEnter += OnSeeEntity;
    }

    void FixedUpdate()
    {
        // A roll already in progress takes priority over chasing or returning.
        if (entity.isRolling)
        {
            entity.KeepRolling();
        }
        else if (enemy)
        {
            Vector3 diff = enemy.transform.position - transform.position;
            Vector3 dir = diff.normalized;

            entity.Move(dir);
            entity.Turn(dir);

		    if (!canLeaveHome)
		    {
		    	// The current position is expressed in the spawn-time local space, which is the
		    	// space homeBounds is tested in.
		    	Vector3 local = inverseSpawnMatrix.MultiplyPoint(transform.position);
		    	if (!entity.homeBounds.Contains(local))
		    	{
		    		if (enemy)
		    		{
	    				Debug.Log(gameObject.name + " abandoned " + enemy.gameObject.name + ".");
	    				enemy = null;
	    			}
			    }
		    }
        }
        else
        {
            entity.MoveToTarget(spawnPos, 0.5f);
        }
    }

    void OnSeeEntity(Collider other)
    {
        // Don't attack if we already have a target.
        if (!enemy && attackTag != "" && other.gameObject.tag == attackTag)
        {
            enemy = other.GetComponent<Entity>();
            Debug.Log(gameObject.name + " hates " +
                other.gameObject.name + "!");
        }
    }
}
