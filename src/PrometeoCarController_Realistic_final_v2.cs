/*
 * Simulates a four-wheel car on a Rigidbody with its own wheel model, and runs the car's visuals,
 * audio and UI. Keys, touch buttons or SetAIInputs set request fields. Each FixedUpdate turns
 * those requests into steering, gear and engine RPM, casts each wheel's suspension, shares load
 * through anti-roll bars and integrates tire forces in substeps, feeding one drive torque to all
 * four wheels. Physics writes the _wheels array, and wheel meshes, audio, smoke and UI read it
 * each frame. Awake must cache wheels before gears, and the start countdown holds the body
 * kinematic until it ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PrometeoCarController_Realistic_final_v2 : MonoBehaviour
{
    /// <summary>
    /// The numeric values double as indices into _ratios, _gearTorques, _gearLimits and GearLabels.
    /// The code also compares gears by order, as in currentGear &gt;= Forward1, so inserting or
    /// reordering members would shift every table and comparison.
    /// </summary>
    public enum GearState : int
    {
        Reverse = 0,
        Neutral = 1,
        Forward1 = 2,
        Forward2 = 3,
        Forward3 = 4,
        Forward4 = 5,
        Forward5 = 6,
        Forward6 = 7
    }

    /// <summary>
    /// Per-wheel state kept in the _wheels array as a mutable struct. Methods either take it by ref
    /// or copy it, change the copy and write it back. Indices are 0 front-left, 1 front-right, 2
    /// rear-left, 3 rear-right. Even indices are left, and indices below 2 are the front axle.
    /// </summary>
    private struct Wheel
    {
        public Transform mesh;
        public Vector3 restLocal, forward, right, normal, point, groundVelocity;
        public Collider surface;
        public Rigidbody groundBody;
        public Quaternion bindRotation;
        public float radius, inverseRadius, inertia, inverseInertia;
        public float bump, droop, travel, inverseTravel;
        public float spring, damper, restLoad;
        /// <summary>
        /// extension is the distance the wheel hangs below its rest point, clamped to [-bump,
        /// droop]. Positive means drooping, negative means pushed up, and an airborne wheel sits at
        /// droop.
        /// </summary>
        public float extension, previousExtension, compressionVelocity;
        /// <summary>
        /// load is the suspension force in newtons along the contact normal, omega is wheel spin in
        /// rad/s, and spin is the accumulated visual angle in degrees.
        /// </summary>
        public float load, omega, spin;
        public float visualExtension, visualSteer, visualOmega;
        /// <summary>
        /// slip is the longitudinal slip ratio clamped to ±3, angle is the lateral slip angle in
        /// radians, and forceX and forceY are tire forces in newtons averaged over one physics
        /// tick.
        /// </summary>
        public float steer, slip, angle, forceX, forceY;
        public bool grounded, hadContact;
    }

    /// <summary>
    /// Interpreted as km/h. SimulateTire and ComputeDriveTorque divide limits by 3.6 or compare
    /// them with speed times 3.6.
    /// </summary>
    [Space(20), Space(10), Range(20f, 400f)] public int maxSpeed = 90;
    [Range(10f, 120f)] public int maxReverseSpeed = 45;
    [Range(1f, 100f)] public int accelerationMultiplier = 100;
    [Space(10), Range(10f, 45f)] public int maxSteeringAngle = 27;
    [Range(.1f, 1f)] public float steeringSpeed = .5f;
    /// <summary>
    /// A per-wheel brake torque scale. It is multiplied by the brake input and the axle factor for
    /// service braking, and by 1.5 for the rear handbrake.
    /// </summary>
    [Space(10), Range(100, 1200)] public int brakeForce = 1200;
    [Range(1f, 10f)] public int decelerationMultiplier = 2;
    /// <summary>
    /// As _driftBlend rises to 1, this divides the rear lateral peak force. With 5, the rear
    /// lateral grip falls to one fifth while the handbrake is held.
    /// </summary>
    [Range(1, 10)] public int handbrakeDriftMultiplier = 5;

    [Space(10)] public Vector3 bodyMassCenter;
    public GameObject frontLeftMesh;
    [Space(10)] public GameObject frontRightMesh;
    [Space(10)] public GameObject rearLeftMesh;
    [Space(10)] public GameObject rearRightMesh;
    public Vector3 steeringWheelRotationAxis = Vector3.forward;
    [Range(90f, 1080f)] public float steeringWheelMaxRotation = 450f;
    [Range(1f, 30f)] public float steeringWheelSmoothing = 14f;

    [Space(20)] [Space(10)] public bool useEffects;
    public ParticleSystem RLWParticleSystem;
    public ParticleSystem RRWParticleSystem;

    [Space(10)] public TrailRenderer RLWTireSkid;
    public TrailRenderer RRWTireSkid;

    [Header("Steering Wheel Animation")]
    public Transform steeringWheel;
    public bool invertSteeringWheel = false;

    [Header("Headlight Mesh - Always Glowing")]
    public Transform headlightPlaceholder;
    public Color headlightEmissionColor = Color.white;
    [Range(0f, 20f)] public float headlightEmissionIntensity = 6f;
    [Range(0f, 10f)] public float headlightLightIntensity = 2.5f;

    [Header("Rear Light Mesh - Yellow While Braking")]
    public Transform rearLightPlaceholder;
    public Color brakeLightEmissionColor = new Color(1f, .72f, .03f, 1f);
    [Range(0f, 20f)] public float brakeLightEmissionIntensity = 8f;
    [Range(0f, 10f)] public float brakeLightLightIntensity = 4f;

    [Header("Procedural Underside Sparks")]
    public bool useGroundSparks = true;
    public LayerMask sparkGroundLayers = ~0;
    [Range(.005f, .25f)] public float sparkBottomThreshold = .08f;
    [Range(0f, 80f)] public float sparkMinimumSpeed = 8f;
    [Range(.03f, .5f)] public float sparkCooldown = .09f;
    [Range(1, 20)] public int sparksPerBurst = 5;
    [Range(.05f, .5f)] public float sparkLifetime = .18f;
    [Range(1f, 20f)] public float sparkSpeed = 7f;
    [Range(.005f, .08f)] public float sparkSize = .025f;
    /// <summary>
    /// Falls back to chassisCollider in Awake. It is the box whose underside contacts emit sparks
    /// in OnCollisionStay.
    /// </summary>
    public BoxCollider carBodyBoxCollider;

    [Space(20)] [Space(10)] public bool useUI;
    public Text carSpeedText;

    /// <summary>
    /// If left empty, the first BoxCollider in the children is used. It places fallback wheel
    /// positions, is excluded from suspension hits, and receives the zero-friction material.
    /// </summary>
    [SerializeField] private BoxCollider chassisCollider;
    [Header("Pedal Input Bars")]
    [Tooltip("Optional colored UI Image whose height displays throttle input from the bottom upward.")] public Image accelBar;
    [Tooltip("Optional colored UI Image whose height displays applied braking from the bottom upward.")] public Image brakeBar;
    [Tooltip("How quickly the pedal bars follow input changes."), Range(1f, 40f)] public float inputBarResponse = 16f;

    [Header("Gear UI")]
    [Tooltip("Legacy UI Text used to display the current gear.")] public Text gearText;

    [Header("RPM Meter UI")]
    [Tooltip("Drag the parent GameObject that contains all RPM segment UI Images. The script automatically finds every child Image.")] public Transform rpmSegments;
    [Tooltip("RPM percentage at which the entire lit RPM bar turns red and starts blinking."), Range(.5f, 1f)] public float rpmBlinkStartPercent = .9f;
    [Tooltip("How visible an unlit RPM segment remains."), Range(0f, 1f)] public float rpmSegmentOffAlpha = .12f;
    [Tooltip("How fast the RPM segments blink near redline."), Range(1f, 20f)] public float rpmBlinkSpeed = 8f;
    /// <summary>
    /// Indexed by the GearState value, so its eight entries must stay in enum order.
    /// </summary>
    private static readonly string[] GearLabels = { "R", "N", "1", "2", "3", "4", "5", "6" };

    [Header("Race Start Countdown")]
    [Tooltip("Legacy UI Text used for the integrated 3, 2, 1, START countdown.")] public Text countdownText;
    [Tooltip("Optional sound for 3, 2 and 1. Leave empty for no countdown number sound.")] public AudioClip countdownBeepSound;
    [Tooltip("Optional sound for START. Leave empty for no START sound.")] public AudioClip countdownStartSound;
    [Tooltip("AudioSource used for countdown sounds. If empty, the engine AudioSource is used.")] public AudioSource countdownAudioSource;
    [Tooltip("Automatically run the countdown when the scene starts.")] public bool enableRaceStartCountdown = true;
    [Tooltip("Seconds shown for each countdown number."), Range(.25f, 3f)] public float countdownNumberDuration = 1f;
    [Tooltip("Seconds that START remains visible."), Range(.25f, 3f)] public float countdownStartDuration = 1f;
    [Tooltip("Starting scale of each countdown item."), Range(.1f, 1f)] public float countdownStartScale = .65f;
    [Tooltip("Maximum punch scale of the countdown item."), Range(1f, 2f)] public float countdownPunchScale = 1.15f;
    /// <summary>
    /// Stages 0 to 2 show the numbers and stage 3 shows the start label. TickCountdown ends the
    /// countdown once the stage reaches 4.
    /// </summary>
    private static readonly string[] CountdownLabels = { "3", "2", "1", "START!" };

    [Header("SPEEDOMETER DISPLAY")]
    [Range(0.1f, 3f), Tooltip("Only changes the displayed speed. 1 = normal. Lower values show higher speed. Higher values show lower speed. Does NOT affect physics.")]
    public float speedometerScale = 1f;

    [Space(20)] [Header("Engine & Tire Audio")] [Space(10)] public bool useSounds;
    public AudioSource carEngineSound, tireScreechSound;

    [Header("Exhaust Backfire")]
    [Tooltip("Optional one-shot exhaust pop. Assign your own clip here; leave empty to disable backfires.")] public AudioClip exhaustBackfireClip;

    /// <summary>
    /// The -1 values never match a real frame, gear or speed index, so the first backfire, gear
    /// text and speed text always write.
    /// </summary>
    private int _lastBackfireFrame = -1, _lastGearUI = -1, _lastSpeedUI = -1;
    private float _lastHeadLight = -1f, _lastRearLight = -1f;
    [Range(0f, 1f), Tooltip("One-shot level relative to the engine AudioSource volume.")] public float exhaustBackfireVolume = .9f;
    [Min(0f), Tooltip("Throttle-lift backfire only plays above this engine RPM. Downshift pops are not RPM-gated.")] public float exhaustBackfireLiftRPM = 4500f;

    [Space(20)] [Space(10)] public bool useTouchControls;
    public GameObject throttleButton;
    public GameObject reverseButton;
    public GameObject turnRightButton;
    public GameObject turnLeftButton;
    public GameObject handbrakeButton;

    [Header("AI Performance")]
    [Tooltip("Uses cheaper AI-only presentation and rigidbody settings while preserving the full drivetrain, collisions, recovery, sounds, and effects.")] public bool optimizeAIPhysics = true;
    [Tooltip("Update AI wheel meshes and other vehicle presentation every N render frames. 1 preserves full-rate animation; 3 is recommended for very low-end CPUs."), Range(1, 4)] public int aiVisualUpdateInterval = 3;
    [Tooltip("Update AI audio control every N render frames. Audio continues playing between control updates."), Range(1, 4)] public int aiAudioUpdateInterval = 3;
    [Tooltip("Update AI tire particle/trail state every N physics ticks. The drivetrain and collisions remain full-rate."), Range(1, 4)] public int aiEffectUpdateInterval = 4;
    [Tooltip("Reuse the last AI anti-roll contact sample for N physics ticks. Forces are still applied every tick."), Range(1, 4)] public int aiAntiRollUpdateInterval = 3;
    [Tooltip("Rigidbody solver iterations used by AI cars. Lower values reduce close-pack collision cost; player physics is unchanged."), Range(1, 8)] public int aiSolverIterations = 2;
    [Tooltip("Rigidbody velocity solver iterations used by AI cars."), Range(1, 8)] public int aiSolverVelocityIterations = 1;
    [Tooltip("Uses fewer custom tire integration substeps for AI cars. Wheel contact, suspension, collisions, and drivetrain behaviour remain enabled.")] public bool optimizeAIWheelSubsteps = true;
    [Tooltip("Speed threshold in m/s for the AI custom tire substep profile."), Range(0.1f, 40f)] public float aiWheelSubstepSpeedThreshold = 5f;
    [Tooltip("Custom tire integration substeps used below the AI speed threshold."), Range(1, 8)] public int aiWheelSubstepsBelowThreshold = 2;
    [Tooltip("Custom tire integration substeps used above the AI speed threshold."), Range(1, 8)] public int aiWheelSubstepsAboveThreshold = 2;
    [Tooltip("Keep AI cars fully rendered but skip their costly shadow-map pass. Original shadow modes return if AI control is disabled.")] public bool aiDisableRendererShadows = true;
    [Tooltip("AI drive torque cache tolerance. Zero and direction changes always update."), Range(.01f, 10f)] public float aiMotorTorqueWriteEpsilon = 1f;

    [Header("Pentium / Low-End CPU Physics")]
    [Tooltip("Heavy CPU savings that keep the full drivetrain, collisions, gears, sounds, lights, sparks, and effects. Disable only if you need the original uncached native write pattern.")]
    public bool pentiumCpuPhysics = true;
    [Tooltip("Player anti-roll contact is resampled every N physics ticks. Forces still apply every tick from the cached sample."), Range(1, 4)]
    public int pentiumAntiRollUpdateInterval = 2;
    [Tooltip("Player tire particle/trail state is refreshed every N physics ticks."), Range(1, 4)]
    public int pentiumEffectUpdateInterval = 2;
    [Tooltip("Player custom tire integration substeps below the speed threshold. Contact, suspension, and drivetrain stay enabled."), Range(1, 12)]
    public int pentiumWheelSubstepsBelowThreshold = 6;
    [Tooltip("Player custom tire integration substeps above the speed threshold."), Range(1, 12)]
    public int pentiumWheelSubstepsAboveThreshold = 3;
    [Tooltip("Speed threshold in m/s for the player custom tire substep profile."), Range(0.1f, 40f)]
    public float pentiumWheelSubstepSpeedThreshold = 5f;
    [Tooltip("Player drive torque cache tolerance. AI uses aiMotorTorqueWriteEpsilon."), Range(.01f, 10f)]
    public float pentiumMotorTorqueWriteEpsilon = .25f;
    /// <summary>
    /// Used only when TCS is enabled. Once the largest grounded slip passes 0.12, drive torque
    /// shrinks. For example, peak slip 0.37 gives (0.37 - 0.12) × 2 = 0.5, so torque is multiplied
    /// by 1 - 0.45 × 0.5 = 0.775.
    /// </summary>
    [Range(0f, 1f)] public float driveStabilityAssist = .45f;
    [Range(.5f, 1.5f)] public float steeringResponseMultiplier = .9f;

    [Header("Driver Aids")]
    [Tooltip("Limits drive torque when the driven tires spin. Disable this for unrestricted wheelspin.")] public bool enableTCS = true;
    [Tooltip("TCS begins reducing drive torque above this longitudinal slip ratio."), Range(0.02f, 0.75f)] public float tcsSlipThreshold = 0.16f;
    [Tooltip("Maximum reduction applied to drive torque while TCS is intervening."), Range(0f, 1f)] public float tcsStrength = 0.85f;
    [Tooltip("Modulates service-brake torque when a wheel is approaching lock-up. Disable this for unrestricted braking.")] public bool enableABS = true;
    [Tooltip("ABS begins releasing brake torque above this negative longitudinal slip ratio."), Range(0.02f, 0.75f)] public float absSlipThreshold = 0.18f;
    [Tooltip("Maximum service-brake reduction applied while ABS is intervening."), Range(0f, 1f)] public float absStrength = 0.9f;

    [Header("GT7-Inspired Vehicle Dynamics")]
    [Tooltip("Overall tire grip. Lower values allow more natural slip instead of an on-rails feel."), Range(0.6f, 1.4f)] public float tireGripMultiplier = 1f;
    [Tooltip("Extra lateral slip allowed before the tire reaches peak lateral force."), Range(0.5f, 1.5f)] public float lateralSlipMultiplier = 1.05f;
    /// <summary>
    /// Downforce grows with speed squared and is applied only while at least one wheel touches
    /// ground. At 200 km/h it is four times this value. A quarter of it also raises each wheel's
    /// maximum suspension load.
    /// </summary>
    [Tooltip("Aerodynamic downforce strength in Newtons at 100 km/h, distributed over the four wheels."), Range(0f, 6000f)] public float downforceAt100Kmh = 900f;
    /// <summary>
    /// Drag force is velocity times this value times speed. At 30 m/s and 0.22, it is 0.22 × 30 ×
    /// 30 = 198 N against the motion.
    /// </summary>
    [Tooltip("Adds aerodynamic drag at high speed. This helps the car naturally approach its top speed."), Range(0f, 1f)] public float aerodynamicDrag = .22f;
    /// <summary>
    /// The rear brakes get (1 - bias) / bias of the front torque. At 0.68, that is 0.32 / 0.68 ≈
    /// 0.47 of the front braking.
    /// </summary>
    [Tooltip("How strongly braking is biased toward the front axle."), Range(0.5f, 0.8f)] public float frontBrakeBias = .68f;
    [Tooltip("Maximum forward speed limiter strength. 1 is a firm limiter, 0 is disabled."), Range(0f, 1f)] public float speedLimiterStrength = 1f;
    /// <summary>
    /// A fraction of the active speed limit, not an absolute speed. With an 82 km/h gear limit and
    /// 0.96, torque fading starts at about 78.7 km/h.
    /// </summary>
    [Tooltip("Speed in km/h before the limiter starts smoothly reducing engine torque."), Range(0.5f, 0.99f)] public float speedLimiterStartPercent = .96f;
    [Tooltip("How much extra yaw damping is applied at high speed. Keeps the car stable without making it feel locked to the road."), Range(0f, 2f)] public float highSpeedYawDamping = .35f;
    [Tooltip("How much lateral velocity is naturally damped. Keep below 1 for believable slip."), Range(0f, 1f)] public float lateralStabilityAssist = .18f;

    [Header("Realistic Upgrades")]
    [Tooltip("When enabled, the controller uses the full drivetrain/gearbox simulation.")] public bool useRealisticDrivetrain = true;
    [Tooltip("Auto transmission keeps shifting through the forward gears for you.")] public bool useAutoTransmission = true;
    [Tooltip("Engine idle speed in RPM. The engine will never fall below this value while running.")] public float engineIdleRPM = 900f;
    [Tooltip("Engine redline in RPM. This is the top end used by the shifting logic.")] public float engineRedlineRPM = 7000f;
    [Tooltip("Hard cap for the simulated engine RPM. Keep this slightly above redline.")] public float engineMaxRPM = 7200f;
    [Tooltip("Final drive ratio / differential ratio. Higher = more wheel torque but less top speed.")] public float finalDriveRatio = 3.42f;
    [Tooltip("Reverse gear ratio.")] public float reverseGearRatio = 3.1f;
    [Tooltip("Forward gear ratios from 1st gear to 6th gear.")] public float firstGearRatio = 3.2f;
    public float secondGearRatio = 2.1f, thirdGearRatio = 1.52f, fourthGearRatio = 1.2f, fifthGearRatio = 1.0f, sixthGearRatio = .82f;

    [Header("Per-Gear Torque & Top Speed")]
    [Tooltip("Enables per-gear performance. When a manual override is OFF, that value is calculated automatically from the existing gear ratio. When ON, the Inspector value takes precedence.")]
    public bool usePerGearPerformanceOverrides = true;
    [Range(0f, 2000f)] public float firstGearTorque = 850f;
    [Range(1f, 500f)] public float firstGearTopSpeed = 80f;
    [Tooltip("OFF = torque follows the existing gear ratio automatically. ON = use firstGearTorque independently of top speed.")]
    public bool firstGearTorqueOverride = false;
    [Tooltip("OFF = top speed follows firstGearRatio and redline automatically. ON = use firstGearTopSpeed.")]
    public bool firstGearTopSpeedOverride = false;

    [Range(0f, 2000f)] public float secondGearTorque = 650f;
    [Range(1f, 500f)] public float secondGearTopSpeed = 120f;
    public bool secondGearTorqueOverride = false;
    public bool secondGearTopSpeedOverride = false;

    [Range(0f, 2000f)] public float thirdGearTorque = 520f;
    [Range(1f, 500f)] public float thirdGearTopSpeed = 155f;
    public bool thirdGearTorqueOverride = false;
    public bool thirdGearTopSpeedOverride = false;

    [Range(0f, 2000f)] public float fourthGearTorque = 430f;
    [Range(1f, 500f)] public float fourthGearTopSpeed = 195f;
    public bool fourthGearTorqueOverride = false;
    public bool fourthGearTopSpeedOverride = false;

    [Range(0f, 2000f)] public float fifthGearTorque = 360f;
    [Range(1f, 500f)] public float fifthGearTopSpeed = 235f;
    public bool fifthGearTorqueOverride = false;
    public bool fifthGearTopSpeedOverride = false;

    [Range(0f, 2000f)] public float sixthGearTorque = 310f;
    [Range(1f, 500f)] public float sixthGearTopSpeed = 300f;
    public bool sixthGearTorqueOverride = false;
    public bool sixthGearTopSpeedOverride = false;
    [Tooltip("How quickly the engine RPM reacts to driveline changes."), Range(1f, 30f)] public float rpmResponseSpeed = 12f;
    [Tooltip("If the RPM reaches this fraction of redline, the gearbox upshifts."), Range(.5f, .99f)] public float upshiftRPMPercent = .9f;
    [Tooltip("If the RPM drops below this value in a forward gear, the gearbox downshifts.")] public float downshiftRPM = 3200f;
    [Tooltip("Extra RPM gap below the downshift point. This prevents rapid up/down gear hunting."), Range(0f, 1000f)] public float downshiftHysteresisRPM = 150f;
    [Tooltip("Prevents a second automatic shift from being requested immediately after a shift completes."), Range(0f, .5f)] public float shiftCooldown = .12f;
    [Tooltip("Time spent in the shift state. During this time engine torque drops to simulate clutch disengagement."), Range(.05f, 1f)] public float shiftDelay = .25f;
    [Tooltip("How much torque remains during a shift. Lower values create a softer clutch-cut feel."), Range(0f, 1f)] public float shiftTorqueMultiplier = .15f;
    /// <summary>
    /// X is the engine RPM mapped from idle (0) to redline (1). Negative curve values are clamped
    /// to 0 when the curve is evaluated.
    /// </summary>
    [Tooltip("A powerband curve used to shape engine torque. X = normalized RPM, Y = torque multiplier.")] public AnimationCurve motorTorqueCurve = new AnimationCurve(new Keyframe(0f, .45f), new Keyframe(.25f, .8f), new Keyframe(.55f, 1f), new Keyframe(.85f, .92f), new Keyframe(1f, .65f));
    [Tooltip("Extra torque shaping multiplier applied after the torque curve."), Range(.5f, 2f)] public float torqueOutputMultiplier = 1f;

    [Tooltip("Steering angle available at very low speeds."), Range(5f, 45f)] public float lowSpeedSteeringAngle = 27f;
    [Tooltip("Minimum steering angle when the car is moving quickly."), Range(2f, 30f)] public float highSpeedSteeringAngle = 10f;
    [Tooltip("Speed (km/h) at which the steering begins reducing.")] public float steeringFadeStartSpeed = 35f;
    [Tooltip("Speed (km/h) at which the steering reaches the high-speed limit.")] public float steeringFadeEndSpeed = 120f;
    [Tooltip("Ackermann steering strength. 0 = no Ackermann, 1 = strong geometric separation."), Range(0f, 1f)] public float ackermannStrength = .25f;
    [Tooltip("Front anti-roll bar strength.")] public float frontAntiRollBar = 1500f;
    [Tooltip("Rear anti-roll bar strength.")] public float rearAntiRollBar = 1200f;
    [Tooltip("Extra global grip multiplier for the driven wheels under load."), Range(.8f, 1.5f)] public float gripUnderLoadMultiplier = 1f;
    [Tooltip("The RPM point where the audio begins to sound aggressive.")] public float audioAggressionStartRPM = 3500f;
    [Tooltip("The RPM point where the audio reaches its maximum pitch response.")] public float audioAggressionEndRPM = 7000f;
    [Tooltip("Base engine pitch offset applied to the initial source pitch."), Range(.5f, 2f)] public float enginePitchMultiplier = 1f;
    [Tooltip("Base engine volume when the throttle is idle."), Range(0f, 1f)] public float idleEngineVolume = 0.25f;
    [Tooltip("How much throttle increases engine loudness."), Range(0f, 1f)] public float throttleVolumeBoost = 0.45f;
    [Tooltip("How strongly RPM affects engine loudness."), Range(0f, 1f)] public float rpmVolumeBoost = 0.35f;
    [Tooltip("Pitch smoothing to prevent harsh audio jumps."), Range(.01f, 50f)] public float audioSmoothing = 10f;

    [Tooltip("When steering speed is reduced by high vehicle velocity, this factor controls how sharply it tapers."), Range(0.5f, 2f)]
    public float steeringSpeedDropoff = 1f;

    /// <summary>
    /// The full velocity magnitude in km/h, including reverse and sideways motion. It is written
    /// every physics tick.
    /// </summary>
    [HideInInspector] public float carSpeed;
    [HideInInspector] public bool isDrifting, isTractionLocked;
    [HideInInspector] public GearState currentGear = GearState.Neutral;

    [Tooltip("How quickly the RPM limiter cycles when the engine is at redline."), Range(4f, 30f)] public float rpmLimiterCyclesPerSecond = 10f;
    [Tooltip("Limiter dip expressed as RPM-bar segments. 1 = one segment on a 100-segment bar."), Range(0.25f, 3f)] public float rpmLimiterDipSegments = 1f;

    /// <summary>
    /// Three number stages plus the start stage. With the default durations this is 1 × 3 + 1 = 4
    /// seconds.
    /// </summary>
    public float RaceStartCountdownDuration => Mathf.Max(0f, countdownNumberDuration) * 3f + Mathf.Max(0f, countdownStartDuration);

    /// <summary>
    /// Converts rad/s to RPM, since 60 / (2π) ≈ 9.5493.
    /// </summary>
    private const float RadiansToRPM = 9.549296f;
    /// <summary>
    /// A static counter shared by all instances. Each car takes the next value masked to 0–1023 as
    /// its _phase, so throttled AI updates fall on different frames.
    /// </summary>
    private static int _instanceCounter;
    /// <summary>
    /// Holds up to eight suspension hits. A cast that fills the buffer is treated as inconclusive
    /// by SampleSuspension.
    /// </summary>
    private readonly RaycastHit[] _hitBuffer = new RaycastHit[8];
    private readonly Wheel[] _wheels = new Wheel[4];
    /// <summary>
    /// All three arrays are indexed by GearState and filled by CacheGears. The neutral ratio is 0,
    /// so wheel-derived engine RPM in neutral is 0.
    /// </summary>
    private readonly float[] _ratios = new float[8], _gearTorques = new float[8], _gearLimits = new float[8];
    [Header("AI Control")] public bool aiControlled;
    private Transform _body, _root, _sparkBoxTransform, _countdownTransform;
    private Rigidbody _rb;
    private float _mass, _inverseMass, _wheelbase, _track, _averageRadius;
    private float _steer, _steerRequest, _throttle, _driveRequest, _pedal, _brake;
    private float _latestForward, _latestReverse, _driftBlend, _speed, _forwardSpeed;
    private float _motor, _engineRPM, _displayRPM, _shiftTimer, _shiftCooldownTimer, _limiterPhase;
    private float _frontBar, _rearBar, _uiTimer, _sparkTimer, _visualElapsed, _audioElapsed;
    private float _oldThrottle, _initialPitch, _initialVolume, _audioPitch, _audioVolume;
    /// <summary>
    /// _raceLocked pins the body during the countdown. _shifting marks the clutch-cut window.
    /// _limiting marks the redline limiter. The two diagnostic flags make each log sample fire only
    /// once.
    /// </summary>
    private bool _ready, _handbrake, _shifting, _limiting, _touchReady, _raceLocked, _countdownRunning, _countdownWasKinematic, _motionDiagnosticLogged, _motionSteadyDiagnosticLogged;
    private float _motionDiagnosticElapsed, _countdownElapsed;
    private bool[] _touch = new bool[5];
    private EventTrigger[] _touchTriggers = new EventTrigger[5];
    private EventTrigger.Entry[] _touchEntries = new EventTrigger.Entry[10];
    private bool _aiProfile, _shadowsOff;
    private bool _brakeLights, _effectsInitialized, _leftSmoke, _rightSmoke, _leftTrail, _rightTrail;
    private int _tick, _phase, _countdownStage, _appliedSolver, _appliedVelocitySolver, _oldSolver, _oldVelocitySolver;
    private GearState _targetGear = GearState.Neutral;
    private Vector3 _up, _forward, _right, _velocity, _lockPosition, _gravity;
    private Quaternion _lockRotation;
    private RigidbodyInterpolation _oldInterpolation;
    private CollisionDetectionMode _oldCollisionMode;
    private Light[] _headLights, _rearLights;
    private Renderer[] _headRenderers, _rearRenderers, _vehicleRenderers;
    private bool[] _headEmissive, _rearEmissive;
    private UnityEngine.Rendering.ShadowCastingMode[] _shadowModes;
    private MaterialPropertyBlock _emissionBlock;
    private static readonly int EmissionID = Shader.PropertyToID("_EmissionColor");
    private Transform _steeringPivot;
    private Vector3 _steeringWheelAxisLocal;
    private Quaternion _steeringBind, _steeringMeshBind;
    private float _visualSteeringWheel;
    private ParticleSystem _sparks;
    private ParticleSystem.EmitParams _sparkEmission;
    private RectTransform _accelRect, _brakeRect;
    private float _accelHeight, _brakeHeight, _accelFill, _brakeFill;
    private Image[] _rpmImages;
    private Color[] _rpmColors;
    private int _rpmCount, _rpmChildren;
    private static string[] _speedStrings;
    private PhysicsMaterial _slipMaterial, _oldChassisMaterial, _oldSparkBoxMaterial;
    private Color _lastHeadColor, _lastRearColor;
    private bool _lightsInitialized;
    private Transform _steeringParent;
    private Vector3 _steeringLocalPosition;
    private Material _sparkMaterial;

    /// <summary>
    /// Setup order matters. Rigidbody settings are saved first so the AI profile and OnDisable can
    /// restore them. CacheWheels must run before CacheGears, which reads _averageRadius.
    /// SetupPresentation must fill the renderer and shadow arrays before ApplyPerformanceProfile
    /// reads them.
    /// </summary>
    private void Awake()
    {
        _body = transform;
        _root = _body.root;
        _rb = GetComponent<Rigidbody>();
        // Without a Rigidbody the component disables itself before _ready is set, so Update,
        // FixedUpdate, OnValidate and OnDisable all return at once.
        if (!_rb)
        {
            Debug.LogError("This controller requires a Rigidbody on the same GameObject.", this);
            enabled = false;
            return;
        }
        if (!chassisCollider) chassisCollider = GetComponentInChildren<BoxCollider>();
        if (!carBodyBoxCollider) carBodyBoxCollider = chassisCollider;
        if (carBodyBoxCollider) _sparkBoxTransform = carBodyBoxCollider.transform;
        _rb.centerOfMass = bodyMassCenter;
        // The mass is floored at 1 kg so the inverse mass and the weight-based suspension tuning
        // stay finite.
        _mass = Mathf.Max(1f, _rb.mass);
        _inverseMass = 1f / _mass;
        _gravity = Physics.gravity;
        _oldSolver = _rb.solverIterations;
        _oldVelocitySolver = _rb.solverVelocityIterations;
        _oldInterpolation = _rb.interpolation;
        _oldCollisionMode = _rb.collisionDetectionMode;
        // The phase offsets this car in Due. For example, instance 5 with an interval of 3 updates
        // on frames where (frame + 5) is divisible by 3.
        _phase = ++_instanceCounter & 1023;
        // This is a scene-wide physics setting, so it applies to every collision callback.
        // OnCollisionStay reads its Collision only within the call.
        Physics.reuseCollisionCallbacks = true;
        CacheWheels();
        CacheGears();
        SetupPresentation();
        SetupTouchControls();
        // The engine starts at idle, floored at 1 RPM, so the first RPM interpolation starts from
        // a positive value.
        _engineRPM = _displayRPM = Mathf.Max(1f, engineIdleRPM);
        _targetGear = currentGear;
        _ready = true;
        ApplyPerformanceProfile();
    }

    /// <summary>
    /// Start runs after every Awake, so the countdown lock captures the body pose after setup. When
    /// the countdown is disabled, its text is hidden at once.
    /// </summary>
    private void Start()
    {
        if (!_ready) return;
        if (enableRaceStartCountdown)
        {
            SetRaceStartLocked(true);
            _countdownRunning = true;
            _countdownStage = 0;
            _countdownElapsed = 0f;
            ShowCountdownStage();
        }
        else if (countdownText) countdownText.gameObject.SetActive(false);
        GearUI();
        CarSpeedUI();
    }

    private void CacheWheels()
    {
        // With no chassis collider, fallback wheel positions are placed around the body origin
        // inside an assumed 1.8 × 1.1 × 4 box.
        Vector3 center = chassisCollider ? _body.InverseTransformPoint(chassisCollider.bounds.center) : Vector3.zero;
        Vector3 size = chassisCollider ? chassisCollider.bounds.size : new Vector3(1.8f, 1.1f, 4f);
        GameObject[] meshes = { frontLeftMesh, frontRightMesh, rearLeftMesh, rearRightMesh };
        for (int i = 0; i < 4; i++)
        {
            Wheel w = new Wheel
            {
                mesh = meshes[i] ? meshes[i].transform : null
            };
            // A missing mesh gets a position from the collider box. Even indices go to -x and the
            // first two to +z. With the default box that is x ±0.81, y -0.44, z ±1.28 around the
            // centre.
            w.restLocal = w.mesh ? _body.InverseTransformPoint(w.mesh.position) : center + new Vector3((i % 2 == 0 ? -1f : 1f) * size.x * .45f, -size.y * .4f, (i < 2 ? 1f : -1f) * size.z * .32f);
            // Stores the mesh rotation relative to the body. AnimateWheelMeshes reapplies it after
            // steer and spin, so the authored orientation of the mesh is kept.
            w.bindRotation = w.mesh ? Quaternion.Inverse(_body.rotation) * w.mesh.rotation : Quaternion.identity;
            w.radius = MeasureRadius(w.mesh);
            w.inverseRadius = 1f / w.radius;
            // Tire mass is 1.2% of the car mass, clamped to 8–35 kg. A 1200 kg car gives 14.4 kg,
            // and with a 0.34 m radius the disc inertia is 0.5 × 14.4 × 0.34² ≈ 0.83 kg·m².
            float tireMass = Mathf.Clamp(_mass * .012f, 8f, 35f);
            w.inertia = .5f * tireMass * w.radius * w.radius;
            w.inverseInertia = 1f / w.inertia;
            w.normal = _body.up;
            _wheels[i] = w;
            // Each wheel adds a quarter of its radius, so after the loop this is the mean radius
            // used by CacheGears for top speeds.
            _averageRadius += w.radius * .25f;
        }
        Vector3 front = (_wheels[0].restLocal + _wheels[1].restLocal) * .5f;
        Vector3 rear = (_wheels[2].restLocal + _wheels[3].restLocal) * .5f;
        // The body scale turns local offsets into world metres, so wheelbase and track are in real
        // units for the steering geometry.
        float scaleForward = _body.TransformVector(Vector3.forward).magnitude;
        float scaleRight = _body.TransformVector(Vector3.right).magnitude;
        _wheelbase = Mathf.Max(.5f, Mathf.Abs(front.z - rear.z) * scaleForward);
        _track = Mathf.Max(.5f, Mathf.Abs(_wheels[1].restLocal.x - _wheels[0].restLocal.x) * scaleRight);
        // The centre of mass's position between the axles gives the front axle's share of the
        // weight, clamped to 0.2–0.8. With axles at z ±1.3 and the centre at z 0.26, the share is
        // 1.56 / 2.6 = 0.6.
        float frontShare = Mathf.Clamp((bodyMassCenter.z - rear.z) / Mathf.Max(.1f, front.z - rear.z), .2f, .8f);
        float left = (_wheels[0].restLocal.x + _wheels[2].restLocal.x) * .5f;
        float right = (_wheels[1].restLocal.x + _wheels[3].restLocal.x) * .5f;
        // Odd-index (right) wheels take this share and even-index wheels take 1 minus it, as the
        // next loop applies it. A centre of mass shifted toward +x therefore loads the odd wheels
        // more.
        float leftShare = Mathf.Clamp((bodyMassCenter.x - left) / Mathf.Max(.1f, right - left), .2f, .8f);
        float gravity = Mathf.Max(.1f, _gravity.magnitude);
        for (int i = 0; i < 4; i++)
        {
            Wheel w = _wheels[i];
            float weight = _mass * (i < 2 ? frontShare : 1f - frontShare) * (i % 2 == 0 ? 1f - leftShare : leftShare);
            // Travel scales with radius and weakly with mass, clamped to 0.12–0.38 m. A 1200 kg
            // car with 0.34 m wheels gets 0.221 m, of which 45% (0.0995 m) is droop and the rest
            // is bump.
            w.travel = Mathf.Clamp(w.radius * .65f * Mathf.Pow(_mass / 1200f, .12f), .12f, .38f);
            w.droop = w.travel * .45f;
            w.bump = w.travel - w.droop;
            w.inverseTravel = 1f / w.travel;
            w.restLoad = weight * gravity;
            // Spring rate times droop equals the static load, so the car settles at extension 0,
            // which is the authored wheel position. For 300 kg on one wheel, that is 2943 N /
            // 0.0995 m ≈ 29,600 N/m.
            w.spring = w.restLoad / w.droop;
            // Critical damping is 2√(k·m), so the factor 1.7 sets the damper at 0.85 of critical
            // for the mass carried by this wheel.
            w.damper = 1.7f * Mathf.Sqrt(w.spring * weight);
            _wheels[i] = w;
        }
    }

    /// <summary>
    /// Returns a radius from the wheel's geometry. Mesh-bound corners are measured in the body's
    /// rotation frame relative to the wheel pivot, and half the larger of the height and length
    /// spans is used; width is ignored. The result falls back to 0.34 m when nothing is found or
    /// the value is not finite or is 0.02 m or smaller. Otherwise it is clamped to 0.05–2 m.
    /// </summary>
    private float MeasureRadius(Transform mesh)
    {
        if (!mesh) return .34f;
        MeshFilter[] filters = mesh.GetComponentsInChildren<MeshFilter>(true);
        float minY = float.PositiveInfinity, maxY = float.NegativeInfinity, minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
        Quaternion inverseBodyRotation = Quaternion.Inverse(_body.rotation);
        bool found = false;
        for (int i = 0; i < filters.Length; i++)
        {
            if (!filters[i].sharedMesh) continue;
            Bounds b = filters[i].sharedMesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                // The three low bits of c choose the sign on each axis, so c from 0 to 7 visits
                // all eight corners of the local bounds.
                Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                Vector3 relative = inverseBodyRotation * (filters[i].transform.TransformPoint(local) - mesh.position);
                minY = Mathf.Min(minY, relative.y); maxY = Mathf.Max(maxY, relative.y); minZ = Mathf.Min(minZ, relative.z); maxZ = Mathf.Max(maxZ, relative.z); found = true;
            }
        }
        if (!found)
        {
            // This runs only when no mesh filter has a mesh. It uses renderer bounds, which are
            // already world-space boxes, so the corners skip the TransformPoint step.
            Renderer[] renderers = mesh.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Bounds b = renderers[i].bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 world = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 relative = inverseBodyRotation * (world - mesh.position);
                    minY = Mathf.Min(minY, relative.y); maxY = Mathf.Max(maxY, relative.y); minZ = Mathf.Min(minZ, relative.z); maxZ = Mathf.Max(maxZ, relative.z); found = true;
                }
            }
        }
        // The larger of the height and length spans is taken, so a tire that is taller than it is
        // long still measures by its height.
        float radius = found ? .5f * Mathf.Max(maxY - minY, maxZ - minZ) : .34f;
        return Finite(radius) && radius > .02f ? Mathf.Clamp(radius, .05f, 2f) : .34f;
    }

    /// <summary>
    /// Input, countdown, speed text, pedal bars and lights update every frame. Wheel meshes,
    /// steering wheel, gear text and RPM bar share one gate, and audio has another. For optimized
    /// AI both gates open only on Due frames. The elapsed time since the last run is passed in, so
    /// the smoothing still follows real time.
    /// </summary>
    private void Update()
    {
        if (!_ready) return;
        float dt = Mathf.Max(0f, Time.deltaTime);
        // AI cars skip the keyboard and touch reading, so values set by SetAIInputs are not
        // overwritten.
        if (!aiControlled) ReadPlayerInputs();
        TickCountdown(dt);
        _visualElapsed += dt;
        _audioElapsed += dt;
        if (!aiControlled || !optimizeAIPhysics || Due(aiVisualUpdateInterval))
        {
            AnimateWheelMeshes(_visualElapsed);
            UpdateSteeringWheelVisual(_visualElapsed);
            GearUI();
            UpdateRPMSegments();
            _visualElapsed = 0f;
        }
        if (!aiControlled || !optimizeAIPhysics || Due(aiAudioUpdateInterval))
        {
            CarSounds();
            _audioElapsed = 0f;
        }
        // The speed text refreshes at most ten times per second. CarSpeedUI also skips the write
        // when the rounded value is unchanged.
        _uiTimer -= dt;
        if (_uiTimer <= 0f)
        {
            _uiTimer = .1f;
            CarSpeedUI();
        }
        UpdateInputBars(dt);
        UpdateLights();
    }

    /// <summary>
    /// Per-tick order matters. Frame values and steering come first, then the transmission, which
    /// sets the gear used by the drive torque. Then comes the suspension for every wheel,
    /// anti-roll, drive torque, tire integration and aerodynamics. The race lock and kinematic
    /// cases return before any wheel force is applied.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_ready || Time.fixedDeltaTime <= 0f) return;
        float dt = Time.fixedDeltaTime;
        _tick++;
        _motionDiagnosticElapsed += dt;
        _sparkTimer = Mathf.Max(0f, _sparkTimer - dt);
        // This runs every tick so that changing aiControlled or optimizeAIPhysics takes effect at
        // once. The method only writes Rigidbody settings when the profile or a value changes.
        ApplyPerformanceProfile();
        _up = _body.up; _forward = _body.forward; _right = _body.right;
        // Without gravity on the body, the tire model must not predict gravity's pull, or a parked
        // car would feel a phantom slope force.
        _gravity = _rb.useGravity ? Physics.gravity : Vector3.zero;
        _velocity = BodyVelocity();
        _speed = _velocity.magnitude;
        _forwardSpeed = Vector3.Dot(_velocity, _forward);
        carSpeed = _speed * 3.6f;
        // Throttle ramps at 2 per second, so a full press reaches 1 after 0.5 s. The engine
        // torque, engine braking and audio all use this ramped value, not the raw pedal.
        _throttle = Mathf.MoveTowards(_throttle, _pedal, dt * 2f);
        // The drift blend rises over 0.5 s while the handbrake is held and falls over 1.5 s after
        // release, so rear grip comes back gradually.
        _driftBlend = Mathf.MoveTowards(_driftBlend, _handbrake ? 1f : 0f, dt * (_handbrake ? 2f : .666667f));
        isTractionLocked = _handbrake;
        UpdateSteering(dt);
        CheckBackfire();
        UpdateTransmission(dt);
        // The transmission runs before this, so the engine still revs with the throttle while the
        // car is pinned to the pose saved when it was locked. Wheel spin is zeroed and wheels are
        // marked airborne, so nothing carries over when the lock is released.
        if (_raceLocked)
        {
            _rb.position = _lockPosition;
            _rb.rotation = _lockRotation;
            if (!_rb.isKinematic) { SetBodyVelocity(Vector3.zero); _rb.angularVelocity = Vector3.zero; }
            for (int i = 0; i < 4; i++) { _wheels[i].omega = 0f; _wheels[i].grounded = false; }
            isDrifting = false;
            DriftCarPS();
            // ComputeDriveTorque is also called here, and while the body is kinematic, only for
            // the log. The call still updates the cached torque value.
            TryLogVehicleMotionDiagnostic("race-locked", -1, ComputeDriveTorque());
            return;
        }
        if (_rb.isKinematic)
        {
            TryLogVehicleMotionDiagnostic("kinematic", -1, ComputeDriveTorque());
            return;
        }

        int contacts = 0;
        for (int i = 0; i < 4; i++)
        {
            SampleSuspension(ref _wheels[i], dt);
            if (_wheels[i].grounded) ++contacts;
        }
        ApplyAntiRoll();
        float driveTorque = ComputeDriveTorque();
        // The tick is split into equal tire substeps. With 4 substeps at 0.02 s, each step is
        // 0.005 s.
        int solverSubsteps = SolverSubsteps();
        float step = dt / solverSubsteps;
        bool drifting = false;
        for (int i = 0; i < 4; i++)
        {
            SimulateTire(ref _wheels[i], i, driveTorque, step, solverSubsteps, dt);
            // A grounded wheel counts as drifting when its slip angle exceeds 0.13 rad (about
            // 7.4°) or its slip ratio exceeds 0.2 while the car moves faster than 1 m/s.
            if (_wheels[i].grounded && (Mathf.Abs(_wheels[i].angle) > .13f || Mathf.Abs(_wheels[i].slip) > .2f) && _speed > 1f) drifting = true;
        }
        isDrifting = drifting;
        ApplyAerodynamics(contacts);
        TryLogVehicleMotionDiagnostic("simulated", contacts, driveTorque);
        // The player uses the low-end interval when pentiumCpuPhysics is on, optimized AI uses its
        // own interval, and otherwise effects refresh every tick.
        int effectInterval = aiControlled && optimizeAIPhysics ? aiEffectUpdateInterval : pentiumCpuPhysics ? pentiumEffectUpdateInterval : 1;
        if (_tick % Mathf.Max(1, effectInterval) == 0) DriftCarPS();
    }

    /// <summary>
    /// Logs at most two lines per component: the first tick with at least 0.15 pedal, and the first
    /// tick after 8 s of accumulated physics time. The timer keeps running while race-locked or
    /// kinematic.
    /// </summary>
    private void TryLogVehicleMotionDiagnostic(string phase, int contacts, float driveTorque)
    {
        if (!_motionDiagnosticLogged && _pedal >= .15f)
        {
            _motionDiagnosticLogged = true;
            WriteVehicleMotionDiagnostic("first-throttle", phase, contacts, driveTorque);
        }
        if (!_motionSteadyDiagnosticLogged && _motionDiagnosticElapsed >= 8f)
        {
            _motionSteadyDiagnosticLogged = true;
            WriteVehicleMotionDiagnostic("steady-8s", phase, contacts, driveTorque);
        }
    }

    private void WriteVehicleMotionDiagnostic(string sample, string phase, int contacts, float driveTorque)
    {
        Debug.Log(string.Format("[CAR MOTION DIAG] sample={0} car={1} ai={2} phase={3} raceLocked={4} isKinematic={5} countdownRunning={6} countdownStage={7} timeScale={8:F2} pedal={9:F2} throttle={10:F2} driveRequest={11:F2} gear={12} torque={13:F1} speed={14:F2} contacts={15} wheels=FL[{16}] FR[{17}] RL[{18}] RR[{19}]", sample, name, aiControlled, phase, _raceLocked, _rb.isKinematic, _countdownRunning, _countdownStage, Time.timeScale, _pedal, _throttle, _driveRequest, currentGear, driveTorque, _speed, contacts, FormatMotionWheel(_wheels[0]), FormatMotionWheel(_wheels[1]), FormatMotionWheel(_wheels[2]), FormatMotionWheel(_wheels[3])), this);
    }

    /// <summary>
    /// Receives a copy of the struct, so formatting can never change the wheel's state.
    /// </summary>
    private static string FormatMotionWheel(Wheel wheel)
    {
        string surface = wheel.surface ? wheel.surface.name : "none";
        return string.Format("grounded={0},load={1:F1},extension={2:F2},omega={3:F1},fx={4:F1},fy={5:F1},surface={6}", wheel.grounded, wheel.load, wheel.extension, wheel.omega, wheel.forceX, wheel.forceY, surface);
    }

    private bool ValidSurface(Collider c)
    {
        // Excludes the car's own colliders. Otherwise the suspension cast would land on its own
        // body. Ground under the same scene root as the car still counts.
        if (!c || c == chassisCollider || c.attachedRigidbody == _rb) return false;
        return !c.transform.IsChildOf(_body);
    }

    /// <summary>
    /// Finds the ground under one wheel and turns it into load, compression speed and contact axes.
    /// The sphere starts upperLimit above the rest point and sweeps down to droop below it. A hit
    /// distance of exactly upperLimit means extension 0. Hits are accepted from bump plus half a
    /// radius above rest down to droop below rest.
    /// </summary>
    private void SampleSuspension(ref Wheel w, float dt)
    {
        Vector3 origin = _body.TransformPoint(w.restLocal);
        bool grounded = false;
        RaycastHit hit = default;
        // The start point sits a full radius plus 2 cm above the bump limit, so a wheel pushed to
        // full bump still starts its cast outside the surface it rests on.
        float upperLimit = w.bump + w.radius + .02f, rawExtension = w.droop;
        bool found = false;
        for (int attempt = 0; attempt < 3 && !found; attempt++)
        {
            float castDistance = upperLimit + w.droop;
            // Trigger colliders are ignored, and only the default raycast layers are queried.
            int count = Physics.SphereCastNonAlloc(origin + _up * upperLimit, w.radius, -_up, _hitBuffer, castDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit. The search then stops, and the wheel
            // is treated as airborne for this tick.
            if (count == _hitBuffer.Length) break;
            float best = float.PositiveInfinity;
            for (int h = 0; h < count; h++)
            {
                RaycastHit candidate = _hitBuffer[h];
                // Hits at distance zero overlap the start sphere and carry no useful distance.
                // Normals with an up component below 0.35 (steeper than about 69.5°) are walls,
                // not ground.
                if (!ValidSurface(candidate.collider) || candidate.distance <= .0001f || Vector3.Dot(candidate.normal, _up) < .35f || !Finite(candidate.distance)) continue;
                float candidateExtension = candidate.distance - upperLimit;
                // The nearest accepted hit wins. Candidates above the bump window or below the
                // droop window are skipped, so distant ground does not count as contact.
                if (candidateExtension < -w.bump - w.radius * .5f || candidateExtension > w.droop + .001f || candidate.distance >= best) continue;
                best = candidate.distance; hit = candidate; rawExtension = candidateExtension; grounded = true;
            }
            found = grounded;
            // On a miss, the start point rises by two radii plus travel while the acceptance
            // window stays the same. This lets a wheel sunk into geometry find the surface from
            // above, for up to three casts.
            if (!found) upperLimit += w.radius * 2f + w.travel;
        }
        w.grounded = grounded;
        if (!grounded)
        {
            // An airborne wheel has no load or slip and hangs at full droop. Clearing hadContact
            // makes the next contact count as a new one.
            w.hadContact = false; w.surface = null; w.groundBody = null; w.extension = w.droop; w.load = 0f; w.compressionVelocity = 0f; w.slip = 0f; w.angle = 0f;
            return;
        }

        // Contact counts as carried over only when it continues on the same collider. Then the
        // normal is smoothed and the compression speed comes from the change in extension. On new
        // contact the body's approach speed along the normal is used instead.
        bool carried = w.hadContact && w.surface == hit.collider;
        Vector3 newNormal = hit.normal.normalized;
        // Normals are blended only when they differ by less than about 37° (dot above 0.8). At 50
        // Hz the blend covers 1 - e^-0.8 ≈ 55% of the gap per tick, and sharp edges snap at once.
        if (carried && Vector3.Dot(w.normal, newNormal) > .8f)
            newNormal = Vector3.Lerp(w.normal, newNormal, 1f - Mathf.Exp(-40f * dt)).normalized;
        w.surface = hit.collider;
        w.groundBody = hit.rigidbody;
        w.point = hit.point;
        w.normal = newNormal;
        // A moving ground rigidbody contributes its point velocity, so suspension and tire slip
        // are measured relative to a moving platform.
        w.groundVelocity = w.groundBody ? w.groundBody.GetPointVelocity(w.point) : Vector3.zero;

        float relativeNormal = Vector3.Dot(_rb.GetPointVelocity(w.point) - w.groundVelocity, newNormal);
        float compressionVelocity = carried ? (w.previousExtension - rawExtension) / dt : -relativeNormal;
        // Compression speed is clamped to ±6 m/s, then low-pass filtered at 35/s, so a single
        // noisy cast cannot spike the damper force.
        compressionVelocity = Mathf.Clamp(compressionVelocity, -6f, 6f);
        w.compressionVelocity = Mathf.Lerp(w.compressionVelocity, compressionVelocity, 1f - Mathf.Exp(-35f * dt));
        w.previousExtension = rawExtension;
        w.extension = Mathf.Clamp(rawExtension, -w.bump, w.droop);

        float compression = w.droop - w.extension;
        float stabilityMass = w.restLoad / Mathf.Max(.1f, Physics.gravity.magnitude);
        // The damper is softened by c·dt/m so one tick of damping cannot reverse the wheel's
        // motion. With c ≈ 5064, m = 300 kg and dt = 0.02, this is 5064 / 1.338 ≈ 3786.
        float stableDamper = w.damper / (1f + w.damper * dt / Mathf.Max(1f, stabilityMass));
        float raw = w.spring * compression + stableDamper * w.compressionVelocity;
        // Beyond 80% of bump, twice the spring rate is added on top of the normal rate, a bump
        // stop that resists bottoming out.
        float impact = Mathf.Max(0f, -rawExtension - w.bump * .8f);
        raw += w.spring * impact * 2f;
        // The load cap is five times the static load plus a quarter of the current downforce,
        // because the downforce spreads over four wheels. At 100 km/h with 900 N of downforce,
        // that is an extra 225 N.
        float max = w.restLoad * 5f + Mathf.Max(0f, downforceAt100Kmh) * .25f * (_speed * _speed / (100f / 3.6f * (100f / 3.6f)));
        // The clamp at zero keeps the suspension pushing only, so a fast extension cannot pull the
        // car toward the ground.
        w.load = Mathf.Clamp(raw, 0f, max);
        w.hadContact = true;

        // The steer angle turns the body's forward direction about its up axis, and the result is
        // projected onto the contact plane so tire forces lie along the ground.
        Vector3 steered = Quaternion.AngleAxis(w.steer, _up) * _forward;
        w.forward = Vector3.ProjectOnPlane(steered, newNormal).normalized;
        // If the steered direction is nearly parallel to the normal, the projection collapses, so
        // forward is rebuilt from the body's right axis instead.
        if (w.forward.sqrMagnitude < .5f) w.forward = Vector3.Cross(_right, newNormal).normalized;
        w.right = Vector3.Cross(newNormal, w.forward).normalized;
    }

    /// <summary>
    /// The bar term is resampled on the first tick and every interval ticks, and the cached value
    /// is applied on every tick in between.
    /// </summary>
    private void ApplyAntiRoll()
    {
        int interval = aiControlled && optimizeAIPhysics ? aiAntiRollUpdateInterval : pentiumCpuPhysics ? pentiumAntiRollUpdateInterval : 1;
        bool sample = _tick == 1 || _tick % Mathf.Max(1, interval) == 0;
        AntiRollPair(0, 1, Mathf.Max(0f, frontAntiRollBar), ref _frontBar, sample);
        AntiRollPair(2, 3, Mathf.Max(0f, rearAntiRollBar), ref _rearBar, sample);
    }

    private void AntiRollPair(int left, int right, float strength, ref float cached, bool sample)
    {
        if (!_wheels[left].grounded || !_wheels[right].grounded) { cached = 0f; return; }
        // The transfer is proportional to the extension difference over the mean travel. With
        // extensions -0.05 and 0.05 and travel 0.22, (0.1 × 2 / 0.44) × 1500 ≈ 682 N move onto the
        // more compressed left wheel.
        if (sample) cached = ((_wheels[right].extension - _wheels[left].extension) * 2f / (_wheels[left].travel + _wheels[right].travel)) * strength;
        // The clamp uses the loads before transfer, so each wheel keeps at least a quarter of its
        // load. If either wheel is airborne the cache resets to zero.
        float transfer = Mathf.Clamp(cached, -_wheels[left].load * .75f, _wheels[right].load * .75f);
        _wheels[left].load += transfer;
        _wheels[right].load -= transfer;
    }

    /// <summary>
    /// Integrates one wheel's spin and contact forces in substeps, then applies the averaged force
    /// to the body. Brake, handbrake, engine braking and the speed limiter combine into torques
    /// that slow the wheel toward zero. The tire force fades from a friction that cancels velocity
    /// at walking pace into the slip curve at speed, and a friction ellipse bounds the combined
    /// force.
    /// </summary>
    private void SimulateTire(ref Wheel w, int index, float drive, float step, int steps, float dt)
    {
        float brake = _brake;
        // Asking for the opposite direction while moving faster than 0.5 m/s makes the pedal a
        // service brake and cuts drive to this wheel.
        if (_driveRequest * _forwardSpeed < -.5f)
        {
            brake = Mathf.Max(brake, _pedal);
            drive = 0f;
        }
        // Below 0.12 m/s with no pedal, the full brake is applied, so a parked car holds on a
        // slope instead of creeping.
        if (_pedal < .01f && _speed < .12f)
        {
            brake = 1f;
        }
        float bias = Mathf.Clamp(frontBrakeBias, .5f, .8f);
        // Standard automotive split: index 0,1 are FRONT; 2,3 are REAR.
        float axle = index >= 2 ? (1f - bias) / Mathf.Max(.1f, bias) : 1f;
        float brakeTorque = Mathf.Max(0f, brakeForce) * brake * axle;
        // The handbrake acts only on the rear wheels, at 1.5 times brakeForce whatever the brake
        // input, and ABS is skipped while it is held.
        float handTorque = index >= 2 && _handbrake ? Mathf.Max(0f, brakeForce) * 1.5f : 0f;
        // Engine braking scales with gear ratio, final drive and lifted throttle, and is absent in
        // neutral or mid-shift. In first (3.2 × 3.42) with deceleration 2 and zero throttle, it is
        // 2 × 8 × 3.2 × 3.42 × 0.25 ≈ 43.8.
        float engineBrakeTorque = currentGear == GearState.Neutral || _shifting ? 0f : Mathf.Max(0f, decelerationMultiplier) * 8f * Mathf.Abs(_ratios[(int)currentGear]) * Mathf.Max(.01f, finalDriveRatio) * (1f - _throttle) * .25f;
        // Reverse gear, or rolling backwards faster than .5 m/s, uses the reverse limit. Otherwise
        // the lower of maxSpeed and this gear's top speed applies, or maxSpeed alone without the
        // realistic drivetrain, as for the drive torque.
        float legalSpeed = currentGear == GearState.Reverse || _forwardSpeed < -.5f ? Mathf.Max(1f, maxReverseSpeed) : Mathf.Min(Mathf.Max(1f, maxSpeed), useRealisticDrivetrain ? _gearLimits[(int)currentGear] : Mathf.Max(1f, maxSpeed));
        float limiterExcess = Mathf.Max(0f, Mathf.Abs(_forwardSpeed) - legalSpeed / 3.6f);
        // The limiter adds brake torque in proportion to the speed above the limit. For 2 m/s
        // over, 1200 kg and a 0.34 m wheel: 2 × 1200 × 0.25 × 0.68 = 408.
        float limiterTorque = limiterExcess * _mass * .25f * w.radius * 2f * Mathf.Clamp01(speedLimiterStrength);
        float totalBrake = handTorque + engineBrakeTorque + limiterTorque;
        float absThreshold = Mathf.Max(.01f, absSlipThreshold);
        // The ABS release range equals the threshold, floored at 0.05. At 0.18, release grows from
        // slip -0.18 to -0.36, where absStrength removes up to 90% of the service brake.
        float absReleaseRange = Mathf.Max(.05f, absThreshold);
        float absReleaseFraction = Mathf.Clamp01(absStrength);

        // An airborne wheel still spins up under drive and is braked toward zero. The 0.1·|ω| term
        // adds spin drag, so a free wheel slows without any brake.
        if (!w.grounded || w.load <= 0f)
        {
            w.omega = Mathf.MoveTowards(w.omega + drive * w.inverseInertia * dt, 0f, (brakeTorque + totalBrake + .1f * Mathf.Abs(w.omega)) * w.inverseInertia * dt);
            LimitWheelOmega(ref w); return;
        }

        Vector3 v = _rb.GetPointVelocity(w.point) - w.groundVelocity;
        // Gravity's component along each tire axis is added for one tick, so the friction also
        // counters the slope pull that will act this step. This holds a stopped car on an incline.
        float vx = Vector3.Dot(v, w.forward) + Vector3.Dot(_gravity, w.forward) * dt;
        float vy = Vector3.Dot(v, w.right) + Vector3.Dot(_gravity, w.right) * dt;
        // Each wheel is treated as moving a quarter of the car's mass when working out the force
        // that cancels its contact velocity.
        float inverseQuarterMass = 4f * _inverseMass;
        // Grip per newton falls slightly as load rises: doubling the static load gives 2^-0.12 ≈
        // 0.92, clamped to 0.65–1.25. The peak force still grows, because it is load times grip.
        float loadFactor = Mathf.Clamp(Mathf.Pow(Mathf.Max(.05f, w.load / Mathf.Max(1f, w.restLoad)), -.12f), .65f, 1.25f);
        float driveGrip = Mathf.Max(.01f, tireGripMultiplier) * loadFactor * Mathf.Lerp(1f, Mathf.Max(.01f, gripUnderLoadMultiplier), _throttle);
        float peakForce = Mathf.Max(1f, w.load * driveGrip);
        // Only the rear axle loses lateral grip with the drift blend. Front wheels keep the factor
        // 1.
        float lateralDrift = index >= 2 ? 1f / Mathf.Lerp(1f, Mathf.Max(1, handbrakeDriftMultiplier), _driftBlend) : 1f;
        float lateralPeakForce = peakForce * lateralDrift;
        float fx = 0f, fy = 0f;

        for (int step_i = 0; step_i < steps; step_i++)
        {
            // Drive torque spins the wheel up first. Brakes then act on the predicted speed, so
            // they can hold against drive without flipping the spin direction.
            float omegaPredicted = w.omega + drive * w.inverseInertia * step;
            float rollingResistance = w.load * .012f * w.radius;
            float tireBrakeTorque = brakeTorque;
            // The slip from the previous substep or tick decides ABS. Release begins only once the
            // wheel slips backward beyond the threshold while the service brake is on.
            if (enableABS && !_handbrake && brakeTorque > .01f && w.slip < -absThreshold)
            {
                float lockProgress = Mathf.InverseLerp(absThreshold, absThreshold + absReleaseRange, -w.slip);
                tireBrakeTorque *= 1f - Mathf.Clamp01(lockProgress) * absReleaseFraction;
            }
            float totalBrakeTorque = tireBrakeTorque + totalBrake + rollingResistance;
            // MoveTowards lets brake torque only bring the spin toward zero, never reverse it.
            float omegaB = Mathf.MoveTowards(omegaPredicted, 0f, totalBrakeTorque * w.inverseInertia * step);
            float wheelS = omegaB * w.radius;
            float longit = wheelS - vx;
            // The denominator is floored at 0.75 m/s, so at a crawl the slip ratio stays bounded
            // instead of jumping to large values. It is then clamped to ±3.
            w.slip = Mathf.Clamp(longit / Mathf.Max(.75f, Mathf.Max(Mathf.Abs(vx), Mathf.Abs(wheelS))), -3f, 3f);
            w.angle = Mathf.Atan2(vy, Mathf.Max(.75f, Mathf.Abs(vx)));

            // Below 0.5 m/s of forward speed, only the velocity-cancelling forces act, like static
            // friction. By 2.5 m/s the slip curve has taken over, with a smooth blend between.
            float curveBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(vx) - .5f) / 2f));
            // The inverse reduced mass combines the quarter car with the wheel inertia seen at the
            // contact radius. forceSlip is the force that would remove the longitudinal slip
            // within one substep.
            float inverseReducedMass = inverseQuarterMass + w.radius * w.radius * w.inverseInertia;
            float forceSlip = longit / (step * inverseReducedMass);
            float forceWheel = -vx / (step * inverseQuarterMass);
            // A stopped wheel counts as locked when the brake torque can hold against the drive
            // torque minus the tire reaction. It then stays at zero spin and the car slides on the
            // curve's sliding value.
            bool locked = Mathf.Abs(omegaB) < .0001f && Mathf.Abs(drive - Mathf.Clamp(forceWheel, -peakForce, peakForce) * w.radius) <= totalBrakeTorque;
            float forceX = locked ? Mathf.Lerp(forceWheel, -peakForce * Magic(vx / Mathf.Max(.75f, Mathf.Abs(vx)), 10f, 1.65f, .97f), curveBlend) : Mathf.Lerp(forceSlip, peakForce * Magic(w.slip, 10f, 1.65f, .97f), curveBlend);
            // An unlocked wheel never gets more force than it takes to cancel its slip in this
            // substep, so the force cannot overshoot and flip the slip's sign.
            float xLimit = Mathf.Abs(longit) / (step * inverseReducedMass);
            if (!locked) forceX = Mathf.Clamp(forceX, -xLimit, xLimit);
            // The lateral force cancels sideways speed at low speed and follows the slip-angle
            // curve at speed. A larger lateralSlipMultiplier stretches the angle, so the peak
            // comes later.
            float forceY = Mathf.Lerp(-vy / (step * inverseQuarterMass), -lateralPeakForce * Magic(w.angle / Mathf.Max(.1f, lateralSlipMultiplier), 7f, 1.3f, .9f), curveBlend);
            float speedNorm = Mathf.Clamp01(_speed / 33.3333f);
            // Adds sideways damping that scales with speed up to 33.33 m/s (120 km/h) and stays at
            // full strength above it.
            forceY -= vy * _mass * .25f * Mathf.Max(0f, lateralStabilityAssist) * speedNorm;
            float leverArm = index < 2 ? _wheelbase * .5f : -_wheelbase * .5f;
            // Opposes the yaw rate with lever arms of opposite sign at the front and rear, scaled
            // by speed like the lateral assist.
            forceY -= Vector3.Dot(_rb.angularVelocity, _up) * Mathf.Max(0f, highSpeedYawDamping) * speedNorm * _mass * leverArm / Mathf.Max(.25f, _wheelbase * _wheelbase);
            float yLimit = Mathf.Abs(vy) / (step * inverseQuarterMass);
            forceY = Mathf.Clamp(forceY, -yLimit, yLimit);
            forceX = Mathf.Clamp(forceX, -peakForce, peakForce);
            forceY = Mathf.Clamp(forceY, -lateralPeakForce, lateralPeakForce);
            // Friction ellipse: when both forces together exceed the tire's limit, both are scaled
            // down together. At 0.8 of each peak the sum is 1.28, so each shrinks by 1/√1.28 ≈
            // 0.884 to about 0.707 of its peak.
            float friction = forceX * forceX / (peakForce * peakForce) + forceY * forceY / (lateralPeakForce * lateralPeakForce);
            if (friction > 1f) { float shrink = 1f / Mathf.Sqrt(friction); forceX *= shrink; forceY *= shrink; }
            // The ground reaction at the contact patch spins the wheel back toward road speed.
            w.omega = locked ? 0f : omegaB - forceX * w.radius * w.inverseInertia * step;
            // The predicted velocities are updated so each following substep sees the effect of
            // this one's forces. fx and fy accumulate impulse.
            vx += forceX * inverseQuarterMass * step; vy += forceY * inverseQuarterMass * step; fx += forceX * step; fy += forceY * step;
        }
        // Dividing the impulse by the full tick gives the average force, so one AddForceAtPosition
        // per wheel per tick matches the substepped result.
        w.forceX = fx / dt; w.forceY = fy / dt;
        Vector3 force = w.normal * w.load + w.forward * w.forceX + w.right * w.forceY;
        _rb.AddForceAtPosition(force, w.point, ForceMode.Force);
        // The opposite force goes to a dynamic ground body, so a car driving on a movable object
        // pushes it back. Kinematic bodies are skipped.
        if (w.groundBody && !w.groundBody.isKinematic) w.groundBody.AddForceAtPosition(-force, w.point, ForceMode.Force);
        // An extra yaw torque opposes the lateral force. It is scaled by radius and fades as the
        // slip angle grows, reaching 1/9 at 1 rad.
        float chassisTorqueGain = w.radius * .08f / (1f + Mathf.Abs(w.angle) * 8f);
        _rb.AddTorque(w.normal * (-w.forceY * chassisTorqueGain), ForceMode.Force);
        LimitWheelOmega(ref w);
    }

    /// <summary>
    /// Shapes the normalised tire force from a slip input. b scales how steeply the force rises, c
    /// shapes the peak and e the falloff after it. Zero slip gives 0, the curve is odd-symmetric,
    /// and because of the sine the magnitude never exceeds 1, so callers multiply by their peak
    /// force.
    /// </summary>
    private static float Magic(float slip, float b, float c, float e)
    {
        float v = b * slip;
        return Mathf.Sin(c * Mathf.Atan(v - e * (v - Mathf.Atan(v))));
    }

    /// <summary>
    /// The spin cap is 1.5 times the wheel speed that would put the engine at max RPM in the
    /// current gear, with a floor of 200 rad/s. In first (3.2 × 3.42) at 7200 RPM that is 103
    /// rad/s, so the cap is 200. In sixth it is about 403. NaN or infinite spin resets to 0.
    /// </summary>
    private void LimitWheelOmega(ref Wheel w)
    {
        float maximumEngineRPM = Mathf.Max(1000f, engineMaxRPM);
        // Neutral has ratio 0, so the 0.1 floor applies and gives a very high cap when no gear is
        // engaged.
        float gearRatio = Mathf.Max(.1f, Mathf.Abs(_ratios[(int)currentGear]) * Mathf.Max(.1f, finalDriveRatio));
        float maximumWheelOmega = maximumEngineRPM / gearRatio / RadiansToRPM;
        float lim = Mathf.Max(200f, maximumWheelOmega * 1.5f);
        w.omega = Finite(w.omega) ? Mathf.Clamp(w.omega, -lim, lim) : 0f;
    }

    private int SolverSubsteps()
    {
        // Optimized AI uses its own substep counts, capped at 8. The player's low-end profile
        // allows up to 12. The default is 8 substeps below 5 m/s and 4 above.
        if (aiControlled && optimizeAIPhysics && optimizeAIWheelSubsteps)
            return Mathf.Clamp(_speed < aiWheelSubstepSpeedThreshold ? aiWheelSubstepsBelowThreshold : aiWheelSubstepsAboveThreshold, 1, 8);
        if (pentiumCpuPhysics)
            return Mathf.Clamp(_speed < pentiumWheelSubstepSpeedThreshold ? pentiumWheelSubstepsBelowThreshold : pentiumWheelSubstepsAboveThreshold, 1, 12);
        return _speed < 5f ? 8 : 4;
    }

    private void ApplyAerodynamics(int contacts)
    {
        if (_speed < .01f) return;
        // Drag opposes velocity and grows with speed squared.
        Vector3 forceVector = -_velocity * (Mathf.Max(0f, aerodynamicDrag) * _speed);
        // Downforce grows with speed squared relative to 100 km/h (27.78 m/s). At 50 m/s with 900,
        // it is 900 × (50 / 27.78)² ≈ 2916 N along the body's down axis.
        if (contacts > 0) forceVector -= _up * (Mathf.Max(0f, downforceAt100Kmh) * _speed * _speed / (100f / 3.6f * (100f / 3.6f)));
        _rb.AddForce(forceVector, ForceMode.Force);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private Vector3 BodyVelocity() => _rb.linearVelocity;
    private void SetBodyVelocity(Vector3 value) => _rb.linearVelocity = value;

    /// <summary>
    /// Builds the per-gear ratio, torque and top-speed tables from inspector values. Each call
    /// starts again from the inspector fields, so repeated calls do not compound.
    /// </summary>
    private void CacheGears()
    {
        // Ratios are floored at 0.01 so later divisions stay finite. Reverse is kept positive, and
        // ComputeDriveTorque supplies its direction.
        _ratios[(int)GearState.Reverse] = Mathf.Max(.01f, reverseGearRatio);
        _ratios[(int)GearState.Neutral] = 0f;
        _ratios[(int)GearState.Forward1] = Mathf.Max(.01f, firstGearRatio);
        _ratios[(int)GearState.Forward2] = Mathf.Max(.01f, secondGearRatio);
        _ratios[(int)GearState.Forward3] = Mathf.Max(.01f, thirdGearRatio);
        _ratios[(int)GearState.Forward4] = Mathf.Max(.01f, fourthGearRatio);
        _ratios[(int)GearState.Forward5] = Mathf.Max(.01f, fifthGearRatio);
        _ratios[(int)GearState.Forward6] = Mathf.Max(.01f, sixthGearRatio);
        _gearLimits[(int)GearState.Reverse] = Mathf.Max(1f, maxReverseSpeed);
        _gearLimits[(int)GearState.Neutral] = Mathf.Max(1f, maxSpeed);
        float driveRatio = Mathf.Max(.01f, finalDriveRatio);
        // Top speeds are measured at redline, at least 1 RPM above idle.
        float maximumRPM = Mathf.Max(engineIdleRPM + 1f, engineRedlineRPM);
        for (int gearIndex = (int)GearState.Forward1; gearIndex <= (int)GearState.Forward6; gearIndex++)
        {
            // The torque override decides on its own, while the top-speed override also needs
            // usePerGearPerformanceOverrides.
            bool torqueOverride = gearIndex == (int)GearState.Forward1 ? firstGearTorqueOverride : gearIndex == (int)GearState.Forward2 ? secondGearTorqueOverride : gearIndex == (int)GearState.Forward3 ? thirdGearTorqueOverride : gearIndex == (int)GearState.Forward4 ? fourthGearTorqueOverride : gearIndex == (int)GearState.Forward5 ? fifthGearTorqueOverride : sixthGearTorqueOverride;
            bool speedOverride = gearIndex == (int)GearState.Forward1 ? firstGearTopSpeedOverride : gearIndex == (int)GearState.Forward2 ? secondGearTopSpeedOverride : gearIndex == (int)GearState.Forward3 ? thirdGearTopSpeedOverride : gearIndex == (int)GearState.Forward4 ? fourthGearTopSpeedOverride : gearIndex == (int)GearState.Forward5 ? fifthGearTopSpeedOverride : sixthGearTopSpeedOverride;
            float manualTorque = gearIndex == (int)GearState.Forward1 ? firstGearTorque : gearIndex == (int)GearState.Forward2 ? secondGearTorque : gearIndex == (int)GearState.Forward3 ? thirdGearTorque : gearIndex == (int)GearState.Forward4 ? fourthGearTorque : gearIndex == (int)GearState.Forward5 ? fifthGearTorque : sixthGearTorque;
            float manualTopSpeed = gearIndex == (int)GearState.Forward1 ? firstGearTopSpeed : gearIndex == (int)GearState.Forward2 ? secondGearTopSpeed : gearIndex == (int)GearState.Forward3 ? thirdGearTopSpeed : gearIndex == (int)GearState.Forward4 ? fourthGearTopSpeed : gearIndex == (int)GearState.Forward5 ? fifthGearTopSpeed : sixthGearTopSpeed;

            // If torque override is OFF, the gear ratio controls how much torque this gear receives.
            // A taller gear/lower ratio produces less torque but usually a higher top speed.
            _gearTorques[gearIndex] = Mathf.Max(0f, torqueOverride ? manualTorque : firstGearTorque * _ratios[gearIndex] / Mathf.Max(.01f, firstGearRatio));

            // Automatic top speed in km/h from the same ratio and redline data.
            float automaticTopSpeed = maximumRPM / (_ratios[gearIndex] * driveRatio) * (2f * Mathf.PI * _averageRadius) * .06f;
            // The automatic top speed comes from wheel RPM at redline times the circumference, and
            // 0.06 converts m/min to km/h. First gear at 7000 RPM, ratio 3.2, final drive 3.42 and
            // radius 0.34 gives 639.6 × 2.136 × 0.06 ≈ 82 km/h.
            _gearLimits[gearIndex] = Mathf.Max(1f, usePerGearPerformanceOverrides && speedOverride ? manualTopSpeed : automaticTopSpeed);
            // A manual top speed rewrites the ratio so redline lands at that speed, which moves
            // shift points, engine RPM and engine braking with it. 100 km/h in first gives about
            // 2.62. Torque was already worked out from the unmodified ratio.
            if (usePerGearPerformanceOverrides && speedOverride)
                _ratios[gearIndex] = maximumRPM * 2f * Mathf.PI * _averageRadius * .06f / (_gearLimits[gearIndex] * driveRatio);
        }
    }

    private void OnValidate()
    {
        // Inspector edits in the editor rebuild the gear tables only after Awake, because the mean
        // radius is known only from then.
        if (_ready) CacheGears();
    }

    /// <summary>
    /// Advances shifts, engages forward or reverse from the drive request, runs the automatic shift
    /// logic and moves engine RPM toward a target. The RPM is derived from the mean absolute spin
    /// of all four wheels through the current ratio.
    /// </summary>
    private void UpdateTransmission(float dt)
    {
        int gearIndex = (int)currentGear;
        // A gear value outside the enum is reset to neutral before any table lookup.
        if (gearIndex < 0 || gearIndex > (int)GearState.Forward6) currentGear = GearState.Neutral;
        float averageWheelRPM = 0f;
        for (int i = 0; i < 4; i++) averageWheelRPM += Mathf.Abs(_wheels[i].omega) * RadiansToRPM * .25f;
        _shiftCooldownTimer = Mathf.Max(0f, _shiftCooldownTimer - dt);
        // During the race lock the gear is held in first with no shift pending, ready for the
        // start.
        if (_raceLocked)
        {
            currentGear = _targetGear = GearState.Forward1;
            _shifting = false;
            _shiftTimer = 0f;
        }
        else if (_shifting)
        {
            _shiftTimer -= dt;
            if (_shiftTimer <= 0f)
            {
                currentGear = _targetGear;
                _shifting = false;
                _shiftCooldownTimer = Mathf.Max(0f, shiftCooldown);
            }
        }
        else if (_driveRequest != 0f && _pedal > .01f)
        {
            // Forward engages from neutral or reverse unless the car rolls back faster than 0.5
            // m/s, and reverse engages unless it moves forward faster than 0.5 m/s. Until then the
            // request only brakes.
            if (_driveRequest > 0f && currentGear < GearState.Forward1 && _forwardSpeed > -.5f) BeginShift(GearState.Forward1);
            else if (_driveRequest < 0f && currentGear != GearState.Reverse && _forwardSpeed < .5f) BeginShift(GearState.Reverse);
        }
        float idle = Mathf.Max(1f, engineIdleRPM), redline = Mathf.Max(idle + 1f, engineRedlineRPM);
        // In neutral the ratio is 0, so this is 0 and the target RPM falls back to the free-rev
        // rule.
        float wheelEngineRPM = averageWheelRPM * _ratios[(int)currentGear] * Mathf.Max(.01f, finalDriveRatio);
        if (!_raceLocked && !_shifting && _shiftCooldownTimer <= 0f && useRealisticDrivetrain && useAutoTransmission && currentGear >= GearState.Forward1)
        {
            int current = (int)currentGear;
            float upshift = redline * Mathf.Clamp(upshiftRPMPercent, .5f, .99f);
            // The upshift point is a fraction of redline, 7000 × 0.9 = 6300 by default. It needs
            // throttle above 0.1 and speed over 1 m/s, so wheelspin at a standstill does not
            // trigger upshifts.
            if (_pedal > .1f && current < (int)GearState.Forward6 && wheelEngineRPM >= upshift && _speed > 1f) BeginShift((GearState)(current + 1));
            else if (current > (int)GearState.Forward1)
            {
                float nextRPM = averageWheelRPM * _ratios[current - 1] * Mathf.Max(.01f, finalDriveRatio);
                // The downshift point is lowered by the hysteresis and kept at least 100 RPM above
                // idle: max(1000, 3200 - 150) = 3050 by default.
                float hysteresisDownshift = Mathf.Max(idle + 100f, downshiftRPM - Mathf.Max(0f, downshiftHysteresisRPM));
                // The lower gear must land at least the hysteresis (at least 50 RPM) below the
                // upshift point. In third at 3000 RPM, second would read about 3000 × 2.1 / 1.52 ≈
                // 4145, under 6150, so it downshifts.
                if (wheelEngineRPM < hysteresisDownshift && nextRPM < upshift - Mathf.Max(50f, downshiftHysteresisRPM)) BeginShift((GearState)(current - 1));
            }
        }
        float targetRPM = Mathf.Max(idle, wheelEngineRPM);
        // Locked or in neutral, the engine revs freely from idle to redline with throttle. Below
        // 1.5 m/s in gear, a slipping-clutch floor lets full throttle hold up to 45% of redline
        // (3150 RPM for 7000).
        if (_raceLocked || currentGear == GearState.Neutral) targetRPM = Mathf.Lerp(idle, redline, _throttle);
        else if (_speed < 1.5f) targetRPM = Mathf.Max(targetRPM, Mathf.Lerp(idle, redline * .45f, _throttle));
        // During a shift the target starts at 65% and climbs back to full as the shift timer runs
        // down.
        if (_shifting)
        {
            float pulsePhase = 1f - Mathf.Clamp01(_shiftTimer / Mathf.Max(.01f, shiftDelay));
            targetRPM = Mathf.Lerp(targetRPM * .65f, targetRPM, pulsePhase);
        }
        // At redline under throttle, the limiter bounces the target below redline. Each unit of
        // dip segments is 1% of redline, so 70 RPM for 7000, at rpmLimiterCyclesPerSecond cycles
        // per second.
        _limiting = _throttle > .01f && targetRPM >= redline && !_shifting;
        if (_limiting)
        {
            _limiterPhase = Mathf.Repeat(_limiterPhase + dt * Mathf.Max(0f, rpmLimiterCyclesPerSecond), 1f);
            targetRPM = redline - Mathf.PingPong(_limiterPhase * 2f, 1f) * redline * .01f * Mathf.Max(0f, rpmLimiterDipSegments);
        }
        else _limiterPhase = 0f;
        // The ceiling is the larger of redline and engineMaxRPM.
        targetRPM = Mathf.Clamp(targetRPM, idle, Mathf.Max(redline, engineMaxRPM));
        // The RPM approaches its target exponentially. A response of 12 at 0.02 s covers about 21%
        // of the gap per tick, whatever the physics rate.
        _engineRPM = Mathf.Lerp(_engineRPM, targetRPM, 1f - Mathf.Exp(-Mathf.Max(.01f, rpmResponseSpeed) * dt));
        _displayRPM = _engineRPM;
    }

    private void BeginShift(GearState gear)
    {
        // A shift is refused while another is pending, during cooldown or for the current gear.
        // The gear itself changes only when UpdateTransmission's timer expires.
        if (_shifting || currentGear == gear || _shiftCooldownTimer > 0f) return;
        // Only a downshift between forward gears pops the exhaust. Reverse and neutral changes do
        // not.
        if (currentGear >= GearState.Forward1 && gear >= GearState.Forward1 && gear < currentGear) PlayBackfire();
        _targetGear = gear;
        _shifting = true;
        _shiftTimer = Mathf.Max(.01f, shiftDelay);
    }

    /// <summary>
    /// Returns the torque handed to each wheel. It is zero unless the pedal is pressed, the request
    /// matches the gear's direction, and the car is not moving against the request faster than 0.5
    /// m/s. The curve, TCS, speed limiter, shift cut and rev limiter reduce it in turn.
    /// </summary>
    private float ComputeDriveTorque()
    {
        float motor = 0f;
        int gear = (int)currentGear;
        float gearDirection = currentGear == GearState.Reverse ? -1f : currentGear >= GearState.Forward1 ? 1f : 0f;
        if (_pedal > .001f && _driveRequest * gearDirection > 0f && _driveRequest * _forwardSpeed >= -.5f && gearDirection != 0f)
        {
            float idle = Mathf.Max(1f, engineIdleRPM), redline = Mathf.Max(engineIdleRPM + 1f, engineRedlineRPM);
            float rpmNormalized = Mathf.InverseLerp(idle, redline, _engineRPM);
            float curveMultiplier = motorTorqueCurve == null ? 1f : Mathf.Max(0f, motorTorqueCurve.Evaluate(rpmNormalized));
            float legacyMotor = Mathf.Max(0f, accelerationMultiplier) * 5f;
            // With per-gear performance, the gear's torque is scaled by accelerationMultiplier as
            // a percentage. For example, 850 × 100 × 0.01 = 850 in first. Otherwise the legacy
            // value is accelerationMultiplier × 5 times the ratio.
            if (useRealisticDrivetrain && usePerGearPerformanceOverrides && gear >= (int)GearState.Forward1) motor = _gearTorques[gear] * Mathf.Max(0f, accelerationMultiplier) * .01f;
            else motor = legacyMotor * (useRealisticDrivetrain ? _ratios[gear] : Mathf.Max(.01f, firstGearRatio));
            // Final drive, curve value, output multiplier and ramped throttle scale the torque. In
            // first at the curve peak and full throttle: 850 × 3.42 ≈ 2907.
            motor *= Mathf.Max(.01f, finalDriveRatio) * curveMultiplier * Mathf.Max(0f, torqueOutputMultiplier) * _throttle;

            float peakSlip = 0f, driveSlip = 0f;
            for (int i = 0; i < 4; i++)
                if (_wheels[i].grounded) { peakSlip = Mathf.Max(peakSlip, Mathf.Abs(_wheels[i].slip)); driveSlip = Mathf.Max(driveSlip, gearDirection * _wheels[i].slip); }
            if (enableTCS)
            {
                motor *= 1f - Mathf.Clamp01(driveStabilityAssist) * Mathf.Clamp01((peakSlip - .12f) * 2f);
                float tcsThreshold = Mathf.Max(.01f, tcsSlipThreshold);
                float tcsReleaseRange = Mathf.Max(.05f, tcsThreshold);
                // TCS reduces torque as the largest forward wheelspin goes from the threshold to
                // twice the threshold, with a range of at least 0.05. At the top of the range,
                // tcsStrength 0.85 leaves 15%.
                float tcsProgress = Mathf.InverseLerp(tcsThreshold, tcsThreshold + tcsReleaseRange, driveSlip);
                motor *= 1f - Mathf.Clamp01(tcsProgress) * Mathf.Clamp01(tcsStrength);
            }
            float gearLimit = gearDirection < 0f ? Mathf.Max(1f, maxReverseSpeed) : Mathf.Min(Mathf.Max(1f, maxSpeed), useRealisticDrivetrain ? _gearLimits[gear] : Mathf.Max(1f, maxSpeed));
            // Torque fades along a smoothstep from the start fraction to the limit. With an 82
            // km/h limit, the fade runs from 78.7 km/h; at 80.4 km/h it is about 0.52 of the way,
            // leaving about 48% torque at full limiter strength.
            float limiterStart = gearLimit * Mathf.Clamp(speedLimiterStartPercent, .01f, .99f);
            float linearLimiter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(_forwardSpeed) * 3.6f - limiterStart) / Mathf.Max(.1f, gearLimit - limiterStart)));
            motor *= 1f - linearLimiter * Mathf.Clamp01(speedLimiterStrength);
            if (_shifting) motor *= Mathf.Clamp01(shiftTorqueMultiplier);
            // While the rev limiter bounces, torque swings between 15% and 100% with the limiter
            // phase.
            if (_limiting) motor *= Mathf.Lerp(.15f, 1f, _limiterPhase);
            // The direction sign is applied here. The 0.25 splits the total across the four
            // wheels, because every wheel receives this value.
            motor *= gearDirection * .25f;
        }

        float threshold = aiControlled && optimizeAIPhysics ? Mathf.Max(.01f, aiMotorTorqueWriteEpsilon) : pentiumCpuPhysics ? Mathf.Max(.01f, pentiumMotorTorqueWriteEpsilon) : 0f;
        // A new value replaces the cache only when it is zero, changes sign, or differs by more
        // than the tolerance. Smaller changes return the old torque, so small fluctuations are
        // filtered out.
        if (motor == 0f || _motor * motor < 0f || Mathf.Abs(_motor - motor) > threshold) _motor = motor;
        return _motor;
    }

    private void UpdateSteering(float dt)
    {
        // Steering lock fades with speed from the start to the end speed. At 77.5 km/h with
        // 35–120, fade is 0.5, so the limit is lerp(27, 10, 0.5) = 18.5°, still capped by
        // maxSteeringAngle.
        float fade = Mathf.InverseLerp(steeringFadeStartSpeed, Mathf.Max(steeringFadeStartSpeed + .01f, steeringFadeEndSpeed), _speed * 3.6f);
        fade = Mathf.Pow(fade, Mathf.Max(.1f, steeringSpeedDropoff));
        float maxAngle = Mathf.Min(Mathf.Max(0f, maxSteeringAngle), Mathf.Lerp(lowSpeedSteeringAngle, highSpeedSteeringAngle, fade));
        float tireLoad = (Mathf.Abs(_wheels[0].forceY) + Mathf.Abs(_wheels[1].forceY)) / Mathf.Max(1f, _mass * 9.81f);
        // The base steering rate is 0.5 × 0.9 × 8 = 3.6 units per second by default, so full lock
        // from center takes about 0.28 s at low speed.
        float steerSpeed = Mathf.Max(.01f, steeringSpeed) * Mathf.Max(.01f, steeringResponseMultiplier) * 8f;
        // With no steering request, the wheel returns to center faster the more lateral force the
        // front tires carry, measured against the car's weight.
        if (Mathf.Abs(_steerRequest) < .02f) steerSpeed *= 1f + tireLoad;
        // High speed slows the steering rate, down to 1/1.6 at full fade.
        _steer = Mathf.MoveTowards(_steer, _steerRequest, dt * steerSpeed / (1f + fade * .6f));
        float target = _steer * Mathf.Max(0f, maxAngle);
        float leftAngle = target, rightAngle = target;
        if (Mathf.Abs(target) > .01f)
        {
            // Ackermann geometry: from the turn radius R = wheelbase / tan(angle), the inner wheel
            // aims at R - track/2 and the outer at R + track/2. For 20°, a 2.6 m wheelbase and a
            // 1.6 m track: inner 22.3°, outer 18.1°. At strength 0.25 these become 20.6° and
            // 19.5°.
            float angle = Mathf.Abs(target), radius = _wheelbase / Mathf.Tan(angle * Mathf.Deg2Rad);
            float inner = Mathf.Atan(_wheelbase / Mathf.Max(.1f, radius - _track * .5f)) * Mathf.Rad2Deg;
            float outer = Mathf.Atan(_wheelbase / (radius + _track * .5f)) * Mathf.Rad2Deg;
            inner = Mathf.Lerp(angle, inner, Mathf.Clamp01(ackermannStrength));
            outer = Mathf.Lerp(angle, outer, Mathf.Clamp01(ackermannStrength));
            // A positive angle turns right, so the right wheel is the inner one. Rear wheels never
            // steer.
            leftAngle = target > 0f ? outer : -inner; rightAngle = target > 0f ? inner : -outer;
        }
        _wheels[0].steer = leftAngle;
        _wheels[1].steer = rightAngle;
    }

    private void ReadPlayerInputs()
    {
        // Touch controls feed the same requests as the keyboard, so every TCS, ABS,
        // gearbox and physics path applies.
        bool touchActive = useTouchControls && _touchReady;
        bool throttleHeld = touchActive ? _touch[0] : Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
        bool reverseHeld = touchActive ? _touch[1] : Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
        bool rightHeld = touchActive ? _touch[2] : Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
        bool leftHeld = touchActive ? _touch[3] : Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
        bool handbrakeHeld = touchActive ? _touch[4] : Input.GetKey(KeyCode.Space);

        // Pressing both pedals cuts throttle and applies the service brake. Releasing both clears
        // the brake too.
        if (throttleHeld && reverseHeld) { ThrottleOff(); Brakes(); }
        else if (throttleHeld) GoForward();
        else if (reverseHeld) GoReverse();
        else { ThrottleOff(); _brake = 0f; }

        // Holding both directions or neither centres the steering request.
        if (leftHeld == rightHeld) ResetSteeringAngle(); else if (leftHeld) TurnLeft(); else TurnRight();
        if (handbrakeHeld) Handbrake(); else RecoverTraction();
    }

    public void TurnLeft() => _steerRequest = -1f;
    public void TurnRight() => _steerRequest = 1f;
    public void ResetSteeringAngle() => _steerRequest = 0f;

    public void GoForward()
    {
        // While rolling backwards this brakes first.
        _latestForward = _pedal = 1f;
        _latestReverse = 0f;
        _driveRequest = 1f;
        // The brake is set only while rolling backwards faster than 0.5 m/s, and cleared
        // otherwise, so forward drive resumes once the car has slowed.
        _brake = _forwardSpeed < -.5f ? 1f : 0f;
    }

    public void GoReverse()
    {
        // While moving forward this brakes first.
        _latestReverse = _pedal = 1f;
        _latestForward = 0f;
        _driveRequest = -1f;
        // The brake is set only while moving forward faster than 0.5 m/s.
        _brake = _forwardSpeed > .5f ? 1f : 0f;
    }

    /// <summary>
    /// Leaves _brake as it is; callers that also want the brake released must clear it separately.
    /// </summary>
    public void ThrottleOff() { _latestForward = _latestReverse = _pedal = _driveRequest = 0f; }
    public void DecelerateCar() { ThrottleOff(); }
    /// <summary>
    /// The brake stays set until a later GoForward, GoReverse, input frame or AI call overwrites
    /// it.
    /// </summary>
    public void Brakes() { _brake = 1f; }

    public void Handbrake()
    {
        _handbrake = true;
        // FixedUpdate also copies _handbrake into isTractionLocked every tick.
        isTractionLocked = true;
    }

    public void RecoverTraction()
    {
        _handbrake = false;
        isTractionLocked = false;
    }

    public void SetAIInputs(float steering, float throttle, float brake, bool reverse = false)
    {
        // Setting the AI flag makes Update stop reading player input. FixedUpdate then applies the
        // AI performance profile on its next tick.
        aiControlled = true;
        _steerRequest = Finite(steering) ? Mathf.Clamp(steering, -1f, 1f) : 0f;
        _pedal = Finite(throttle) ? Mathf.Clamp01(throttle) : 0f;
        _brake = Finite(brake) ? Mathf.Clamp01(brake) : 0f;
        // Non-finite inputs become zero. A reverse request needs a pedal above 0.001, otherwise no
        // direction is requested. The handbrake is not touched.
        _driveRequest = _pedal > .001f ? (reverse ? -1f : 1f) : 0f;
        _latestForward = reverse ? 0f : _pedal;
        _latestReverse = reverse ? _pedal : 0f;
    }

    public void EnableAIControlForPerformance()
    {
        aiControlled = true;
        // Before Awake the profile is not applied here; FixedUpdate applies it on every tick once
        // ready.
        if (_ready) ApplyPerformanceProfile();
    }

    public void DisableAIControl()
    {
        aiControlled = false;
        _steerRequest = 0f;
        _brake = 0f;
        _handbrake = false;
        ThrottleOff();
        if (_ready) ApplyPerformanceProfile();
    }

    private void SetupTouchControls()
    {
        // Touch input replaces the keys only when all five buttons are assigned, but listeners are
        // still added to whichever buttons exist.
        _touchReady = throttleButton && reverseButton && turnRightButton && turnLeftButton && handbrakeButton;
        GameObject[] buttons = { throttleButton, reverseButton, turnRightButton, turnLeftButton, handbrakeButton };
        for (int i = 0; i < buttons.Length; i++)
        {
            GameObject button = buttons[i];
            if (!button) continue;
            EventTrigger trigger = button.GetComponent<EventTrigger>();
            if (!trigger) trigger = button.AddComponent<EventTrigger>();
            _touchTriggers[i] = trigger;
            // The loop index is copied per iteration so each listener captures its own slot, not
            // the final value of i.
            int slot = i;
            EventTrigger.Entry down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            // A press registers only while the component is active and enabled, so taps on a
            // disabled car do not leave a button stuck on.
            down.callback.AddListener(delegate { _touch[slot] = isActiveAndEnabled; });
            EventTrigger.Entry up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            up.callback.AddListener(delegate { _touch[slot] = false; });
            trigger.triggers.Add(down);
            trigger.triggers.Add(up);
            // Entries are stored in down/up pairs per button so OnDestroy can remove exactly these
            // listeners.
            _touchEntries[i * 2] = down;
            _touchEntries[i * 2 + 1] = up;
        }
    }

    private bool Due(int interval)
    {
        // For example, with interval 3 and phase 5, the work runs on frames where (frame + 5) is
        // divisible by 3. Cars with different phases spread over different frames.
        return (Time.frameCount + _phase) % Mathf.Max(1, interval) == 0;
    }

    private void ApplyPerformanceProfile()
    {
        // Switches Rigidbody settings between the AI profile and the values saved in Awake. It
        // writes only on entering or leaving the profile, or when the AI iteration counts change.
        // Renderer shadows follow the same rule.
        bool useAIProfile = aiControlled && optimizeAIPhysics;
        if (useAIProfile)
        {
            int solver = Mathf.Clamp(aiSolverIterations, 1, 8), velocity = Mathf.Clamp(aiSolverVelocityIterations, 1, 8);
            if (!_aiProfile || solver != _appliedSolver) _rb.solverIterations = solver;
            if (!_aiProfile || velocity != _appliedVelocitySolver) _rb.solverVelocityIterations = velocity;
            _appliedSolver = solver; _appliedVelocitySolver = velocity;
            // On entering the AI profile, interpolation is turned off and collision detection is
            // set to Discrete. Leaving restores the saved modes.
            if (!_aiProfile) { _rb.interpolation = RigidbodyInterpolation.None; _rb.collisionDetectionMode = CollisionDetectionMode.Discrete; }
        }
        else if (_aiProfile)
        {
            _rb.solverIterations = _oldSolver; _rb.solverVelocityIterations = _oldVelocitySolver; _rb.interpolation = _oldInterpolation; _rb.collisionDetectionMode = _oldCollisionMode;
        }
        _aiProfile = useAIProfile;
        bool wantShadowsOff = useAIProfile && aiDisableRendererShadows;
        // Shadow modes are written only when the desired state flips, and restored from the modes
        // captured in SetupPresentation.
        if (wantShadowsOff == _shadowsOff) return;
        for (int i = 0; i < _vehicleRenderers.Length; i++) if (_vehicleRenderers[i]) _vehicleRenderers[i].shadowCastingMode = wantShadowsOff ? UnityEngine.Rendering.ShadowCastingMode.Off : _shadowModes[i];
        _shadowsOff = wantShadowsOff;
    }

    private void SetupPresentation()
    {
        _headLights = headlightPlaceholder ? headlightPlaceholder.GetComponentsInChildren<Light>(true) : new Light[0];
        _rearLights = rearLightPlaceholder ? rearLightPlaceholder.GetComponentsInChildren<Light>(true) : new Light[0];
        _headRenderers = headlightPlaceholder ? headlightPlaceholder.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        _rearRenderers = rearLightPlaceholder ? rearLightPlaceholder.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        // Gathered before SetupSparks adds its child, so the spark renderer is outside the shadow
        // toggling.
        _vehicleRenderers = GetComponentsInChildren<Renderer>(true);
        _shadowModes = new UnityEngine.Rendering.ShadowCastingMode[_vehicleRenderers.Length];
        for (int i = 0; i < _vehicleRenderers.Length; i++) _shadowModes[i] = _vehicleRenderers[i].shadowCastingMode;
        _emissionBlock = new MaterialPropertyBlock();
        _headEmissive = PrepareEmission(_headRenderers);
        _rearEmissive = PrepareEmission(_rearRenderers);

        Resources.Load<Material>("VehicleEmissionVariantAnchor");
        Resources.Load<Material>("VehicleTransparentEmissionVariantAnchor");

        // Zero friction and bounce with Minimum combine make body-to-ground contacts slide, so
        // grip comes only from the tire model. The old materials are kept for OnDestroy.
        _slipMaterial = new PhysicsMaterial("Vehicle chassis slip")
        {
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum,
            dynamicFriction = 0f,
            staticFriction = 0f,
            bounciness = 0f
        };
        if (chassisCollider)
        {
            _oldChassisMaterial = chassisCollider.sharedMaterial;
            chassisCollider.sharedMaterial = _slipMaterial;
        }
        if (carBodyBoxCollider && carBodyBoxCollider != chassisCollider)
        {
            _oldSparkBoxMaterial = carBodyBoxCollider.sharedMaterial;
            carBodyBoxCollider.sharedMaterial = _slipMaterial;
        }

        if (steeringWheel)
        {
            _steeringParent = steeringWheel.parent; _steeringLocalPosition = steeringWheel.localPosition; _steeringMeshBind = steeringWheel.localRotation;
            Vector3 pivotPosition = steeringWheel.position;
            Renderer[] renderers = steeringWheel.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                pivotPosition = bounds.center;
            }
            // A new pivot at the centre of the wheel's renderer bounds lets the wheel turn about
            // its visual centre rather than its transform origin, which may sit elsewhere.
            _steeringPivot = new GameObject("Steering Wheel Pivot").transform;
            _steeringPivot.SetParent(_steeringParent, true);
            _steeringPivot.SetPositionAndRotation(pivotPosition, steeringWheel.rotation);
            _steeringBind = _steeringPivot.localRotation;
            // The turning axis is the car's forward direction expressed in pivot space, captured
            // once at setup.
            _steeringWheelAxisLocal = _steeringPivot.InverseTransformDirection(transform.forward).normalized;
            steeringWheel.SetParent(_steeringPivot, true);
        }

        if (carEngineSound)
        {
            _initialPitch = carEngineSound.pitch; _initialVolume = carEngineSound.volume; _audioPitch = _initialPitch; _audioVolume = _initialVolume;
        }

        CacheInputBar(accelBar, out _accelRect, out _accelHeight);
        CacheInputBar(brakeBar, out _brakeRect, out _brakeHeight);
        Image[] segments = rpmSegments ? rpmSegments.GetComponentsInChildren<Image>(true) : new Image[0];
        // At least 1024 slots, so rescans in CollectRPMImages can hold more segments than the
        // first scan. Images beyond capacity are skipped.
        _rpmImages = new Image[Mathf.Max(1024, segments.Length)];
        _rpmColors = new Color[_rpmImages.Length];
        _rpmCount = segments.Length;
        for (int i = 0; i < segments.Length; i++) { _rpmImages[i] = segments[i]; _rpmColors[i] = segments[i].color; }
        _rpmChildren = rpmSegments ? rpmSegments.childCount : 0;
        if (countdownText) _countdownTransform = countdownText.transform;

        // The static table of 0 to 10000 is built once for all cars, so speed updates pick an
        // existing string instead of formatting a new one.
        if (_speedStrings == null)
        {
            _speedStrings = new string[10001];
            for (int i = 0; i < _speedStrings.Length; i++) _speedStrings[i] = i.ToString(CultureInfo.InvariantCulture);
        }
        if (carSpeedText) carSpeedText.text = _speedStrings[0];
        SetupSparks();
        UpdateLights();
        DriftCarPS();
    }

    private bool[] PrepareEmission(Renderer[] renderers)
    {
        // Marks which renderers have at least one material with an emission colour. The keyword is
        // enabled on the shared materials, so every renderer using them sees it.
        bool[] supported = new bool[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            Material[] materials = renderers[i].sharedMaterials;
            for (int m = 0; m < materials.Length; m++)
            {
                Material mat = materials[m];
                if (!mat || !mat.HasProperty(EmissionID)) continue;
                mat.EnableKeyword("_EMISSION");
                supported[i] = true;
            }
        }
        return supported;
    }

    private void SetEmission(Renderer[] renderers, bool[] supported, Color color)
    {
        for (int i = 0; i < renderers.Length; i++)
        {
            if (!renderers[i] || !supported[i]) continue;
            // The existing block is read first, so other per-renderer overrides survive while only
            // the emission colour changes.
            renderers[i].GetPropertyBlock(_emissionBlock);
            _emissionBlock.SetColor(EmissionID, color);
            renderers[i].SetPropertyBlock(_emissionBlock);
            DynamicGI.SetEmissive(renderers[i], color);
        }
    }

    private void UpdateLights()
    {
        // Brake lights come on for the service brake, the handbrake, or a drive request against
        // the current motion.
        bool brakeActive = _brake > .01f || _handbrake || _driveRequest * _forwardSpeed < -.5f;
        Color head = headlightEmissionColor * Mathf.Max(0f, headlightEmissionIntensity);
        Color rear = brakeActive ? brakeLightEmissionColor * Mathf.Max(0f, brakeLightEmissionIntensity) : Color.black;
        // Headlights are rewritten only on the first call or when their colour or intensity
        // changes. The brake lights below follow the same rule and also rewrite when the on/off
        // state flips.
        if (!_lightsInitialized || head != _lastHeadColor || _lastHeadLight != headlightLightIntensity)
        {
            SetEmission(_headRenderers, _headEmissive, head);
            for (int i = 0; i < _headLights.Length; i++) if (_headLights[i]) { _headLights[i].color = headlightEmissionColor; _headLights[i].intensity = headlightLightIntensity; _headLights[i].enabled = true; }
            _lastHeadColor = head;
            _lastHeadLight = headlightLightIntensity;
        }
        if (!_lightsInitialized || rear != _lastRearColor || _brakeLights != brakeActive || _lastRearLight != brakeLightLightIntensity)
        {
            SetEmission(_rearRenderers, _rearEmissive, rear);
            for (int i = 0; i < _rearLights.Length; i++) if (_rearLights[i]) { _rearLights[i].color = brakeLightEmissionColor; _rearLights[i].intensity = brakeLightLightIntensity; _rearLights[i].enabled = brakeActive; }
            _lastRearColor = rear;
            _lastRearLight = brakeLightLightIntensity;
            _brakeLights = brakeActive;
        }
        _lightsInitialized = true;
    }

    private void AnimateWheelMeshes(float dt)
    {
        // Smoothing uses the time since the last visual update, so throttled AI meshes catch up in
        // one step instead of lagging.
        float smoothing = 1f - Mathf.Exp(-24f * dt);
        for (int i = 0; i < 4; i++)
        {
            Wheel w = _wheels[i];
            if (!w.mesh) continue;
            w.visualExtension = Mathf.Lerp(w.visualExtension, w.extension, smoothing);
            w.visualSteer = Mathf.Lerp(w.visualSteer, w.steer, smoothing);
            w.visualOmega = Mathf.Lerp(w.visualOmega, w.omega, smoothing);
            // Spin builds up in degrees from the smoothed rad/s, wrapped to 0–360 so it never
            // grows without bound.
            w.spin = Mathf.Repeat(w.spin + w.visualOmega * Mathf.Rad2Deg * dt, 360f);
            Vector3 position = _body.TransformPoint(w.restLocal) - _body.up * w.visualExtension;
            // Order matters: body rotation, then steer about body up, then spin about the wheel
            // axle, then the authored mesh rotation.
            Quaternion rotation = _body.rotation * Quaternion.AngleAxis(w.visualSteer, Vector3.up) * Quaternion.AngleAxis(w.spin, Vector3.right) * w.bindRotation;
            w.mesh.SetPositionAndRotation(position, rotation);
            _wheels[i] = w;
        }
    }

    private void UpdateSteeringWheelVisual(float dt)
    {
        if (!_steeringPivot || !steeringWheel) return;
        // Half steer with 450° gives -225°. The minus sign and invertSteeringWheel set which way
        // the rim turns.
        float target = -_steer * steeringWheelMaxRotation * (invertSteeringWheel ? -1f : 1f);
        _visualSteeringWheel = Mathf.Lerp(_visualSteeringWheel, target, 1f - Mathf.Exp(-Mathf.Max(0f, steeringWheelSmoothing) * dt));
        _steeringPivot.localRotation = _steeringBind * Quaternion.AngleAxis(_visualSteeringWheel, _steeringWheelAxisLocal);
    }

    public void GearUI()
    {
        if (!gearText) return;
        int index = Mathf.Clamp((int)currentGear, 0, 7);
        // Text is written only when the gear index changes.
        if (_lastGearUI == index) return;
        gearText.text = GearLabels[index];
        _lastGearUI = index;
    }

    public void CarSpeedUI()
    {
        if (!useUI || !carSpeedText || _speedStrings == null) return;
        float scale = Mathf.Max(0.01f, speedometerScale);
        // The scale changes only the displayed number: 120 km/h with scale 2 shows 60.
        float visualKmh = Mathf.Abs(carSpeed) / scale;
        // Rounded and clamped into the 0–10000 table. Non-finite values show 0.
        int index = Finite(visualKmh) ? Mathf.Clamp(Mathf.RoundToInt(visualKmh), 0, _speedStrings.Length - 1) : 0;
        if (index == _lastSpeedUI) return;
        carSpeedText.text = _speedStrings[index];
        _lastSpeedUI = index;
    }

    private static void CacheInputBar(Image image, out RectTransform rect, out float height)
    {
        rect = image ? image.rectTransform : null;
        height = rect ? Mathf.Abs(rect.rect.height) : 0f;
        if (!rect) return;
        // If the rect reports almost no height, the sizeDelta height is used instead.
        if (height < .01f) height = Mathf.Abs(rect.sizeDelta.y);
        // Keep the authored bottom position fixed while making it grow upward.
        Vector2 position = rect.anchoredPosition;
        position.y -= height * rect.pivot.y;
        rect.pivot = new Vector2(rect.pivot.x, 0f);
        rect.anchoredPosition = position;
        SetBar(rect, height, 0f);
    }

    private static void SetBar(RectTransform rect, float height, float value)
    {
        if (!rect) return;
        Vector2 size = rect.sizeDelta;
        size.y = height * value;
        rect.sizeDelta = size;
    }

    private void UpdateInputBars(float dt)
    {
        // The brake bar shows the service brake, or the pedal when driving against the motion. A
        // held handbrake shows it full.
        float brake = Mathf.Max(_brake, _driveRequest * _forwardSpeed < -.5f ? _pedal : 0f);
        if (_handbrake) brake = 1f;
        // For the player, the throttle bar drops while any brake shows. AI cars show both at once.
        float throttle = brake > .01f && !aiControlled ? 0f : _latestForward;
        float response = Mathf.Max(1f, inputBarResponse) * dt;
        float accel = Mathf.MoveTowards(_accelFill, throttle, response);
        float brakeFill = Mathf.MoveTowards(_brakeFill, brake, response);
        // Each bar moves at most inputBarResponse per second and resizes only when its value
        // changed.
        if (accel != _accelFill) { _accelFill = accel; SetBar(_accelRect, _accelHeight, accel); }
        if (brakeFill != _brakeFill) { _brakeFill = brakeFill; SetBar(_brakeRect, _brakeHeight, brakeFill); }
    }

    private void CollectRPMImages(Transform parent)
    {
        Image image;
        // Depth-first, starting with the parent itself, so bar order follows the hierarchy.
        if (parent.TryGetComponent(out image) && _rpmCount < _rpmImages.Length)
        {
            _rpmImages[_rpmCount] = image;
            _rpmColors[_rpmCount++] = image.color;
        }
        for (int i = 0; i < parent.childCount; i++) CollectRPMImages(parent.GetChild(i));
    }

    private void UpdateRPMSegments()
    {
        if (!rpmSegments) return;
        // A change in direct child count triggers a rescan. Changes deeper in the tree alone do
        // not.
        if (_rpmChildren != rpmSegments.childCount)
        {
            // Known segments get their base colours back first, so the rescan reads those and
            // not the tint.
            for (int i = 0; i < _rpmCount; i++) if (_rpmImages[i]) _rpmImages[i].color = _rpmColors[i];
            _rpmCount = 0;
            CollectRPMImages(rpmSegments);
            _rpmChildren = rpmSegments.childCount;
        }
        float percent = Mathf.Clamp01(_displayRPM / Mathf.Max(1f, engineRedlineRPM));
        // Lit segments are rounded up: 3500 of 7000 RPM on 20 segments lights 10, and any RPM
        // above zero lights at least one.
        int active = Mathf.Clamp(Mathf.CeilToInt(percent * _rpmCount), 0, _rpmCount);
        bool blink = percent >= rpmBlinkStartPercent;
        // Unscaled time keeps the blink running while the game is paused. A speed of 8 gives a
        // 0.25 s period, with alpha between 0.18 and 1.
        float blinkPulse = Mathf.Lerp(.18f, 1f, .5f + .5f * Mathf.Sin(Time.unscaledTime * rpmBlinkSpeed * Mathf.PI));
        for (int i = 0; i < _rpmCount; i++)
        {
            if (!_rpmImages[i]) continue;
            Color target = _rpmColors[i];
            // Unlit segments keep their authored colour at reduced alpha. Near redline, lit
            // segments turn pure red at the blink alpha.
            if (i >= active) target.a *= rpmSegmentOffAlpha;
            else if (blink) { target.r = 1f; target.g = 0f; target.b = 0f; target.a = blinkPulse; }
            if (_rpmImages[i].color != target) _rpmImages[i].color = target;
        }
    }

    private void TickCountdown(float dt)
    {
        if (!_countdownRunning) return;
        _countdownElapsed += dt;
        // The loop lets one long frame pass several stages at once. Zero durations advance
        // immediately, and leftover time carries into the next stage.
        while (_countdownStage < 4)
        {
            float duration = Mathf.Max(0f, _countdownStage < 3 ? countdownNumberDuration : countdownStartDuration);
            if (_countdownElapsed < duration) break;
            _countdownElapsed -= duration;
            _countdownStage++;
            if (_countdownStage < 4) ShowCountdownStage();
        }
        // Stage 4 means the start label has finished, so the race unlocks and the text hides.
        if (_countdownStage >= 4) { CancelRaceStartCountdown(); return; }
        if (!_countdownTransform) return;
        float stageDuration = Mathf.Max(.001f, _countdownStage < 3 ? countdownNumberDuration : countdownStartDuration);
        float progress = Mathf.Clamp01(_countdownElapsed / stageDuration);
        // Number stages punch from the start scale to the punch scale in the first 15% of their
        // time, then settle back to 1. The start stage grows from 0.5 to the punch scale.
        float scale = _countdownStage == 3 ? Mathf.Lerp(.5f, countdownPunchScale, progress) : progress < .15f ? Mathf.Lerp(countdownStartScale, countdownPunchScale, progress / .15f) : Mathf.Lerp(countdownPunchScale, 1f, (progress - .15f) / .85f);
        _countdownTransform.localScale = Vector3.one * scale;
    }

    private void ShowCountdownStage()
    {
        if (countdownText)
        {
            countdownText.gameObject.SetActive(true);
            countdownText.text = CountdownLabels[_countdownStage];
            if (_countdownTransform) _countdownTransform.localScale = Vector3.one * (_countdownStage == 3 ? .5f : countdownStartScale);
        }
        AudioClip clip = _countdownStage == 3 ? countdownStartSound : countdownBeepSound;
        // The engine AudioSource is used when no countdown source is assigned. Nothing plays
        // unless useSounds is on.
        AudioSource source = countdownAudioSource ? countdownAudioSource : carEngineSound;
        if (useSounds && clip && CanPlay(source)) source.PlayOneShot(clip);
    }

    public void CancelRaceStartCountdown()
    {
        // Public so callers can skip the countdown early. It also runs at the end of the countdown
        // and in OnDisable.
        _countdownRunning = false;
        SetRaceStartLocked(false);
        if (countdownText) countdownText.gameObject.SetActive(false);
        if (_countdownTransform) _countdownTransform.localScale = Vector3.one;
    }

    public void SetRaceStartLocked(bool locked)
    {
        // Before Awake there is no body, so only the flag is stored and no pose is saved.
        if (!_rb) { _raceLocked = locked; return; }
        if (locked && !_raceLocked)
        {
            // The pose is saved once, when locking starts, so repeated lock calls do not overwrite
            // it.
            _lockPosition = _rb.position; _lockRotation = _rb.rotation; _countdownWasKinematic = _rb.isKinematic;
            if (!_rb.isKinematic) { SetBodyVelocity(Vector3.zero); _rb.angularVelocity = Vector3.zero; }
            _rb.isKinematic = true;
        }
        else if (!locked && _raceLocked)
        {
            // Unlocking restores whatever kinematic state the body had before locking.
            _rb.isKinematic = _countdownWasKinematic;
            _countdownRunning = false;
        }
        _raceLocked = locked;
    }

    public bool IsRaceStartLocked() => _raceLocked;

    public void CarSounds()
    {
        if (!useSounds)
        {
            StopAudio(carEngineSound); StopAudio(tireScreechSound); return;
        }
        if (CanPlay(carEngineSound) && carEngineSound.clip)
        {
            if (!carEngineSound.isPlaying) { carEngineSound.loop = true; carEngineSound.Play(); }
            // Pitch runs from 0.85 to 2.05 times the initial pitch between idle and redline, then
            // is clamped to 0.55–3.
            float rpmPercent = Mathf.InverseLerp(engineIdleRPM, Mathf.Max(engineIdleRPM + 1f, engineRedlineRPM), _displayRPM);
            float aggression = Mathf.InverseLerp(audioAggressionStartRPM, audioAggressionEndRPM, _displayRPM);
            float targetPitch = _initialPitch * enginePitchMultiplier * Mathf.Lerp(.85f, 2.05f, rpmPercent);
            // Volume adds idle, throttle and RPM-aggression parts. Full throttle at 5250 RPM
            // (halfway from 3500 to 7000) gives 0.25 + 0.45 + 0.175 = 0.875 of the initial volume.
            float targetVolume = _initialVolume * (idleEngineVolume + _throttle * throttleVolumeBoost + aggression * rpmVolumeBoost);
            // Mid-shift dips pitch and volume, then recovers as the shift timer runs out.
            if (_shifting)
            {
                float pulsePhase = 1f - Mathf.Clamp01(_shiftTimer / Mathf.Max(.01f, shiftDelay));
                targetPitch *= Mathf.Lerp(.45f, .8f, pulsePhase);
                targetVolume *= Mathf.Lerp(.55f, .9f, pulsePhase);
            }
            // The larger of the frame time and the time since the last audio update is used, so
            // throttled AI audio covers the skipped frames in one blend.
            float alpha = 1f - Mathf.Exp(-Mathf.Max(.01f, audioSmoothing) * Mathf.Max(Time.deltaTime, _audioElapsed));
            _audioPitch = Mathf.Lerp(_audioPitch, Mathf.Clamp(targetPitch, .55f, 3.0f), alpha);
            _audioVolume = Mathf.Lerp(_audioVolume, Mathf.Clamp01(targetVolume), alpha);
            carEngineSound.pitch = _audioPitch;
            carEngineSound.volume = _audioVolume;
        }

        if (CanPlay(tireScreechSound))
        {
            // Handbrake screech needs speed above 3.33 m/s (12 km/h) and at least one rear wheel
            // on the ground.
            bool rearSlipping = _handbrake && _speed > 3.3333f && (_wheels[2].grounded || _wheels[3].grounded);
            bool screeching = isDrifting || rearSlipping;
            if (screeching && !tireScreechSound.isPlaying) tireScreechSound.Play();
            else if (!screeching) StopAudio(tireScreechSound);
        }
    }

    private static bool CanPlay(AudioSource source) => source && source.enabled && source.gameObject.activeInHierarchy;
    private static void StopAudio(AudioSource source) { if (CanPlay(source) && source.isPlaying) source.Stop(); }

    private void CheckBackfire()
    {
        // Runs in FixedUpdate, so the lift is measured between physics ticks. Throttle above 0.25
        // that drops to 0.05 or less, in a forward gear at or above the RPM gate, pops once.
        if (_oldThrottle > .25f && _latestForward <= .05f && !_raceLocked && currentGear >= GearState.Forward1 && _engineRPM >= exhaustBackfireLiftRPM) PlayBackfire();
        _oldThrottle = _latestForward;
    }

    private void PlayBackfire()
    {
        // At most one pop per rendered frame, even if a lift and a downshift land together.
        if (!useSounds || !exhaustBackfireClip || !CanPlay(carEngineSound) || _lastBackfireFrame == Time.frameCount) return;
        carEngineSound.PlayOneShot(exhaustBackfireClip, Mathf.Clamp01(exhaustBackfireVolume));
        _lastBackfireFrame = Time.frameCount;
    }

    public void DriftCarPS()
    {
        // Smoke comes only from the rear wheels and only while the car counts as drifting and that
        // wheel is grounded.
        bool leftSmoke = useEffects && _wheels[2].grounded && isDrifting;
        bool rightSmoke = useEffects && _wheels[3].grounded && isDrifting;
        SetSmoke(RLWParticleSystem, leftSmoke, ref _leftSmoke);
        SetSmoke(RRWParticleSystem, rightSmoke, ref _rightSmoke);

        // Skid marks also draw with the handbrake held, but only above 12 km/h.
        bool markTread = useEffects && (isDrifting || isTractionLocked) && carSpeed > 12f;
        bool leftTrail = markTread && _wheels[2].grounded;
        bool rightTrail = markTread && _wheels[3].grounded;
        // Trails and smoke change state only on a flip. _effectsInitialized forces the first write
        // and is cleared in OnDisable.
        if (RLWTireSkid && (!_effectsInitialized || leftTrail != _leftTrail)) RLWTireSkid.emitting = leftTrail;
        if (RRWTireSkid && (!_effectsInitialized || rightTrail != _rightTrail)) RRWTireSkid.emitting = rightTrail;
        _leftTrail = leftTrail;
        _rightTrail = rightTrail;
        _effectsInitialized = true;
    }

    private void SetSmoke(ParticleSystem particles, bool active, ref bool previous)
    {
        // Stopping uses StopEmitting, so smoke already in the air fades out naturally.
        if (particles && (!_effectsInitialized || previous != active))
        {
            if (active) particles.Play();
            else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        previous = active;
    }

    private void SetupSparks()
    {
        GameObject go = new GameObject("Procedural Ground Sparks");
        go.transform.SetParent(_body, false);
        _sparks = go.AddComponent<ParticleSystem>();
        // Emission is disabled and nothing plays on awake. Sparks appear only through Emit calls
        // in OnCollisionStay.
        _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = _sparks.main;
        main.playOnAwake = false;
        main.loop = false;
        // World simulation space leaves emitted sparks where they were emitted instead of dragging
        // them with the car.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = sparkLifetime;
        main.startSpeed = sparkSpeed;
        main.startSize = sparkSize;
        main.startColor = new Color(1f, .72f, .12f, 1f);
        main.maxParticles = 128;
        main.gravityModifier = 1.2f;
        ParticleSystem.EmissionModule emission = _sparks.emission; emission.enabled = false;
        ParticleSystem.ShapeModule shape = _sparks.shape; shape.enabled = false;
        ParticleSystemRenderer renderer = _sparks.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        // Falls back to another shader when the first is not found. With neither found, the
        // renderer keeps its default material.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (!shader) shader = Shader.Find("Sprites/Default");
        if (shader) { _sparkMaterial = new Material(shader); renderer.sharedMaterial = _sparkMaterial; }
    }

    private void OnCollisionStay(Collision collision)
    {
        // Returns early unless sparks are ready and enabled, the cooldown has run out, the car is
        // above the minimum speed, and the other object's layer is in the mask.
        if (!_ready || !useGroundSparks || !_sparks || !carBodyBoxCollider || _sparkTimer > 0f || carSpeed < sparkMinimumSpeed || ((1 << collision.gameObject.layer) & sparkGroundLayers.value) == 0) return;
        // The box's bottom face in its own local space, so the contact height below can be
        // compared without world conversions.
        float bottom = carBodyBoxCollider.center.y - carBodyBoxCollider.size.y * .5f;
        for (int i = 0; i < collision.contactCount; i++)
        {
            ContactPoint contact = collision.GetContact(i);
            if (contact.thisCollider != carBodyBoxCollider && contact.otherCollider != carBodyBoxCollider) continue;
            // A contact qualifies only with a normal pointing mostly up along the body (dot at
            // least 0.35) and a height near the box bottom, so side scrapes and roof hits do not
            // spark.
            if (Vector3.Dot(contact.normal, _body.up) < .35f || _sparkBoxTransform.InverseTransformPoint(contact.point).y > bottom + Mathf.Max(.005f, sparkBottomThreshold)) continue;
            // Sparks fly back against the car's motion along the surface. When the car is nearly
            // still, the body's forward direction is used.
            Vector3 scrape = Vector3.ProjectOnPlane(-BodyVelocity(), contact.normal);
            if (scrape.sqrMagnitude < .001f) scrape = _body.forward;
            _sparkEmission.position = contact.point + contact.normal * .015f;
            _sparkEmission.velocity = (scrape.normalized * .7f + contact.normal * .8f).normalized * sparkSpeed;
            _sparkEmission.startLifetime = sparkLifetime; _sparkEmission.startSize = sparkSize;
            _sparks.Emit(_sparkEmission, Mathf.Clamp(sparksPerBurst, 1, 20));
            // One burst per cooldown: the method returns after the first qualifying contact.
            _sparkTimer = Mathf.Max(.03f, sparkCooldown);
            return;
        }
    }

    private void OnDisable()
    {
        // Disabling ends the countdown and releases the lock, clears held touch buttons, stops
        // audio and effects, and restores the saved Rigidbody and shadow settings.
        if (!_ready) return;
        CancelRaceStartCountdown();
        for (int i = 0; i < 5; i++) _touch[i] = false;
        StopAudio(carEngineSound); StopAudio(tireScreechSound);
        if (RLWParticleSystem) RLWParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (RRWParticleSystem) RRWParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (RLWTireSkid) RLWTireSkid.emitting = false;
        if (RRWTireSkid) RRWTireSkid.emitting = false;
        _effectsInitialized = false;
        // The saved settings are written directly, so the next FixedUpdate after re-enabling
        // starts from a clean profile state.
        _rb.solverIterations = _oldSolver;
        _rb.solverVelocityIterations = _oldVelocitySolver;
        _rb.interpolation = _oldInterpolation;
        _rb.collisionDetectionMode = _oldCollisionMode;
        _aiProfile = false;
        if (_shadowsOff) for (int i = 0; i < _vehicleRenderers.Length; i++) if (_vehicleRenderers[i]) _vehicleRenderers[i].shadowCastingMode = _shadowModes[i];
        _shadowsOff = false;
    }

    private void OnDestroy()
    {
        // Only the listeners added in SetupTouchControls are removed. Other entries on the same
        // triggers stay.
        for (int i = 0; i < 5; i++) if (_touchTriggers[i])
        {
            _touchTriggers[i].triggers.Remove(_touchEntries[i * 2]);
            _touchTriggers[i].triggers.Remove(_touchEntries[i * 2 + 1]);
        }
        // A collider's material is restored only if it still holds the slip material, so a
        // material assigned since is left alone.
        if (chassisCollider && chassisCollider.sharedMaterial == _slipMaterial) chassisCollider.sharedMaterial = _oldChassisMaterial;
        if (carBodyBoxCollider && carBodyBoxCollider != chassisCollider && carBodyBoxCollider.sharedMaterial == _slipMaterial) carBodyBoxCollider.sharedMaterial = _oldSparkBoxMaterial;
        if (_slipMaterial) Destroy(_slipMaterial);
        if (_sparkMaterial) Destroy(_sparkMaterial);
        if (_sparks) Destroy(_sparks.gameObject);
        if (_steeringPivot)
        {
            // If the pivot's parent belongs to the car's own root hierarchy, the pivot and wheel
            // go down with it. Otherwise the wheel returns to its original parent and local pose,
            // and the pivot is destroyed.
            bool ownPrefabHierarchy = _steeringParent && _root && (_steeringParent == _root || _steeringParent.IsChildOf(_root));
            if (steeringWheel && !ownPrefabHierarchy) { steeringWheel.SetParent(_steeringParent, false); steeringWheel.localPosition = _steeringLocalPosition; steeringWheel.localRotation = _steeringMeshBind; }
            if (!ownPrefabHierarchy) Destroy(_steeringPivot.gameObject);
        }
    }
}
