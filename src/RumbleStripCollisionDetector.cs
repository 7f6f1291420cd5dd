/*
 * Relays each contact on this strip to the manager that attached it, on first touch and on every
 * physics step while touching; without a manager it does nothing.
 */
using UnityEngine;

public class RumbleStripCollisionDetector : MonoBehaviour
{
    [HideInInspector]
    public RumbleStripSoundManager manager;

    private void OnCollisionEnter(Collision collision)
    {
        if (manager != null)
        {
            manager.PlayerEnteredRumbleStrip(
                collision.gameObject,
                collision
            );
        }
    }

    private void OnCollisionStay(Collision collision)
    {
        if (manager != null)
        {
            manager.PlayerEnteredRumbleStrip(
                collision.gameObject,
                collision
            );
        }
    }
}
