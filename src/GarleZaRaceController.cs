using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Start/finish logic. Awake hands itself to the trigger's relay, which is the only way the relay
/// gets its owner. Each car's first crossing starts its clock; every later one completes a lap.
/// </summary>
public class GarleZaRaceController : MonoBehaviour
{
    [Header("START / FINISH")]
    public Collider startFinishTrigger;

    [Header("RACE")]
    public int totalLaps = 3;

    class LapState
    {
        public int completedLaps;
        public float lapStartTime;
    }

    readonly Dictionary<PrometeoCarController_Realistic_final_v2, LapState> lapStates =
        new Dictionary<PrometeoCarController_Realistic_final_v2, LapState>();

    void Awake()
    {
        if (startFinishTrigger == null)
        {
            return;
        }

        GarleZaRaceTriggerRelay relay = startFinishTrigger.GetComponent<GarleZaRaceTriggerRelay>();

        if (relay == null)
        {
            relay = startFinishTrigger.gameObject.AddComponent<GarleZaRaceTriggerRelay>();
        }

        relay.owner = this;
    }

    public void HandleStartFinishTrigger(Collider other)
    {
        // Colliders that belong to no car, such as props or the ground, are ignored.
        PrometeoCarController_Realistic_final_v2 car =
            other.GetComponentInParent<PrometeoCarController_Realistic_final_v2>();

        if (car == null)
        {
            return;
        }

        LapState state;

        if (!lapStates.TryGetValue(car, out state))
        {
            lapStates.Add(car, new LapState { lapStartTime = Time.time });
            return;
        }

        // A car that has finished is no longer timed.
        if (state.completedLaps >= totalLaps)
        {
            return;
        }

        float lapTime = Time.time - state.lapStartTime;
        state.completedLaps++;
        state.lapStartTime = Time.time;

        Debug.Log("GarleZa: " + car.name + " lap " + state.completedLaps + "/" + totalLaps + " in " + lapTime.ToString("F2") + " s.");

        if (state.completedLaps == totalLaps)
        {
            Debug.Log("GarleZa: " + car.name + " has finished the race.");
        }
    }
}
