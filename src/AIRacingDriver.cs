/*
 * Drives the car along an AIRaceTrack on each physics step. It finds the nearest sample and steers
 * toward a look-ahead point that moves farther out as speed rises. It sets a target speed from the
 * sharpest turn found at several distances ahead, and converts the gap to the current speed into
 * throttle or brake. Steering is smoothed before the inputs are handed to the car controller.
 * Speeds are handled in km/h, derived from the rigidbody velocity in m/s.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PrometeoCarController_Realistic_final_v2))]
public class AIRacingDriver : MonoBehaviour
{
    [Header("Track")]
    public AIRaceTrack track;

    [Header("Steering")]
    [Min(3f)] public float steeringLookAhead = 8f;
    [Min(5f)] public float highSpeedLookAhead = 20f;
    [Range(0.1f, 3f)] public float steeringSensitivity = 1.2f;
    [Range(0.1f, 8f)] public float steeringSmoothing = 5f;

    [Header("Speed")]
    public float targetTopSpeed = 180f;
    public float minimumCornerSpeed = 35f;
    public float cornerLookAhead = 55f;
    [Range(0.2f, 3f)] public float cornerBrakingStrength = 1.15f;

    [Header("Throttle / Brake")]
    [Range(0.1f, 2f)] public float throttleSensitivity = 1.0f;
    [Range(0.1f, 2f)] public float brakingSensitivity = 1.0f;
    [Range(0f, 1f)] public float cornerThrottleReduction = 0.55f;

    [Header("Recovery")]
    public float recoveryDistance = 12f;
    public float recoverySpeed = 45f;

    [Header("Debug")]
    public bool showDebug = true;

    Rigidbody rb;
    PrometeoCarController_Realistic_final_v2 car;

    /// <summary>
    /// Recomputed at the start of every FixedUpdate; both calculation methods and the gizmo read
    /// it.
    /// </summary>
    int currentIndex;
    float currentSteering;
    float targetSteering;
    float throttle;
    float brake;
    float targetSpeed;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        car = GetComponent<PrometeoCarController_Realistic_final_v2>();

        // Set here as well as in OnEnable, so the controller is switched over before the first
        // physics step; OnDisable hands control back.
        car.aiControlled = true;
    }

    private void Start()
    {
        if (track != null)
            currentIndex = track.FindClosestPoint(transform.position);
    }

    private void OnEnable()
    {
        if (car != null)
            car.aiControlled = true;
    }

    private void OnDisable()
    {
        if (car != null)
            car.DisableAIControl();
    }

    private void FixedUpdate()
    {
        if (track == null || track.Count < 3)
        {
            // With no usable track, the car gets zero steering, zero throttle and a brake of 1.
            car.SetAIInputs(0f, 0f, 1f);
            return;
        }

        currentIndex = track.FindClosestPoint(transform.position);

        CalculateSteering();
        CalculateSpeedAndPedals();

        // Moves a fraction of the way toward the target on each step. For example, with smoothing
        // 5 and a fixed step of 0.02 s, it covers 10% of the remaining gap per step.
        currentSteering = Mathf.Lerp(
            currentSteering,
            targetSteering,
            steeringSmoothing * Time.fixedDeltaTime
        );

        car.SetAIInputs(
            currentSteering,
            throttle,
            brake
        );
    }

    private void CalculateSteering()
    {
        // Speed as a fraction of the top speed. For example, 90 km/h with a top speed of 180 gives
        // 0.5, so the look-ahead is Lerp(8, 20, 0.5) = 14 m.
        float speed01 = Mathf.Clamp01(
            (rb.linearVelocity.magnitude * 3.6f) /
            Mathf.Max(1f, targetTopSpeed)
        );

        float lookAhead = Mathf.Lerp(
            steeringLookAhead,
            highSpeedLookAhead,
            speed01
        );

        int aheadIndex = track.GetPointAhead(
            currentIndex,
            lookAhead
        );

        Vector3 targetPoint = track.GetPoint(aheadIndex);
        Vector3 targetForward = track.GetForward(aheadIndex);

        Vector3 localTarget =
            transform.InverseTransformPoint(targetPoint);

        // Sideways offset of the target in the car's local space, scaled by the look-ahead
        // distance: a target 4 m to the right at 8 m ahead gives 0.5.
        float lateralError =
            localTarget.x / Mathf.Max(1f, lookAhead);

        float headingError = Vector3.SignedAngle(
            transform.forward,
            targetForward,
            Vector3.up
        );

        float pathSteering =
            Mathf.Clamp(lateralError, -1f, 1f);

        float angleSteering =
            Mathf.Clamp(headingError / 40f, -1f, 1f);

        // For example, a path term of 0.5 and a 20° heading error give (0.5·0.85 + 0.5·0.7)·1.2 ≈
        // 0.93 before the clamp.
        targetSteering =
            (pathSteering * 0.85f + angleSteering * 0.7f) *
            steeringSensitivity;

        // When the car is farther than recoveryDistance from the line, steering is strengthened by
        // half again, then clamped to the range -1 to 1.
        if (DistanceFromLine() > recoveryDistance)
            targetSteering *= 1.5f;

        targetSteering =
            Mathf.Clamp(targetSteering, -1f, 1f);
    }

    /// <summary>
    /// Horizontal distance from the car to the line's closest point, at that point's height.
    /// </summary>
    private float DistanceFromLine()
    {
        Vector3 closestPoint =
            track.GetPoint(currentIndex);

        return Vector3.Distance(
            new Vector3(
                transform.position.x,
                closestPoint.y,
                transform.position.z
            ),
            closestPoint
        );
    }

    private void CalculateSpeedAndPedals()
    {
        float currentSpeed =
            rb.linearVelocity.magnitude * 3.6f;

        float maxCurvature = 0f;

        float[] looks =
        {
            12f,
            25f,
            40f,
            cornerLookAhead
        };

        foreach (float look in looks)
        {
            int cornerIndex =
                track.GetPointAhead(currentIndex, look);

            maxCurvature = Mathf.Max(
                maxCurvature,
                track.GetCurvature(cornerIndex, 6)
            );
        }

        // The sharpest curvature among four look-ahead distances sets how much to slow down. For
        // example, a curvature of 0.02 gives 0.48. That yields 180→35 lerped to about 110 km/h,
        // and the 0.78 blend lowers it further to about 104.
        float cornerAmount =
            Mathf.Clamp01(maxCurvature * 24f);

        targetSpeed = Mathf.Lerp(
            targetTopSpeed,
            minimumCornerSpeed,
            cornerAmount
        );

        targetSpeed = Mathf.Lerp(
            targetSpeed,
            targetSpeed * 0.78f,
            cornerAmount * 0.55f
        );

        if (DistanceFromLine() > recoveryDistance)
            targetSpeed = Mathf.Min(
                targetSpeed,
                recoverySpeed
            );

        float speedError =
            currentSpeed - targetSpeed;

        brake = 0f;

        // Braking starts only more than 2 km/h above target. Between the target and target + 2,
        // both pedals are zero. For example, at 130 against a target of 104: 26 / 57.2 ≈ 0.45, and
        // the corner factor raises it to about 0.49.
        if (speedError > 2f)
        {
            brake =
                Mathf.Clamp01(
                    speedError /
                    Mathf.Max(10f, targetSpeed * 0.55f)
                ) *
                brakingSensitivity;

            brake *= Mathf.Lerp(
                1f,
                cornerBrakingStrength,
                cornerAmount
            );
        }

        if (currentSpeed < targetSpeed)
        {
            // Any deficit opens the throttle to at least 0.35, reaching full throttle at 35 km/h
            // below target. For example, a 17.5 km/h deficit gives 0.675.
            float acceleration =
                Mathf.Clamp01(
                    (targetSpeed - currentSpeed) /
                    35f
                );

            throttle = Mathf.Lerp(
                0.35f,
                1f,
                acceleration
            );
        }
        else
        {
            throttle = 0f;
        }

        // Uses currentSteering from the previous step, because smoothing runs after this method.
        // At full lock, throttle is scaled by 1 − cornerThrottleReduction.
        throttle *= Mathf.Lerp(
            1f,
            1f - cornerThrottleReduction,
            Mathf.Abs(currentSteering)
        );

        throttle *=
            Mathf.Clamp01(1f - brake);

        throttle =
            Mathf.Clamp01(throttle);

        brake =
            Mathf.Clamp01(brake);
    }

    public void SetTrack(AIRaceTrack newTrack)
    {
        track = newTrack;

        // Switching tracks resyncs the index at once, so the gizmo and the next step use the new
        // line.
        if (track != null)
            currentIndex =
                track.FindClosestPoint(
                    transform.position
                );
    }

    private void OnDrawGizmos()
    {
        if (!showDebug ||
            track == null ||
            track.Count < 2)
            return;

        // Draws the base steeringLookAhead target from the last stored index, not the speed-scaled
        // point used for steering.
        int aheadIndex =
            track.GetPointAhead(
                currentIndex,
                steeringLookAhead
            );

        Vector3 target =
            track.GetPoint(aheadIndex);

        Gizmos.DrawLine(
            transform.position,
            target
        );

        Gizmos.DrawSphere(
            target,
            0.45f
        );
    }
}
