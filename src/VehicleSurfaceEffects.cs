/*
 * Drives rumble-strip and gravel tyre audio and a visual-only gravel shake from the ground that a
 * vehicle's WheelColliders touch. FixedUpdate reads the Rigidbody speed and counts grounded wheels
 * whose ground hit lies under rumbleStripsRoot or gravelRoot. A collider from those groups inside
 * a small sphere around the contact point also counts. Update turns those counts into target
 * volumes and fades one looping AudioSource per surface toward them. LateUpdate moves and rotates
 * the cached shake target away from its stored base pose while on gravel. OnDisable and the
 * not-moving paths silence both sources and restore that pose.
 */
using UnityEngine;

/// <summary>
/// Plays surface-specific tyre audio and a camera-independent chassis vibration
/// for every WheelCollider that is grounded on a selected collider group.
///
/// Visual shake is applied only to a child of the vehicle that has no physics
/// components. Never assign the Rigidbody root here: a transform correction
/// would upset suspension and make the vehicle more likely to tunnel through
/// track colliders at high speed.
/// </summary>
[DisallowMultipleComponent]
public sealed class VehicleSurfaceEffects : MonoBehaviour
{
    [Header("Track collider groups")]
    [Tooltip("Parent GameObject containing the rumble-strip MeshColliders.")]
    public GameObject rumbleStripsRoot;
    [Tooltip("Parent GameObject containing the gravel MeshColliders.")]
    public GameObject gravelRoot;

    [Header("Gravel sound")]
    [Tooltip("Optional looping gravel sound.")]
    public AudioClip gravelLoopClip;
    [Range(0f, 1f)]
    public float gravelVolume = 1f;

    [Header("Rumble-strip sound")]
    [Tooltip("Optional looping sound for driving over rumble strips. Leave empty for silence.")]
    public AudioClip rumbleStripClip;
    [Range(0f, 1f)]
    [Tooltip("Playback level for the assigned rumble-strip sound.")]
    public float rumbleVolume = 1f;

    [Header("Movement and smoothing")]
    [Tooltip("Effects are fully disabled below this Rigidbody speed.")]
    [Min(0f)]
    public float minimumMovingSpeed = 0.65f;
    [Min(1f)]
    public float fullEffectSpeed = 35f;
    [Min(0.01f)]
    public float soundFadeInSeconds = 0.07f;
    [Min(0.01f)]
    public float soundFadeOutSeconds = 0.12f;

    [Header("Gravel visual vibration")]
    [Tooltip("Visual-only transform to vibrate. Must be a child of this car and must not contain colliders.")]
    public Transform visualShakeTarget;
    [Min(0f)]
    [Tooltip("Peak visual displacement in world metres.")]
    public float gravelShakeAmplitude = 0.045f;
    [Min(1f)]
    [Tooltip("Base body vibration rate in Hz; the speed term below raises it as the car accelerates.")]
    public float gravelShakeFrequency = 8f;
    [Min(0f)]
    [Tooltip("Additional vibration cycles per second for each m/s of vehicle speed.")]
    public float gravelShakeSpeedFrequency = 0.45f;
    [Min(0f)]
    [Tooltip("Peak visual body roll/pitch vibration in degrees.")]
    public float gravelShakeRotationAmplitude = 0.8f;

    /// <summary>
    /// Converts the phase, counted in cycles, into radians for Mathf.Sin and Mathf.Cos.
    /// </summary>
    private const float TwoPi = 6.28318530718f;
    /// <summary>
    /// Radius in metres of the sphere checked around each wheel's contact point.
    /// </summary>
    private const float SurfaceContactProbeRadius = 0.30f;
    /// <summary>
    /// OverlapSphereNonAlloc fills at most this many results per probe; colliders beyond that are
    /// not seen for that wheel.
    /// </summary>
    private const int SurfaceContactProbeCapacity = 128;

    /// <summary>
    /// Own Rigidbody first, then a parent's; with none, moving stays false and no effect ever runs.
    /// </summary>
    private Rigidbody vehicleBody;
    /// <summary>
    /// Collected once in Awake, with inactive ones included; wheels added later are not tracked.
    /// </summary>
    private WheelCollider[] wheelColliders;
    private AudioSource rumbleAudioSource;
    private AudioSource gravelAudioSource;
    private GameObject audioObject;
    private bool moving;
    private bool onRumbleStrips;
    private bool onGravel;
    /// <summary>
    /// Both counts are reset each physics step and read by Update for volume.
    /// </summary>
    private int rumbleWheelCount;
    private int gravelWheelCount;
    private float speedMetersPerSecond;
    /// <summary>
    /// Reused on every probe so the per-wheel overlap checks allocate no new arrays.
    /// </summary>
    private readonly Collider[] surfaceContactProbeResults = new Collider[SurfaceContactProbeCapacity];
    /// <summary>
    /// Parallel arrays holding either no entries or the single accepted target with its base pose.
    /// </summary>
    private Transform[] shakeTransforms;
    private Vector3[] shakeBaseLocalPositions;
    private Quaternion[] shakeBaseLocalRotations;
    /// <summary>
    /// Shake cycles so far, advanced each frame at that frame's frequency, so a speed change alters
    /// the rate without making the phase jump.
    /// </summary>
    private float shakePhase;

    private void Awake()
    {
        vehicleBody = GetComponent<Rigidbody>();
        if (vehicleBody == null)
        {
            vehicleBody = GetComponentInParent<Rigidbody>();
        }

        wheelColliders = GetComponentsInChildren<WheelCollider>(true);
        // The base pose is captured here, so the shake target's local pose at Awake is what
        // LateUpdate and RestoreShakeTransforms return to.
        CacheSafeShakeTransforms();
        CreateAudioSources();
    }

    private void FixedUpdate()
    {
        // Speed is compared as a velocity magnitude, so travel in any direction counts, including
        // sliding or falling.
        moving = vehicleBody != null && vehicleBody.linearVelocity.magnitude >= minimumMovingSpeed;
        speedMetersPerSecond = moving ? vehicleBody.linearVelocity.magnitude : 0f;
        rumbleWheelCount = 0;
        gravelWheelCount = 0;

        if (moving && wheelColliders != null)
        {
            Transform rumbleGroup = rumbleStripsRoot != null ? rumbleStripsRoot.transform : null;
            Transform gravelGroup = gravelRoot != null ? gravelRoot.transform : null;

            for (int i = 0; i < wheelColliders.Length; i++)
            {
                WheelCollider wheelCollider = wheelColliders[i];
                // Airborne or missing wheels add nothing to either count.
                if (wheelCollider == null || !wheelCollider.isGrounded)
                {
                    continue;
                }

                WheelHit wheelHit;
                if (!wheelCollider.GetGroundHit(out wheelHit) || wheelHit.collider == null)
                {
                    continue;
                }

                Transform hitTransform = wheelHit.collider.transform;
                // The reported ground collider is tested first; the sphere probe only runs for a
                // group that this test did not already match.
                bool isRumbleHit = rumbleGroup != null && IsInsideGroup(hitTransform, rumbleGroup);
                bool isGravelHit = gravelGroup != null && IsInsideGroup(hitTransform, gravelGroup);

                // If the wheel's reference contact is outside an audio group,
                // scan a small neighbourhood around the contact point for
                // colliders of that group.
                if ((!isRumbleHit && rumbleGroup != null) || (!isGravelHit && gravelGroup != null))
                {
                    // The mask ~0 covers every layer, and triggers are included, so trigger
                    // volumes placed under a group also count.
                    int overlapCount = Physics.OverlapSphereNonAlloc(wheelHit.point, SurfaceContactProbeRadius, surfaceContactProbeResults, ~0, QueryTriggerInteraction.Collide);
                    for (int overlapIndex = 0; overlapIndex < overlapCount; overlapIndex++)
                    {
                        Collider overlappedCollider = surfaceContactProbeResults[overlapIndex];
                        if (overlappedCollider == null)
                        {
                            continue;
                        }

                        Transform overlappedTransform = overlappedCollider.transform;
                        if (!isRumbleHit && rumbleGroup != null && IsInsideGroup(overlappedTransform, rumbleGroup))
                        {
                            isRumbleHit = true;
                        }
                        if (!isGravelHit && gravelGroup != null && IsInsideGroup(overlappedTransform, gravelGroup))
                        {
                            isGravelHit = true;
                        }
                        // Once both groups have matched, the remaining overlaps cannot change this
                        // wheel's result.
                        if (isRumbleHit && isGravelHit)
                        {
                            break;
                        }
                    }
                }

                // Each wheel adds at most one to each count.
                if (isRumbleHit)
                {
                    rumbleWheelCount++;
                }
                if (isGravelHit)
                {
                    gravelWheelCount++;
                }
            }
        }

        // These flags are what Update and LateUpdate read to decide whether either surface is
        // active.
        onRumbleStrips = moving && rumbleWheelCount > 0;
        onGravel = moving && gravelWheelCount > 0;
    }

    private void Update()
    {
        if (!moving)
        {
            // Cuts both loops at once rather than fading, so stopping on a surface is silent
            // straight away.
            StopSurfaceAudioImmediately();
            return;
        }

        // The wheel count scales volume from 0.85 at one wheel to 1.0 at four; two wheels give
        // InverseLerp 1/3, so 0.85 + 0.15 / 3 = 0.9 of rumbleVolume. InverseLerp clamps, so more
        // than four wheels stays at 1.0.
        float targetRumbleVolume = onRumbleStrips && rumbleStripClip != null
            ? rumbleVolume * Mathf.Lerp(0.85f, 1f, Mathf.InverseLerp(1f, 4f, rumbleWheelCount))
            : 0f;
        float targetGravelVolume = onGravel && gravelLoopClip != null
            ? gravelVolume * Mathf.Lerp(0.85f, 1f, Mathf.InverseLerp(1f, 4f, gravelWheelCount))
            : 0f;

        // Keep one source for each surface so distinct loops can overlap (for
        // example tyre rumble strips progressing into a gravel verge).
        UpdateAssignedLoopSource(rumbleAudioSource, rumbleStripClip, targetRumbleVolume);
        UpdateAssignedLoopSource(gravelAudioSource, gravelLoopClip, targetGravelVolume);
    }

    private void LateUpdate()
    {
        // Each frame without gravel shake writes the base pose back, so the target never keeps a
        // leftover offset.
        if (!onGravel || !moving || shakeTransforms == null || gravelShakeAmplitude <= 0f)
        {
            RestoreShakeTransforms();
            return;
        }

        // The Max keeps the range wider than zero when fullEffectSpeed is not above
        // minimumMovingSpeed. With 0.65 and 35, a speed of 17.825 m/s gives 0.5, and translation
        // becomes 0.045 × 1.075 ≈ 0.048 m.
        float speedInfluence = Mathf.InverseLerp(
            minimumMovingSpeed,
            Mathf.Max(fullEffectSpeed, minimumMovingSpeed + 0.01f),
            speedMetersPerSecond);
        float translation = gravelShakeAmplitude * Mathf.Lerp(0.85f, 1.3f, speedInfluence);
        float frequency = gravelShakeFrequency + speedMetersPerSecond * gravelShakeSpeedFrequency;
        // The phase grows by cycles per frame at the current frequency.
        shakePhase += frequency * Time.deltaTime;

        // Two phase-offset oscillators produce an organic shake/chatter rather
        // than a mechanical single-tone wobble.
        float x = (Mathf.Sin(shakePhase * TwoPi) * 0.65f
            + Mathf.Sin(shakePhase * TwoPi * 1.73f) * 0.35f) * translation;
        float y = Mathf.Sin(shakePhase * TwoPi * 0.79f + 0.8f) * translation * 0.4f;
        float z = Mathf.Cos(shakePhase * TwoPi * 1.21f) * translation * 0.25f;
        // The vector is built as (y, x, z), so the strongest oscillator moves along this
        // transform's up axis and the smaller ones along its right and forward axes.
        Vector3 worldOffset = transform.TransformDirection(new Vector3(y, x, z));

        // Rotation grows from 0.85 to 1.2 of its amplitude across the same speed range.
        float rotationAmplitude = gravelShakeRotationAmplitude * Mathf.Lerp(0.85f, 1.2f, speedInfluence);
        float pitch = Mathf.Sin(shakePhase * TwoPi * 0.83f + 0.4f) * rotationAmplitude;
        float roll = Mathf.Sin(shakePhase * TwoPi * 1.07f) * rotationAmplitude * 0.65f;

        for (int i = 0; i < shakeTransforms.Length; i++)
        {
            Transform shakeTransform = shakeTransforms[i];
            if (shakeTransform == null)
            {
                continue;
            }

            // The world offset is expressed in the parent's space, so a scaled parent still gives
            // the displacement in world metres.
            Vector3 localOffset = shakeTransform.parent != null
                ? shakeTransform.parent.InverseTransformVector(worldOffset)
                : worldOffset;
            shakeTransform.localPosition = shakeBaseLocalPositions[i] + localOffset;
            // The shake rotation is applied after the base rotation, so it tilts about the
            // target's own axes.
            shakeTransform.localRotation = shakeBaseLocalRotations[i] * Quaternion.Euler(roll, 0f, pitch);
        }
    }

    private void OnDisable()
    {
        // Clearing the flags leaves nothing active if the component is re-enabled before the next
        // FixedUpdate.
        moving = false;
        onGravel = false;
        onRumbleStrips = false;
        StopSurfaceAudioImmediately();
        RestoreShakeTransforms();
    }

    private void OnDestroy()
    {
        if (audioObject != null)
        {
            // The audio object is a child created in Awake, removed here together with this
            // component.
            Destroy(audioObject);
        }
    }

    private static bool IsInsideGroup(Transform candidate, Transform groupRoot)
    {
        // True for the group root itself and for a descendant at any depth.
        return candidate == groupRoot || candidate.IsChildOf(groupRoot);
    }

    private void CreateAudioSources()
    {
        audioObject = new GameObject("Vehicle Surface Audio");
        // Both sources sit on one child of this vehicle, so they follow it.
        audioObject.transform.SetParent(transform, false);
        rumbleAudioSource = audioObject.AddComponent<AudioSource>();
        ConfigureSource(rumbleAudioSource);
        // The initial clip is set here; UpdateAssignedLoopSource swaps it if the field changes
        // while running.
        rumbleAudioSource.clip = rumbleStripClip;
        gravelAudioSource = audioObject.AddComponent<AudioSource>();
        ConfigureSource(gravelAudioSource);
        gravelAudioSource.clip = gravelLoopClip;
    }

    private static void ConfigureSource(AudioSource source)
    {
        source.playOnAwake = false;
        source.loop = true;
        // Sources start silent, so the first fade-in begins from zero.
        source.volume = 0f;
        source.pitch = 1f;
        // Mostly 2D, so the level barely depends on the camera's position relative to the car.
        source.spatialBlend = 0.15f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 60f;
    }

    /// <summary>
    /// Moves the volume toward the target at the fade rate and starts or stops playback around a
    /// 0.001 threshold.
    /// </summary>
    private void UpdateLoopSource(AudioSource source, float targetVolume)
    {
        if (source == null)
        {
            return;
        }

        // Targets outside 0 to 1 are clamped before being compared with the source volume.
        targetVolume = Mathf.Clamp01(targetVolume);
        // Keep the loop ready while a volume tween is still audible. This
        // allows the other surface's loop to fade in simultaneously.
        if (targetVolume > 0.001f && !source.isPlaying)
        {
            source.Play();
        }

        // Fade-in time applies while the volume rises and fade-out time while it falls. With 0.12
        // s at 60 fps, a fade from 1 to 0 takes about eight frames.
        float fadeDuration = targetVolume > source.volume ? soundFadeInSeconds : soundFadeOutSeconds;
        source.volume = Mathf.MoveTowards(source.volume, targetVolume, Time.deltaTime / Mathf.Max(0.01f, fadeDuration));
        // Playback stops only after the volume has actually faded out, not just when the target
        // drops.
        if (targetVolume <= 0.001f && source.volume <= 0.001f && source.isPlaying)
        {
            source.Stop();
        }
    }

    private void UpdateAssignedLoopSource(AudioSource source, AudioClip assignedClip, float targetVolume)
    {
        if (source == null)
        {
            return;
        }

        // Comparing against the field lets a clip changed at runtime take over; the old clip is
        // stopped before the swap.
        if (source.clip != assignedClip)
        {
            source.Stop();
            source.clip = assignedClip;
            source.loop = true;
        }

        // An empty assignment intentionally remains silent and never falls back
        // to another clip or raises Unity's missing-clip debug error.
        if (assignedClip == null)
        {
            source.Stop();
            source.volume = 0f;
            return;
        }

        UpdateLoopSource(source, targetVolume);
    }

    /// <summary>
    /// Sets volume to zero before stopping, so a later Play starts from silence and fades in.
    /// </summary>
    private void StopSurfaceAudioImmediately()
    {
        if (rumbleAudioSource != null)
        {
            rumbleAudioSource.volume = 0f;
            if (rumbleAudioSource.isPlaying)
            {
                rumbleAudioSource.Stop();
            }
        }

        if (gravelAudioSource != null)
        {
            gravelAudioSource.volume = 0f;
            if (gravelAudioSource.isPlaying)
            {
                gravelAudioSource.Stop();
            }
        }
    }

    /// <summary>
    /// Accepts the target only if it is this transform or a descendant and has no Collider anywhere
    /// beneath it, inactive ones included. Any rejection logs a warning and leaves empty arrays, so
    /// the shake loops do nothing.
    /// </summary>
    private void CacheSafeShakeTransforms()
    {
        if (visualShakeTarget == null)
        {
            Debug.LogWarning("VehicleSurfaceEffects: Assign a collider-free visual Shake Target to enable gravel shake.", this);
            shakeTransforms = new Transform[0];
            shakeBaseLocalPositions = new Vector3[0];
            shakeBaseLocalRotations = new Quaternion[0];
            return;
        }

        if (visualShakeTarget != transform && !visualShakeTarget.IsChildOf(transform))
        {
            Debug.LogWarning("VehicleSurfaceEffects: Shake Target must be a child of the car and was ignored.", this);
            shakeTransforms = new Transform[0];
            shakeBaseLocalPositions = new Vector3[0];
            shakeBaseLocalRotations = new Quaternion[0];
            return;
        }

        if (visualShakeTarget.GetComponentsInChildren<Collider>(true).Length > 0)
        {
            Debug.LogWarning("VehicleSurfaceEffects: Visual Shake Target contains colliders and was ignored to protect physics.", this);
            shakeTransforms = new Transform[0];
            shakeBaseLocalPositions = new Vector3[0];
            shakeBaseLocalRotations = new Quaternion[0];
            return;
        }

        // Base local position and rotation are recorded now, at Awake.
        shakeTransforms = new[] { visualShakeTarget };
        shakeBaseLocalPositions = new[] { visualShakeTarget.localPosition };
        shakeBaseLocalRotations = new[] { visualShakeTarget.localRotation };
    }

    /// <summary>
    /// Writes back the base pose recorded in Awake, undoing any shake offset.
    /// </summary>
    private void RestoreShakeTransforms()
    {
        if (shakeTransforms == null || shakeBaseLocalPositions == null || shakeBaseLocalRotations == null)
        {
            return;
        }

        for (int i = 0; i < shakeTransforms.Length; i++)
        {
            if (shakeTransforms[i] != null)
            {
                shakeTransforms[i].localPosition = shakeBaseLocalPositions[i];
                shakeTransforms[i].localRotation = shakeBaseLocalRotations[i];
            }
        }
    }
}
