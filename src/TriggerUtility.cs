using System;
using UnityEngine;

/// <summary>
/// A trigger zone on a child of an entity (Entity.AddTrigger). It reports each collider that comes
/// in, stays and goes out.
/// </summary>
public class TriggerUtility : MonoBehaviour
{
	public event Action<Collider> onEnter;
	public event Action<Collider> onStay;
	public event Action<Collider> onExit;

	// Makes the object's BoxCollider a trigger with the bounds' centre and size.
	public void SetBoxBounds( Bounds bounds )
	{
		var box = GetComponent<BoxCollider>();
		box.isTrigger = true;
		box.center = bounds.center;
		box.size = bounds.size;
	}

	void OnTriggerEnter( Collider other )
	{
		if( onEnter != null )
			onEnter( other );
	}

	void OnTriggerStay( Collider other )
	{
		if( onStay != null )
			onStay( other );
	}

	void OnTriggerExit( Collider other )
	{
		if( onExit != null )
			onExit( other );
	}
};
