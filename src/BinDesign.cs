/*
 * Describes a pedal-operated can as a list of named meshes, each tagged with a material and the
 * pivot it belongs to, with Y as the can's vertical axis. BodyRadius gives the tapered outer
 * profile with two raised bands, and the walls, label and handles all sample it so they sit on the
 * surface. Most round parts are lathed profiles from BinMesh; small fittings are boxes and torus
 * arcs. Lid parts are built in can space and then shifted by -LidHinge so the hinge becomes their
 * origin, while pedal parts are written directly around the pedal hinge origin. Build returns a
 * new list on every call.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace LostAndFound {
    internal enum BinMaterial { Steel, Interior, Dark, Amber, Lens }

    /// <summary>
    /// Lid and Pedal meshes are centred on LidHinge and PedalHinge respectively, while Root meshes
    /// use the can's own origin.
    /// </summary>
    internal enum BinPivot { Root, Lid, Pedal }

    /// <summary>
    /// One immutable named mesh; names repeat (two side handles, four treads), so a name is not a
    /// unique key.
    /// </summary>
    internal sealed class BinPart {
        internal readonly string Name;
        internal readonly BinMaterial Material;
        internal readonly BinPivot Pivot;
        internal readonly MeshData Mesh;

        internal BinPart(string name, BinMaterial material, BinPivot pivot, MeshData mesh) {
            Name = name;
            Material = material;
            Pivot = pivot;
            Mesh = mesh;
        }
    }

    internal static class BinDesign {
        internal const float Floor = -0.39f;
        internal const float PedalTravel = 0.10f;

        const float BodyBottom = -0.335f;
        const float BodyTop = 0.255f;
        const float BottomRadius = 0.215f;
        const float TopRadius = 0.243f;

        /// <summary>
        /// (radius, height) of the centre of the rolled rim bead's cross-section circle, placed
        /// just outside and above the top of the body wall.
        /// </summary>
        static readonly Vector2 BeadCentre = new Vector2(0.245f, 0.259f);
        const float BeadRadius = 0.010f;

        /// <summary>
        /// Interpolates linearly from BottomRadius at BodyBottom to TopRadius at BodyTop, without
        /// clamping, then adds the two bands. Example y = 0.13: t = 0.465 / 0.59 ≈ 0.788, giving
        /// 0.215 + 0.028 × 0.788 ≈ 0.2371, plus the full 0.0045 band, so about 0.2416.
        /// </summary>
        internal static float BodyRadius(float y) {
            float t = (y - BodyBottom) / (BodyTop - BodyBottom);

            return BottomRadius + (TopRadius - BottomRadius) * t + Band(y, -0.20f) + Band(y, 0.13f);
        }

        /// <summary>
        /// Raised-cosine bump of height 0.0045 at the centre that falls to zero 0.016 away on
        /// either side. Example: 0.008 from the centre gives u = 0.5, cos(π/2) = 0, so 0.00225.
        /// </summary>
        static float Band(float y, float centre) {
            float u = MathF.Abs(y - centre) / 0.016f;

            return u < 1f ? 0.0045f * (0.5f + 0.5f * MathF.Cos(u * MathF.PI)) : 0f;
        }

        const float LidRadius = 0.270f;
        const float LidRise = 0.045f;
        /// <summary>
        /// Static initialisers run in textual order, so BeadCentre must be declared before LidBase,
        /// and LidBase before LidHinge and LampPosition; otherwise they would read zero. LidBase is
        /// the top of the bead, 0.269.
        /// </summary>
        static readonly float LidBase = BeadCentre.Y + BeadRadius;

        internal static readonly Vector3 LidHinge = new Vector3(0f, LidBase + 0.004f, 0.276f);

        /// <summary>
        /// Parabolic dome: 0.061 above LidBase at the centre and 0.016 above it at LidRadius.
        /// Beyond LidRadius u is clamped to 1, so the height stays at the rim value.
        /// </summary>
        static float DomeHeight(float radius) {
            float u = Math.Min(radius / LidRadius, 1f);

            return LidBase + 0.016f + LidRise * (1f - u * u);
        }

        /// <summary>
        /// Puts a point 0.004 above the dome surface at horizontal position (x, z). For
        /// LampPosition, r ≈ 0.1616, u ≈ 0.598 and y ≈ 0.285 + 0.045 × 0.642 + 0.004 ≈ 0.318.
        /// </summary>
        static Vector3 LampOnDome(float x, float z) {
            return new Vector3(x, DomeHeight(MathF.Sqrt(x * x + z * z)) + 0.004f, z);
        }

        internal static readonly Vector3 PedalHinge = new Vector3(0f, -0.352f, -0.215f);
        internal static readonly Vector3 LampPosition = LampOnDome(0.150f, 0.060f);

        /// <summary>
        /// Returns steps + 1 points including both ends. An angle of 0° points along +X (radius
        /// outward) and 90° points along +Y (up) in the lathe profile plane.
        /// </summary>
        static Vector2[] Arc(Vector2 centre, float radius, float fromDegrees, float toDegrees, int steps) {
            var points = new Vector2[steps + 1];

            for (int index = 0; index <= steps; index++) {
                float angle = (fromDegrees + (toDegrees - fromDegrees) * index / steps) * MathF.PI / 180f;

                points[index] = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            }

            return points;
        }

        /// <summary>
        /// Samples the body profile at steps + 1 evenly spaced heights. A positive offset lifts the
        /// strip off the wall, which is how the label layers stand proud of the body.
        /// </summary>
        static Vector2[] Wall(float from, float to, int steps, float offset = 0f) {
            var points = new Vector2[steps + 1];

            for (int index = 0; index <= steps; index++) {
                float y = from + (to - from) * index / steps;
                points[index] = new Vector2(BodyRadius(y) + offset, y);
            }

            return points;
        }

        internal static List<BinPart> Build() {
            var parts = new List<BinPart>();

            void Add(string name, BinMaterial material, BinPivot pivot, MeshData mesh) {
                parts.Add(new BinPart(name, material, pivot, mesh));
            }

            float innerRim = BeadCentre.X - BeadRadius;
            // The profile runs up the wall, then around the bead from its underside (-90°) over
            // the top to its inner edge (180°), then drops 0.040 inside the lip. The interior
            // strip starts at that same point so the two surfaces meet.
            Add("Can", BinMaterial.Steel, BinPivot.Root, BinMesh.Lathe(new[] {
                Wall(BodyBottom, BodyTop, 64),
                Arc(BeadCentre, BeadRadius, -90f, 180f, 14),
                new[] { new Vector2(innerRim, BeadCentre.Y), new Vector2(innerRim - 0.003f, BeadCentre.Y - 0.040f) }
            }, 56));
            // Sloped inner wall down to a floor 0.085 above Floor, then a flat disc to the axis.
            Add("Can interior", BinMaterial.Interior, BinPivot.Root, BinMesh.Lathe(new[] {
                new[] { new Vector2(innerRim - 0.003f, BeadCentre.Y - 0.040f), new Vector2(BottomRadius - 0.012f, Floor + 0.085f) },
                new[] { new Vector2(BottomRadius - 0.012f, Floor + 0.085f), new Vector2(0f, Floor + 0.085f) }
            }, 56));

            const float bottom = Floor;
            const float rim = Floor + 0.009f;
            const float shoulderTop = Floor + 0.050f;
            const float outer = 0.231f;
            const float shoulder = 0.222f;

            // Underside disc, a chamfer out to the outer radius, a vertical band, then a slope
            // back in to the body.
            Add("Base", BinMaterial.Dark, BinPivot.Root, BinMesh.Lathe(new[] {
                new[] { new Vector2(0f, bottom), new Vector2(shoulder, bottom) },
                new[] { new Vector2(shoulder, bottom), new Vector2(outer, rim) },
                new[] { new Vector2(outer, rim), new Vector2(outer, shoulderTop) },
                new[] { new Vector2(outer, shoulderTop), new Vector2(shoulder - 0.001f, shoulderTop + 0.012f) }
            }, 56));

            // A partial lathe centred on angle π; because the lathe uses z = r·cos, this patch
            // faces −Z, the same side as the pedal and the lid grip.
            Add("Label plate", BinMaterial.Dark, BinPivot.Root, BinMesh.Lathe(new[] {
                Wall(-0.075f, 0.075f, 12, 0.0025f)
            }, 20, MathF.PI - 0.44f, MathF.PI + 0.44f));
            Add("Label stripe", BinMaterial.Amber, BinPivot.Root, BinMesh.Lathe(new[] {
                Wall(-0.018f, 0.018f, 4, 0.0045f)
            }, 18, MathF.PI - 0.37f, MathF.PI + 0.37f));

            float handleY = 0.165f;
            float handleSocket = BodyRadius(handleY);
            // Each handle is a half torus swept from −Z through the outward side to +Z around a
            // socket on the wall at ±X. Its ends at z = ±0.036 match the two mount boxes.
            foreach (float side in new[] { -1f, 1f }) {
                Add("Side handle", BinMaterial.Dark, BinPivot.Root, BinMesh.TorusArc(
                    new Vector3(side * handleSocket, handleY, 0f),
                    new Vector3(side, 0f, 0f), Vector3.UnitZ, 0.036f, 0.007f,
                    -MathF.PI / 2f, MathF.PI / 2f));
                foreach (float armZ in new[] { -0.036f, 0.036f }) {
                    Add("Handle mount", BinMaterial.Dark, BinPivot.Root, BinMesh.Box(
                        new Vector3(side * (handleSocket - 0.002f), handleY, armZ),
                        new Vector3(0.012f, 0.026f, 0.020f)));
                }
            }

            // The cylinder is built along Y; with System.Numerics row vectors the Z rotation is
            // applied first, laying it along X, and the translation then moves it onto the hinge.
            Add("Hinge barrel", BinMaterial.Dark, BinPivot.Root, BinMesh.Cylinder(BeadRadius, 0.130f, 0.002f, 16)
                .Transformed(Matrix4x4.CreateRotationZ(MathF.PI / 2f) * Matrix4x4.CreateTranslation(LidHinge)));
            foreach (float x in new[] { -0.050f, 0.050f }) {
                Add("Hinge bracket", BinMaterial.Dark, BinPivot.Root, BinMesh.Box(
                    new Vector3(x, LidHinge.Y - 0.018f, LidHinge.Z - 0.019f), new Vector3(0.026f, 0.042f, 0.038f)));
            }

            const int domeRings = 16;
            var dome = new Vector2[domeRings + 1];
            // 17 dome profile points from the rim at LidRadius inward to the axis.
            for (int ring = 0; ring <= domeRings; ring++) {
                float radius = LidRadius * (1f - (float)ring / domeRings);

                dome[ring] = new Vector2(radius, DomeHeight(radius));
            }
            const float flange = 0.258f;
            // Underside disc, a drop of 0.014 at the flange, out to LidRadius, then up to LidBase
            // + 0.016, which equals DomeHeight(LidRadius), so the dome strip starts where the edge
            // ends.
            MeshData lid = BinMesh.Lathe(new[] {
                new[] { new Vector2(0f, LidBase + 0.002f), new Vector2(flange, LidBase + 0.002f) },
                new[] { new Vector2(flange, LidBase + 0.002f), new Vector2(flange, LidBase - 0.012f) },
                new[] { new Vector2(flange, LidBase - 0.012f), new Vector2(LidRadius, LidBase - 0.012f) },
                new[] { new Vector2(LidRadius, LidBase - 0.012f), new Vector2(LidRadius, LidBase + 0.016f) },
                dome
            }, 56);
            Add("Lid", BinMaterial.Amber, BinPivot.Lid, lid.Translated(-LidHinge));
            Add("Lid hinge tab", BinMaterial.Dark, BinPivot.Lid, BinMesh.Box(new Vector3(0f, 0.004f, -0.012f), new Vector3(0.070f, 0.008f, 0.030f)));
            // The grip sits at the front edge (z −0.270), with the arc bulging toward −Z. Like the
            // lid, it is built in can space and then moved into hinge space.
            Add("Lid grip", BinMaterial.Dark, BinPivot.Lid, BinMesh.TorusArc(
                new Vector3(0f, LidBase + 0.004f, -0.270f), -Vector3.UnitZ, Vector3.UnitX,
                0.024f, 0.006f, -MathF.PI / 2f, MathF.PI / 2f).Translated(-LidHinge));
            Add("Lamp housing", BinMaterial.Dark, BinPivot.Lid, BinMesh.Cylinder(0.042f, 0.018f, 0.004f, 28).Translated(LampPosition - LidHinge));
            // A quarter arc lathed into a hemisphere of radius 0.031, raised 0.009 so that it sits
            // on the top face of the 0.018-high housing.
            Add("Lamp lens", BinMaterial.Lens, BinPivot.Lid, BinMesh.Lathe(new[] {
                Arc(Vector2.Zero, 0.031f, 0f, 90f, 10)
            }, 28).Translated(LampPosition + new Vector3(0f, 0.009f, 0f) - LidHinge));

            Add("Pedal bracket", BinMaterial.Dark, BinPivot.Root, BinMesh.Box(
                new Vector3(0f, PedalHinge.Y + 0.006f, PedalHinge.Z - 0.006f), new Vector3(0.070f, 0.030f, 0.020f)));
            Add("Pedal arm", BinMaterial.Dark, BinPivot.Pedal, BinMesh.Box(new Vector3(0f, 0f, -0.012f), new Vector3(0.050f, 0.018f, 0.030f)));
            Add("Pedal", BinMaterial.Amber, BinPivot.Pedal, BinMesh.Box(new Vector3(0f, -0.004f, -0.075f), new Vector3(0.160f, 0.016f, 0.130f)));
            // Four strips 0.026 apart from z −0.035 to −0.113. Each is centred at y 0.0065 with a
            // half-height of 0.0025, so its underside meets the pedal's top at 0.004.
            for (int tread = 0; tread < 4; tread++) {
                Add("Pedal tread", BinMaterial.Dark, BinPivot.Pedal, BinMesh.Box(
                    new Vector3(0f, 0.0065f, -0.035f - tread * 0.026f), new Vector3(0.130f, 0.005f, 0.010f)));
            }

            return parts;
        }
    }
}
