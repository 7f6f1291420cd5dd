/*
 * Builds one WheelCollider for each of a car's four wheels from the meshes found under each
 * assigned wheel Transform. GenerateWheelColliders checks the inputs, then finds or creates a
 * container under carRoot, because CreateCollider parents every new collider to it. Each collider
 * is then sized and placed from AnalyzeWheelGeometry. That method gathers world-space vertices
 * from mesh filters and baked skinned meshes, can move them into the car's local space, and reads
 * the centre and radius from their bounds. The container and the four colliders are kept in
 * fields, which DeleteGeneratedWheelColliders destroys and clears.
 */
using System.Collections.Generic;
using UnityEngine;

public class AutoWheelColliderGenerator : MonoBehaviour
{
    [Header("CAR")]
    [Tooltip("The root Transform of the complete car.")]
    public Transform carRoot;

    [Header("WHEEL VISUALS")]
    public Transform frontLeftWheel;
    /// <summary>
    /// As with the other three wheel fields, this is searched with its inactive children included,
    /// so a wheel whose model is hidden still yields geometry.
    /// </summary>
    public Transform frontRightWheel;
    public Transform rearLeftWheel;
    public Transform rearRightWheel;

    [Header("GENERATION SETTINGS")]
    [Tooltip("Create the generated colliders under this parent. If empty, one will be created automatically.")]
    public Transform wheelColliderParent;

    [Tooltip("Automatically calculate the wheel center from the actual mesh vertices.")]
    public bool calculateCenterFromGeometry = true;

    [Tooltip("Automatically calculate radius from the actual mesh vertices.")]
    public bool calculateRadiusFromGeometry = true;

    [Tooltip("Small multiplier applied to the calculated radius. 1 = exact geometry.")]
    [Range(0.9f, 1.1f)]
    public float radiusMultiplier = 1f;

    [Tooltip("If enabled, generated colliders are positioned using the car's local coordinate system.")]
    public bool useCarLocalSpace = true;

    [Header("GENERATED")]
    [SerializeField] private WheelCollider frontLeftCollider;
    [SerializeField] private WheelCollider frontRightCollider;
    [SerializeField] private WheelCollider rearLeftCollider;
    [SerializeField] private WheelCollider rearRightCollider;

    /// <summary>
    /// centerWorld is always a world position, even when the bounds were measured in car space.
    /// </summary>
    private struct WheelGeometry
    {
        public Vector3 centerWorld;
        public float radius;
    }

    public void GenerateWheelColliders()
    {
        // Checked first, because EnsureColliderParent calls carRoot.Find and CreateCollider reads
        // each wheel.
        if (!ValidateInputs())
            return;

        // Must run before the colliders are created, since CreateCollider searches and parents
        // under wheelColliderParent.
        EnsureColliderParent();

        frontLeftCollider = CreateCollider(frontLeftWheel, "WheelCollider_FL");
        frontRightCollider = CreateCollider(frontRightWheel, "WheelCollider_FR");
        rearLeftCollider = CreateCollider(rearLeftWheel, "WheelCollider_RL");
        rearRightCollider = CreateCollider(rearRightWheel, "WheelCollider_RR");

        // Once validation passes, all four collider calls run, so the count in this message holds.
        Debug.Log("[AutoWheelColliderGenerator] Successfully generated 4 WheelColliders.", this);
    }

    private bool ValidateInputs()
    {
        // Stops at the first missing reference, logging one error that points at this component.
        if (carRoot == null)
        {
            Debug.LogError("[AutoWheelColliderGenerator] Car Root is not assigned.", this);
            return false;
        }

        if (frontLeftWheel == null ||
            frontRightWheel == null ||
            rearLeftWheel == null ||
            rearRightWheel == null)
        {
            Debug.LogError("[AutoWheelColliderGenerator] All four wheel meshes must be assigned.", this);
            return false;
        }

        return true;
    }

    private void EnsureColliderParent()
    {
        // A parent assigned in the inspector is used as is, wherever it sits in the hierarchy.
        if (wheelColliderParent != null)
            return;

        // Transform.Find with a plain name looks only at direct children of carRoot, so a deeper
        // WheelColliders object is not reused.
        Transform existing = carRoot.Find("WheelColliders");
        if (existing != null)
        {
            wheelColliderParent = existing;
            return;
        }

        GameObject container = new GameObject("WheelColliders");
        wheelColliderParent = container.transform;
        // SetParent with false keeps the new object's identity local pose. The lines after it pin
        // that pose, so the container's frame matches the car's.
        wheelColliderParent.SetParent(carRoot, false);

        wheelColliderParent.localPosition = Vector3.zero;
        wheelColliderParent.localRotation = Quaternion.identity;
        wheelColliderParent.localScale = Vector3.one;
    }

    private WheelCollider CreateCollider(Transform wheel, string colliderName)
    {
        // Looks for a collider left from an earlier run by its fixed name, so running the
        // generator again replaces colliders rather than adding same-named copies.
        Transform existing = wheelColliderParent.Find(colliderName);
        if (existing != null)
        {
            Destroy(existing.gameObject);
        }

        GameObject colliderObject = new GameObject(colliderName);
        Transform colliderTransform = colliderObject.transform;
        // Parenting happens before the world position is set, so the position assigned below is
        // kept whatever the container's transform is.
        colliderTransform.SetParent(wheelColliderParent, false);

        WheelGeometry geometry = AnalyzeWheelGeometry(wheel);

        // The geometry is analysed even when both geometry options are off; only its fields go
        // unused.
        Vector3 center = calculateCenterFromGeometry ? geometry.centerWorld : wheel.position;

        // Placed at the mesh-bounds centre, or at the wheel's pivot when the centre is not taken
        // from geometry, and aligned to the car rather than the wheel, so wheel spin does not tilt
        // the collider.
        colliderTransform.position = center;
        colliderTransform.rotation = carRoot.rotation;
        colliderTransform.localScale = Vector3.one;

        WheelCollider wheelCollider = colliderObject.AddComponent<WheelCollider>();

        // For example, a 0.34 m geometry radius × 1.05 gives 0.357 m. Without the geometry
        // radius, the 0.35 m default used for a wheel with no renderers is taken.
        wheelCollider.radius = (calculateRadiusFromGeometry ? geometry.radius : 0.35f) * radiusMultiplier;

        return wheelCollider;
    }

    /// <summary>
    /// The axle is taken as the thinnest axis of the bounds, aligned to the car or, with
    /// useCarLocalSpace off, to the world, and the radius as half the larger remaining size. For a
    /// size of (0.25, 0.68, 0.66), x is thinnest, so the radius is 0.68 / 2 = 0.34.
    /// </summary>
    private WheelGeometry AnalyzeWheelGeometry(Transform wheelRoot)
    {
        // Both searches include inactive children, so hidden wheel parts still add vertices.
        MeshFilter[] meshFilters = wheelRoot.GetComponentsInChildren<MeshFilter>(true);
        SkinnedMeshRenderer[] skinnedRenderers = wheelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        List<Vector3> wheelVertices = new List<Vector3>();

        foreach (MeshFilter meshFilter in meshFilters)
        {
            if (meshFilter.sharedMesh == null)
                continue;

            // sharedMesh vertices are in the mesh's own space; each is moved to world space with
            // its own filter's matrix, so nested and offset parts line up.
            Vector3[] vertices = meshFilter.sharedMesh.vertices;
            Matrix4x4 matrix = meshFilter.transform.localToWorldMatrix;

            for (int i = 0; i < vertices.Length; i++)
            {
                wheelVertices.Add(matrix.MultiplyPoint3x4(vertices[i]));
            }
        }

        foreach (SkinnedMeshRenderer skinnedRenderer in skinnedRenderers)
        {
            if (skinnedRenderer.sharedMesh == null)
                continue;

            Mesh bakedMesh = new Mesh();
            // BakeMesh records the skinned mesh in its current pose, so the bounds follow that
            // pose rather than the bind pose.
            skinnedRenderer.BakeMesh(bakedMesh);

            Vector3[] vertices = bakedMesh.vertices;
            Matrix4x4 matrix = skinnedRenderer.transform.localToWorldMatrix;

            for (int i = 0; i < vertices.Length; i++)
            {
                wheelVertices.Add(matrix.MultiplyPoint3x4(vertices[i]));
            }

            // The baked mesh is a temporary copy, removed once its vertices have been taken.
            Destroy(bakedMesh);
        }

        // Reached when there is no usable mesh at all. Any renderer's world bounds are then used,
        // and the radius is half the largest side, with no axle detection.
        if (wheelVertices.Count == 0)
        {
            Renderer[] renderers = wheelRoot.GetComponentsInChildren<Renderer>(true);

            if (renderers.Length == 0)
            {
                // Without renderers the wheel's pivot and a fixed 0.35 m radius are returned.
                return new WheelGeometry
                {
                    centerWorld = wheelRoot.position,
                    radius = 0.35f
                };
            }

            // The first renderer's bounds seed the box, so the world origin is not drawn into it.
            Bounds rendererBounds = renderers[0].bounds;

            for (int i = 1; i < renderers.Length; i++)
            {
                rendererBounds.Encapsulate(renderers[i].bounds);
            }

            return new WheelGeometry
            {
                centerWorld = rendererBounds.center,
                radius = GetLargestDimension(rendererBounds.size) * 0.5f
            };
        }

        // In the car's local space the bounds follow the car's axes, so a yawed car still shows
        // its axle as the thinnest axis.
        if (useCarLocalSpace)
        {
            for (int i = 0; i < wheelVertices.Count; i++)
                wheelVertices[i] = carRoot.InverseTransformPoint(wheelVertices[i]);
        }

        // The bounds start at the first vertex, not at the default zero box, so the origin is not
        // pulled into the bounds.
        Bounds bounds = new Bounds(wheelVertices[0], Vector3.zero);

        for (int i = 1; i < wheelVertices.Count; i++)
        {
            bounds.Encapsulate(wheelVertices[i]);
        }

        Vector3 size = bounds.size;

        int smallestAxis = GetSmallestAxis(size);

        // The centre is turned back into world space, because CreateCollider assigns it to
        // transform.position.
        Vector3 wheelCenter = useCarLocalSpace ? carRoot.TransformPoint(bounds.center) : bounds.center;

        float radius;

        // The two sizes across the axle are the wheel's diameter seen from two sides; the larger
        // one is kept, so a slightly flattened tyre still gives the full diameter.
        if (smallestAxis == 0)
        {
            radius = Mathf.Max(size.y, size.z);
        }
        else if (smallestAxis == 1)
        {
            radius = Mathf.Max(size.x, size.z);
        }
        else
        {
            radius = Mathf.Max(size.x, size.y);
        }

        // Halves the diameter into a radius.
        radius *= 0.5f;

        return new WheelGeometry
        {
            centerWorld = wheelCenter,
            radius = radius
        };
    }

    /// <summary>
    /// Returns 0, 1 or 2 for x, y or z. Ties go to the lower index, so (0.3, 0.3, 0.7) gives 0.
    /// </summary>
    private int GetSmallestAxis(Vector3 value)
    {
        if (value.x <= value.y && value.x <= value.z)
            return 0;

        if (value.y <= value.x && value.y <= value.z)
            return 1;

        return 2;
    }

    /// <summary>
    /// Used only in the renderer-bounds fallback; for (0.25, 0.68, 0.66) it returns 0.68.
    /// </summary>
    private float GetLargestDimension(Vector3 value)
    {
        return Mathf.Max(value.x, Mathf.Max(value.y, value.z));
    }

    public void DeleteGeneratedWheelColliders()
    {
        // With no stored parent, the same direct-child name that EnsureColliderParent uses is
        // looked up under carRoot.
        if (wheelColliderParent == null && carRoot != null)
            wheelColliderParent = carRoot.Find("WheelColliders");

        if (wheelColliderParent == null)
        {
            Debug.Log("[AutoWheelColliderGenerator] No generated colliders found.", this);
            return;
        }

        // Destroying the container also destroys every collider beneath it, including any added by
        // hand.
        Destroy(wheelColliderParent.gameObject);

        // Every reference is cleared, so the next generation creates or finds a fresh container.
        wheelColliderParent = null;
        frontLeftCollider = null;
        frontRightCollider = null;
        rearLeftCollider = null;
        rearRightCollider = null;

        Debug.Log("[AutoWheelColliderGenerator] Generated WheelColliders deleted.", this);
    }
}
