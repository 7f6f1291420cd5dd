/*
 * Turns off URP post-processing for this camera in Awake, which removes motion blur along with
 * every other post effect; if the URP camera data is missing, it logs an error and changes
 * nothing.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(Camera))]
public class DisableMotionBlurForCamera : MonoBehaviour
{
    private UniversalAdditionalCameraData cameraData;

    private void Awake()
    {
        cameraData = GetComponent<UniversalAdditionalCameraData>();

        if (cameraData == null)
        {
            Debug.LogError(
                "UniversalAdditionalCameraData was not found on this camera."
            );
            return;
        }

        cameraData.renderPostProcessing = false;
    }
}
