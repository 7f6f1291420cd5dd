/*
 * Drives the track scene to check AI driving and engine audio, the chase camera, lap timing, the
 * minimap, and surface sounds and shake. Each test starts with Boot and StartRace or with Green,
 * then advances simulated time with Host.Run, Host.Step and held keys. The tests then assert on
 * positions, log lines and audio state. Race samples car positions every half second to sum the
 * distance driven and the farthest distance from the waypoints, which two AI tests use as their
 * pass mark.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using static Harness;

public class AITests
{
    static readonly string[] Field = { "AI Car 01", "AI Car 02", "AI Car 03" };

    // Runs the race and returns, per car, the distance driven and the farthest it strayed from the
    // waypoint line.
    static (float driven, float stray)[] Race(string[] cars, float seconds)
    {
        // Skip(1) drops the Waypoints object's own transform, which GetComponentsInChildren
        // returns first, leaving the child waypoint positions.
        Vector3[] line = Object("Waypoints").GetComponentsInChildren<Transform>().Skip(1).Select(t => t.position).ToArray();
        Transform[] bodies = cars.Select(n => Object(n).transform).ToArray();
        var result = new (float driven, float stray)[cars.Length];
        Vector3[] last = bodies.Select(b => b.position).ToArray();
        // seconds × 2 half-second runs, so 25 s gives 50 samples.
        for (int step = 0; step < seconds * 2; step++)
        {
            Host.Run(0.5f);
            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 p = bodies[i].position;
                // Distance is summed as straight chords between samples, a little shorter than a
                // curved path.
                result[i].driven += Vector3.Distance(p, last[i]);
                // Stray is measured from the car's position with height dropped to the nearest
                // waypoint point, not to the line between points, so part of the waypoint spacing
                // counts as stray.
                result[i].stray = Mathf.Max(result[i].stray, line.Min(q => Vector3.Distance(new Vector3(p.x, 0f, p.z), q)));
                last[i] = p;
            }
        }
        return result;
    }

    [Fact]
    public void FieldHoldsThroughTheCountdownThenLaunchesAndFollowsTheLine()
    {
        Boot();
        StartRace();
        Vector3[] grid = Field.Select(n => Object(n).transform.position).ToArray();
        // At 3.5 s the countdown still holds every car within 5 cm of its grid spot.
        Host.Run(3.5f);
        Assert.All(Field.Select((n, i) => Vector3.Distance(Object(n).transform.position, grid[i])), d => Assert.True(d < 0.05f));
        Host.Run(1f);
        Assert.All(Field, n => Assert.True(Get<Rigidbody>(n).linearVelocity.magnitude > 0.5f));

        // Over 25 s each car must cover more than 300 m and stay within 10 m; the tuple is printed
        // on failure.
        Assert.All(Race(Field, 25f), r => Assert.True(r.driven > 300f && r.stray < 10f, r.ToString()));

        // Rebooted with the race line cleared before the first frame, so the cars stay on the grid
        // for six seconds instead of launching.
        Boot(beforeFirstFrame: () => Get<AIController>("AI Controller").raceLine = null);
        StartRace();
        Host.Run(6f);
        Assert.All(Field.Select((n, i) => Vector3.Distance(Object(n).transform.position, grid[i])), d => Assert.True(d < 0.05f));
    }

    [Fact]
    public void SingleDriverFollowsItsTrackRoundTheLoop()
    {
        Boot();
        StartRace();
        Host.Run(11.5f);
        // Nudged 3 m off the straight at speed, it steers back without weaving.
        Rigidbody car = Get<Rigidbody>("AI Racing Car");
        car.position += new Vector3(0f, 0f, 3f);
        // After 2.5 s to recover, 150 frames record the largest yaw rate, which must stay under
        // 0.5 rad/s.
        Host.Run(2.5f);
        float yawRate = 0f;
        for (int frame = 0; frame < 150; frame++)
        {
            Host.Step();
            yawRate = Mathf.Max(yawRate, Mathf.Abs(car.angularVelocity.y));
        }
        Assert.True(yawRate < 0.5f, yawRate.ToString());
        (float driven, float stray) = Race(new[] { "AI Racing Car" }, 25f)[0];
        Assert.True(driven > 200f, driven.ToString());
        Assert.True(stray < 10f, stray.ToString());
    }

    [Fact]
    public void AIEngineVolumeFadesWithDistanceFromThePlayer()
    {
        Boot();
        StartRace();
        AudioSource near = Object("AI Car 01").GetComponentInChildren<AudioSource>();
        AudioSource mid = Object("AI Car 03").GetComponentInChildren<AudioSource>();
        Host.Run(1f);
        Assert.True(near.isPlaying);
        Assert.Equal(1f, near.volume, 2);
        // Near the player the engine plays at full volume, while a car further away sits partway
        // through the fade.
        Assert.InRange(mid.volume, 0.05f, 0.95f);

        Host.Run(20f);
        // After 20 s of racing the near car is over 100 m from the player and its volume has
        // fallen to zero.
        Assert.True(Vector3.Distance(near.transform.position, Object("Player Car").transform.position) > 100f);
        Assert.Equal(0f, near.volume, 3);
        // Disabling the manager puts the volume back to 1 at once.
        Get<AISoundManager>("AI Sound Manager").enabled = false;
        Assert.Equal(1f, near.volume);

        // Rebuilding the list logs how many AI cars it found, four here.
        Do("call AI Sound Manager RebuildAIAudioList");
        Assert.True(Logged("[AISoundManager] AI audio list rebuilt. 4 AI cars registered."));
    }
}

public class TrackTests
{
    [Fact]
    public void CameraWidensAndBlursWithSpeedAndFollowsTheChassis()
    {
        Green();
        Camera camera = Get<Camera>("Main Camera");
        MotionBlur blur = null;
        Get<Volume>("GarleZa Camera Motion Blur Volume").profile.TryGet(out blur);
        Assert.Equal(60f, camera.fieldOfView, 1);
        Host.Hold(KeyCode.W);
        Host.Run(2f);
        // After two seconds of throttle the blur is still zero, but the camera has dropped back
        // over 2 cm from its rest offset of (0, 1.6, −5.5).
        Assert.Equal(0f, blur.intensity.value);
        Vector3 moved = camera.transform.localPosition - new Vector3(0f, 1.6f, -5.5f);
        Assert.True(moved.z < -0.02f, moved.ToString());
        Host.Run(6f);
        Host.Release(KeyCode.W);
        Assert.True(camera.fieldOfView > 63f);
        Assert.True(blur.intensity.value > 0.03f);
        // A zero y on the camera's right axis shows it stays level with no roll.
        Assert.Equal(0f, camera.transform.right.y, 3);
    }

    [Fact]
    public void StartFinishLineCountsAndTimesLapsUntilTheFinish()
    {
        Green();
        Rigidbody car = Get<Rigidbody>("Player Car");
        // Each crossing teleports the car from x −40 to x −46 across the line, steps once so the
        // trigger sees the move, then waits a second, which yields the 1.0x s lap time.
        void Cross()
        {
            car.position = new Vector3(-40f, 0.78f, -62.5f);
            Host.Step();
            car.position = new Vector3(-46f, 0.78f, -62.5f);
            Host.Run(1f);
        }
        for (int i = 0; i < 5; i++)
            Cross();
        // A loose physics box dropped near the line checks that only the player car is logged.
        var box = new GameObject("Loose Box");
        box.AddComponent<Rigidbody>();
        box.AddComponent<BoxCollider>();
        box.transform.position = new Vector3(-40f, 1f, -60f);
        Host.Step(2);

        string[] laps = Host.Log.Where(l => l.StartsWith("GarleZa: Player Car")).ToArray();
        // Five crossings give three lap lines and the finish line, so at least one crossing adds
        // nothing.
        Assert.Equal(4, laps.Length);
        Assert.Matches(@"^GarleZa: Player Car lap 1/3 in 1\.0\d s\.$", laps[0]);
        Assert.StartsWith("GarleZa: Player Car lap 3/3", laps[2]);
        Assert.Equal("GarleZa: Player Car has finished the race.", laps[3]);
        Assert.DoesNotContain(Host.Log, l => l.Contains("Loose Box"));
    }

    [Fact]
    public void MinimapMarkersFollowThePlayerAndTheAICars()
    {
        Green();
        RectTransform player = Get<RectTransform>("Player Marker");
        Assert.Equal(-31.5f, player.anchoredPosition.x, 1);
        Assert.Equal(-84f, player.anchoredPosition.y, 1);
        // The dots are found by the names 01 to 03; the "0" prefix only yields these for single
        // digits.
        RectTransform[] dots = Enumerable.Range(1, 3).Select(i => Get<RectTransform>("Runtime AI Dot 0" + i)).ToArray();
        Vector2[] before = dots.Select(d => d.anchoredPosition).ToArray();
        Do("hold W 3");
        Assert.True(player.anchoredPosition.x > -31.5f + 2f);
        Assert.All(dots.Select((d, i) => d.anchoredPosition.x - before[i].x), dx => Assert.True(dx > 2f));
    }

    [Fact]
    public void KerbsRumbleUnderThePlayerAtSpeedWithACooldown()
    {
        Green();
        Assert.True(Logged("[RumbleStrip] Reference material found: nur_inf08_d_tga1.0_red"));
        Assert.True(Logged("[RumbleStrip] Detected: Kerb Straight | Material: nur_inf08_d_tga1.0_red"));
        Assert.True(Logged("[RumbleStrip] Finished. Found 3 rumble strip objects."));
        Assert.NotNull(Get<RumbleStripCollisionDetector>("Kerb Corner West"));
        AudioSource rumble = Get<AudioSource>("Rumble Strip Manager");

        var heard = new List<float>();
        Host.Hold(KeyCode.W);
        // With throttle held for 600 frames, the time of each new one-shot is recorded; every gap
        // must be at least 0.12 s.
        for (int frame = 0; frame < 600; frame++)
        {
            int before = rumble.oneShots.Count;
            Host.Step();
            if (rumble.oneShots.Count > before)
                heard.Add(Time.time);
        }
        Assert.NotEmpty(heard);
        Assert.All(heard.Zip(heard.Skip(1), (a, b) => b - a), gap => Assert.True(gap >= 0.12f));

        Host.Release(KeyCode.W);
        Rigidbody car = Get<Rigidbody>("Player Car");
        // Parked kinematic with zero velocity at x = 70, the car must trigger no one-shot for half
        // a second.
        car.isKinematic = true;
        car.linearVelocity = Vector3.zero;
        car.position = new Vector3(70f, 0.78f, -62.5f);
        int count = rumble.oneShots.Count;
        Host.Run(0.5f);
        Assert.Equal(count, rumble.oneShots.Count);
    }

    [Fact]
    public void GravelAndKerbsSoundAndShakeOnlyWhileMoving()
    {
        Green();
        AudioSource[] sources = Object("Vehicle Surface Audio").GetComponents<AudioSource>();
        // Single throws unless exactly one source carries each clip.
        AudioSource gravel = sources.Single(s => s.clip.name == "gravel_loop"), kerb = sources.Single(s => s.clip.name == "rumble_loop");
        Transform body = Object("Player Car").transform.Find("Body");
        Vector3 rest = body.localPosition;

        Transform car = Object("Player Car").transform;
        Rigidbody rb = car.GetComponent<Rigidbody>();
        bool shook = false;
        Host.Hold(KeyCode.W);
        // Drives until the car passes x = −40 or 400 frames pass, noting any body offset on the
        // way.
        for (int frame = 0; frame < 400 && car.position.x < -40f; frame++)
        {
            Host.Step();
            shook |= body.localPosition != rest;
        }
        Host.Release(KeyCode.W);
        Host.Step(6);
        // Six frames after lifting off on gravel, the gravel loop plays loud and the kerb loop is
        // silent.
        Assert.True(gravel.isPlaying && gravel.volume > 0.5f);
        Assert.False(kerb.isPlaying);
        Assert.True(shook || body.localPosition != rest);

        Host.Hold(KeyCode.S);
        // Sampled finely while the car brakes on the gravel, the shake moves on smoothly
        // instead of jumping each time the speed changes.
        Do("fps 1200");
        float jump = 0f;
        Vector3 last = body.localPosition;
        for (int frame = 0; frame < 240; frame++)
        {
            Host.Step();
            jump = Mathf.Max(jump, Vector3.Distance(body.localPosition, last));
            last = body.localPosition;
        }
        Do("fps 60");
        // At 1200 fps the largest per-frame body jump must stay under 1 cm.
        Assert.True(jump < 0.01f, jump.ToString());
        for (int frame = 0; frame < 300 && rb.linearVelocity.magnitude > 0.3f; frame++)
            Host.Step();
        Host.Release(KeyCode.S);
        Host.Step(10);
        // With the car stopped short of x = −17, the gravel loop stops at zero volume and the body
        // returns exactly to rest.
        Assert.True(rb.linearVelocity.magnitude < 0.65f && car.position.x < -17f);
        Assert.False(gravel.isPlaying);
        Assert.Equal(0f, gravel.volume);
        Assert.Equal(rest, body.localPosition);

        // Driving on must reach a kerb and start the kerb loop within 600 frames.
        Host.Hold(KeyCode.W);
        bool kerbHeard = false;
        for (int frame = 0; frame < 600 && !kerbHeard; frame++)
        {
            Host.Step();
            kerbHeard = kerb.isPlaying;
        }
        Assert.True(kerbHeard);
    }
}
