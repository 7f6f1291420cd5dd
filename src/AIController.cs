/*
 * Drives up to twenty assigned cars around a closed race line by writing steering, throttle, brake
 * and reverse inputs to each car's controller. On start it caches per-point positions, directions,
 * right vectors, cumulative distances and corner severity from the race line asset, and wraps each
 * usable car in an AIDriver record with its own personality. Each physics step moves through three
 * one-way stages: a full-brake hold while any controller reports a locked race start, a straight
 * full-throttle launch for startLaunchDuration, then normal driving. In normal driving each driver
 * re-decides every decisionInterval: it locates itself on the line, checks recovery, previews
 * corners, reads a coarse grid of other AI cars for overtaking, defending and avoidance, and sets
 * target inputs. ApplyInputs then eases those targets every physics step and sends them only when
 * they change noticeably.
 */
using System.Collections.Generic;
using UnityEngine;

public class AIController : MonoBehaviour
{
    [Header("AI CAR 01-05")]
    public Transform aiCar01;
    public Transform aiCar02;
    public Transform aiCar03;
    public Transform aiCar04;
    public Transform aiCar05;

    [Header("AI CAR 06-10")]
    public Transform aiCar06;
    public Transform aiCar07;
    public Transform aiCar08;
    public Transform aiCar09;
    public Transform aiCar10;

    [Header("AI CAR 11-15")]
    public Transform aiCar11;
    public Transform aiCar12;
    public Transform aiCar13;
    public Transform aiCar14;
    public Transform aiCar15;

    [Header("AI CAR 16-20")]
    public Transform aiCar16;
    public Transform aiCar17;
    public Transform aiCar18;
    public Transform aiCar19;
    public Transform aiCar20;

    [Header("RACE LINE")]
    [Tooltip("Assign the RaceLineData asset produced by RaceLineMaker.")]
    public RaceLineData raceLine;

    [Tooltip("Look-ahead at low speed, in metres.")]
    public float baseLookAhead = 11f;

    [Tooltip("Additional look-ahead per km/h.")]
    public float speedLookAheadMultiplier = 0.09f;

    [Range(0f, 2f)]
    public float racingLineStrength = 1f;

    [Header("SPEED CONTROL")]
    public float baseAISpeed = 170f;
    public float maximumAISpeed = 300f;
    [Range(0.1f, 3f)] public float accelerationStrength = 1f;
    [Range(0.1f, 3f)] public float brakingStrength = 1f;
    [Range(0f, 2f)] public float cornerBrakingStrength = 1f;

    [Header("CORNERING")]
    public float cornerLookAheadDistance = 50f;
    [Range(0f, 1f)] public float cornerSpeedReduction = 0.55f;
    public float minimumCornerSpeed = 45f;

    [Tooltip("Approximate safe braking deceleration in m/s². Tune down if cars still overshoot.")]
    public float brakingDeceleration = 9.5f;

    [Header("OVERTAKING")]
    public float awarenessDistance = 38f;
    public float overtakingDistance = 22f;
    [Range(0f, 2f)] public float overtakingAggression = 1f;
    public float maximumOvertakeOffset = 3.2f;
    /// <summary>
    /// Metres per second, applied once per decision: with the defaults a car shifts 2.5 × 0.1 =
    /// 0.25 m per decision, about 1.3 s to reach the full 3.2 m offset.
    /// </summary>
    public float overtakeLaneChangeSpeed = 2.5f;
    [Tooltip("Seconds an overtake or defence lane is held before reconsidering it.")]
    public float laneCommitmentTime = 1.4f;

    [Header("DEFENDING")]
    [Range(0f, 2f)] public float defendingStrength = 0.7f;
    public float defendDetectionDistance = 18f;

    [Header("COLLISION AVOIDANCE")]
    public float collisionDistance = 7f;
    [Range(0f, 3f)] public float collisionAvoidanceStrength = 1.5f;
    [Range(0f, 2f)] public float collisionBrakingStrength = 1.2f;
    [Tooltip("Minimum time-to-contact before an AI starts yielding to a slower car ahead.")]
    public float collisionPredictionTime = 2f;

    [Header("RECOVERY")]
    public float recoveryDistance = 8f;
    public float recoveryStrength = 1.2f;
    public float recoverySteeringSpeed = 2.5f;
    public float recoverySpeed = 70f;
    public float stuckSpeedKmh = 2f;
    public float stuckDetectionTime = 1.35f;
    public float reverseDuration = 1.8f;
    public float reverseSpeed = 14f;
    public float recoveryCooldown = 2.5f;

    [Header("AI PERSONALITIES")]
    public bool randomizeDriverPersonality = true;
    [Range(0f, 1f)] public float defaultSkill = 0.82f;
    [Range(0f, 1f)] public float defaultAggression = 0.55f;
    [Range(0f, 1f)] public float defaultBravery = 0.68f;
    [Range(0f, 1f)] public float defaultConsistency = 0.82f;

    [Header("PERFORMANCE")]
    [Tooltip("Each car evaluates at this cadence. Cars are phase-offset instead of all updating together.")]
    [Range(0.04f, 0.5f)] public float decisionInterval = 0.1f;
    [Tooltip("Local race-line search radius around the car's prior point.")]
    [Range(4, 128)] public int localPointSearchRadius = 32;
    [Tooltip("Rebuild rate for the small AI-only perception grid.")]
    [Range(0.05f, 0.5f)] public float perceptionRefreshInterval = 0.15f;
    [Tooltip("Cell width for the AI-only perception grid.")]
    public float perceptionCellSize = 20f;

    public bool aiEnabled = true;

    [Header("START LAUNCH")]
    [Tooltip("For this many seconds after the race starts, all AI cars launch together in their current forward directions before normal AI behavior begins.")]
    public float startLaunchDuration = 2f;

    [Header("DEBUG")]
    public bool debugAI;
    public bool drawRaceLine;
    public bool drawTargets;

    /// <summary>
    /// Rejoin steers back toward the line at recoverySpeed; BrakeForReverse brakes fully until
    /// almost stopped; Reverse backs up for reverseDuration and then returns to Rejoin. Only Rejoin
    /// can return to Normal.
    /// </summary>
    private enum RecoveryPhase
    {
        Normal,
        Rejoin,
        BrakeForReverse,
        Reverse
    }

    /// <summary>
    /// Per-car state. Target values are written at decision cadence, smooth values move toward them
    /// at physics cadence, and applied values record what was last sent to the controller.
    /// </summary>
    private sealed class AIDriver
    {
        public Transform car;
        public PrometeoCarController_Realistic_final_v2 controller;
        public Rigidbody rb;

        public float skill;
        public float aggression;
        public float bravery;
        public float consistency;

        /// <summary>
        /// Index into the cached line arrays; hasNearestPoint stays false until the first full scan
        /// so the local search has a valid start.
        /// </summary>
        public int nearestPoint;
        public bool hasNearestPoint;
        public float distanceFromLine;

        /// <summary>
        /// In km/h, like every speed compared in this class; rigidbody speed is converted with ×
        /// 3.6.
        /// </summary>
        public float targetSpeed;
        public float targetSteering;
        public float targetThrottle;
        public float targetBrake;

        public float smoothSteering;
        public float smoothThrottle;
        public float smoothBrake;
        public bool reverseInput;

        /// <summary>
        /// Metres along the line's right vector at the target point; positive values move the
        /// target to the right of the line direction.
        /// </summary>
        public float laneOffset;
        public float desiredLaneOffset;
        public float laneCommitUntil;
        public bool overtaking;
        public bool defending;
        public bool avoidingCollision;

        public RecoveryPhase recovery = RecoveryPhase.Normal;
        /// <summary>
        /// Until this time a stopped car is not counted as stuck, so a fresh recovery is not
        /// immediately retriggered.
        /// </summary>
        public float recoveryUntil;
        public float reverseUntil;
        public float nextDecisionTime;
        /// <summary>
        /// Negative means no stuck timer is running; otherwise it holds the time the stuck
        /// condition began.
        /// </summary>
        public float stuckSince = -1f;

        public Vector3 debugTarget;

        /// <summary>
        /// False until the first send, which forces that first send regardless of the hysteresis
        /// thresholds.
        /// </summary>
        public bool hasAppliedInputs;
        public float appliedSteering;
        public float appliedThrottle;
        public float appliedBrake;
        public bool appliedReverse;
    }

    private readonly List<AIDriver> drivers = new List<AIDriver>(20);
    /// <summary>
    /// Buckets are cleared but never removed on refresh, so cells once visited keep an empty list
    /// and need no new allocation.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<AIDriver>> perceptionGrid = new Dictionary<Vector2Int, List<AIDriver>>();
    private readonly List<Vector2Int> queriedCells = new List<Vector2Int>(25);

    private Vector3[] linePositions;
    private Vector3[] lineDirections;
    private Vector3[] lineRights;
    /// <summary>
    /// Holds count + 1 entries: entry i is the distance from point 0 to point i, and the last entry
    /// is the full lap including the closing segment.
    /// </summary>
    private float[] cumulativeDistances;
    /// <summary>
    /// Per-point value from 0 (straight) to 1 (tight), derived from the turn angle across six
    /// neighbouring points.
    /// </summary>
    private float[] cornerSeverity;
    private float lineLength;
    private float nextPerceptionRefresh;
    private float startLaunchEndTime;
    private bool launchStarted;
    private bool normalAIStarted;

    /// <summary>
    /// The cache is built before drivers so the line is ready when decisions begin. Decision times
    /// are parked at infinity so no driver decides until FixedUpdate reaches normal driving.
    /// </summary>
    private void Start()
    {
        BuildRaceLineCache();
        BuildDriverList();
        launchStarted = false;
        startLaunchEndTime = float.PositiveInfinity;
        normalAIStarted = false;
        for (int d = 0; d < drivers.Count; d++)
            drivers[d].nextDecisionTime = float.PositiveInfinity;
    }

    /// <summary>
    /// Editor-time floors for values that would otherwise give zero-sized cells, zero decision
    /// spacing or an empty local search.
    /// </summary>
    private void OnValidate()
    {
        decisionInterval = Mathf.Max(0.04f, decisionInterval);
        perceptionCellSize = Mathf.Max(5f, perceptionCellSize);
        localPointSearchRadius = Mathf.Max(4, localPointSearchRadius);
        startLaunchDuration = Mathf.Max(0f, startLaunchDuration);
    }

    /// <summary>
    /// Hands each controller back out of AI control when this component is disabled.
    /// </summary>
    private void OnDisable()
    {
        for (int d = 0; d < drivers.Count; d++)
            if (drivers[d].controller != null)
                drivers[d].controller.DisableAIControl();
    }

    /// <summary>
    /// Each step refreshes the perception grid when due, runs the hold or launch stages until
    /// normal driving begins, then runs staggered decisions and finally eases and sends inputs for
    /// every driver.
    /// </summary>
    private void FixedUpdate()
    {
        bool hasLine = HasValidRaceLine();
        float now = Time.fixedTime;

        // The grid is shared by all drivers and rebuilt at its own interval, so traffic queries
        // may see positions up to perceptionRefreshInterval old.
        if (aiEnabled && hasLine && now >= nextPerceptionRefresh)
        {
            RefreshPerceptionGrid();
            nextPerceptionRefresh = now + perceptionRefreshInterval;
        }

        // This block runs only until normalAIStarted becomes true; after that the start-lock check
        // is never repeated.
        if (aiEnabled && hasLine && !normalAIStarted)
        {
            bool startLocked = false;
            for (int d = 0; d < drivers.Count; d++)
            {
                AIDriver driver = drivers[d];
                // One locked controller is enough to hold every car.
                if (driver.controller != null && driver.controller.IsRaceStartLocked())
                {
                    startLocked = true;
                    break;
                }
            }

            if (!launchStarted)
            {
                if (startLocked)
                {
                    for (int d = 0; d < drivers.Count; d++)
                        SetPreLaunchHold(drivers[d]);

                    // Inputs are pushed here because the method returns before the shared send at
                    // the end.
                    for (int d = 0; d < drivers.Count; d++)
                        ApplyInputs(drivers[d], Time.fixedDeltaTime);

                    return;
                }

                // The launch clock starts at the first step with no locked controller, not at
                // scene start.
                launchStarted = true;
                startLaunchEndTime = now + Mathf.Max(0f, startLaunchDuration);
                for (int d = 0; d < drivers.Count; d++)
                    drivers[d].nextDecisionTime = float.PositiveInfinity;
            }

            // During the launch every car drives straight at full throttle with no line following,
            // traffic checks or recovery.
            if (now < startLaunchEndTime)
            {
                for (int d = 0; d < drivers.Count; d++)
                    SetLaunchTarget(drivers[d]);
                for (int d = 0; d < drivers.Count; d++)
                    ApplyInputs(drivers[d], Time.fixedDeltaTime);
                return;
            }

            // Setting every next decision to now makes all drivers decide together in this first
            // normal step; afterwards each repeats every decisionInterval.
            normalAIStarted = true;
            for (int d = 0; d < drivers.Count; d++)
                drivers[d].nextDecisionTime = now;
        }

        if (aiEnabled && hasLine && normalAIStarted)
        {
            for (int d = 0; d < drivers.Count; d++)
            {
                AIDriver driver = drivers[d];
                if (now >= driver.nextDecisionTime)
                {
                    driver.nextDecisionTime = now + decisionInterval;
                    UpdateDriverDecision(driver);
                }
            }
        }

        // Inputs remain smooth at physics cadence even when perception/decisions are staggered.
        for (int d = 0; d < drivers.Count; d++)
            ApplyInputs(drivers[d], Time.fixedDeltaTime);
    }

    /// <summary>
    /// Resets smoothed values as well as targets so nothing carries over into the launch; the hold
    /// sends full brake and no throttle.
    /// </summary>
    private void SetPreLaunchHold(AIDriver driver)
    {
        if (driver == null || driver.controller == null)
            return;

        driver.recovery = RecoveryPhase.Normal;
        driver.reverseInput = false;
        driver.overtaking = false;
        driver.defending = false;
        driver.avoidingCollision = false;
        driver.desiredLaneOffset = 0f;
        driver.laneOffset = 0f;
        driver.targetSteering = 0f;
        driver.targetThrottle = 0f;
        driver.targetBrake = 1f;
        driver.smoothSteering = 0f;
        driver.smoothThrottle = 0f;
        driver.smoothBrake = 1f;
    }

    /// <summary>
    /// The smoothed values are set to full throttle directly, so the launch has no ramp-up.
    /// </summary>
    private void SetLaunchTarget(AIDriver driver)
    {
        if (driver == null || driver.car == null || driver.controller == null || driver.rb == null)
            return;

        driver.recovery = RecoveryPhase.Normal;
        driver.reverseInput = false;
        driver.overtaking = false;
        driver.defending = false;
        driver.avoidingCollision = false;
        driver.desiredLaneOffset = 0f;
        driver.laneOffset = 0f;
        driver.targetSteering = 0f;
        driver.targetThrottle = 1f;
        driver.targetBrake = 0f;
        driver.smoothSteering = 0f;
        driver.smoothThrottle = 1f;
        driver.smoothBrake = 0f;
        // Only for the gizmo: a point baseLookAhead metres along the car's flattened heading.
        driver.debugTarget = driver.car.position + FlatNormalized(driver.car.forward) * baseLookAhead;
    }

    private void BuildDriverList()
    {
        drivers.Clear();
        AddDriver(aiCar01);
        AddDriver(aiCar02);
        AddDriver(aiCar03);
        AddDriver(aiCar04);
        AddDriver(aiCar05);
        AddDriver(aiCar06);
        AddDriver(aiCar07);
        AddDriver(aiCar08);
        AddDriver(aiCar09);
        AddDriver(aiCar10);
        AddDriver(aiCar11);
        AddDriver(aiCar12);
        AddDriver(aiCar13);
        AddDriver(aiCar14);
        AddDriver(aiCar15);
        AddDriver(aiCar16);
        AddDriver(aiCar17);
        AddDriver(aiCar18);
        AddDriver(aiCar19);
        AddDriver(aiCar20);
    }

    /// <summary>
    /// Looks for the controller and rigidbody on the car first and then in its children; cars
    /// missing either are logged and left out of the driver list.
    /// </summary>
    private void AddDriver(Transform car)
    {
        if (car == null) return;

        PrometeoCarController_Realistic_final_v2 controller = car.GetComponent<PrometeoCarController_Realistic_final_v2>();
        if (controller == null)
            controller = car.GetComponentInChildren<PrometeoCarController_Realistic_final_v2>();

        Rigidbody rb = car.GetComponent<Rigidbody>();
        if (rb == null)
            rb = car.GetComponentInChildren<Rigidbody>();

        if (controller == null || rb == null)
        {
            Debug.LogWarning("AIController: " + car.name + " needs a Prometeo controller and Rigidbody.", car);
            return;
        }

        AIDriver driver = new AIDriver { car = car, controller = controller, rb = rb };
        GeneratePersonality(driver);
        // Start later overwrites this with infinity, and normal driving resets it to the start
        // time.
        driver.nextDecisionTime = Time.time + drivers.Count * decisionInterval / 20f;

        controller.EnableAIControlForPerformance();
        controller.CancelRaceStartCountdown();
        drivers.Add(driver);
    }

    /// <summary>
    /// Random ranges keep every trait well above zero, so skill-, bravery- and aggression-based
    /// lerps never sit at their lowest ends when randomized.
    /// </summary>
    private void GeneratePersonality(AIDriver driver)
    {
        if (randomizeDriverPersonality)
        {
            driver.skill = UnityEngine.Random.Range(0.68f, 0.98f);
            driver.aggression = UnityEngine.Random.Range(0.30f, 0.90f);
            driver.bravery = UnityEngine.Random.Range(0.45f, 0.95f);
            driver.consistency = UnityEngine.Random.Range(0.70f, 0.98f);
        }
        else
        {
            driver.skill = defaultSkill;
            driver.aggression = defaultAggression;
            driver.bravery = defaultBravery;
            driver.consistency = defaultConsistency;
        }
    }

    /// <summary>
    /// Directions and distances are measured from each point to the next wrapped point, so the
    /// segment from the last point back to point 0 is included.
    /// </summary>
    private void BuildRaceLineCache()
    {
        if (raceLine == null || raceLine.points == null || raceLine.points.Length < 2)
        {
            linePositions = null;
            return;
        }

        int count = raceLine.points.Length;
        linePositions = new Vector3[count];
        lineDirections = new Vector3[count];
        lineRights = new Vector3[count];
        cumulativeDistances = new float[count + 1];
        cornerSeverity = new float[count];

        for (int i = 0; i < count; i++)
            linePositions[i] = raceLine.points[i].position;

        for (int i = 0; i < count; i++)
        {
            int next = WrapIndex(i + 1);
            Vector3 dir = linePositions[next] - linePositions[i];
            dir.y = 0f;
            // Repeated points give a zero-length segment; Vector3.forward is used so the direction
            // stays unit length.
            lineDirections[i] = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // Up × direction gives the horizontal right-hand perpendicular; for a line heading
            // along +Z it is +X.
            lineRights[i] = Vector3.Cross(Vector3.up, lineDirections[i]);
            cumulativeDistances[i + 1] = cumulativeDistances[i] + Vector3.Distance(linePositions[i], linePositions[next]);
        }

        lineLength = cumulativeDistances[count];

        for (int i = 0; i < count; i++)
        {
            // Compares directions three points behind and ahead: a 3° change maps to 0 severity
            // and 52° or more maps to 1, so 27.5° gives 0.5.
            Vector3 before = lineDirections[WrapIndex(i - 3)];
            Vector3 after = lineDirections[WrapIndex(i + 3)];
            float angle = Vector3.Angle(before, after);
            cornerSeverity[i] = Mathf.InverseLerp(3f, 52f, angle);
        }
    }

    /// <summary>
    /// When invalid, the cache is rebuilt on every call, so a race line assigned at runtime is
    /// picked up on the next step.
    /// </summary>
    private bool HasValidRaceLine()
    {
        if (linePositions != null && linePositions.Length >= 2)
            return true;

        BuildRaceLineCache();
        return linePositions != null && linePositions.Length >= 2;
    }

    /// <summary>
    /// Runs at decision cadence. The nearest point must be found first because distance from the
    /// line, heading alignment, look-ahead and corner preview all index from it.
    /// </summary>
    private void UpdateDriverDecision(AIDriver driver)
    {
        if (driver.car == null || driver.controller == null || driver.rb == null)
            return;

        FindNearestRacePoint(driver);
        float speed = driver.rb.linearVelocity.magnitude * 3.6f;
        driver.distanceFromLine = HorizontalDistance(driver.car.position, linePositions[driver.nearestPoint]);
        float directionDot = Vector3.Dot(FlatNormalized(driver.car.forward), lineDirections[driver.nearestPoint]);

        // Recovery state is updated before the normal path so a car that just went off track skips
        // overtaking and avoidance this decision.
        UpdateRecoveryState(driver, speed, directionDot);

        // These flags describe only the current decision and are rebuilt below.
        driver.overtaking = false;
        driver.defending = false;
        driver.avoidingCollision = false;
        driver.reverseInput = false;

        if (driver.recovery != RecoveryPhase.Normal)
        {
            CalculateRecovery(driver, speed);
            return;
        }

        float lookAhead = baseLookAhead + speed * speedLookAheadMultiplier;
        int targetIndex = GetIndexAhead(driver.nearestPoint, lookAhead);
        float severity = GetCornerSeverityAhead(driver.nearestPoint, cornerLookAheadDistance);
        float firstCornerDistance = GetFirstCornerDistance(driver.nearestPoint, cornerLookAheadDistance);
        Vector3 target = linePositions[targetIndex];

        driver.targetSpeed = CalculateCornerSpeed(driver, severity);

        AIDriver ahead, behind;
        FindNearestTraffic(driver, out ahead, out behind);
        UpdateLaneChoice(driver, ahead, behind, speed, severity);

        // The lane offset moves gradually toward the chosen lane rather than jumping, using the
        // decision interval as the time step.
        driver.laneOffset = Mathf.MoveTowards(driver.laneOffset, driver.desiredLaneOffset, overtakeLaneChangeSpeed * decisionInterval);
        target += lineRights[targetIndex] * driver.laneOffset;
        driver.debugTarget = target;

        driver.targetSteering = CalculateSteering(driver, target) * racingLineStrength;
        driver.targetSteering = Mathf.Clamp(driver.targetSteering, -1f, 1f);

        float extraBrake = 0f;
        // Avoidance adjusts the already-clamped steering in place and may add brake; throttle and
        // brake are computed afterwards so the extra brake is included.
        ApplyPredictiveAvoidance(driver, ahead, ref driver.targetSteering, ref extraBrake);
        CalculateThrottleAndBrake(driver, speed, extraBrake, severity, firstCornerDistance);
    }

    /// <summary>
    /// Any of three conditions moves a normally driving car into Rejoin: farther than
    /// recoveryDistance from the line, facing against it (dot below −0.35) while above 6 km/h, or
    /// stuck.
    /// </summary>
    private void UpdateRecoveryState(AIDriver driver, float speed, float directionDot)
    {
        bool offTrack = driver.distanceFromLine > recoveryDistance;
        bool wrongWay = directionDot < -0.35f && speed > 6f;

        // Stuck means asking for throttle with little brake yet moving below stuckSpeedKmh; the
        // timer only starts once the recovery cooldown has passed.
        if (driver.targetThrottle > 0.35f && driver.targetBrake < 0.2f && speed < stuckSpeedKmh && Time.time >= driver.recoveryUntil)
        {
            if (driver.stuckSince < 0f) driver.stuckSince = Time.time;
        }
        else
        {
            driver.stuckSince = -1f;
        }

        bool stuck = driver.stuckSince >= 0f && Time.time - driver.stuckSince >= stuckDetectionTime;
        // The lane offset is cleared so rejoin and later normal driving aim at the line itself.
        if (driver.recovery == RecoveryPhase.Normal && (offTrack || wrongWay || stuck))
        {
            driver.recovery = RecoveryPhase.Rejoin;
            driver.desiredLaneOffset = 0f;
            driver.laneOffset = 0f;
        }
    }

    /// <summary>
    /// Aims at the line point 9 m ahead pushed a further 4 m along the current line direction.
    /// Rejoin can escalate to braking and reversing; the reverse phase always ends back in Rejoin.
    /// </summary>
    private void CalculateRecovery(AIDriver driver, float speed)
    {
        Vector3 recoveryTarget = linePositions[GetIndexAhead(driver.nearestPoint, 9f)];
        recoveryTarget += lineDirections[driver.nearestPoint] * 4f;
        driver.debugTarget = recoveryTarget;

        if (driver.recovery == RecoveryPhase.Rejoin)
        {
            float directionDot = Vector3.Dot(FlatNormalized(driver.car.forward), lineDirections[driver.nearestPoint]);
            // Facing against the line or still stuck while rejoining starts the reverse sequence
            // and sets the cooldown used by stuck detection.
            if (directionDot < -0.2f || (driver.stuckSince >= 0f && Time.time - driver.stuckSince >= stuckDetectionTime))
            {
                driver.recovery = RecoveryPhase.BrakeForReverse;
                driver.recoveryUntil = Time.time + recoveryCooldown;
                // Re-entering applies the BrakeForReverse inputs in this same decision instead of
                // keeping the Rejoin inputs for one more interval.
                CalculateRecovery(driver, speed);
                return;
            }

            driver.targetSteering = Mathf.Clamp(CalculateSteering(driver, recoveryTarget) * recoveryStrength, -1f, 1f);
            driver.targetSpeed = recoverySpeed;
            // Passing zero corner distance skips the corner-entry clamp, so rejoin speed is
            // governed only by recoverySpeed and the steering-based brake.
            CalculateThrottleAndBrake(driver, speed, 0f, 0.45f, 0f);

            // Return to Normal needs both closeness (under 45% of recoveryDistance, 3.6 m by
            // default) and alignment above 0.35.
            if (driver.distanceFromLine < recoveryDistance * 0.45f && directionDot > 0.35f)
                driver.recovery = RecoveryPhase.Normal;
        }
        else if (driver.recovery == RecoveryPhase.BrakeForReverse)
        {
            driver.targetSteering = 0f;
            driver.targetThrottle = 0f;
            driver.targetBrake = 1f;
            // Reverse begins only once the car is nearly stopped, at or below 1.3 km/h.
            if (speed <= 1.3f)
            {
                driver.recovery = RecoveryPhase.Reverse;
                driver.reverseUntil = Time.time + reverseDuration;
            }
        }
        else
        {
            driver.reverseInput = true;
            // Below reverseSpeed the car reverses at 0.65 throttle; at or above it, it brakes at
            // 0.45 instead.
            driver.targetThrottle = speed < reverseSpeed ? 0.65f : 0f;
            driver.targetBrake = speed >= reverseSpeed ? 0.45f : 0f;
            // Steering is negated because turning the wheels while reversing swings the nose the
            // opposite way.
            driver.targetSteering = -CalculateSteering(driver, recoveryTarget);
            if (Time.time >= driver.reverseUntil)
            {
                driver.reverseInput = false;
                driver.recovery = RecoveryPhase.Rejoin;
                driver.stuckSince = -1f;
            }
        }
    }

    /// <summary>
    /// While a lane commitment is active the previous choice stands; otherwise the lane resets to
    /// the line and overtaking is checked before defending.
    /// </summary>
    private void UpdateLaneChoice(AIDriver driver, AIDriver ahead, AIDriver behind, float speed, float severity)
    {
        if (Time.time < driver.laneCommitUntil)
            return;

        driver.desiredLaneOffset = 0f;

        if (ahead != null && ShouldOvertake(driver, ahead, speed, severity))
        {
            driver.overtaking = true;
            driver.desiredLaneOffset = ChoosePassSide(driver, ahead);
            driver.laneCommitUntil = Time.time + laneCommitmentTime;
        }
        else if (behind != null && severity < 0.35f && ShouldDefend(driver, behind))
        {
            // Defending is only considered where corner severity ahead is below 0.35. The offset
            // is 45% of the maximum (1.44 m by default) on the side opposite the chasing car's
            // side sign.
            driver.defending = true;
            driver.desiredLaneOffset = -Mathf.Sign(LocalSide(driver, behind)) * maximumOvertakeOffset * 0.45f;
            driver.laneCommitUntil = Time.time + laneCommitmentTime * 0.75f;
        }
    }

    /// <summary>
    /// Refuses beyond overtakingDistance or when severity ahead exceeds 0.58, then requires a speed
    /// margin and bravery above 0.35.
    /// </summary>
    private bool ShouldOvertake(AIDriver driver, AIDriver ahead, float speed, float severity)
    {
        float distance = HorizontalDistance(driver.car.position, ahead.car.position);
        if (distance > overtakingDistance || severity > 0.58f)
            return false;

        float aheadSpeed = ahead.rb.linearVelocity.magnitude * 3.6f;
        // Required margin falls from 3 km/h at aggression 0 to 1 km/h at aggression 1; at 0.5 the
        // car must be 2 km/h faster.
        return speed > aheadSpeed + Mathf.Lerp(3f, 1f, driver.aggression) &&
               driver.bravery > 0.35f;
    }

    /// <summary>
    /// With the default strength of 0.7, a driver defends only if aggression exceeds 0.6 and the
    /// car behind is within defendDetectionDistance.
    /// </summary>
    private bool ShouldDefend(AIDriver driver, AIDriver behind)
    {
        float distance = HorizontalDistance(driver.car.position, behind.car.position);
        return driver.aggression * defendingStrength > 0.42f && distance <= defendDetectionDistance;
    }

    /// <summary>
    /// A car ahead to the right (or dead centre) gives a pass on the left side of the line;
    /// otherwise on the right.
    /// </summary>
    private float ChoosePassSide(AIDriver driver, AIDriver opponent)
    {
        return LocalSide(driver, opponent) >= 0f ? -maximumOvertakeOffset : maximumOvertakeOffset;
    }

    /// <summary>
    /// Converts the gap between target and current speed into throttle or brake, lowered further by
    /// a braking-distance limit when a corner lies ahead, plus a steering-based brake at speed.
    /// </summary>
    private void CalculateThrottleAndBrake(AIDriver driver, float currentSpeed, float extraBrake, float severity, float cornerDistance)
    {
        float speedDifference = driver.targetSpeed - currentSpeed;

        // Time-to-corner uses v² = v₀² + 2ad. The 50 m preview prevents a fixed brake target from continuing to accelerate into a corner.
        if (cornerDistance > 0f && severity > 0.12f)
        {
            float targetMetresPerSecond = driver.targetSpeed / 3.6f;
            // Example: a 90 km/h corner target (25 m/s) 25 m away with 9.5 m/s² gives √(625 + 475)
            // ≈ 33.2 m/s, so the car may be doing at most about 119 km/h now.
            float safeEntrySpeed = Mathf.Sqrt(targetMetresPerSecond * targetMetresPerSecond + 2f * Mathf.Max(1f, brakingDeceleration) * cornerDistance) * 3.6f;
            speedDifference = Mathf.Min(speedDifference, safeEntrySpeed - currentSpeed);
        }

        // A dead band between −1 and +1.5 km/h produces neither input. A 16 km/h deficit gives 16
        // / 32 = 0.5 throttle; a 13 km/h excess gives 13 / 26 = 0.5 brake, each scaled by its
        // strength setting.
        float throttle = speedDifference > 1.5f ? Mathf.Clamp01(speedDifference / 32f) * accelerationStrength : 0f;
        float brake = speedDifference < -1f ? Mathf.Clamp01(-speedDifference / 26f) * brakingStrength : 0f;

        // Above 85 km/h, steering beyond 0.62 adds brake, rising to 0.45 × cornerBrakingStrength
        // at full lock.
        if (currentSpeed > 85f && Mathf.Abs(driver.targetSteering) > 0.62f)
            brake = Mathf.Max(brake, Mathf.InverseLerp(0.62f, 1f, Mathf.Abs(driver.targetSteering)) * 0.45f * cornerBrakingStrength);

        driver.targetThrottle = Mathf.Clamp01(throttle);
        driver.targetBrake = Mathf.Clamp01(Mathf.Max(brake, extraBrake));

        // Any brake above 0.12 cancels throttle so the two are not sent together.
        if (driver.targetBrake > 0.12f)
            driver.targetThrottle = 0f;
    }

    /// <summary>
    /// Example with skill and bravery both 1: 170 × 1.08 × 1.06 ≈ 194.6 km/h; at severity 0.5 the
    /// reduction is 1 − 0.5 × 0.55 × 0.82 ≈ 0.775, giving about 151 km/h, never below
    /// minimumCornerSpeed.
    /// </summary>
    private float CalculateCornerSpeed(AIDriver driver, float severity)
    {
        float personalMax = baseAISpeed * Mathf.Lerp(0.86f, 1.08f, driver.skill) * Mathf.Lerp(0.9f, 1.06f, driver.bravery);
        float reduction = 1f - severity * cornerSpeedReduction * Mathf.Lerp(1.12f, 0.82f, driver.skill);
        return Mathf.Clamp(Mathf.Max(minimumCornerSpeed, personalMax * reduction), minimumCornerSpeed, maximumAISpeed);
    }

    /// <summary>
    /// Acts only on the single nearest car ahead. Risk is the larger of a distance term and a
    /// time-to-contact term, and it both steers away and adds brake.
    /// </summary>
    private void ApplyPredictiveAvoidance(AIDriver driver, AIDriver ahead, ref float steering, ref float brake)
    {
        if (ahead == null) return;

        Vector3 toAhead = Flatten(ahead.car.position - driver.car.position);
        float distance = toAhead.magnitude;
        if (distance < 0.01f) return;

        // Cars more than roughly 78° off the driver's heading are ignored.
        float alignment = Vector3.Dot(FlatNormalized(driver.car.forward), toAhead / distance);
        if (alignment < 0.2f) return;

        // Both velocities are projected on the driver's forward axis so closing speed measures
        // approach along the driver's own path.
        float driverForwardSpeed = Vector3.Dot(driver.rb.linearVelocity, driver.car.forward);
        float aheadForwardSpeed = Vector3.Dot(ahead.rb.linearVelocity, driver.car.forward);
        float closingSpeed = driverForwardSpeed - aheadForwardSpeed;

        // Zero at collisionDistance or farther, rising to 1 at contact.
        float nearRisk = Mathf.InverseLerp(collisionDistance, 0f, distance);
        float predictiveRisk = 0f;
        if (collisionPredictionTime > 0.35f)
        {
            // Only evaluate a real closing condition.
            float timeToContact = closingSpeed > 0.2f ? distance / closingSpeed : float.PositiveInfinity;
            // A 10 m gap closing at 10 m/s is 1 s to contact; with the default 2 s window that
            // gives (1 − 2) / (0.35 − 2) ≈ 0.61 risk.
            predictiveRisk = Mathf.InverseLerp(collisionPredictionTime, 0.35f, timeToContact);
        }

        float risk = Mathf.Max(nearRisk, predictiveRisk);
        if (risk <= 0f) return;

        float side = LocalSide(driver, ahead);
        // Steers opposite the other car's side; with the default strength, risk above about 0.67
        // reaches full lock after clamping.
        steering += (side >= 0f ? -1f : 1f) * risk * collisionAvoidanceStrength;
        brake = Mathf.Max(brake, risk * collisionBrakingStrength);
        steering = Mathf.Clamp(steering, -1f, 1f);
        driver.avoidingCollision = true;
    }

    /// <summary>
    /// Called every physics step. Before normal driving targets are sent raw every step; afterwards
    /// they are eased at fixed rates and sent only on a noticeable change.
    /// </summary>
    private void ApplyInputs(AIDriver driver, float deltaTime)
    {
        if (driver.controller == null)
            return;

        // With AI off or no valid line this overrides whatever the last decision set, stopping the
        // car on full brake.
        if (!aiEnabled || linePositions == null || linePositions.Length < 2)
            SetStoppedTarget(driver);

        if (!normalAIStarted)
        {
            // Keep the hold and launch targets authoritative every physics step.
            driver.controller.SetAIInputs(driver.targetSteering, driver.targetThrottle, driver.targetBrake, driver.reverseInput);
            return;
        }

        // Normal driving lets steering move 5.5 units per second (0.11 per step at a 0.02 s step);
        // recovery uses the slower recoverySteeringSpeed.
        float steerSpeed = driver.recovery == RecoveryPhase.Normal ? 5.5f : recoverySteeringSpeed;
        driver.smoothSteering = Mathf.MoveTowards(driver.smoothSteering, driver.targetSteering, steerSpeed * deltaTime);
        driver.smoothThrottle = Mathf.MoveTowards(driver.smoothThrottle, driver.targetThrottle, 3.5f * deltaTime);
        driver.smoothBrake = Mathf.MoveTowards(driver.smoothBrake, driver.targetBrake, 6.5f * deltaTime);

        // Mirrors the brake-over-throttle rule on the smoothed values, since easing alone could
        // briefly overlap them.
        if (driver.smoothBrake > 0.1f)
            driver.smoothThrottle = 0f;

        // Small hysteresis avoids repeatedly sending imperceptibly different floats.
        if (!driver.hasAppliedInputs ||
            Mathf.Abs(driver.appliedSteering - driver.smoothSteering) > 0.0015f ||
            Mathf.Abs(driver.appliedThrottle - driver.smoothThrottle) > 0.0015f ||
            Mathf.Abs(driver.appliedBrake - driver.smoothBrake) > 0.0015f ||
            driver.appliedReverse != driver.reverseInput)
        {
            driver.controller.SetAIInputs(driver.smoothSteering, driver.smoothThrottle, driver.smoothBrake, driver.reverseInput);
            driver.appliedSteering = driver.smoothSteering;
            driver.appliedThrottle = driver.smoothThrottle;
            driver.appliedBrake = driver.smoothBrake;
            driver.appliedReverse = driver.reverseInput;
            driver.hasAppliedInputs = true;
        }
    }

    /// <summary>
    /// Only targets are set; ApplyInputs eases toward them once normal driving has begun.
    /// </summary>
    private void SetStoppedTarget(AIDriver driver)
    {
        driver.reverseInput = false;
        driver.targetSteering = 0f;
        driver.targetThrottle = 0f;
        driver.targetBrake = 1f;
    }

    /// <summary>
    /// Uses horizontal squared distance. The local search result is kept when within
    /// (recoveryDistance + 20) m; otherwise a full scan runs.
    /// </summary>
    private void FindNearestRacePoint(AIDriver driver)
    {
        int count = linePositions.Length;
        Vector3 p = driver.car.position;
        int bestIndex = 0;
        float bestDistance = float.MaxValue;

        // After first contact with the line, each car only checks a local
        // neighbourhood around its previous point instead of every point.
        if (driver.hasNearestPoint)
        {
            for (int offset = -localPointSearchRadius; offset <= localPointSearchRadius; offset++)
            {
                int candidate = WrapIndex(driver.nearestPoint + offset);
                float dx = linePositions[candidate].x - p.x;
                float dz = linePositions[candidate].z - p.z;
                float sqr = dx * dx + dz * dz;
                if (sqr < bestDistance)
                {
                    bestDistance = sqr;
                    bestIndex = candidate;
                }
            }

            // With the default recoveryDistance this accepts local matches within 28 m.
            if (bestDistance <= (recoveryDistance + 20f) * (recoveryDistance + 20f))
            {
                driver.nearestPoint = bestIndex;
                return;
            }
        }

        // The full scan keeps the local best as its starting value, so the final index is the true
        // nearest horizontal point.
        for (int i = 0; i < count; i++)
        {
            float dx = linePositions[i].x - p.x;
            float dz = linePositions[i].z - p.z;
            float sqr = dx * dx + dz * dz;
            if (sqr < bestDistance)
            {
                bestDistance = sqr;
                bestIndex = i;
            }
        }

        driver.nearestPoint = bestIndex;
        driver.hasNearestPoint = true;
    }

    /// <summary>
    /// Maps a distance along the lap to a point index by binary search over cumulativeDistances,
    /// wrapping past the lap end.
    /// </summary>
    private int GetIndexAhead(int startIndex, float metresAhead)
    {
        float target = cumulativeDistances[startIndex] + Mathf.Max(0f, metresAhead);
        // Example: on a 30 m lap with points at 0, 10 and 20 m, starting at 20 m and looking 15 m
        // ahead gives 35 m, which wraps to 5 m and returns point 1.
        if (target >= lineLength) target %= lineLength;

        // The binary search returns the first point whose cumulative distance is not below the
        // target. A target on the closing segment finds the entry at cumulativeDistances[count],
        // which wraps to point 0.
        int low = 0;
        int high = linePositions.Length;
        while (low < high)
        {
            int mid = (low + high) >> 1;
            if (cumulativeDistances[mid] < target) low = mid + 1;
            else high = mid;
        }

        return WrapIndex(low);
    }

    /// <summary>
    /// Samples six evenly spaced points out to the given distance (every 8.3 m for 50 m) and
    /// returns the highest severity among them.
    /// </summary>
    private float GetCornerSeverityAhead(int startIndex, float distance)
    {
        const int samples = 6;
        float maxSeverity = 0f;

        for (int i = 1; i <= samples; i++)
        {
            int index = GetIndexAhead(startIndex, distance * i / samples);
            maxSeverity = Mathf.Max(maxSeverity, cornerSeverity[index]);
        }

        return maxSeverity;
    }

    /// <summary>
    /// Returns the first of eight sample distances (6.25 m apart for 50 m) that lands on a point
    /// with severity above 0.12, or 0 when none does, which disables the corner-entry clamp.
    /// </summary>
    private float GetFirstCornerDistance(int startIndex, float distance)
    {
        const int samples = 8;
        for (int i = 1; i <= samples; i++)
        {
            float sampleDistance = distance * i / samples;
            int index = GetIndexAhead(startIndex, sampleDistance);
            if (cornerSeverity[index] > 0.12f)
                return sampleDistance;
        }

        return 0f;
    }

    /// <summary>
    /// Places every driver with a live car into a bucket keyed by its horizontal cell.
    /// </summary>
    private void RefreshPerceptionGrid()
    {
        foreach (KeyValuePair<Vector2Int, List<AIDriver>> bucket in perceptionGrid)
            bucket.Value.Clear();

        for (int d = 0; d < drivers.Count; d++)
        {
            AIDriver driver = drivers[d];
            if (driver.car == null) continue;

            Vector2Int cell = ToCell(driver.car.position);
            List<AIDriver> bucket;
            if (!perceptionGrid.TryGetValue(cell, out bucket))
            {
                bucket = new List<AIDriver>(4);
                perceptionGrid.Add(cell, bucket);
            }

            bucket.Add(driver);
        }
    }

    /// <summary>
    /// Finds the closest car within awarenessDistance in a forward cone and the closest within
    /// defendDetectionDistance in a rearward cone; cars outside both cones are ignored.
    /// </summary>
    private void FindNearestTraffic(AIDriver driver, out AIDriver ahead, out AIDriver behind)
    {
        ahead = null;
        behind = null;

        float bestAhead = awarenessDistance * awarenessDistance;
        float bestBehind = defendDetectionDistance * defendDetectionDistance;
        // The cell radius covers the larger search distance, so every car within range is in a
        // scanned cell.
        int radius = Mathf.CeilToInt(Mathf.Max(awarenessDistance, defendDetectionDistance) / perceptionCellSize);
        Vector2Int cell = ToCell(driver.car.position);
        Vector3 forward = FlatNormalized(driver.car.forward);

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                List<AIDriver> bucket;
                if (!perceptionGrid.TryGetValue(new Vector2Int(cell.x + dx, cell.y + dz), out bucket))
                    continue;

                for (int i = 0; i < bucket.Count; i++)
                {
                    AIDriver other = bucket[i];
                    if (ReferenceEquals(other, driver) || other.car == null) continue;

                    Vector3 toOther = Flatten(other.car.position - driver.car.position);
                    float sqrDistance = toOther.sqrMagnitude;
                    if (sqrDistance < 0.001f) continue;

                    float dot = Vector3.Dot(forward, toOther);
                    // The forward vector is unit length, so dot² > 0.0625 × distance² means |cos|
                    // > 0.25: within about 75.5° of straight ahead or straight behind.
                    float cosineSqr = sqrDistance * 0.0625f; // Cone check without a square root.
                    if (dot > 0f && dot * dot > cosineSqr && sqrDistance < bestAhead)
                    {
                        bestAhead = sqrDistance;
                        ahead = other;
                    }
                    else if (dot < 0f && dot * dot > cosineSqr && sqrDistance < bestBehind)
                    {
                        bestBehind = sqrDistance;
                        behind = other;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps the signed horizontal angle to the target onto ±1, full lock near 34° and sooner for
    /// skilled drivers; positive means the target is to the right.
    /// </summary>
    private float CalculateSteering(AIDriver driver, Vector3 target)
    {
        Vector3 toTarget = Flatten(target - driver.car.position);
        if (toTarget.sqrMagnitude < 0.01f)
            return 0f;

        float angle = Vector3.SignedAngle(FlatNormalized(driver.car.forward), toTarget.normalized, Vector3.up);
        // Example: 17° at skill 1 gives 17 / 34 × 1.08 ≈ 0.54.
        return Mathf.Clamp(angle / 34f * Mathf.Lerp(0.78f, 1.08f, driver.skill), -1f, 1f);
    }

    private Vector3 GetLineRight(int index)
    {
        return lineRights[index];
    }

    /// <summary>
    /// Positive when the other car lies to this car's right, negative to its left; it is unscaled
    /// distance, so callers use only its sign.
    /// </summary>
    private float LocalSide(AIDriver driver, AIDriver other)
    {
        return Vector3.Dot(driver.car.right, other.car.position - driver.car.position);
    }

    /// <summary>
    /// Floors rather than truncates, so negative coordinates fall in their own cells instead of
    /// merging with cell 0.
    /// </summary>
    private Vector2Int ToCell(Vector3 position)
    {
        return new Vector2Int(
            Mathf.FloorToInt(position.x / perceptionCellSize),
            Mathf.FloorToInt(position.z / perceptionCellSize));
    }

    /// <summary>
    /// C# remainder keeps the sign, so negatives are shifted up: −3 on a 100-point line becomes 97.
    /// </summary>
    private int WrapIndex(int index)
    {
        int count = linePositions.Length;
        index %= count;
        return index < 0 ? index + count : index;
    }

    private static Vector3 Flatten(Vector3 value)
    {
        value.y = 0f;
        return value;
    }

    /// <summary>
    /// Near-vertical or zero vectors fall back to Vector3.forward so callers always get a unit
    /// vector.
    /// </summary>
    private static Vector3 FlatNormalized(Vector3 value)
    {
        value.y = 0f;
        return value.sqrMagnitude > 0.0001f ? value.normalized : Vector3.forward;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        return Flatten(a - b).magnitude;
    }

    /// <summary>
    /// The race line is drawn from the asset directly so it shows in edit mode; targets are drawn
    /// only while playing, when drivers exist.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (drawRaceLine && raceLine != null && raceLine.points != null)
        {
            Gizmos.color = Color.cyan;
            for (int i = 0; i < raceLine.points.Length; i++)
                Gizmos.DrawLine(raceLine.points[i].position, raceLine.points[(i + 1) % raceLine.points.Length].position);
        }

        if (drawTargets && Application.isPlaying)
        {
            Gizmos.color = Color.yellow;
            for (int d = 0; d < drivers.Count; d++)
            {
                if (drivers[d].car == null) continue;
                Gizmos.DrawLine(drivers[d].car.position, drivers[d].debugTarget);
                Gizmos.DrawSphere(drivers[d].debugTarget, 0.5f);
            }
        }
    }
}
