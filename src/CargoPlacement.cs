/*
 * Finds resting poses for a batch of purchased goods inside a market's warehouse box collider,
 * then moves the goods there. Place chooses between an all-or-nothing mode and a rough mode that
 * places goods incrementally, trying three yaw orientations of the market frame in turn. Plan
 * first gathers candidate centres from downward raycasts over a coarse grid, then over a denser
 * grid guided by a flood-filled FloorMap, and finally from the tops of stable cargo. Each
 * candidate must pass the support (Supported or the tilting Rest), ocean, area, spacing and
 * overlap checks before it is kept. Every physics query skips the batch's own colliders through a
 * shared set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterTradeBook
{
    internal static class CargoPlacement
    {
        /// <summary>
        /// Clearance, in world units, kept between a good's base and its support and between
        /// neighbouring goods; grid spacing and every separation test add it.
        /// </summary>
        internal const float Gap = 0.03f;
        /// <summary>
        /// Ports whose index is in this set use the rough rules: tilted resting through Rest,
        /// per-orientation partial placement and the MaxStack height limit.
        /// </summary>
        internal static readonly HashSet<int> RoughPorts = new HashSet<int> { 1, 32 };
        /// <summary>
        /// Largest tilt in degrees for a rough placement, and the floor slope that Plan accepts in
        /// rough mode through FloorNormal.
        /// </summary>
        internal static float MaxTilt = 3f;
        /// <summary>
        /// Degrees subtracted from a good's tipping angle in TiltLimit, so a tilted good stays this
        /// far from toppling.
        /// </summary>
        internal static float TipMargin = 4f;
        /// <summary>
        /// Highest base-to-ground distance allowed for a good stacked on cargo in rough mode; at
        /// positive infinity the check in Plan never runs.
        /// </summary>
        internal static float MaxStack = float.PositiveInfinity;
        /// <summary>
        /// How far, in world units, a rough-ground sample may lie below the chosen resting plane
        /// and still count as fitting.
        /// </summary>
        internal static float MaxDip = .05f;
        /// <summary>
        /// Minimum normal y that a cargo top needs to be offered as a stack surface in rough mode,
        /// which keeps only nearly flat tops.
        /// </summary>
        private const float LevelTop = .99995f;
        /// <summary>
        /// A possible centre for a good's bounding box, as built by Plan.
        /// </summary>
        private sealed class Candidate
        {
            internal Vector3 Center;
            /// <summary>
            /// Set only for the spot directly on top of a good already planned in the same call;
            /// such candidates skip Rest, because that good has not moved yet and its colliders are
            /// ignored.
            /// </summary>
            internal bool ReservedSupport;
            /// <summary>
            /// Marks a candidate that sits on cargo rather than on ground; only these are subject
            /// to the MaxStack limit.
            /// </summary>
            internal bool Stack;
        }

        internal sealed class NoRoom : System.InvalidOperationException
        {
            internal NoRoom(int found, int count): base($"Found space for {found} of {count} cargo; full order needs more clear warehouse space") { }
            internal const string Notice = "Not enough space for Bulk Trading. Please buy one by one";
        }

        /// <summary>
        /// Returns the bounds of all the good's colliders, measured in the axes of rotation and
        /// relative to the good's pivot. Each collider's local box is expanded through its 8
        /// corners. A mesh collider without a mesh, like any unlisted collider type, throws. A good
        /// with no colliders also throws.
        /// </summary>
        internal static Bounds Footprint(Good good, Quaternion rotation)
        {
            bool set = false;
            Bounds result = default;
            Quaternion invert = Quaternion.Inverse(rotation);
            foreach (Collider c in good.GetComponentsInChildren<Collider>())
            {
                Bounds local;
                if (c is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (c is MeshCollider mesh && mesh.sharedMesh) local = mesh.sharedMesh.bounds;
                else if (c is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                else if (c is CapsuleCollider capsule)
                {
                    // A capsule's box is its diameter on every axis, lengthened to its height
                    // along its own axis; for example, radius 0.2 and height 1 along y gives (0.4,
                    // 1, 0.4).
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                    local = new Bounds(capsule.center, size);
                }
                else throw new System.InvalidOperationException("Unsupported cargo shape");
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = local.center + Vector3.Scale(local.extents, Corner(i));
                    // Corners go through the collider's own transform to world space, then back
                    // into the rotation frame about the good's position. Plan sets each good's
                    // rotation to this same rotation first, so the result is the good's box in its
                    // own axes.
                    point = invert * (c.transform.TransformPoint(point) - good.transform.position);
                    if (!set) { result = new Bounds(point, Vector3.zero); set = true; }
                    else result.Encapsulate(point);
                }
            }
            if (!set) throw new System.InvalidOperationException("Cargo shape unavailable");
            return result;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i choose the sign on x, y and z; for example, i = 5 gives (1, -1, 1),
        /// and i from 0 to 7 covers all eight corners.
        /// </summary>
        private static Vector3 Corner(int i) =>
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        /// <summary>
        /// Succeeds only when all 8 corners of the oriented box lie within the area collider's box,
        /// with the test done in that collider's local space.
        /// </summary>
        internal static bool Inside(BoxCollider area, Vector3 center, Vector3 half, Quaternion rotation)
        {
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = center + rotation * Vector3.Scale(half, Corner(i));
                Vector3 local = area.transform.InverseTransformPoint(world) - area.center;
                if (Mathf.Abs(local.x) > area.size.x * .5f || Mathf.Abs(local.y) > area.size.y * .5f || Mathf.Abs(local.z) > area.size.z * .5f) return false;
            }
            return true;
        }

        /// <summary>
        /// A collider counts as cargo when a ShipItem or an ItemRigidbody is found on it or on a
        /// parent.
        /// </summary>
        private static bool Cargo(Collider c) => c.GetComponentInParent<ShipItem>() || c.GetComponentInParent<ItemRigidbody>();
        /// <summary>
        /// Measures the vertical gap from the box's base (less Gap) down to the first hit within 30
        /// units that is neither own nor cargo. Stacked goods are skipped, so the result is the
        /// height above real ground; with no hit it is infinite.
        /// </summary>
        private static float AboveGround(Vector3 center, float halfHeight, HashSet<Collider> own)
        {
            Vector3 start = center - Vector3.up * (halfHeight + Gap);
            foreach (RaycastHit h in Physics.RaycastAll(start + Vector3.up * .01f, Vector3.down, 30f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!own.Contains(h.collider) && !Cargo(h.collider)) return start.y - h.point.y;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Own colliders and non-cargo triggers are ignored; cargo triggers still count, so they
        /// can block or support a placement.
        /// </summary>
        private static bool Ignored(Collider c, HashSet<Collider> own) { return own.Contains(c) || c.isTrigger && !Cargo(c); }
        /// <summary>
        /// Cargo is stable when it is not held, its inventory slot is below 100, and its body is
        /// missing, kinematic, or moving at under 0.2 per second both linearly and angularly
        /// (squared values below 0.04).
        /// </summary>
        private static bool StableCargo(Collider c) {
            if (!Cargo(c)) return false; ShipItem item = c.GetComponentInParent<ShipItem>(); ItemRigidbody body = item ? item.GetItemRigidbody() : c.GetComponentInParent<ItemRigidbody>(); if (!item && body) item = body.GetShipItem();
            if (item && (item.held || item.GetCurrentInventorySlot() >= 100)) return false; Rigidbody rb = body ? body.GetBody() : c.attachedRigidbody;
            return !rb || rb.isKinematic || rb.velocity.sqrMagnitude < .04f && rb.angularVelocity.sqrMagnitude < .04f; }
        /// <summary>
        /// Checks a level placement by probing four corners, each inset 5 mm, and the centre of the
        /// base.
        /// </summary>
        private static bool Supported(Vector3 center, Vector3 half, Quaternion rotation, HashSet<Collider> own)
        {
            float floor = center.y - half.y - Gap;
            for (int i = 0; i < 5; i++)
            {
                Vector3 local = i == 4 ? Vector3.zero : new Vector3((i & 1) == 0 ? -half.x + .005f : half.x - .005f, 0, (i & 2) == 0 ? -half.z + .005f : half.z - .005f);
                // Each probe starts 6 cm above the intended base and is 12 cm long, so it sees
                // surfaces within 6 cm above or below that base.
                Vector3 start = center + rotation * local; start.y = floor + .06f;
                RaycastHit[] hits = Physics.RaycastAll(start, Vector3.down, .12f, -1, QueryTriggerInteraction.Collide).Where(h => !Ignored(h.collider, own)).OrderBy(h => h.distance).ToArray();
                if (hits.Length == 0) return false;
                RaycastHit h = hits[0];
                // Every probe must hit a surface within about 11 degrees of level (normal y 0.98),
                // within 25 mm of the intended base, and resting on non-moving cargo or on static
                // geometry.
                if (h.normal.y < .98f || Mathf.Abs(h.point.y - floor) > .025f || (Cargo(h.collider) ? !StableCargo(h.collider) : (bool)h.collider.attachedRigidbody)) return false;
            }
            return true;
        }
        /// <summary>
        /// The normal-y threshold matching MaxTilt; with 3 degrees this is about 0.9986.
        /// </summary>
        private static float FloorNormal => Mathf.Cos(MaxTilt * Mathf.Deg2Rad);
        /// <summary>
        /// Tipping angle, atan2 of the narrower horizontal size over the height, less TipMargin and
        /// capped at MaxTilt. For size (0.2, 2, 0.2) this gives 5.71 - 4 = 1.71 degrees; with size
        /// (1, 2, 1) it gives 22.6, which the cap lowers to 3.
        /// </summary>
        internal static float TiltLimit(Vector3 size) =>
            Mathf.Min(MaxTilt, Mathf.Atan2(Mathf.Min(size.x, size.z), size.y) * Mathf.Rad2Deg - TipMargin);
        /// <summary>
        /// Tries level support first. Outside rough mode, a failed level check is final. In rough
        /// mode the method may instead tilt the good onto the highest plane under it, updating
        /// center and rotation in place. level reports whether the level check succeeded.
        /// </summary>
        private static bool Rest(ref Vector3 center, ref Quaternion rotation, Vector3 half,
            HashSet<Collider> own, bool rough, out bool level)
        {
            level = Supported(center, half, rotation, own);
            if (level || !rough) return level;

            Vector3 size = half * 2;
            float limit = TiltLimit(size);
            // A good too tall for its base has no allowed tilt at all.
            if (limit <= 0) return false;
            float floor = center.y - half.y - Gap;
            // Half-length of each sample ray around the base; with half.x = 0.5 it is 0.375, so
            // the rays span 0.375 above and below the base.
            float sample = .1f + .55f * Mathf.Max(half.x, half.z);
            // A grid of 4 samples per axis, or 5 along an axis whose size is over 2.4, inset 2 cm
            // from the edges.
            int x = half.x > 1.2f ? 5 : 4, z = half.z > 1.2f ? 5 : 4;
            var pts = new List<Vector3>();
            for (int ix = 0; ix < x; ix++) for (int iz = 0; iz < z; iz++)
            {
                Vector3 local = new Vector3(Mathf.Lerp(-half.x + .02f, half.x - .02f, ix / (x - 1f)),
                    0, Mathf.Lerp(-half.z + .02f, half.z - .02f, iz / (z - 1f)));
                Vector3 c = center + rotation * local;
                RaycastHit? bed = Physics.RaycastAll(new Vector3(c.x, floor + sample, c.z), Vector3.down,
                    sample * 2, -1, QueryTriggerInteraction.Collide)
                    .Where(h => !Ignored(h.collider, own)).OrderBy(h => h.distance).Select(h => (RaycastHit?)h).FirstOrDefault();
                if (!bed.HasValue) return false;
                Collider b = bed.Value.collider;
                // One sample on moving cargo or on a non-cargo rigidbody rejects the whole spot.
                if (Cargo(b) ? !StableCargo(b) : (bool)b.attachedRigidbody) return false;
                pts.Add(new Vector3(local.x, bed.Value.point.y, local.z));
            }
            if (pts.Count < 3) return false;

            // Searches the sample triples for a plane that carries the good. Sample x and z are in
            // the good's local axes and y is the world height.
            for (int a = 0; a < pts.Count; a++)
                for (int b = a + 1; b < pts.Count; b++)
                    for (int c = b + 1; c < pts.Count; c++)
                    {
                        Vector3 p0 = pts[a], p1 = pts[b], p2 = pts[c];
                        Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                        if (Mathf.Abs(normal.y) < .00001f) continue;
                        if (normal.y < 0) normal = -normal;
                        // Twice the triangle's area in the x/z projection: zero skips collinear samples.
                        float d = (p1.x - p0.x) * (p2.z - p0.z) - (p2.x - p0.x) * (p1.z - p0.z);
                        if (Mathf.Abs(d) < .000001f) continue;
                        // Barycentric weights of the footprint centre (local 0, 0) in the
                        // projected triangle. Requiring each to be at least 0.1 keeps the centre
                        // well inside the three supports.
                        float w0 = (p1.x * p2.z - p2.x * p1.z) / d;
                        float w1 = (p2.x * p0.z - p0.x * p2.z) / d;
                        float w2 = 1 - w0 - w1;
                        if (w0 < .1f || w1 < .1f || w2 < .1f) continue;
                        normal.Normalize();
                        bool fits = true;
                        foreach (Vector3 p in pts)
                        {
                            // The plane must lie on top of the samples: no sample may rise over 2
                            // mm above it or sink more than MaxDip below it.
                            float separation = Vector3.Dot(p - p0, normal);
                            if (separation > .002f || separation < -MaxDip) { fits = false; break; }
                        }
                        if (!fits) continue;
                        // The first plane that fits is final; if it is too steep the spot fails,
                        // and no flatter triple is tried.
                        if (Vector3.Angle(normal, Vector3.up) > limit) return false;
                        // Height of the plane at the footprint centre, solved from normal · (p -
                        // p0) = 0 with local x and z at zero.
                        float restY = p0.y - (normal.x * -p0.x + normal.z * -p0.z) / normal.y;
                        // Takes the plane normal's horizontal part from local axes to world axes,
                        // so the tilt is applied in world space on top of the current yaw.
                        Vector3 targetY = (rotation * new Vector3(normal.x, 0, normal.z) + Vector3.up * normal.y).normalized;
                        rotation = Quaternion.FromToRotation(Vector3.up, targetY) * rotation;
                        // Lifts the centre from the plane point along the tilted up axis by half
                        // the height plus Gap.
                        center = new Vector3(center.x, restY, center.z) + targetY * (Gap + half.y);
                        return true;
                    }

            return false;
        }
        /// <summary>
        /// Half-extents, in the frame's axes, of a box of the given size at rotation. Each scaled
        /// half axis adds its absolute components; for example, size (2, 1, 1) turned 90 degrees in
        /// yaw gives (0.5, 0.5, 1).
        /// </summary>
        private static Vector3 Extent(Quaternion rotation, Quaternion frame, Vector3 size)
        {
            Quaternion local = Quaternion.Inverse(frame) * rotation;
            Vector3 e = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = local * new Vector3(i == 0 ? 1 : 0, i == 1 ? 1 : 0, i == 2 ? 1 : 0) * size[i] * .5f;
                e += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            }
            return e;
        }

        /// <summary>
        /// Uses the market's rotation when its up axis is within about 0.8 degrees of world up.
        /// Otherwise it builds a yaw-only rotation from the market's forward axis projected flat.
        /// </summary>
        internal static Quaternion Frame(IslandMarket market)
        {
            Transform t = market.transform;
            if (Vector3.Dot(t.up, Vector3.up) > .9999f) return t.rotation;
            Vector3 forward = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            // When forward is nearly vertical (projected length under 0.5), the market's projected
            // up axis gives the heading instead.
            if (forward.sqrMagnitude < .25f) forward = Vector3.ProjectOnPlane(t.up, Vector3.up);
            return Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        /// <summary>
        /// Returns true only when every good is placed; found is the count placed, or the best
        /// count from any one orientation outside rough mode.
        /// </summary>
        internal static bool Place(IslandMarket market, List<Good> goods, out int found)
        {
            Quaternion frame = Frame(market);
            var remaining = new List<Good>(goods);
            found = 0;

            // Three headings: the market frame itself, and the frame turned 90 degrees each way in
            // yaw.
            Quaternion[] attempts = { frame, frame * Quaternion.Euler(0, 90, 0), frame * Quaternion.Euler(0, -90, 0) };
            bool rough = RoughPorts.Contains(market.GetPortIndex());
            // Outside rough mode each orientation plans the whole batch; Plan moves nothing unless
            // all goods fit.
            if (!rough)
            {
                foreach (Quaternion r in attempts)
                {
                    foreach (Good g in goods) g.transform.rotation = r;
                    int count = Plan(market, goods, r, false, false);
                    if (count == goods.Count) { found = count; return true; }
                    found = System.Math.Max(found, count);
                }
                return false;
            }

            bool placed;
            do
            {
                placed = false;
                foreach (Quaternion r in attempts)
                {
                    if (remaining.Count == 0) break;
                    foreach (Good g in remaining) g.transform.rotation = r;
                    // In rough mode Plan moves the first count goods of the list it is given, so
                    // removing that prefix leaves only the unplaced ones. Rounds repeat until a
                    // full round places nothing.
                    int count = Plan(market, remaining, r, rough, true);
                    if (count <= 0) continue;
                    found += count; remaining.RemoveRange(0, count); placed = true;
                }
            } while (remaining.Count > 0 && placed);
            return remaining.Count == 0;
        }

        internal static void Drop(IslandMarket market, Good good)
        {
            good.transform.SetPositionAndRotation(market.transform.position + Vector3.up, Frame(market));
            // Updates the physics scene at once so later queries see the good at its new pose.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Plans positions for goods at rotation and returns how many fit. The goods are moved only
        /// if all fit, or whenever partial is set; the first count goods receive the kept positions
        /// in order.
        /// </summary>
        private static int Plan(IslandMarket market, List<Good> goods, Quaternion rotation, bool rough, bool partial)
        {
            // Rough mode accepts floors up to MaxTilt but stacks only on nearly flat tops;
            // otherwise both thresholds are normal y 0.98.
            float normal = rough ? FloorNormal : .98f;
            float stacking = rough ? LevelTop : .98f;
            float stackLimit = rough ? MaxStack : float.PositiveInfinity;
            BoxCollider area = market.GetWarehouseArea().GetComponent<BoxCollider>();
            if (!area) throw new System.InvalidOperationException("Warehouse placement area unavailable");
            // Syncs the rotations just set on the goods so the queries and Footprint below see
            // them.
            Physics.SyncTransforms();
            HashSet<Collider> own = new HashSet<Collider>(goods.SelectMany(g => g.GetComponentsInChildren<Collider>()));
            Vector3 origin = market.transform.position;
            // Without an ocean renderer, no height limit applies.
            float oceanY = Crest.OceanRenderer.Instance ? Crest.OceanRenderer.Instance.transform.position.y : float.NegativeInfinity;
            // The first good's footprint is used for every good, so the list must not be empty.
            Bounds probe = Footprint(goods[0], rotation);
            Vector3 half = probe.extents;
            Quaternion invert = Quaternion.Inverse(rotation);
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                // The area's 8 corners, expressed in the rotation frame relative to the market
                // origin, give the local min and max used for every grid.
                Vector3 p = invert * (area.transform.TransformPoint(area.center + Vector3.Scale(area.size * .5f, Corner(i))) - origin);
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            float sx = Mathf.Max(.1f, probe.size.x + Gap);
            float sz = Mathf.Max(.1f, probe.size.z + Gap);
            // Grid indices whose cells fit inside the area. For min.x = -3, max.x = 3 and size 1
            // (sx 1.03), xa = ceil(-2.5 / 1.03) = -2 and xb = 2, giving five columns.
            int xa = Mathf.CeilToInt((min.x + half.x) / sx), xb = Mathf.FloorToInt((max.x - half.x) / sx);
            int za = Mathf.CeilToInt((min.z + half.z) / sz), zb = Mathf.FloorToInt((max.z - half.z) / sz);
            var raised = new List<Candidate>();
            var stacks = new List<Candidate>();
            for (int z = za; z <= zb; z++) for (int x = xa; x <= xb; x++)
            {
                Vector3 local = new Vector3(x * sx, 0, z * sz);
                Vector3 world = origin + rotation * local;
                Vector3 start = new Vector3(world.x, origin.y + .1f, world.z);
                float rayLength = Mathf.Max(4f, start.y - area.bounds.min.y + 1f);
                // The first hit that is a static, non-cargo surface flat enough becomes a floor
                // candidate.
                foreach (RaycastHit h in Physics.RaycastAll(start, Vector3.down, rayLength, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                {
                    if (!Ignored(h.collider, own) && !Cargo(h.collider) && !h.collider.attachedRigidbody && h.normal.y >= normal)
                    {
                        raised.Add(new Candidate { Center = new Vector3(world.x, h.point.y + Gap + half.y, world.z) });
                        break;
                    }
                }
                start.y = area.bounds.max.y + .1f;
                // Every stable, flat cargo top crossed by the ray becomes a stack candidate, not
                // only the nearest one.
                foreach (RaycastHit h in Physics.RaycastAll(start, Vector3.down, area.bounds.size.y + .2f, -1, QueryTriggerInteraction.Collide))
                    if (!Ignored(h.collider, own) && StableCargo(h.collider) && h.normal.y > stacking)
                        stacks.Add(new Candidate { Center = new Vector3(world.x, h.point.y + Gap + half.y, world.z), Stack = true });
            }

            // Candidates closest to the market origin are tried first.
            raised = raised.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
            var placed = new List<Vector3>();
            var angles = new List<Quaternion>();
            // The base point of the nearest floor candidate seeds FloorMap; without one, a ray
            // straight down from the origin supplies the seed.
            var first = raised.Count > 0 ? raised[0].Center - Vector3.up * (Gap + half.y) : (Vector3?)null;
            if (!first.HasValue)
            {
                Vector3 start = origin + Vector3.up * .1f;
                foreach (RaycastHit h in Physics.RaycastAll(start, Vector3.down, Mathf.Max(4f, origin.y - area.bounds.min.y + 1f), -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                    if (!Ignored(h.collider, own) && !Cargo(h.collider) && !h.collider.attachedRigidbody && h.normal.y >= normal) { first = h.point; break; }
            }

            bool raisedPassDone = false, cargoPassDone = false;
            // Order of candidates: coarse floor candidates, then one denser floor pass, then stack
            // candidates, including tops of goods placed meanwhile.
            for (int cursor = 0; cursor < raised.Count || stacks.Count > 0 || !raisedPassDone;)
            {
                if (cursor == raised.Count && !raisedPassDone)
                {
                    raisedPassDone = true;
                    raised.Clear(); cursor = 0;
                    // Runs once, when the coarse list runs out: the coarse candidates are dropped
                    // and the area is resampled at about a quarter of the grid spacing.
                    FloorMap raisedMap = first.HasValue ? new FloorMap(origin, rotation, min, max, first.Value, own) : null;
                    float left = min.x + half.x + .006f, right = max.x - half.x - .006f;
                    float back = min.z + half.z + .006f, forward = max.z - half.z - .006f;
                    // For example, a usable width of 4 with sx 1.03 gives ceil(4 / 0.2575) = 16
                    // steps, so 17 samples.
                    int xSteps = Mathf.Max(1, Mathf.CeilToInt((right - left) / (sx * .25f)));
                    int zSteps = Mathf.Max(1, Mathf.CeilToInt((forward - back) / (sz * .25f)));
                    for (int zi = 0; zi <= zSteps && forward >= back; zi++)
                        for (int xi = 0; xi <= xSteps && right >= left; xi++)
                        {
                            Vector3 local = new Vector3(Mathf.Lerp(left, right, xi / (float)xSteps), 0,
                                Mathf.Lerp(back, forward, zi / (float)zSteps));
                            Vector3 world = origin + rotation * local;
                            float raisedY = 0;
                            bool hasRaised = raisedMap != null && raisedMap.Height(world, out raisedY);
                            Vector3 start = new Vector3(world.x, origin.y + .1f, world.z);
                            float rayLength = Mathf.Max(4f, start.y - area.bounds.min.y + 1f);
                            // Takes the higher of the floor-map height and the first qualifying
                            // surface under the sample point.
                            foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.down, rayLength, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                                if (!Ignored(hit.collider, own) && !Cargo(hit.collider) && !hit.collider.attachedRigidbody && hit.normal.y >= normal)
                                { if (!hasRaised || hit.point.y > raisedY) raisedY = hit.point.y; hasRaised = true; break; }
                            if (hasRaised) raised.Add(new Candidate { Center = new Vector3(world.x, raisedY + Gap + half.y, world.z) });
                            start.y = area.bounds.max.y + .1f;
                            foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.down, area.bounds.size.y + .2f, -1, QueryTriggerInteraction.Collide))
                                if (!Ignored(hit.collider, own) && StableCargo(hit.collider) && hit.normal.y > stacking)
                                    stacks.Add(new Candidate { Center = new Vector3(world.x, hit.point.y + Gap + half.y, world.z), Stack = true });
                        }
                    raised = raised.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
                    // Ends the search when neither the dense pass nor the stacks gave any
                    // candidate.
                    if (raised.Count == 0 && stacks.Count == 0) break;
                }

                Candidate candidate;
                if (cursor < raised.Count) candidate = raised[cursor++];
                else { if (!cargoPassDone) { stacks = stacks.OrderByDescending(c => c.Center.y).ThenByDescending(c => (c.Center - origin).sqrMagnitude).ToList(); cargoPassDone = true; } candidate = stacks[stacks.Count - 1]; stacks.RemoveAt(stacks.Count - 1); }
                Vector3 wanted = candidate.Center; Quaternion angle = rotation;
                if (candidate.Stack && stackLimit < float.PositiveInfinity && AboveGround(wanted, half.y, own) > stackLimit) continue;
                bool level = true;
                // Reserved supports skip Rest and keep level true.
                if (!candidate.ReservedSupport && !Rest(ref wanted, ref angle, half, own, rough, out level)) continue;
                Vector3 axisOffset = Extent(angle, rotation, probe.size);
                // The lowest point of the rotated box, less Gap, must not lie below the ocean
                // surface.
                if (wanted.y - axisOffset.y - Gap < oceanY) continue;
                if (!Inside(area, wanted, half + Vector3.one * .005f, angle)) continue;
                bool clear = true;
                for (int i = 0; i < placed.Count; i++)
                {
                    // Spacing against goods already planned, tested as boxes in the frame axes
                    // with Gap between them plus a 0.1 mm tolerance.
                    Vector3 d = invert * (wanted - placed[i]);
                    Vector3 other = axisOffset + Extent(angles[i], rotation, probe.size);
                    if (Mathf.Abs(d.x) < other.x + Gap - .0001f && Mathf.Abs(d.y) < other.y + Gap - .0001f && Mathf.Abs(d.z) < other.z + Gap - .0001f) { clear = false; break; }
                }
                if (!clear) continue;
                // Checks existing scene colliders with a box padded 25 mm horizontally and 5 mm
                // vertically. The area collider, own colliders and non-cargo triggers are
                // excluded.
                foreach (Collider c in Physics.OverlapBox(wanted, half + new Vector3(.025f, .005f, .025f), angle, -1, QueryTriggerInteraction.Collide))
                    if (!own.Contains(c) && c != area && (!c.isTrigger || Cargo(c))) { clear = false; break; }
                if (!clear) continue;

                placed.Add(wanted); angles.Add(angle);
                if (placed.Count == goods.Count) break;
                // Only a rule-checked new surface releases more supports.
                if (level) { stacks.Add(new Candidate { Center = wanted + Vector3.up * (probe.size.y + Gap), ReservedSupport = true, Stack = true }); cargoPassDone = false; }
            }
            // An incomplete all-or-nothing plan leaves every good where it was.
            if (!partial && placed.Count < goods.Count) return placed.Count;
            // Planned positions are box centres, so the footprint's offset from the pivot, rotated
            // by the final angle, is taken away.
            for (int i = 0; i < placed.Count; i++) goods[i].transform.SetPositionAndRotation(placed[i] - angles[i] * probe.center, angles[i]);
            Physics.SyncTransforms();
            return placed.Count;
        }

        /// <summary>
        /// Height grid of level floor, at or below 1.2 above the seed and reachable from it in
        /// steps of 0.35 or less. Plan uses it so dense samples prefer raised platforms that are
        /// connected to the seed.
        /// </summary>
        private sealed class FloorMap
        {
            private const float Step = .35f;
            private const float Rise = 1.2f;
            private readonly float cell, baseHeight;
            private readonly Vector3 origin, min;
            private readonly Quaternion rotation;
            private readonly float[,] heights;
            private readonly HashSet<Collider> own;

            internal FloorMap(Vector3 origin, Quaternion rotation, Vector3 min, Vector3 max, Vector3 seed, HashSet<Collider> own)
            {
                this.origin = origin; this.rotation = rotation; this.min = min; this.own = own;
                baseHeight = seed.y;
                // Cell size is the larger area span over 160, at least 0.25; a span of 80 gives
                // 0.5. NaN marks cells with no known surface.
                cell = Mathf.Max(.25f, Mathf.Max(max.x - min.x, max.z - min.z) / 160f);
                int columns = Mathf.CeilToInt((max.x - min.x) / cell) + 1;
                int rows = Mathf.CeilToInt((max.z - min.z) / cell) + 1;
                heights = new float[columns, rows];
                for (int x = 0; x < columns; x++)
                    for (int z = 0; z < rows; z++) heights[x, z] = float.NaN;
                Queue<Vector2Int> queue = new Queue<Vector2Int>();
                // Cells with a surface within Step of the seed height start the flood fill.
                for (int x = 0; x < columns; x++)
                    for (int z = 0; z < rows; z++)
                        if (Surface(Point(x, z), baseHeight, out float h))
                        {
                            heights[x, z] = h;
                            queue.Enqueue(new Vector2Int(x, z));
                        }
                int[] dx = { -1, 1, 0, 0 }, dz = { 0, 0, -1, 1 };
                // Spreads to the four neighbours. A cell is updated only when its height rises by
                // more than 1 cm, and heights are capped at baseHeight + Rise, so the fill ends
                // with each cell at the highest surface it can reach.
                while (queue.Count > 0)
                {
                    Vector2Int current = queue.Dequeue();
                    for (int i = 0; i < 4; i++)
                    {
                        int x = current.x + dx[i], z = current.y + dz[i];
                        if (x < 0 || z < 0 || x >= columns || z >= rows ||
                            !Surface(Point(x, z), heights[current.x, current.y], out float h)) continue;
                        if (float.IsNaN(heights[x, z]) || h > heights[x, z] + .01f)
                        {
                            heights[x, z] = h;
                            queue.Enqueue(new Vector2Int(x, z));
                        }
                    }
                }
            }
            private Vector3 Point(int x, int z) => origin + rotation * new Vector3(min.x + x * cell, 0, min.z + z * cell);
            private bool Surface(Vector3 point, float near, out float height)
            {
                // The ray covers Step + 1 cm above and below near. A hit qualifies only if it is
                // static, non-cargo, has normal y of at least 0.98, lies no higher than baseHeight
                // + Rise, and is within Step of near.
                point.y = near + Step + .01f; height = 0;
                foreach (RaycastHit h in Physics.RaycastAll(point, Vector3.down, Step * 2 + .02f, -1,
                    QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                    if (!Ignored(h.collider, own) && !Cargo(h.collider) && !h.collider.attachedRigidbody &&
                        h.normal.y >= .98f && h.point.y <= baseHeight + Rise && Mathf.Abs(h.point.y - near) <= Step)
                    { height = h.point.y; return true; }
                return false;
            }
            internal bool Height(Vector3 point, out float height)
            {
                Vector3 local = Quaternion.Inverse(rotation) * (point - origin);
                // Uses the nearest cell, clamped to the grid, so points past the edges use the
                // border cells.
                int x = Mathf.Clamp(Mathf.RoundToInt((local.x - min.x) / cell), 0, heights.GetLength(0) - 1);
                int z = Mathf.Clamp(Mathf.RoundToInt((local.z - min.z) / cell), 0, heights.GetLength(1) - 1);
                height = 0;
                // Probes again at the exact point, relative to that cell's height, and fails for
                // cells the fill never reached.
                return !float.IsNaN(heights[x, z]) && Surface(point, heights[x, z], out height);
            }
        }
    }
}
