// Stand-in for UnityEngine's 2D physics: Rigidbody2D, Collider2D (box and polygon), Physics2D's
// queries, ContactFilter2D, RaycastHit2D, Collision2D/ContactPoint2D, LayerMask, and the 3D
// Physics.gravity. No physics engine: a body integrates its velocity and gravity on each fixed
// step, without pushing apart what meets (the meeting is only told, as trigger and collision
// messages); the queries test the outlines of the live colliders (enabled, on an active object)
// as they stand, read from their transforms at the time of the call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7
    }

    /// <summary>A set of layers, one bit a layer.</summary>
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    /// <summary>The 3D physics settings the code reads.</summary>
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    /// <summary>
    /// A body that moves its object: on each fixed step a dynamic body gains gravity times its
    /// gravity scale, damping slows it, and every simulated non-static body moves by its velocity
    /// (or to the point MovePosition gave), less the frozen axes.
    /// </summary>
    public class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> all = new List<Rigidbody2D>();
        Vector2? moveTo;
        float? turnTo;

        public Rigidbody2D() { all.Add(this); }

        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;
        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        /// <summary>Degrees a second.</summary>
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }

        /// <summary>Where the body is: its transform's x and y; setting it moves the transform.</summary>
        public Vector2 position
        {
            get { var p = transform.position; return new Vector2(p.x, p.y); }
            set { var z = transform.position.z; transform.position = new Vector3(value.x, value.y, z); }
        }

        /// <summary>The body's turn about z in degrees.</summary>
        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>Moves the body to <paramref name="target"/> on the next fixed step.</summary>
        public void MovePosition(Vector2 target) => moveTo = target;

        public void MoveRotation(float angle) => turnTo = angle;

        /// <summary>Adds an impulse's worth of velocity (force over mass times the step for a force).</summary>
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic || mass <= 0f) return;
            float scale = mode == ForceMode2D.Impulse ? 1f / mass : Time.fixedDeltaTime / mass;
            linearVelocity = linearVelocity + force * scale;
        }

        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static || !gameObject.activeInHierarchy) return;
            var v = linearVelocity;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                v = v + Physics2D.gravity * (gravityScale * dt);
                if (linearDamping > 0f) v = v * (1f / (1f + linearDamping * dt));
                if (angularDamping > 0f) angularVelocity *= 1f / (1f + angularDamping * dt);
            }
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
            linearVelocity = v;

            if (moveTo.HasValue) { position = moveTo.Value; moveTo = null; }
            else if (v.x != 0f || v.y != 0f) position = position + v * dt;

            if (turnTo.HasValue) { rotation = turnTo.Value; turnTo = null; }
            else if (!freezeRotation && angularVelocity != 0f) rotation = rotation + angularVelocity * dt;
            else if (freezeRotation) angularVelocity = 0f;
        }
    }

    public enum ForceMode2D { Force = 0, Impulse = 1 }

    /// <summary>
    /// A 2D collider: an outline in world space (one or more closed paths, from its transform),
    /// which the queries test. Trigger or solid makes no difference to motion here.
    /// </summary>
    public abstract class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> all = new List<Collider2D>();

        protected Collider2D() { all.Add(this); }

        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        /// <summary>The body this collider moves with: the first Rigidbody2D on its object or above.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody2D>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>The world-space paths of the outline.</summary>
        internal abstract List<Vector2[]> Outline();

        internal bool Live => !destroyed && owner != null && enabled && gameObject.activeInHierarchy;

        /// <summary>The box around the outline; z is the object's.</summary>
        public Bounds bounds
        {
            get
            {
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                foreach (var path in Outline())
                    foreach (var p in path)
                    {
                        x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
                    }
                float z = transform.position.z;
                if (x0 > x1) return new Bounds(transform.position, new Vector3(0f, 0f, 0f));
                return new Bounds(new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, z), new Vector3(x1 - x0, y1 - y0, 0f));
            }
        }

        /// <summary>Whether the point lies inside the outline (even-odd over its paths).</summary>
        public bool OverlapPoint(Vector2 point) => Shapes.Inside(Outline(), point);

        /// <summary>The point itself when inside, else the nearest point of the outline.</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            var outline = Outline();
            if (Shapes.Inside(outline, position)) return position;
            return Shapes.Nearest(outline, position);
        }

        /// <summary>Fills <paramref name="results"/> with the other live colliders touching this one that pass the filter.</summary>
        public int Overlap(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            var mine = Outline();
            foreach (var c in Physics2D.Candidates(contactFilter))
                if (!ReferenceEquals(c, this) && Shapes.Touch(mine, c.Outline())) results.Add(c);
            return results.Count;
        }

        public bool IsTouching(Collider2D collider) => collider != null && collider.Live && Shapes.Touch(Outline(), collider.Outline());

        internal Vector2 World(Vector2 local)
        {
            var p = transform.TransformPoint(new Vector3(local.x + offset.x, local.y + offset.y, 0f));
            return new Vector2(p.x, p.y);
        }
    }

    /// <summary>A rectangle of <see cref="size"/> about <see cref="Collider2D.offset"/>.</summary>
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);
        public float edgeRadius { get; set; }

        internal override List<Vector2[]> Outline()
        {
            float hx = size.x / 2f + edgeRadius, hy = size.y / 2f + edgeRadius;
            return new List<Vector2[]>
            {
                new[] { World(new Vector2(-hx, -hy)), World(new Vector2(hx, -hy)), World(new Vector2(hx, hy)), World(new Vector2(-hx, hy)) }
            };
        }
    }

    /// <summary>A collider of one or more closed paths of local points.</summary>
    public class PolygonCollider2D : Collider2D
    {
        List<Vector2[]> paths = new List<Vector2[]>
        {
            new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) }
        };

        public int pathCount
        {
            get => paths.Count;
            set
            {
                if (value < 0) throw new ArgumentException("pathCount can't be negative");
                while (paths.Count > value) paths.RemoveAt(paths.Count - 1);
                while (paths.Count < value) paths.Add(new Vector2[0]);
            }
        }

        /// <summary>The first path; setting it leaves one path.</summary>
        public Vector2[] points
        {
            get => paths.Count > 0 ? (Vector2[])paths[0].Clone() : new Vector2[0];
            set => paths = new List<Vector2[]> { (Vector2[])(value ?? new Vector2[0]).Clone() };
        }

        public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= paths.Count) pathCount = index + 1;
            paths[index] = (Vector2[])points.Clone();
        }

        public int GetTotalPointCount() => paths.Sum(p => p.Length);

        internal override List<Vector2[]> Outline() => paths.Select(path => path.Select(World).ToArray()).ToList();
    }

    /// <summary>Which colliders a query keeps.</summary>
    public struct ContactFilter2D
    {
        /// <summary>Keeps trigger colliders too; false leaves them out.</summary>
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;
        public bool useDepth;
        public float minDepth, maxDepth;

        public static ContactFilter2D noFilter => new ContactFilter2D { useTriggers = true };

        public ContactFilter2D NoFilter() => noFilter;

        public void SetLayerMask(LayerMask mask)
        {
            layerMask = mask;
            useLayerMask = true;
        }

        internal bool Keeps(Collider2D c)
        {
            if (!useTriggers && c.isTrigger) return false;
            if (useLayerMask && (layerMask.value & (1 << c.gameObject.layer)) == 0) return false;
            if (useDepth)
            {
                float z = c.transform.position.z;
                if (z < minDepth || z > maxDepth) return false;
            }
            return true;
        }
    }

    /// <summary>What a ray met; false when it met nothing.</summary>
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    /// <summary>A contact between two colliders.</summary>
    public struct ContactPoint2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float separation { get; set; }
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
    }

    /// <summary>What a collision message carries.</summary>
    public class Collision2D
    {
        internal ContactPoint2D[] contacts = new ContactPoint2D[0];

        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Vector2 relativeVelocity { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public int contactCount => contacts.Length;

        public ContactPoint2D GetContact(int index) => contacts[index];

        public int GetContacts(ContactPoint2D[] into)
        {
            int n = Math.Min(into.Length, contacts.Length);
            Array.Copy(contacts, into, n);
            return n;
        }
    }

    /// <summary>The 2D physics settings and the queries over the live colliders.</summary>
    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;

        /// <summary>Moves every simulated body one fixed step (the frame loop calls this).</summary>
        public static void Simulate(float step)
        {
            Rigidbody2D.all.RemoveAll(b => b.destroyed);
            foreach (var body in Rigidbody2D.all.ToArray())
                if (!body.destroyed && body.owner != null) body.Step(step);
            Triggers();
        }

        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        /// <summary>
        /// The trigger and collision messages of this step: each pair of live colliders that touch,
        /// not ignored, gets ...Enter2D on its first step, ...Stay2D on the next ones and ...Exit2D
        /// when they part; each side is told of the other. A pair with a trigger and a body is told
        /// OnTrigger...; two solid colliders of different bodies, one of them dynamic, OnCollision...
        /// </summary>
        static void Triggers()
        {
            Collider2D.all.RemoveAll(c => c.destroyed);
            var live = Collider2D.all.Where(c => c.Live).ToList();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider2D a = live[i], b = live[j];
                    if (a.gameObject == b.gameObject || ignored.Contains((a, b))) continue;
                    if (a.isTrigger || b.isTrigger ? a.attachedRigidbody == null && b.attachedRigidbody == null
                        : a.attachedRigidbody == b.attachedRigidbody || !Dynamic(a) && !Dynamic(b)) continue;
                    if (a.IsTouching(b)) now.Add((a, b));
                }
            foreach (var (a, b) in now) Tell(a, b, touching.Contains((a, b)) ? "Stay2D" : "Enter2D");
            foreach (var (a, b) in touching) if (!now.Contains((a, b)) && a.Live && b.Live) Tell(a, b, "Exit2D");
            touching = now;
        }

        static bool Dynamic(Collider2D c) => c.attachedRigidbody is { simulated: true, bodyType: RigidbodyType2D.Dynamic };

        static void Tell(Collider2D a, Collider2D b, string message)
        {
            bool trigger = a.isTrigger || b.isTrigger;
            message = (trigger ? "OnTrigger" : "OnCollision") + message;
            a.gameObject.SendMessage(message, trigger ? b : Met(a, b));
            if (b.Live && a.Live) b.gameObject.SendMessage(message, trigger ? a : Met(b, a));
        }

        /// <summary>What <paramref name="own"/> is told of meeting <paramref name="other"/>: one contact, on the other's outline nearest its middle.</summary>
        static Collision2D Met(Collider2D own, Collider2D other) => new Collision2D
        {
            collider = other, otherCollider = own,
            contacts = new[] { new ContactPoint2D { point = other.ClosestPoint(own.bounds.center), collider = other, otherCollider = own } },
        };

        /// <summary>The engine copies moved transforms into the physics world here; these colliders read their transforms at each query, so there is nothing to copy.</summary>
        public static void SyncTransforms() { }

        /// <summary>Marks the pair to pass through each other (the stand-in moves no body by contact, so only the mark is kept).</summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) throw new ArgumentNullException(collider1 is null ? nameof(collider1) : nameof(collider2));
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignored.Contains((collider1, collider2));

        internal static IEnumerable<Collider2D> Candidates(ContactFilter2D filter)
        {
            Collider2D.all.RemoveAll(c => c.destroyed);
            return Collider2D.all.Where(c => c.Live && filter.Keeps(c)).ToList();
        }

        /// <summary>Fills <paramref name="results"/> with the colliders that touch the box between the two corners.</summary>
        public static int OverlapArea(Vector2 pointA, Vector2 pointB, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            float x0 = Math.Min(pointA.x, pointB.x), x1 = Math.Max(pointA.x, pointB.x);
            float y0 = Math.Min(pointA.y, pointB.y), y1 = Math.Max(pointA.y, pointB.y);
            var area = new List<Vector2[]> { new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) } };
            foreach (var c in Candidates(contactFilter))
                if (Shapes.Touch(area, c.Outline())) results.Add(c);
            return results.Count;
        }

        /// <summary>The first collider on the layers the ray meets within the distance.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hit = new RaycastHit2D();
            float len = (float)Math.Sqrt(direction.x * direction.x + direction.y * direction.y);
            if (len == 0f) return hit;
            var dir = new Vector2(direction.x / len, direction.y / len);
            var filter = new ContactFilter2D { useTriggers = queriesHitTriggers, useLayerMask = true, layerMask = layerMask };
            float best = distance;
            foreach (var c in Candidates(filter))
            {
                var outline = c.Outline();
                if (Shapes.Inside(outline, origin))
                {
                    // A ray that starts inside a collider meets it at once, when the setting allows.
                    if (queriesStartInColliders && (hit.collider == null || hit.distance > 0f))
                    {
                        best = 0f;
                        hit = new RaycastHit2D { collider = c, point = origin, normal = new Vector2(-dir.x, -dir.y), distance = 0f, fraction = 0f };
                    }
                    continue;
                }
                if (Shapes.Ray(outline, origin, dir, best, out float t, out Vector2 normal))
                {
                    best = t;
                    hit = new RaycastHit2D
                    {
                        collider = c, point = new Vector2(origin.x + dir.x * t, origin.y + dir.y * t), normal = normal,
                        distance = t, fraction = float.IsInfinity(distance) ? 0f : t / distance,
                    };
                }
            }
            return hit;
        }
    }

    /// <summary>Plane geometry over outlines (lists of closed paths).</summary>
    internal static class Shapes
    {
        internal static bool Inside(List<Vector2[]> outline, Vector2 p)
        {
            bool inside = false;
            foreach (var path in outline)
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    Vector2 a = path[i], b = path[j];
                    if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                }
            if (inside) return true;
            // A point on an edge counts as inside.
            foreach (var path in outline)
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    var q = OnSegment(path[j], path[i], p);
                    if (Math.Abs(q.x - p.x) < 1e-6f && Math.Abs(q.y - p.y) < 1e-6f) return true;
                }
            return false;
        }

        static Vector2 OnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            float dx = b.x - a.x, dy = b.y - a.y, len = dx * dx + dy * dy;
            float t = len == 0f ? 0f : Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / len, 0f, 1f);
            return new Vector2(a.x + dx * t, a.y + dy * t);
        }

        internal static Vector2 Nearest(List<Vector2[]> outline, Vector2 p)
        {
            Vector2 best = p;
            float bestD = float.MaxValue;
            foreach (var path in outline)
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    var q = OnSegment(path[j], path[i], p);
                    float d = (q.x - p.x) * (q.x - p.x) + (q.y - p.y) * (q.y - p.y);
                    if (d < bestD) { bestD = d; best = q; }
                }
            return best;
        }

        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        static bool Cut(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return (d1 == 0 && Between(c, d, a)) || (d2 == 0 && Between(c, d, b)) || (d3 == 0 && Between(a, b, c)) || (d4 == 0 && Between(a, b, d));
        }

        static bool Between(Vector2 a, Vector2 b, Vector2 p) =>
            Math.Min(a.x, b.x) <= p.x && p.x <= Math.Max(a.x, b.x) && Math.Min(a.y, b.y) <= p.y && p.y <= Math.Max(a.y, b.y);

        /// <summary>Whether two outlines share any point: crossing edges, or one inside the other.</summary>
        internal static bool Touch(List<Vector2[]> one, List<Vector2[]> two)
        {
            foreach (var p in one)
                foreach (var q in two)
                    for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                        for (int k = 0, l = q.Length - 1; k < q.Length; l = k++)
                            if (Cut(p[j], p[i], q[l], q[k])) return true;
            foreach (var p in one) if (p.Length > 0 && Inside(two, p[0])) return true;
            foreach (var q in two) if (q.Length > 0 && Inside(one, q[0])) return true;
            return false;
        }

        /// <summary>The nearest edge the ray from <paramref name="o"/> along unit <paramref name="d"/> meets within <paramref name="max"/>.</summary>
        internal static bool Ray(List<Vector2[]> outline, Vector2 o, Vector2 d, float max, out float at, out Vector2 normal)
        {
            at = max; normal = default;
            bool found = false;
            foreach (var path in outline)
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    Vector2 a = path[j], b = path[i];
                    float ex = b.x - a.x, ey = b.y - a.y;
                    float den = d.x * ey - d.y * ex;
                    if (den == 0f) continue;
                    float t = ((a.x - o.x) * ey - (a.y - o.y) * ex) / den;
                    float s = ((a.x - o.x) * d.y - (a.y - o.y) * d.x) / den;
                    if (t < 0f || s < 0f || s > 1f || t > at) continue;
                    at = t; found = true;
                    float len = (float)Math.Sqrt(ex * ex + ey * ey);
                    var n = new Vector2(ey / len, -ex / len);
                    if (n.x * d.x + n.y * d.y > 0f) n = new Vector2(-n.x, -n.y);
                    normal = n;
                }
            return found;
        }
    }
}
