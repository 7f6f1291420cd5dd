/*
 * At Start, scans every renderer under the root and matches material names, with any " (Instance)"
 * suffix removed, against a prefix or the reference strip's own materials. Each match that has a
 * MeshCollider gets a detector pointing back here. Detectors then report contacts to
 * PlayerEnteredRumbleStrip. That method plays one sound shot only when the contact involves the
 * player car, the car is moving fast enough, and the cooldown since the last shot has passed.
 */
using UnityEngine;

public class RumbleStripSoundManager : MonoBehaviour
{
    [Header("Track")]
    [Tooltip("The root of your Nurb FBX.")]
    public Transform nurbRoot;

    [Tooltip("Drag ONE rumble strip here.")]
    public Transform referenceRumbleStrip;

    [Header("Player")]
    [Tooltip("Your player car transform.")]
    public Transform playerCar;

    [Header("Sound")]
    public AudioClip rumbleSound;
    public AudioSource audioSource;
    [Range(0f, 1f)]
    public float volume = 0.7f;

    [Tooltip("Minimum car speed before rumble sound can play.")]
    public float minimumSpeed = 2f;

    [Tooltip("Minimum time between rumble sound triggers.")]
    public float soundCooldown = 0.12f;

    [Header("Material Matching")]
    [Tooltip("Only materials beginning with this text will be detected.")]
    public string materialNamePrefix = "nur_inf08_d_tga1.0";

    /// <summary>
    /// Starts far in the past so the first qualifying contact is not held back by the cooldown.
    /// </summary>
    private float lastSoundTime = -999f;

    /// <summary>
    /// Cleared on each scan; detectors attached by an earlier scan keep their manager reference
    /// either way.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<GameObject> detectedStrips =
        new System.Collections.Generic.HashSet<GameObject>();

    private void Start()
    {
        FindRumbleStrips();
    }

    [ContextMenu("Find Rumble Strips")]
    public void FindRumbleStrips()
    {
        if (nurbRoot == null)
        {
            Debug.LogError("[RumbleStrip] Nurb Root is not assigned.");
            return;
        }

        if (referenceRumbleStrip == null)
        {
            Debug.LogError("[RumbleStrip] Reference Rumble Strip is not assigned.");
            return;
        }

        detectedStrips.Clear();

        Renderer referenceRenderer = referenceRumbleStrip.GetComponent<Renderer>();

        if (referenceRenderer == null)
        {
            Debug.LogError("[RumbleStrip] Reference strip does not have a Renderer.");
            return;
        }

        System.Collections.Generic.List<string> exactMaterialNames =
            new System.Collections.Generic.List<string>();

        // The reference renderer's own material names also count as matches, with duplicates
        // skipped.
        foreach (Material material in referenceRenderer.sharedMaterials)
        {
            if (material == null)
                continue;

            string cleanedName = CleanMaterialName(material.name);

            if (!exactMaterialNames.Contains(cleanedName))
                exactMaterialNames.Add(cleanedName);

            Debug.Log("[RumbleStrip] Reference material found: " + cleanedName);
        }

        // The true argument includes inactive children in the scan.
        Renderer[] allRenderers = nurbRoot.GetComponentsInChildren<Renderer>(true);

        int foundCount = 0;

        foreach (Renderer renderer in allRenderers)
        {
            if (renderer == null)
                continue;

            Material[] materials = renderer.sharedMaterials;

            bool matches = false;

            foreach (Material material in materials)
            {
                if (material == null)
                    continue;

                string cleanedName = CleanMaterialName(material.name);

                // The prefix test ignores case, while the reference-name test uses List.Contains
                // with default, case-sensitive string equality.
                bool prefixMatch =
                    cleanedName.StartsWith(
                        materialNamePrefix,
                        System.StringComparison.OrdinalIgnoreCase
                    );

                bool exactMatch =
                    exactMaterialNames.Contains(cleanedName);

                if (prefixMatch || exactMatch)
                {
                    matches = true;
                    break;
                }
            }

            if (!matches)
                continue;

            GameObject strip = renderer.gameObject;

            // Matches without a MeshCollider are only warned about, since no collision events
            // would reach a detector on them.
            if (strip.GetComponent<MeshCollider>() == null)
            {
                Debug.LogWarning(
                    "[RumbleStrip] Matching object has no MeshCollider: " + strip.name
                );
                continue;
            }

            RumbleStripCollisionDetector detector =
                strip.GetComponent<RumbleStripCollisionDetector>();

            if (detector == null)
                detector = strip.AddComponent<RumbleStripCollisionDetector>();

            // Reassigned even on an existing detector, so the detector always points to the
            // manager that ran the latest scan.
            detector.manager = this;

            detectedStrips.Add(strip);
            foundCount++;

            Debug.Log(
                "[RumbleStrip] Detected: " +
                strip.name +
                " | Material: " +
                GetMatchingMaterialName(materials)
            );
        }

        Debug.Log(
            "[RumbleStrip] Finished. Found " +
            foundCount +
            " rumble strip objects."
        );
    }

    /// <summary>
    /// Used only for logging. It checks just the prefix, so a renderer matched only by a reference
    /// name logs the fallback text.
    /// </summary>
    private string GetMatchingMaterialName(Material[] materials)
    {
        foreach (Material material in materials)
        {
            if (material == null)
                continue;

            string cleanedName = CleanMaterialName(material.name);

            if (cleanedName.StartsWith(
                materialNamePrefix,
                System.StringComparison.OrdinalIgnoreCase))
            {
                return cleanedName;
            }
        }

        return "Matching material";
    }

    private string CleanMaterialName(string materialName)
    {
        if (string.IsNullOrEmpty(materialName))
            return "";

        // Strips the suffix Unity adds to instanced material names; for example, "Stripe
        // (Instance)" becomes "Stripe".
        if (materialName.EndsWith(" (Instance)"))
        {
            materialName = materialName.Substring(
                0,
                materialName.Length - " (Instance)".Length
            );
        }

        return materialName.Trim();
    }

    public void PlayerEnteredRumbleStrip(
        GameObject otherObject,
        Collision collision)
    {
        if (playerCar == null)
            return;

        if (rumbleSound == null)
            return;

        if (audioSource == null)
            return;

        // Counts as the player when the colliding object is the car, is beneath the car, or is a
        // parent of the car.
        bool isPlayer =
            otherObject.transform == playerCar ||
            otherObject.transform.IsChildOf(playerCar) ||
            playerCar.IsChildOf(otherObject.transform);

        if (!isPlayer)
            return;

        Rigidbody carRigidbody =
            playerCar.GetComponentInChildren<Rigidbody>();

        if (carRigidbody == null)
            carRigidbody = playerCar.GetComponent<Rigidbody>();

        // This threshold is in m/s, read directly from the rigidbody. If no rigidbody is found,
        // the speed check is skipped.
        if (carRigidbody != null)
        {
            if (carRigidbody.linearVelocity.magnitude < minimumSpeed)
                return;
        }

        // OnCollisionStay reports every physics step, so this cooldown limits playback; at 0.12 s
        // it allows about 8 shots per second.
        if (Time.time - lastSoundTime < soundCooldown)
            return;

        lastSoundTime = Time.time;

        audioSource.PlayOneShot(rumbleSound, volume);
    }
}
