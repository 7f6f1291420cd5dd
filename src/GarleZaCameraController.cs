/*
 * Drives a camera that sits under a car: each frame it reads the car Rigidbody's speed to widen
 * the field of view and scale a URP motion blur volume, and it watches a countdown UI Text to
 * switch shots. A "3" moves the camera toward a front shot, a "2" toward a rear shot, and a "1",
 * START or a blank text starts an eased return to the local pose captured at startup. Only while
 * in that original pose, FixedUpdate samples the Rigidbody's velocity change and yaw rate, and
 * LateUpdate turns those samples into orbit, roll, pitch and lag around the captured pose, then
 * optionally re-levels the camera with the world horizon. The shot state, the captured pose and
 * the physics samples are shared by Update, FixedUpdate and LateUpdate.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System;

public class GarleZaCameraController : MonoBehaviour
{
    [Header("HORIZON LOCK")]
    [Tooltip("Keeps the camera level with the world horizon when the car body rolls.")]
    public bool keepHorizonLevel = true;

    [Header("CAMERA")]
    public Camera targetCamera;

    [Tooltip("Automatically finds the car Rigidbody above this camera.")]
    public bool autoFindCar = true;

    /// <summary>
    /// Side and distance offsets of both shots are absolute local X and Z values, while the height
    /// offsets are added to the captured original local Y.
    /// </summary>
    [Header("3 - FRONT CAMERA SHOT")]
    [Tooltip("How far the camera moves toward the FRONT of the car.")]
    public float frontDistance = 5.0f;
    [Tooltip("Moves the front shot to the side.")]
    public float frontSideOffset = -1.8f;
    [Tooltip("Raises/lowers the front shot.")]
    public float frontHeightOffset = 0.25f;
    [Tooltip("How quickly the camera reaches the front shot.")]
    public float frontMoveSpeed = 5.0f;
    [Tooltip("Small camera roll during the front shot.")]
    public float frontRoll = 3.0f;

    [Header("2 - REAR CAMERA SHOT")]
    [Tooltip("How far behind the car the cinematic rear camera goes.")]
    public float rearDistance = 4.0f;
    [Tooltip("Moves the rear shot to the side.")]
    public float rearSideOffset = 2.0f;
    [Tooltip("Raises/lowers the rear shot.")]
    public float rearHeightOffset = 0.15f;
    [Tooltip("How quickly the camera reaches the rear shot.")]
    public float rearMoveSpeed = 5.0f;
    [Tooltip("Small camera roll during the rear shot.")]
    public float rearRoll = -3.0f;

    [Header("1 - RETURN TO ORIGINAL")]
    [Tooltip("How quickly the camera returns to its original position.")]
    public float returnSpeed = 7.0f;

    [Header("CAMERA LOOK")]
    [Tooltip("Height on the car that cinematic shots look toward.")]
    public float lookHeight = 0.7f;
    [Tooltip("Distance forward from the car's center used as the look target.")]
    public float lookForwardOffset = 0.5f;

    [Header("DYNAMIC FOV")]
    public bool enableDynamicFOV = true;

    /// <summary>
    /// Awake starts the camera at minimumFOV even when dynamic FOV is disabled.
    /// </summary>
    public float minimumFOV = 60.0f;
    public float maximumFOV = 76.0f;

    [Tooltip("Speed in km/h at which maximum FOV is reached.")]
    public float maximumFOVSpeed = 250.0f;

    public float fovSmoothSpeed = 5.0f;

    [Header("MOTION BLUR")]
    [Tooltip("Enables the URP motion blur effect. Camera Only mode keeps objects attached to this camera (including the Porsche) sharp while the moving background is blurred.")]
    public bool enableMotionBlur = true;

    [Tooltip("Maximum motion blur intensity reached at maximum speed.")]
    [Range(0.0f, 1.0f)]
    public float maximumMotionBlurIntensity = 0.65f;

    [Tooltip("Speed in km/h at which motion blur starts.")]
    public float motionBlurStartSpeed = 45.0f;

    [Tooltip("Speed in km/h at which maximum motion blur is reached.")]
    public float motionBlurMaximumSpeed = 250.0f;

    [Tooltip("Maximum camera-motion blur length as a fraction of the screen resolution.")]
    [Range(0.0f, 0.2f)]
    public float motionBlurClamp = 0.05f;

    [Header("THIRD-PERSON - PHYSICAL CHASSIS FEEL")]
    [Tooltip("Adds camera orbit and inertial movement from the car's measured Rigidbody motion. Steering input is never used.")]
    public bool enablePhysicalDrivingMotion = true;

    [Tooltip("Orbit angle generated for each radian/second of measured car/course yaw rate.")]
    [Range(0.0f, 40.0f)]
    public float turnOrbitDegreesPerRadianPerSecond = 18.0f;

    [Tooltip("Maximum left/right orbit around the car root (the camera pivot).")]
    [Range(0.0f, 20.0f)]
    public float maximumTurnOrbitAngle = 9.0f;

    [Tooltip("Ignore tiny yaw changes below this road speed.")]
    [Range(0.0f, 60.0f)]
    public float minimumOrbitSpeedKmh = 12.0f;

    [Tooltip("How heavily the orbit eases into and out of a real turn.")]
    [Range(0.02f, 0.6f)]
    public float turnOrbitSmoothTime = 0.30f;

    [Tooltip("Camera roll in degrees per m/s^2 of measured lateral acceleration.")]
    [Range(0.0f, 1.5f)]
    public float lateralAccelerationToRoll = 0.50f;

    [Range(0.0f, 10.0f)]
    public float maximumChassisRoll = 4.0f;

    [Tooltip("Small pitch response to real longitudinal acceleration/braking, in degrees per m/s^2.")]
    [Range(0.0f, 0.6f)]
    public float longitudinalAccelerationToPitch = 0.14f;

    [Range(0.0f, 6.0f)]
    public float maximumAccelerationPitch = 2.5f;

    [Tooltip("Local camera displacement opposite the car's measured acceleration: X=lateral, Y=vertical, Z=longitudinal.")]
    public Vector3 accelerationCameraLag = new Vector3(0.012f, 0.009f, 0.008f);

    [Range(0.0f, 0.5f)]
    public float maximumCameraInertiaOffset = 0.18f;

    [Tooltip("How quickly acceleration-driven camera movement is filtered.")]
    [Range(1.0f, 30.0f)]
    public float accelerationResponse = 10.0f;

    [Range(0.02f, 0.6f)]
    public float cameraInertiaSmoothTime = 0.14f;

    [Header("COUNTDOWN")]
    [Tooltip("Automatically finds the existing RaceCountdown Text.")]
    public bool autoFindCountdownText = true;

    public Text countdownText;

    [Header("DEBUG")]
    public bool showDebugMessages = true;

    /// <summary>
    /// Captured pose, rewritten in Start. The return shot eases toward it, and the physical motion
    /// is built around it.
    /// </summary>
    Vector3 originalLocalPosition;
    Quaternion originalLocalRotation;

    Vector3 frontLocalPosition;
    Vector3 rearLocalPosition;

    /// <summary>
    /// May remain null when no Rigidbody is found; speed, shots and physical motion all check it
    /// before use.
    /// </summary>
    Rigidbody carRigidbody;

    Volume cameraEffectsVolume;
    MotionBlur motionBlur;
    GameObject motionBlurVolumeObject;

    /// <summary>
    /// Keeps its last value when there is no car, so FOV and blur hold steady rather than
    /// resetting.
    /// </summary>
    float currentSpeedKmh = 0.0f;

    /// <summary>
    /// Written in FixedUpdate and read in LateUpdate; the previous velocities feed the
    /// finite-difference acceleration and the heading change.
    /// </summary>
    Vector3 previousWorldVelocity;
    Vector3 previousPlanarVelocity;
    Vector3 measuredLocalAcceleration;
    Vector3 smoothedLocalAcceleration;
    /// <summary>
    /// Smoothing state for SmoothDamp and SmoothDampAngle, zeroed whenever drivingMotionSampleValid
    /// is false.
    /// </summary>
    Vector3 cameraInertiaOffset;
    Vector3 cameraInertiaOffsetVelocity;
    float currentTurnOrbitAngle;
    float turnOrbitAngleVelocity;
    float currentChassisRoll;
    float chassisRollVelocity;
    float currentAccelerationPitch;
    float accelerationPitchVelocity;
    float measuredYawRate;
    /// <summary>
    /// Cleared by LateUpdate whenever physical motion is skipped, so the next active frame restarts
    /// all smoothing from zero.
    /// </summary>
    bool drivingMotionSampleValid;
    /// <summary>
    /// Cleared whenever physical motion is off, so the next fixed step only seeds the previous
    /// velocities instead of differencing a stale value.
    /// </summary>
    bool physicsMotionSampleValid;

    /// <summary>
    /// Returning ends in Original once the pose is close enough; only Original allows physical
    /// motion and horizon locking.
    /// </summary>
    enum CameraShot
    {
        Original,
        Front,
        Rear,
        Returning
    }

    CameraShot currentShot = CameraShot.Original;

    /// <summary>
    /// Starts empty, so a countdown text that is blank at startup counts as unchanged and triggers
    /// nothing.
    /// </summary>
    string lastCountdownValue = "";

    void Awake()
    {
        // Falls back from the assigned camera to one on this object, then to Camera.main; the
        // value can still be null.
        if (targetCamera == null)
        {
            targetCamera = GetComponent<Camera>();
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        // Must come before CalculateCameraPositions, which builds the shot heights from the
        // original Y.
        originalLocalPosition = transform.localPosition;
        originalLocalRotation = transform.localRotation;

        if (autoFindCar)
        {
            FindCar();
        }

        CalculateCameraPositions();

        if (autoFindCountdownText)
        {
            FindCountdownText();
        }

        if (targetCamera != null)
        {
            targetCamera.fieldOfView = minimumFOV;
        }

        // Needs targetCamera, because the camera's volume layer mask is changed there.
        SetupMotionBlur();
    }

    void Start()
    {
        // The pose is captured again and the shot positions rebuilt, so any change to the
        // transform between Awake and Start is taken up.
        originalLocalPosition = transform.localPosition;
        originalLocalRotation = transform.localRotation;

        CalculateCameraPositions();

      if (autoFindCountdownText && countdownText == null)
        {
            FindCountdownText();
        }
    }

    void Update()
    {
        // Speed is read first because FOV and blur depend on it, and the countdown is read before
        // the shot update so a change acts in the same frame.
        UpdateSpeed();
        UpdateDynamicFOV();
        UpdateMotionBlur();
        ReadCountdown();
        UpdateCameraShot();
    }

    void LateUpdate()
    {
        // Runs after Update, so in the Original shot it overwrites the local pose every frame from
        // the captured pose plus the physical offsets.
        if (enablePhysicalDrivingMotion && currentShot == CameraShot.Original && physicsMotionSampleValid)
        {
            UpdatePhysicalDrivingMotion();
        }
        else
        {
            drivingMotionSampleValid = false;
        }

        // Runs after the physical motion and rebuilds the world rotation from forward and world
        // up, which keeps yaw and pitch but discards any chassis roll set just before.
        if (keepHorizonLevel && currentShot == CameraShot.Original)
        {
            KeepCameraLevelWithHorizon();
        }
    }

    void KeepCameraLevelWithHorizon()
    {
        Vector3 horizon = transform.forward;
        if (horizon.sqrMagnitude < 0.000001f)
        {
            return;
        }

        // When forward is almost vertical, LookRotation with world up would be degenerate, so the
        // car's forward flattened onto the horizontal plane is used instead, with world forward as
        // the last fallback.
        if (Vector3.Cross(horizon, Vector3.up).sqrMagnitude < 0.0001f)
        {
            Transform carTransform = carRigidbody != null ? carRigidbody.transform : transform.parent;
            horizon = carTransform != null ? Vector3.ProjectOnPlane(carTransform.forward, Vector3.up) : Vector3.forward;
            if (horizon.sqrMagnitude < 0.000001f)
            {
                horizon = Vector3.forward;
            }
        }

        transform.rotation = Quaternion.LookRotation(horizon, Vector3.up);
    }

    void FixedUpdate()
    {
        // Any disabled condition marks the sample invalid, so stale velocities are never
        // differenced after a shot or a toggle.
        if (!enablePhysicalDrivingMotion || currentShot != CameraShot.Original || carRigidbody == null)
        {
            physicsMotionSampleValid = false;
            return;
        }

        float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
        Transform carTransform = carRigidbody.transform;
        Vector3 worldVelocity = carRigidbody.linearVelocity;
        Vector3 planarVelocity = Vector3.ProjectOnPlane(worldVelocity, carTransform.up);

        // The first valid step only stores velocities and reports zero acceleration and yaw rate.
        if (!physicsMotionSampleValid)
        {
            previousWorldVelocity = worldVelocity;
            previousPlanarVelocity = planarVelocity;
            measuredLocalAcceleration = Vector3.zero;
            measuredYawRate = 0.0f;
            physicsMotionSampleValid = true;
            return;
        }

        // Finite difference per fixed step: going from 20 to 20.2 m/s in 0.02 s gives 10 m/s².
        Vector3 measuredAcceleration = (worldVelocity - previousWorldVelocity) / dt;

        // Subtract gravity combined with Rigidbody's current combined acceleration.
        // Additional-force sources are indistinguishable from Rigidbody acceleration,
        // but this remains useful as a physical motion estimate without steering input.
        Vector3 dynamicAcceleration = measuredAcceleration - Physics.gravity;

        // Expressed in car axes, so X is lateral, Y vertical and Z longitudinal for the roll,
        // pitch and lag mapping.
        measuredLocalAcceleration = carTransform.InverseTransformDirection(dynamicAcceleration);
        // Angular speed about the car's up axis, in rad/s.
        measuredYawRate = Vector3.Dot(carRigidbody.angularVelocity, carTransform.up);

        // Blend angular velocity with velocity-vector signed change when both are meaningful.
        // This gives a stable movement cue without requiring steering input access.
        if (planarVelocity.sqrMagnitude > 9.0f && previousPlanarVelocity.sqrMagnitude > 9.0f)
        {
            float velocityTurnRate = Vector3.SignedAngle(previousPlanarVelocity, planarVelocity, carTransform.up) * Mathf.Deg2Rad / dt;
            measuredYawRate = Mathf.Lerp(measuredYawRate, velocityTurnRate, 0.25f);
        }

        previousWorldVelocity = worldVelocity;
        previousPlanarVelocity = planarVelocity;
    }

    void FindCar()
    {
        // Searches this object and its ancestors first; the loop below walks the parents again
        // using GetComponent.
        carRigidbody = GetComponentInParent<Rigidbody>();

        if (carRigidbody == null)
        {
            Transform parent = transform.parent;

            while (parent != null)
            {
                carRigidbody = parent.GetComponent<Rigidbody>();

                if (carRigidbody != null)
                {
                    break;
                }

                parent = parent.parent;
            }
        }

        if (carRigidbody == null)
        {
            // As a last resort takes the nearest Rigidbody in the scene by world distance,
            // inactive ones included; on a tie the first one found is kept.
            Rigidbody[] rigidbodies = FindObjectsByType<Rigidbody>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            float bestDistance = float.PositiveInfinity;

            foreach (Rigidbody rigidbody in rigidbodies)
            {
                float distance = Vector3.Distance(transform.position, rigidbody.transform.position);

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    carRigidbody = rigidbody;
                }
            }
        }

        if (carRigidbody != null && showDebugMessages)
        {
            Debug.Log("[GarleZa v1.3] Camera car detected: " + carRigidbody.name);
        }
    }

    void FindCountdownText()
    {
        // Exact-name lookup first; if that object has no Text, the search continues with the name
        // scan below.
        GameObject direct = GameObject.Find("RaceCountdown");

        if (direct != null)
        {
            countdownText = direct.GetComponent<Text>();

            if (countdownText != null)
            {
                return;
            }
        }

        Text[] texts = FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (Text text in texts)
        {
            // First Text whose object name contains "countdown" in any letter case; with
            // SortMode.None the order of candidates is unspecified.
            if (text.gameObject.name.ToLowerInvariant().Contains("countdown"))
            {
                countdownText = text;
                break;
            }
        }

        if (countdownText != null && showDebugMessages)
        {
            Debug.Log("[GarleZa v1.3] Countdown found: " + countdownText.gameObject.name);
        }
    }

    void CalculateCameraPositions()
    {
        // With an original Y of 1.2 and the defaults, the front shot is at (-1.8, 1.45, 5) and the
        // rear shot at (2, 1.35, -4).
        frontLocalPosition = new Vector3(
            frontSideOffset,
            originalLocalPosition.y + frontHeightOffset,
            frontDistance
        );

        rearLocalPosition = new Vector3(
            rearSideOffset,
            originalLocalPosition.y + rearHeightOffset,
            -rearDistance
        );
    }

    void ReadCountdown()
    {
        if (countdownText == null)
        {
            // Repeats the scene search every frame until a countdown text is found.
            if (autoFindCountdownText)
            {
                FindCountdownText();
            }

            return;
        }

        string value = countdownText.text.Trim();

        // Acts only when the trimmed text changes, so a shot stays set until the countdown shows
        // something new.
        if (value == lastCountdownValue)
        {
            return;
        }

        lastCountdownValue = value;

        if (showDebugMessages)
        {
            Debug.Log("[GarleZa v1.3] Countdown: " + value);
        }

        if (value == "3")
        {
            currentShot = CameraShot.Front;

            if (showDebugMessages)
            {
                Debug.Log("[GarleZa v1.3] 3 detected -> FRONT camera.");
            }
        }
        else if (value == "2")
        {
            currentShot = CameraShot.Rear;

            if (showDebugMessages)
            {
                Debug.Log("[GarleZa v1.3] 2 detected -> REAR camera.");
            }
        }
        else if (value == "1")
        {
            currentShot = CameraShot.Returning;

            if (showDebugMessages)
            {
                Debug.Log("[GarleZa v1.3] 1 detected -> RETURNING.");
            }
        }
        else if (value.Equals("START", StringComparison.OrdinalIgnoreCase) || value.Contains("START"))
        {
            currentShot = CameraShot.Returning;

            if (showDebugMessages)
            {
                Debug.Log("[GarleZa v1.3] START detected -> NORMAL CAMERA.");
            }
        }
        else if (string.IsNullOrEmpty(value))
        {
            currentShot = CameraShot.Returning;
        }
    }

    void UpdateCameraShot()
    {
        // Original has no case here, leaving the pose to LateUpdate.
        switch (currentShot)
        {
            case CameraShot.Front:
                MoveToFrontCamera();
                break;

            case CameraShot.Rear:
                MoveToRearCamera();
                break;

            case CameraShot.Returning:
                ReturnToOriginalCamera();
                break;
        }
    }

    void MoveToFrontCamera()
    {
        // Exponential smoothing keeps the approach speed independent of frame rate.
        float smooth = 1.0f - Mathf.Exp(-frontMoveSpeed * Time.deltaTime);

        transform.localPosition = Vector3.Lerp(
            transform.localPosition,
            frontLocalPosition,
            smooth
        );

        // Without a car the camera still moves into position but keeps its current rotation.
        if (carRigidbody != null)
        {
            LookAtCar(lookHeight, lookForwardOffset, frontRoll, smooth);
        }
    }

    void MoveToRearCamera()
    {
        float smooth = 1.0f - Mathf.Exp(-rearMoveSpeed * Time.deltaTime);

        transform.localPosition = Vector3.Lerp(
            transform.localPosition,
            rearLocalPosition,
            smooth
        );

        if (carRigidbody != null)
        {
            LookAtCar(lookHeight, lookForwardOffset, rearRoll, smooth);
        }
    }

    void ReturnToOriginalCamera()
    {
        float smooth = 1.0f - Mathf.Exp(-returnSpeed * Time.deltaTime);

        transform.localPosition = Vector3.Lerp(
            transform.localPosition,
            originalLocalPosition,
            smooth
        );

        transform.localRotation = Quaternion.Slerp(
            transform.localRotation,
            originalLocalRotation,
            smooth
        );

        // Snaps once within 5 mm and 0.1 degrees; switching to Original hands control to the
        // physical motion and the horizon lock.
        if (Vector3.Distance(transform.localPosition, originalLocalPosition) < 0.005f &&
            Quaternion.Angle(transform.localRotation, originalLocalRotation) < 0.1f)
        {
            transform.localPosition = originalLocalPosition;
            transform.localRotation = originalLocalRotation;

            currentShot = CameraShot.Original;

            if (showDebugMessages)
            {
                Debug.Log("[GarleZa v1.3] Original camera restored.");
            }
        }
    }

    void LookAtCar(float height, float forwardOffset, float roll, float smooth)
    {
        if (carRigidbody == null)
        {
            return;
        }

        Transform carTransform = carRigidbody.transform;

        // The target moves with the car, so the shot keeps tracking it while it rolls or pitches.
        Vector3 target = carTransform.TransformPoint(
            new Vector3(0.0f, height, forwardOffset)
        );

        Vector3 direction = target - transform.position;

        // Too short a direction would give an unstable LookRotation, so the rotation is left as it
        // is.
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }

        // Uses the car's up rather than world up, so the view leans with the car body.
        Quaternion worldRotation = Quaternion.LookRotation(
            direction.normalized,
            carTransform.up
        );

        // Converts into the car's frame, which matches the camera's local rotation only when the
        // camera's parent shares the car's orientation.
        Quaternion localRotation = Quaternion.Inverse(carTransform.rotation) * worldRotation;

        localRotation *= Quaternion.Euler(0.0f, 0.0f, roll);

        // Reuses the position blend factor, so rotation and position converge together.
        transform.localRotation = Quaternion.Slerp(transform.localRotation, localRotation, smooth);
    }

    void UpdateSpeed()
    {
        if (carRigidbody != null)
        {
            // Converts m/s to km/h using the full 3D velocity, vertical motion included.
            currentSpeedKmh = carRigidbody.linearVelocity.magnitude * 3.6f;
        }
    }

    void UpdatePhysicalDrivingMotion()
    {
        if (carRigidbody == null)
        {
            return;
        }

        // The guard keeps a zero frame time from turning into a zero step for the dampers.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Transform carTransform = carRigidbody.transform;
        Vector3 planarVelocity = Vector3.ProjectOnPlane(carRigidbody.linearVelocity, carTransform.up);

        // On the first active frame all filters start from zero, so the pose begins exactly at the
        // captured original.
        if (!drivingMotionSampleValid)
        {
            smoothedLocalAcceleration = Vector3.zero;
            cameraInertiaOffset = Vector3.zero;
            cameraInertiaOffsetVelocity = Vector3.zero;
            currentTurnOrbitAngle = 0.0f;
            turnOrbitAngleVelocity = 0.0f;
            currentChassisRoll = 0.0f;
            chassisRollVelocity = 0.0f;
            currentAccelerationPitch = 0.0f;
            accelerationPitchVelocity = 0.0f;
            drivingMotionSampleValid = true;
        }
        else
        {
            float accelerationBlend = 1.0f - Mathf.Exp(-accelerationResponse * dt);
            smoothedLocalAcceleration = Vector3.Lerp(
                smoothedLocalAcceleration,
                measuredLocalAcceleration,
                accelerationBlend
            );

            // Real measured yaw/turn rate only. No steering receiver.
            float targetTurnOrbit = 0.0f;

            // Measured in the car's horizontal plane, so falling or bouncing does not count toward
            // the orbit threshold.
            if (planarVelocity.magnitude * 3.6f >= minimumOrbitSpeedKmh)
            {
                targetTurnOrbit = Mathf.Clamp(
                    -measuredYawRate * turnOrbitDegreesPerRadianPerSecond,
                    -maximumTurnOrbitAngle,
                    maximumTurnOrbitAngle
                );
            }

            // Eases toward the target using the frame's own dt; the speed is unbounded, so only
            // the smooth time limits how fast it responds.
            currentTurnOrbitAngle = Mathf.SmoothDampAngle(
                currentTurnOrbitAngle,
                targetTurnOrbit,
                ref turnOrbitAngleVelocity,
                turnOrbitSmoothTime,
                Mathf.Infinity,
                dt
            );

            // Sign is opposite the lateral acceleration, so the camera leans against the turn.
            float targetChassisRoll = Mathf.Clamp(
                -smoothedLocalAcceleration.x * lateralAccelerationToRoll,
                -maximumChassisRoll,
                maximumChassisRoll
            );

            currentChassisRoll = Mathf.SmoothDampAngle(
                currentChassisRoll,
                targetChassisRoll,
                ref chassisRollVelocity,
                cameraInertiaSmoothTime,
                Mathf.Infinity,
                dt
            );

            // Positive local Z is forward on Porsche. Braking is negative Z.
            // Camera pitch is opposite the acceleration on its pivot.
            float targetAccelerationPitch = Mathf.Clamp(
                -smoothedLocalAcceleration.z * longitudinalAccelerationToPitch,
                -maximumAccelerationPitch,
                maximumAccelerationPitch
            );

            currentAccelerationPitch = Mathf.SmoothDampAngle(
                currentAccelerationPitch,
                targetAccelerationPitch,
                ref accelerationPitchVelocity,
                cameraInertiaSmoothTime,
                Mathf.Infinity,
                dt
            );

            // Offset is opposite the car's local axes so the camera lags slightly behind motion.
            Vector3 targetCameraOffset = Vector3.Scale(-smoothedLocalAcceleration, accelerationCameraLag);
            // Clamps the combined length: 10 m/s² lateral alone gives a 0.12 m X offset, under the
            // 0.18 default limit.
            targetCameraOffset = Vector3.ClampMagnitude(targetCameraOffset, maximumCameraInertiaOffset);

            cameraInertiaOffset = Vector3.SmoothDamp(
                cameraInertiaOffset,
                targetCameraOffset,
                ref cameraInertiaOffsetVelocity,
                cameraInertiaSmoothTime,
                Mathf.Infinity,
                dt
            );
        }

        // Orbits about the parent's up axis, swinging the original position around the parent's
        // origin, where the car root serves as the pivot.
        Quaternion physicalOrbit = Quaternion.AngleAxis(currentTurnOrbitAngle, Vector3.up);
        transform.localPosition = physicalOrbit * originalLocalPosition + cameraInertiaOffset;
        // Order matters: the orbit is applied in parent space, then the original rotation, then
        // pitch and roll about the camera's own axes.
        transform.localRotation =
            physicalOrbit *
            originalLocalRotation *
            Quaternion.Euler(
                currentAccelerationPitch,
                0.0f,
                currentChassisRoll
            );
    }

    void UpdateDynamicFOV()
    {
        if (!enableDynamicFOV)
        {
            return;
        }

        if (targetCamera == null)
        {
            return;
        }

        // Uses the current speed from UpdateSpeed, so a missing car leaves the FOV at whatever
        // speed was last read.
        float t = Mathf.Clamp01(currentSpeedKmh / maximumFOVSpeed);
        t = Mathf.SmoothStep(0.0f, 1.0f, t);

        float desiredFOV = Mathf.Lerp(minimumFOV, maximumFOV, t);

        // Frame-rate independent easing toward the desired FOV.
        float smooth = 1.0f - Mathf.Exp(-fovSmoothSpeed * Time.deltaTime);

        targetCamera.fieldOfView = Mathf.Lerp(
            targetCamera.fieldOfView,
            desiredFOV,
            smooth
        );
    }

    void SetupMotionBlur()
    {
        if (targetCamera == null)
        {
            return;
        }

        // Parented to the camera without keeping world position, so it is cleaned up with this
        // object and destroyed in OnDestroy.
        motionBlurVolumeObject = new GameObject("GarleZa Camera Motion Blur Volume");
        motionBlurVolumeObject.transform.SetParent(transform, false);
        // Layer 31 is also the bit added to the camera's volume mask below, so the two must stay
        // equal.
        motionBlurVolumeObject.layer = 31;

        cameraEffectsVolume = motionBlurVolumeObject.AddComponent<Volume>();
        cameraEffectsVolume.isGlobal = true;
        // A global volume with very high priority, so its motion blur values take precedence over
        // other volumes on the same mask.
        cameraEffectsVolume.priority = 10000.0f;

        // A runtime profile owned by this component and destroyed explicitly in OnDestroy.
        cameraEffectsVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();

        motionBlur = cameraEffectsVolume.profile.Add<MotionBlur>(true);

        // CameraOnly keeps anything attached to the camera, including the Porsche,
        // sharp while the moving world is blurred.
        motionBlur.mode.value = MotionBlurMode.CameraOnly;
        motionBlur.quality.value = MotionBlurQuality.High;

        // Starts at zero and is only raised by UpdateMotionBlur as speed increases.
        motionBlur.intensity.value = 0.0f;
        motionBlur.clamp.value = Mathf.Clamp(motionBlurClamp, 0.0f, 0.2f);

        UniversalAdditionalCameraData cameraData = targetCamera.GetUniversalAdditionalCameraData();

        cameraData.volumeLayerMask |= (1 << 31);

        // The volume itself is toggled only here; later changes to enableMotionBlur switch the
        // override's active flag instead.
        cameraEffectsVolume.enabled = enableMotionBlur;
    }

    void UpdateMotionBlur()
    {
        if (motionBlur == null)
        {
            return;
        }

        if (targetCamera == null)
        {
            return;
        }

        motionBlur.active = enableMotionBlur;

        if (!enableMotionBlur)
        {
            return;
        }

        // Keeps the divisor positive: if the start speed is at or above the maximum, blur jumps to
        // full within 0.01 km/h above the start.
        float blurRange = Mathf.Max(
            0.01f,
            motionBlurMaximumSpeed - motionBlurStartSpeed
        );

        float t = Mathf.Clamp01(
            (currentSpeedKmh - motionBlurStartSpeed) / blurRange
        );

        t = Mathf.SmoothStep(0.0f, 1.0f, t);

        motionBlur.intensity.value = Mathf.Lerp(
            0.0f,
            maximumMotionBlurIntensity,
            t
        );

        motionBlur.clamp.value = Mathf.Clamp(
            motionBlurClamp,
            0.0f,
            0.2f
        );
    }

    void OnDestroy()
    {
        if (cameraEffectsVolume != null && cameraEffectsVolume.profile != null)
        {
            // Profiles from CreateInstance are not scene objects, so they are destroyed here
            // separately from the child volume object.
            Destroy(cameraEffectsVolume.profile);
        }

        if (motionBlurVolumeObject != null)
        {
            Destroy(motionBlurVolumeObject);
        }
    }

}
