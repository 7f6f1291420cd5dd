/*
 * Passes each collider that enters this object's trigger to the owning race controller; does
 * nothing until owner is set.
 */
using UnityEngine;

public class GarleZaRaceTriggerRelay : MonoBehaviour
{
    /// <summary>
    /// Not serialized, so code must assign it at runtime.
    /// </summary>
    [System.NonSerialized]
    public GarleZaRaceController owner;

    private void OnTriggerEnter(Collider other)
    {
        if (owner != null)
            owner.HandleStartFinishTrigger(other);
    }
}
