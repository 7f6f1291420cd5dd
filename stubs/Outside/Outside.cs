// Stand-ins for the outside pieces the game uses and the project does not hold: the online
// account service's client (sign-in only, no server) and two volumetric URP add-on overrides.
using UnityEngine;
using UnityEngine.Rendering;

public class LeaderboardService : MonoBehaviour
{
    public static LeaderboardService Instance { get; private set; }

    // Whether an account is signed in; nothing here signs one in, as no service is reachable.
    public bool isSignedIn;

    void Awake() => Instance = this;

    public void RevokeAndLogout()
    {
        isSignedIn = false;
        Debug.Log("LeaderboardService: signed out.");
    }
}

public sealed class VolumetricFogVolumeComponent : VolumeComponent
{
    public ClampedIntParameter maxSteps = new ClampedIntParameter(128, 8, 1024);
    public ClampedIntParameter blurIterations = new ClampedIntParameter(2, 0, 4);
    public BoolParameter enableAdditionalLightsContribution = new BoolParameter(true);
}

public sealed class VolumetricClouds : VolumeComponent
{
    public BoolParameter microErosion = new BoolParameter(true);
    public ClampedIntParameter numPrimarySteps = new ClampedIntParameter(48, 16, 256);
    public ClampedIntParameter numLightSteps = new ClampedIntParameter(8, 1, 16);
}
