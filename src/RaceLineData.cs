/*
 * Asset storing one recorded lap, written by RaceLineMaker: track name, lap distance and time, and
 * ordered sample points.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "GarleZa_RaceLineData", menuName = "GarleZa/Race Line Data")]
public class RaceLineData : ScriptableObject
{
    [Header("TRACK INFORMATION")]
    public string trackName;
    public float totalLapDistance;
    public float recordedLapTime;

    [Header("RACE LINE")]
    public RacePoint[] points;

    [Serializable]
    public class RacePoint
    {
        [Header("WORLD POSITION")]
        public Vector3 position;

        /// <summary>
        /// Flattened (y set to 0) and normalized, or Vector3.forward if the car faced nearly
        /// straight up or down.
        /// </summary>
        [Header("DRIVING DIRECTION")]
        public Vector3 forward;

        /// <summary>
        /// Rigidbody speed in m/s times 3.6, or 0 without a Rigidbody.
        /// </summary>
        [Header("DRIVER DATA")]
        public float speedKmh;

        [Header("DISTANCE")]
        public float distanceFromStart;

        [Header("TIME")]
        public float timeFromStart;
    }
}
