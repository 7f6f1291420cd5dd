/*
 * Each test boots the sample race through Green, which waits past the flag and the countdown. It
 * then drives the player car with text commands and raw key holds, and checks the controller's
 * state, the HUD, the log and the effects. Keys held with Host.Hold stay down through the Do
 * commands that follow until Host.Release, so a "hold W" run with D held both throttles and
 * steers. The Heading extension turns the car's forward vector into a yaw angle for the steering
 * checks.
 */
using System.Linq;
using GarleZa.Play;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Harness;
using Gear = PrometeoCarController_Realistic_final_v2.GearState;

public class DrivingTests
{
    [Fact]
    public void KeyboardDrivesShiftsBrakesReversesTurnsAndDrifts()
    {
        Green();
        Do("hold W 8");
        Assert.True(Player.carSpeed > 80f);
        Assert.Equal(Gear.Forward2, Player.currentGear);
        Assert.Equal("2", Get<Text>("Gear Text").text);
        // The speed readout is parsed as a whole number and must lie within 3 of carSpeed either
        // way.
        Assert.InRange(int.Parse(Get<Text>("Speed Text").text), Player.carSpeed - 3f, Player.carSpeed + 3f);
        // The first throttle sample in the diagnostic log must come from the simulated phase and
        // report four contacts.
        Assert.Contains(Host.Log, l => l.StartsWith("[CAR MOTION DIAG] sample=first-throttle car=Player Car") && l.Contains("phase=simulated") && l.Contains("contacts=4"));
        Assert.True(Get<Image>("Throttle Bar").rectTransform.sizeDelta.y > 150f);

        float heading = Player.transform.Yaw();
        Host.Hold(KeyCode.D);
        Do("hold W 1.5");
        Host.Release(KeyCode.D);
        // Holding D through 1.5 s of throttle must turn the heading right by more than 5 degrees,
        // since Yaw grows to the right. Holding A for the same time then has to bring it back
        // below that mark.
        Assert.True(Player.transform.Yaw() > heading + 5f);
        Host.Hold(KeyCode.A);
        Do("hold W 1.5");
        Host.Release(KeyCode.A);
        Assert.True(Player.transform.Yaw() < heading + 5f);

        Host.Hold(KeyCode.W);
        // W stays held from Host.Hold while Space is held for 0.6 s, so throttle and handbrake act
        // together, which must lock traction and start a drift.
        Do("hold Space 0.6");
        Host.Release(KeyCode.W);
        Assert.True(Player.isTractionLocked);
        Assert.True(Player.isDrifting);

        Do("hold S 6");
        Assert.Equal(Gear.Reverse, Player.currentGear);
        Assert.Equal("R", Get<Text>("Gear Text").text);
        // A dot product of the body's velocity with the car's forward axis below -1 means the car
        // is moving backwards at more than one unit a second.
        Assert.True(Vector3.Dot(Get<Rigidbody>("Player Car").linearVelocity, Player.transform.forward) < -1f);

        // Placed under the track's root, the car still stands and drives on the track's ground.
        Host.RegisterScene("Nested", () =>
        {
            Scenes.SampleScene();
            // SetParent with worldPositionStays true keeps the car's world pose, so only its local
            // values change under the track root.
            Object("Player Car").transform.SetParent(Object("Spa-Francorchamps Track").transform, true);
        });
        SceneManager.LoadScene("Nested");
        // Two frames let the scene load before the race is started and the 4.1 s countdown runs,
        // as Green does.
        Host.Step(2);
        StartRace();
        Host.Run(4.1f);
        Do("hold W 3");
        Assert.True(Player.carSpeed > 30f);
        // Precision 1 rounds both sides to one decimal, so a height of roughly 0.75 up to 0.85
        // passes.
        Assert.Equal(0.78f, Player.transform.position.y, 1);

        // Without the realistic drivetrain the car keeps first gear, and only maxSpeed caps it.
        Green();
        // The setting is given as the string "False". With the drivetrain off and a 120 cap, 7 s
        // of throttle must pass 110 while the gear stays first.
        Do("set Player Car useRealisticDrivetrain False", "set Player Car maxSpeed 120", "hold W 7");
        Assert.Equal(Gear.Forward1, Player.currentGear);
        Assert.True(Player.carSpeed > 110f, Player.carSpeed.ToString());
    }
}

public class CarPresentationTests
{
    [Fact]
    public void TouchThrottleDrivesWhileThePointerIsDown()
    {
        Green();
        // Touch controls are switched on before the throttle button is pressed, and 3 s with the
        // pointer down must pass a speed of 20.
        Do("set Player Car useTouchControls true", "touch Throttle Button down", "run 3");
        float speed = Player.carSpeed;
        Assert.True(speed > 20f);
        Do("touch Throttle Button up", "run 1");
        // One second after the pointer lifts, the speed must have dropped and the throttle bar
        // must have shrunk below 20, against over 150 under full keyboard throttle.
        Assert.True(Player.carSpeed < speed);
        Assert.True(Get<Image>("Throttle Bar").rectTransform.sizeDelta.y < 20f);
    }

    [Fact]
    public void SoundsLightsAndEffectsFollowTheDriving()
    {
        Green();
        var car = Player;
        AudioSource engine = car.carEngineSound;
        Light[] head = Object("Headlights").GetComponentsInChildren<Light>(), brake = Object("Rear Lights").GetComponentsInChildren<Light>();
        Image[] segments = Object("RPM Segments").GetComponentsInChildren<Image>();
        // A segment counts as lit when its alpha is above one half.
        int Lit() => segments.Count(s => s.color.a > 0.5f);
        Transform wheel = car.frontLeftMesh.transform, pivot = Object("Steering Wheel Pivot").transform;
        // The rest poses are kept so that later turns can be measured as angles from them.
        Quaternion wheelPose = wheel.localRotation, pivotPose = pivot.localRotation;
        float idlePitch = engine.pitch;
        int idleLit = Lit();
        Assert.True(engine.isPlaying);
        Assert.True(head.All(l => l.enabled) && brake.All(l => !l.enabled));

        Do("hold W 8");
        Assert.True(engine.pitch > idlePitch + 0.3f);
        // Eight seconds of throttle must light more than four extra RPM segments and turn the
        // front-left wheel mesh by more than a degree.
        Assert.True(Lit() > idleLit + 4);
        Assert.True(Quaternion.Angle(wheelPose, wheel.localRotation) > 1f);
        // Three more frames pass before the backfire one-shot is looked for. Straight driving must
        // show no screech, smoke or skid marks.
        Host.Step(3);
        Assert.Contains(engine.oneShots, c => c.name == "exhaust_backfire");
        Assert.False(car.tireScreechSound.isPlaying || car.RLWParticleSystem.isPlaying || car.RLWTireSkid.emitting);

        Host.Hold(KeyCode.S);
        Host.Step(6);
        // Six frames of braking with S light every brake light while the headlights stay on.
        Assert.True(brake.All(l => l.enabled) && head.All(l => l.enabled));
        Host.Release(KeyCode.S);
        Host.Hold(KeyCode.D);
        Do("hold W 0.5");
        // With D held through half a second of throttle, the steering wheel pivot turns more than
        // 20 degrees from its rest pose.
        Assert.True(Quaternion.Angle(pivotPose, pivot.localRotation) > 20f);
        Host.Release(KeyCode.D);
        // Half a second of Space alone, after the steering is released, must start the screech and
        // both rear wheels' smoke and skid trails.
        Do("hold Space 0.5");
        Assert.True(car.tireScreechSound.isPlaying);
        Assert.True(car.RLWParticleSystem.isPlaying && car.RRWParticleSystem.isPlaying);
        Assert.True(car.RLWTireSkid.emitting && car.RRWTireSkid.emitting);
    }

    [Fact]
    public void ChassisScrapingTheKerbAtSpeedThrowsSparks()
    {
        Green();
        ParticleSystem sparks = Object("Procedural Ground Sparks").GetComponent<ParticleSystem>();
        Do("hold W 8");
        // Eight seconds of straight throttle emit no sparks, and only the further 1.5 s does, so
        // the scrape falls in that later stretch of the run.
        Assert.Equal(0, sparks.emittedCount);
        Do("hold W 1.5");
        Assert.True(sparks.emittedCount > 0);
    }
}

/// <summary>
/// Atan2 takes the forward vector's x over its z. Facing +z gives 0, facing +x gives 90 and facing
/// -x gives -90, so the result lies between -180 and 180.
/// </summary>
static class Heading
{
    // The car's yaw in degrees, turning right positive.
    public static float Yaw(this Transform t) => Mathf.Atan2(t.forward.x, t.forward.z) * Mathf.Rad2Deg;
}
