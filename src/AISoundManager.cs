/*
 * Fades the AudioSources of up to twenty inspector-assigned AI cars by their distance from the
 * player car. Awake captures each car's sources and their starting volumes. Update then, once per
 * updateInterval, turns each car's distance into a target multiplier through volumeFalloff.
 * LateUpdate eases the applied multiplier toward that target every frame and writes captured
 * volume times multiplier to the sources. The per-car dirty flag links the two passes so settled
 * cars are skipped, and disabling, destroying or rebuilding writes the captured volumes back.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Controls AI car audio based on distance from the player's car.
///
/// Features:
/// - Reduces AI volume as they move away.
/// - Fully customizable distance range.
/// - Smooth volume transitions.
/// - Custom falloff curve.
/// - Automatically detects AudioSources on AI cars.
/// - Minimal impact on scene performance.
/// </summary>
public class AISoundManager : MonoBehaviour
{
    [Header("PLAYER CAR")]

    [Tooltip("The player's car Transform.")]
    public Transform playerCar;

    [Header("AI CARS")]

    [Tooltip("AI Car 01")]
    public Transform aiCar01;

    [Tooltip("AI Car 02")]
    public Transform aiCar02;

    [Tooltip("AI Car 03")]
    public Transform aiCar03;

    [Tooltip("AI Car 04")]
    public Transform aiCar04;

    [Tooltip("AI Car 05")]
    public Transform aiCar05;

    [Tooltip("AI Car 06")]
    public Transform aiCar06;

    [Tooltip("AI Car 07")]
    public Transform aiCar07;

    [Tooltip("AI Car 08")]
    public Transform aiCar08;

    [Tooltip("AI Car 09")]
    public Transform aiCar09;

    [Tooltip("AI Car 10")]
    public Transform aiCar10;

    [Tooltip("AI Car 11")]
    public Transform aiCar11;

    [Tooltip("AI Car 12")]
    public Transform aiCar12;

    [Tooltip("AI Car 13")]
    public Transform aiCar13;

    [Tooltip("AI Car 14")]
    public Transform aiCar14;

    [Tooltip("AI Car 15")]
    public Transform aiCar15;

    [Tooltip("AI Car 16")]
    public Transform aiCar16;

    [Tooltip("AI Car 17")]
    public Transform aiCar17;

    [Tooltip("AI Car 18")]
    public Transform aiCar18;

    [Tooltip("AI Car 19")]
    public Transform aiCar19;

    [Tooltip("AI Car 20")]
    public Transform aiCar20;

    /// <summary>
    /// CacheDistanceThresholds squares both distances below, and at runtime it also raises
    /// fullVolumeDistance to at least 0.1 and silentDistance to at least 1, not only through the
    /// inspector Min limits.
    /// </summary>
    [Header("DISTANCE VOLUME")]

    [Tooltip("Distance at which an AI car plays at its full volume.\nExample: 20 means AI cars within 20 meters can be full volume.")]
    [Min(0.1f)]
    public float fullVolumeDistance = 20f;

    /// <summary>
    /// At or beyond this distance the target multiplier is 0; between the two distances the curve
    /// decides, e.g. with 20 and 100 a car 60 m away sits at the midpoint and the curve is sampled
    /// at 0.5.
    /// </summary>
    [Tooltip("Distance at which an AI car becomes completely silent.")]
    [Min(1f)]
    public float silentDistance = 100f;

    /// <summary>
    /// Scales both the full-volume result and every curve result, so it is the ceiling of the
    /// multiplier applied to each source's captured volume.
    /// </summary>
    [Tooltip("Maximum multiplier applied to the AI AudioSources.\n1 = original volume\n0.5 = half volume\n2 = twice the original volume")]
    [Range(0f, 2f)]
    public float maximumAIVolume = 1f;

    /// <summary>
    /// Rate of the exponential approach in SmoothVolumes: at 6 and 60 fps each frame closes about
    /// 9.5% of the remaining gap, and the fade per second stays the same at any frame rate.
    /// </summary>
    [Header("VOLUME SMOOTHING")]

    [Tooltip("How quickly AI audio reacts to changes in distance.\nHigher = faster response.\nLower = smoother.")]
    [Min(0.1f)]
    public float volumeChangeSpeed = 6f;

    [Tooltip("How often the distance calculations are performed.\nLower values are more responsive but use slightly more CPU.")]
    [Min(0.01f)]
    public float updateInterval = 0.05f;

    /// <summary>
    /// Sampled at 1 for fullVolumeDistance and 0 for silentDistance; the default keys run from
    /// (0,0) to (1,1), so the curve meets the flat regions outside the band without a jump.
    /// </summary>
    [Header("DISTANCE FALLOFF")]

    [Tooltip("Controls how quickly volume falls off with distance.\n\nLeft = far away\nRight = close to player")]
    public AnimationCurve volumeFalloff = new AnimationCurve(
        new Keyframe(0f, 0f),
        new Keyframe(0.15f, 0.15f),
        new Keyframe(0.40f, 0.45f),
        new Keyframe(0.70f, 0.80f),
        new Keyframe(1f, 1f)
    );

    [Header("OPTIONS")]

    [Tooltip("Automatically search children of each AI car for AudioSources.")]
    public bool searchChildren = true;

    [Tooltip("If disabled, AudioSources that are disabled at startup are ignored.")]
    public bool includeDisabledAudioSources = true;

    [Tooltip("Draw the volume distance ranges in the Scene view.")]
    public bool showGizmos = true;

    /// <summary>
    /// Per-car record in which originalVolumes is parallel to audioSources by index,
    /// currentMultiplier is what is applied, and targetMultiplier is what the last distance pass
    /// asked for.
    /// </summary>
    [System.Serializable]
    private class AICarAudioData
    {
        public Transform car;
        public AudioSource[] audioSources;

        public float[] originalVolumes;

        public float currentMultiplier;
        public float targetMultiplier;

        public bool initialized;
        public bool dirty;
    }

    private readonly List<AICarAudioData> cars = new List<AICarAudioData>();

    private float updateTimer;

    // Cached squared distances avoid sqrt calls for cars outside the falloff range.
    private float fullVolumeDistanceSqr;
    private float silentDistanceSqr;

    /// <summary>
    /// Thresholds are cached before registration so the first distance pass uses valid squares;
    /// cars are registered only here and in the context-menu rebuild.
    /// </summary>
    private void Awake()
    {
        CacheDistanceThresholds();
        BuildAudioList();
    }

    private void OnValidate()
    {
        CacheDistanceThresholds();
    }

    /// <summary>
    /// With no player assigned, no targets are ever computed, so every registered car stays at its
    /// initial multiplier of 0 and is silent.
    /// </summary>
    private void Update()
    {
        if (playerCar == null)
            return;

        updateTimer += Time.deltaTime;

        if (updateTimer < updateInterval)
            return;

        updateTimer = 0f;

        UpdateTargetVolumes();
    }

    private void LateUpdate()
    {
        // Keep smoothing separate from distance calculations so the allocation-free
        // smoothing pass can run every frame without needlessly scanning lists.
        SmoothVolumes();
    }

    /// <summary>
    /// Leaves the sources at their captured levels rather than at the last faded value; OnDestroy
    /// repeats the same write.
    /// </summary>
    private void OnDisable()
    {
        RestoreOriginalVolumes();
    }

    private void OnDestroy()
    {
        RestoreOriginalVolumes();
    }

    private void BuildAudioList()
    {
        cars.Clear();

        // Inspector-assigned references avoid a scene-wide name scan.
        Transform[] configuredCars = {
            aiCar01, aiCar02, aiCar03, aiCar04, aiCar05,
            aiCar06, aiCar07, aiCar08, aiCar09, aiCar10,
            aiCar11, aiCar12, aiCar13, aiCar14, aiCar15,
            aiCar16, aiCar17, aiCar18, aiCar19, aiCar20
        };

        for (int i = 0; i < configuredCars.Length; i++)
        {
            if (configuredCars[i] == null)
                continue;

            RegisterCar(configuredCars[i]);
        }
    }

    private void RegisterCar(Transform car)
    {
        AudioSource[] audioSources;

        // With searchChildren, every AudioSource on the car and its descendants is taken;
        // otherwise only one on the car's own GameObject. A car with none is left out of the list,
        // so it is never faded or restored.
        if (searchChildren)
        {
            audioSources = car.GetComponentsInChildren<AudioSource>(includeDisabledAudioSources);
        }
        else
        {
            AudioSource singleAudioSource = car.GetComponent<AudioSource>();

            if (singleAudioSource != null)
            {
                audioSources = new AudioSource[]
                {
                    singleAudioSource
                };
            }
            else
            {
                audioSources = System.Array.Empty<AudioSource>();
            }
        }

        if (audioSources.Length == 0)
        {
            Debug.LogWarning("[AISoundManager] No AudioSources found on AI car: " + car.name);
            return;
        }

        AICarAudioData data = new AICarAudioData();

        data.car = car;
        data.audioSources = audioSources;
        data.originalVolumes = new float[audioSources.Length];

        // Both multipliers start at 0 with dirty set, so the first LateUpdate writes volume 0 to
        // every source, and the car fades in only after the first distance pass.
        data.currentMultiplier = 0f;
        data.targetMultiplier = 0f;
        data.initialized = true;
        data.dirty = true;

        // The baseline is whatever volume each source has at this moment.
        for (int i = 0; i < audioSources.Length; i++)
        {
            data.originalVolumes[i] = audioSources[i].volume;
        }

        cars.Add(data);
    }

    /// <summary>
    /// A car is flagged only when its target really changes, so a car at a steady distance keeps
    /// dirty clear and SmoothVolumes can skip it.
    /// </summary>
    private void UpdateTargetVolumes()
    {
        Vector3 playerPosition = playerCar.position;

        for (int i = 0; i < cars.Count; i++)
        {
            AICarAudioData data = cars[i];

            if (!data.initialized)
                continue;

            if (data.car == null)
                continue;

            Vector3 offset = data.car.position - playerPosition;
            float sqrDistance = offset.sqrMagnitude;

            float volumeMultiplier = CalculateVolumeMultiplier(sqrDistance);

            if (!Mathf.Approximately(data.targetMultiplier, volumeMultiplier))
            {
                data.targetMultiplier = volumeMultiplier;
                data.dirty = true;
            }
        }
    }

    /// <summary>
    /// Squared distance lets two comparisons settle cars outside the falloff band without a square
    /// root. With 20 and 100: sqrDistance 400 returns maximumAIVolume, 10000 or more returns 0, and
    /// 3600 gives distance 60, InverseLerp 0.5 and curve input 0.5.
    /// </summary>
    private float CalculateVolumeMultiplier(float sqrDistance)
    {
        if (sqrDistance >= silentDistanceSqr)
            return 0f;

        if (sqrDistance <= fullVolumeDistanceSqr)
            return maximumAIVolume;

        if (silentDistance - fullVolumeDistance <= 0f)
            return 0f;

        // The comparisons above make both distances non-negative here.
        float distance = Mathf.Sqrt(sqrDistance);

        float normalizedDistance =
            1f - Mathf.InverseLerp(
                fullVolumeDistance,
                silentDistance,
                distance
            );

        normalizedDistance = Mathf.Clamp01(normalizedDistance);

        float curveValue = volumeFalloff.Evaluate(normalizedDistance);

        return curveValue * maximumAIVolume;
    }

    /// <summary>
    /// t = 1 - e^(-speed × dt) keeps the approach frame-rate independent: two frames of dt give the
    /// same result as one frame of 2 dt.
    /// </summary>
    private void SmoothVolumes()
    {
        float t = 1f - Mathf.Exp(-volumeChangeSpeed * Time.deltaTime);

        for (int i = 0; i < cars.Count; i++)
        {
            AICarAudioData data = cars[i];

            if (!data.initialized)
                continue;

            if (!data.dirty &&
                Mathf.Abs(data.currentMultiplier - data.targetMultiplier) < 0.001f)
            {
                continue;
            }

            data.currentMultiplier =
                Mathf.Lerp(
                    data.currentMultiplier,
                    data.targetMultiplier,
                    t
                );

            // Snapping within 0.001 ends the exponential approach, which otherwise never exactly
            // reaches the target, and lets dirty clear.
            if (Mathf.Abs(data.currentMultiplier - data.targetMultiplier) < 0.001f)
            {
                data.currentMultiplier = data.targetMultiplier;
                data.dirty = false;
            }

            ApplyVolume(data);
        }
    }

    /// <summary>
    /// Each live source gets its captured volume times the current multiplier, e.g. 0.8 × 0.5 =
    /// 0.4; changes under 0.001 are not written.
    /// </summary>
    private void ApplyVolume(AICarAudioData data)
    {
        if (data.audioSources == null)
            return;

        for (int i = 0; i < data.audioSources.Length; i++)
        {
            AudioSource source = data.audioSources[i];

            if (source == null)
                continue;

            float newVolume = data.originalVolumes[i] * data.currentMultiplier;

            if (Mathf.Abs(source.volume - newVolume) > 0.001f)
            {
                source.volume = newVolume;
            }
        }
    }

    /// <summary>
    /// Writes captured volumes back without touching the multipliers, so currentMultiplier still
    /// holds the faded value and dirty makes smoothing reapply it later.
    /// </summary>
    private void RestoreOriginalVolumes()
    {
        for (int i = 0; i < cars.Count; i++)
        {
            AICarAudioData data = cars[i];

            if (!data.initialized || data.audioSources == null)
                continue;

            for (int j = 0; j < data.audioSources.Length; j++)
            {
                AudioSource source = data.audioSources[j];

                if (source == null)
                    continue;

                if (j >= data.originalVolumes.Length)
                    continue;

                source.volume = data.originalVolumes[j];
            }

            // Marked unsettled, so the fade is applied again once the manager is re-enabled.
            data.dirty = true;
        }
    }

    private void CacheDistanceThresholds()
    {
        fullVolumeDistance = Mathf.Max(0.1f, fullVolumeDistance);
        silentDistance = Mathf.Max(1f, silentDistance);

        fullVolumeDistanceSqr = fullVolumeDistance * fullVolumeDistance;
        silentDistanceSqr = silentDistance * silentDistance;
    }

    private void OnDrawGizmosSelected()
    {
        if (!showGizmos)
            return;

        if (playerCar == null)
            return;

        Gizmos.DrawWireSphere(
            playerCar.position,
            fullVolumeDistance
        );

        Gizmos.DrawWireSphere(
            playerCar.position,
            silentDistance
        );
    }

    /// <summary>
    /// Volumes are restored before the rebuild so the newly captured baseline is the authored
    /// volume, not a faded one.
    /// </summary>
    [ContextMenu("Rebuild AI Audio List")]
    private void RebuildAIAudioList()
    {
        RestoreOriginalVolumes();
        BuildAudioList();
        Debug.Log("[AISoundManager] AI audio list rebuilt. " + cars.Count + " AI cars registered.");
    }
}
