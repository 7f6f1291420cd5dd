// Stand-in for the Unity engine (not Unity's code): rigid bodies and box colliders, enough for the
// game's own vehicle code. Forces are summed between steps and integrated once per fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Rigid bodies, box colliders, sweeps, overlaps and contact messages, imitating Unity's
    /// physics. Each step moves every non-kinematic body, clears its summed force and torque,
    /// measures every box or mesh collider again as an oriented box, and then tests each pair to
    /// send enter, stay and exit messages. Unlike Unity, a contact never pushes bodies apart or
    /// slows them, so bodies pass through one another and only the messages show that they met.
    /// </summary>
    public enum ForceMode { Force }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum PhysicsMaterialCombine { Average, Minimum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; }
        public float staticFriction { get; set; }
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal Collider collider;
        internal ContactPoint[] contacts;
        public GameObject gameObject => collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// The centre of mass stays at the body's local origin unless it is set. Unity works it out
        /// from the attached colliders instead.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        internal Vector3 force, torque;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public void AddForce(Vector3 f, ForceMode mode) => force += f;
        public void AddTorque(Vector3 t, ForceMode mode) => torque += t;

        public void AddForceAtPosition(Vector3 f, Vector3 worldPoint, ForceMode mode)
        {
            force += f;
            torque += Vector3.Cross(worldPoint - worldCenterOfMass, f);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Physics.WorldBounds(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct WheelHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    // The wheel is a ray, not a shape: it finds the ground below it within its radius plus the
    // suspension travel.
    public class WheelCollider : Collider
    {
        /// <summary>
        /// Apart from this ground query the wheel does nothing. It has no spring, damper, motor,
        /// brake or tyre friction and puts no force on its body, while Unity's wheel collider holds
        /// up and drives the vehicle itself.
        /// </summary>
        public float radius { get; set; } = 0.5f;
        internal float suspensionDistance = 0.3f;
        public bool isGrounded => GetGroundHit(out _);

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            Rigidbody own = attachedRigidbody;
            Vector3 down = -transform.up;
            float best = radius + suspensionDistance;
            foreach (Physics.Shape shape in Physics.Shapes())
            {
                if (shape.collider.isTrigger || (own != null && shape.collider.attachedRigidbody == own) ||
                    !shape.Cast(transform.position, down, 0f, out float distance, out _) || distance > best || distance <= 0f)
                    continue;
                best = distance;
                hit = new WheelHit { collider = shape.collider, point = transform.position + down * distance };
            }
            return hit.collider != null;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; }
        public static int defaultSolverIterations { get; set; }
        public static int defaultSolverVelocityIterations { get; set; }
        public static bool reuseCollisionCallbacks { get; set; }

        static int step;
        static int shapesStep = -1;
        static readonly List<Shape> shapes = new List<Shape>();
        static Dictionary<(Collider, Collider), bool> touching = new Dictionary<(Collider, Collider), bool>();

        static Physics() => Reset();

        internal static void Reset()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            defaultSolverIterations = 6;
            defaultSolverVelocityIterations = 1;
            reuseCollisionCallbacks = true;
            shapesStep = -1;
            touching.Clear();
        }

        // A collider as an oriented box in world space.
        internal sealed class Shape
        {
            internal Collider collider;
            internal Vector3 center, half;
            internal Quaternion rotation;
            internal Vector3 Axis(int i) => rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            internal float Half(int i) => i == 0 ? half.x : i == 1 ? half.y : half.z;

            internal static Shape Of(Collider c)
            {
                Vector3 center, size;
                if (c is BoxCollider box)
                {
                    center = box.center;
                    size = box.size;
                }
                else if (c is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    center = mesh.sharedMesh.bounds.center;
                    size = mesh.sharedMesh.bounds.size;
                }
                else
                    return null;
                Vector3 scale = c.transform.lossyScale;
                return new Shape
                {
                    collider = c,
                    center = c.transform.TransformPoint(center),
                    rotation = c.transform.rotation,
                    half = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)) * 0.5f
                };
            }

            internal Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(rotation) * (world - center);

            internal Bounds Bounds
            {
                get
                {
                    Vector3 e = Vector3.zero;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 a = Axis(i) * Half(i);
                        e += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                    }
                    return new Bounds(center, e * 2f);
                }
            }

            // A sphere swept along the direction, as a ray against the box grown by the radius.
            // Starting inside gives distance 0.
            internal bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
            {
                // The grown box keeps sharp edges and corners, where a real sphere sweep is
                // rounded. So a sphere passing near an edge or corner is reported hitting earlier
                // than in Unity, or hitting where Unity would find nothing.
                Vector3 o = ToLocal(origin), d = Quaternion.Inverse(rotation) * direction;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, h = Half(i) + radius;
                    if (Mathf.Abs(di) < 1e-9f)
                    {
                        if (oi < -h || oi > h)
                        {
                            distance = 0f;
                            normal = Vector3.zero;
                            return false;
                        }
                        continue;
                    }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    if (Mathf.Min(t1, t2) > enter)
                    {
                        enter = Mathf.Min(t1, t2);
                        axis = i;
                        sign = di > 0f ? -1f : 1f;
                    }
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }
                distance = Mathf.Max(0f, enter);
                normal = enter > 0f && axis >= 0 ? Axis(axis) * sign : -direction;
                return enter <= exit && exit >= 0f;
            }

            internal Vector3 ClosestPoint(Vector3 world)
            {
                Vector3 l = ToLocal(world);
                l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                return center + rotation * l;
            }

            internal bool Contains(Vector3 world)
            {
                Vector3 l = ToLocal(world);
                return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z;
            }

            internal IEnumerable<Vector3> Corners()
            {
                for (int i = 0; i < 8; i++)
                    yield return center + rotation * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            }

            // Separating-axis test; on overlap, the axis of least penetration, pointing from
            // this box toward the other.
            internal bool Overlaps(Shape other, out Vector3 normal)
            {
                normal = Vector3.zero;
                float least = float.PositiveInfinity;
                Vector3 between = other.center - center;
                var axes = new List<Vector3>();
                for (int i = 0; i < 3; i++)
                {
                    axes.Add(Axis(i));
                    axes.Add(other.Axis(i));
                    for (int j = 0; j < 3; j++)
                        axes.Add(Vector3.Cross(Axis(i), other.Axis(j)));
                }
                foreach (Vector3 raw in axes)
                {
                    if (raw.sqrMagnitude < 1e-8f)
                        continue;
                    Vector3 axis = raw.normalized;
                    float overlap = Radius(axis) + other.Radius(axis) - Mathf.Abs(Vector3.Dot(between, axis));
                    if (overlap < 0f)
                        return false;
                    if (overlap < least - 1e-5f)
                    {
                        least = overlap;
                        normal = Vector3.Dot(between, axis) < 0f ? -axis : axis;
                    }
                }
                return true;
            }

            float Radius(Vector3 axis) =>
                half.x * Mathf.Abs(Vector3.Dot(Axis(0), axis)) + half.y * Mathf.Abs(Vector3.Dot(Axis(1), axis)) + half.z * Mathf.Abs(Vector3.Dot(Axis(2), axis));
        }

        // The colliders of active objects, measured once per physics step.
        internal static List<Shape> Shapes()
        {
            if (shapesStep != step)
            {
                shapes.Clear();
                foreach (Collider c in Engine.Find<Collider>(false))
                    if (Shape.Of(c) is Shape shape)
                        shapes.Add(shape);
                shapesStep = step;
            }
            return shapes;
        }

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction triggers) =>
            ((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (Shape shape in Shapes())
            {
                if (count == results.Length || !Passes(shape.collider, layerMask, queryTriggerInteraction) ||
                    !shape.Cast(origin, direction, radius, out float distance, out Vector3 normal) || distance > maxDistance)
                    continue;
                Vector3 centre = origin + direction * distance;
                results[count++] = new RaycastHit
                {
                    collider = shape.collider,
                    distance = distance,
                    normal = normal,
                    point = distance > 0f ? shape.ClosestPoint(centre) : Vector3.zero
                };
            }
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Shape shape in Shapes())
                if (count < results.Length && Passes(shape.collider, layerMask, queryTriggerInteraction) &&
                    (shape.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = shape.collider;
            return count;
        }

        internal static Bounds WorldBounds(Collider c) => Shape.Of(c)?.Bounds ?? new Bounds(c.transform.position, Vector3.zero);

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Engine.Find<Rigidbody>(false).ToList())
            {
                if (!body.isKinematic)
                    Integrate(body, dt);
                body.force = body.torque = Vector3.zero;
            }
            step++;
            // Contacts are only reported, never resolved. No body is separated from what it
            // overlaps, and the friction and bounciness of a PhysicsMaterial are not applied,
            // unlike Unity.
            Contacts();
        }

        // Velocity first, then position; rotation about the centre of mass through the inertia of
        // a solid box around the body's own colliders.
        static void Integrate(Rigidbody body, float dt)
        {
            Transform t = body.transform;
            // No damping and no limit on spin are applied here. Unity's bodies by default have an
            // angular damping of 0.05 and a maximum angular speed.
            body.linearVelocity += (body.force / body.mass + (body.useGravity ? gravity : Vector3.zero)) * dt;
            Vector3 size = Vector3.one;
            Shape[] own = body.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.attachedRigidbody == body)
                .Select(Shape.Of).Where(s => s != null).ToArray();
            if (own.Length > 0)
            {
                Bounds local = new Bounds(t.InverseTransformPoint(own[0].center), Vector3.zero);
                foreach (Shape s in own)
                    foreach (Vector3 corner in s.Corners())
                        local.Encapsulate(t.InverseTransformPoint(corner));
                size = local.size;
            }
            float k = body.mass / 12f;
            Vector3 inertia = new Vector3(k * (size.y * size.y + size.z * size.z), k * (size.x * size.x + size.z * size.z), k * (size.x * size.x + size.y * size.y));
            Quaternion q = t.rotation;
            Vector3 localTorque = Quaternion.Inverse(q) * body.torque;
            Vector3 localAcceleration = new Vector3(localTorque.x / Mathf.Max(inertia.x, 1e-4f), localTorque.y / Mathf.Max(inertia.y, 1e-4f), localTorque.z / Mathf.Max(inertia.z, 1e-4f));
            body.angularVelocity += q * localAcceleration * dt;

            Vector3 com = body.worldCenterOfMass + body.linearVelocity * dt;
            Vector3 w = body.angularVelocity * (0.5f * dt);
            Quaternion spin = new Quaternion(w.x, w.y, w.z, 0f) * q;
            q = Quaternion.Normalize(new Quaternion(q.x + spin.x, q.y + spin.y, q.z + spin.z, q.w + spin.w));
            t.rotation = q;
            t.position = com - t.TransformVector(body.centerOfMass);
        }

        // Overlapping colliders of different bodies get their enter, stay and exit messages.
        static void Contacts()
        {
            List<Shape> all = Shapes();
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < all.Count; i++)
            {
                for (int j = i + 1; j < all.Count; j++)
                {
                    Shape a = all[i], b = all[j];
                    Rigidbody ra = a.collider.attachedRigidbody, rb = b.collider.attachedRigidbody;
                    bool trigger = a.collider.isTrigger || b.collider.isTrigger;
                    bool moving = (ra != null && !ra.isKinematic) || (rb != null && !rb.isKinematic);
                    if (ra == rb || !(moving || (trigger && (ra != null || rb != null))))
                        continue;
                    if (!a.Bounds.Intersects(b.Bounds) || !a.Overlaps(b, out Vector3 normal))
                        continue;
                    var key = (a.collider, b.collider);
                    now[key] = trigger;
                    string phase = touching.ContainsKey(key) ? "Stay" : "Enter";
                    if (trigger)
                    {
                        Notify(a.collider, "OnTrigger" + phase, b.collider);
                        Notify(b.collider, "OnTrigger" + phase, a.collider);
                    }
                    else
                    {
                        ContactPoint[] points = Points(a, b);
                        Notify(a.collider, "OnCollision" + phase, Collide(b.collider, points, a.collider, -normal));
                        Notify(b.collider, "OnCollision" + phase, Collide(a.collider, points, b.collider, normal));
                    }
                }
            }
            foreach (var ended in touching.Where(p => !now.ContainsKey(p.Key)))
            {
                (Collider a, Collider b) = ended.Key;
                if (a == null || b == null)
                    continue;
                if (ended.Value)
                {
                    Notify(a, "OnTriggerExit", b);
                    Notify(b, "OnTriggerExit", a);
                }
                else
                {
                    Notify(a, "OnCollisionExit", Collide(b, new ContactPoint[0], a, Vector3.zero));
                    Notify(b, "OnCollisionExit", Collide(a, new ContactPoint[0], b, Vector3.zero));
                }
            }
            touching = now;
        }

        // The corners of each box that lie inside the other; the nearer point between them when
        // only edges cross.
        static ContactPoint[] Points(Shape a, Shape b)
        {
            var points = a.Corners().Where(b.Contains).Concat(b.Corners().Where(a.Contains)).ToList();
            if (points.Count == 0)
                points.Add((a.ClosestPoint(b.center) + b.ClosestPoint(a.center)) * 0.5f);
            return points.Select(p => new ContactPoint { point = p }).ToArray();
        }

        static Collision Collide(Collider other, ContactPoint[] points, Collider self, Vector3 normal) => new Collision
        {
            collider = other,
            contacts = points.Select(p => new ContactPoint { point = p.point, normal = normal, thisCollider = self, otherCollider = other }).ToArray()
        };

        // Messages go to the collider's object and to its body's object, disabled scripts included.
        static void Notify(Collider c, string message, object argument)
        {
            GameObject go = c.gameObject;
            Rigidbody body = c.attachedRigidbody;
            foreach (GameObject target in body != null && body.gameObject != go ? new[] { go, body.gameObject } : new[] { go })
                foreach (MonoBehaviour mb in target.GetComponents<MonoBehaviour>())
                    if (mb.awoken && !mb.destroyed)
                        Engine.Send(mb, message, argument);
        }
    }
}
