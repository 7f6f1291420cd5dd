/*
 * Keeps at most one of three cameras active, switching them from keyboard input each frame. Start
 * and ResetToThirdPerson select third person, C toggles between first and third person, and
 * holding Q shows the look-back camera while releasing it restores the view saved in
 * wasFirstPersonBeforeLookBack. Every switch goes through SetMainCamera.
 */
using UnityEngine;

public class GarleZaCameraSwitcher : MonoBehaviour
{
    [Header("Camera References")]
    public Camera thirdPersonCamera;
    public Camera firstPersonCamera;
    public Camera lookBackCamera;

    private bool isFirstPerson;
    private bool wasFirstPersonBeforeLookBack;

    void Start()
    {
        isFirstPerson = false;
        SetMainCamera(thirdPersonCamera);

        if (lookBackCamera != null)
            lookBackCamera.gameObject.SetActive(false);
    }

    public void ResetToThirdPerson()
    {
        isFirstPerson = false;
        SetMainCamera(thirdPersonCamera);

        if (lookBackCamera != null)
            lookBackCamera.gameObject.SetActive(false);
    }

    void Update()
    {
        // C
        if (Input.GetKeyDown(KeyCode.C))
        {
            // If Q is held, this toggle also moves the view off the look-back camera.
            isFirstPerson = !isFirstPerson;
            wasFirstPersonBeforeLookBack = isFirstPerson;

            if (isFirstPerson)
                SwitchCamera(firstPersonCamera);
            else
                SwitchCamera(thirdPersonCamera);
        }

        // Q press
        if (Input.GetKeyDown(KeyCode.Q))
        {
            // Records the current view so the Q release can return to it.
            wasFirstPersonBeforeLookBack = isFirstPerson;
            SwitchCamera(lookBackCamera);
        }

        // Q release
        if (Input.GetKeyUp(KeyCode.Q))
        {
            // Uses the view saved when Q was pressed, or the one a C press chose while Q was held.
            if (wasFirstPersonBeforeLookBack)
                SwitchCamera(firstPersonCamera);
            else
                SwitchCamera(thirdPersonCamera);
        }
    }

    void SwitchCamera(Camera camera)
    {
        SetMainCamera(camera);
    }

    /// <summary>
    /// Enables each assigned camera only if it is the one passed, so a null argument such as an
    /// unassigned look-back camera leaves every camera disabled.
    /// </summary>
    void SetMainCamera(Camera activeCamera)
    {
        if (thirdPersonCamera != null)
            thirdPersonCamera.gameObject.SetActive(activeCamera == thirdPersonCamera);

        if (firstPersonCamera != null)
            firstPersonCamera.gameObject.SetActive(activeCamera == firstPersonCamera);

        if (lookBackCamera != null)
            lookBackCamera.gameObject.SetActive(activeCamera == lookBackCamera);
    }
}
