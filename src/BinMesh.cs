/*
 * Builds triangle meshes as parallel vertex and normal lists plus index triples, using
 * System.Numerics types. Every shape passes through Grid, which fills a rows × cols vertex lattice
 * from a callback and splits each cell into two triangles whose winding is made to agree with the
 * supplied normals. Lathe spins 2D profile strips around Y, Box and TorusArc parametrise their
 * surfaces directly, and Cylinder is a chamfered Lathe. Append merges meshes by shifting indices,
 * and Transformed and Translated return new copies.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace LostAndFound {
    /// <summary>
    /// Vertices[i] and Normals[i] describe the same vertex; Triangles holds vertex indices, three
    /// per triangle.
    /// </summary>
    internal sealed class MeshData {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();

        internal void Append(MeshData other) {
            // The other mesh's indices are shifted by the current vertex count so they point at
            // its appended vertices. Example: with 4 existing vertices, the other mesh's index 0
            // becomes 4.
            int offset = Vertices.Count;

            Vertices.AddRange(other.Vertices);
            Normals.AddRange(other.Normals);

            foreach (int triangle in other.Triangles) {
                Triangles.Add(triangle + offset);
            }
        }

        internal MeshData Transformed(Matrix4x4 matrix) {
            var transformed = new MeshData();

            foreach (Vector3 vertex in Vertices) {
                transformed.Vertices.Add(Vector3.Transform(vertex, matrix));
            }

            foreach (Vector3 normal in Normals) {
                // TransformNormal ignores translation, and the result is renormalised after any
                // scaling.
                transformed.Normals.Add(Vector3.Normalize(Vector3.TransformNormal(normal, matrix)));
            }

            // Vertex order is preserved, so the indices copy over unchanged.
            transformed.Triangles.AddRange(Triangles);

            return transformed;
        }

        internal MeshData Translated(Vector3 offset) {
            return Transformed(Matrix4x4.CreateTranslation(offset));
        }
    }

    internal static class BinMesh {
        /// <summary>
        /// The vertex at (row, column) gets index row × cols + column. If rows or cols is below 2,
        /// the mesh gets vertices but no triangles.
        /// </summary>
        internal static MeshData Grid(int rows, int cols, Func<int, int, (Vector3, Vector3)> point) {
            var mesh = new MeshData();

            for (int row = 0; row < rows; row++) {
                for (int column = 0; column < cols; column++) {
                    (Vector3 position, Vector3 normal) = point(row, column);

                    mesh.Vertices.Add(position);
                    mesh.Normals.Add(Vector3.Normalize(normal));
                }
            }

            for (int row = 0; row < rows - 1; row++) {
                for (int column = 0; column < cols - 1; column++) {
                    int index = row * cols + column;
                    int right = index + 1;
                    int below = index + cols;
                    int belowRight = below + 1;

                    Triangle(mesh, index, right, below);
                    Triangle(mesh, right, belowRight, below);
                }
            }

            return mesh;
        }

        static void Triangle(MeshData mesh, int a, int b, int c) {
            Vector3 first = mesh.Vertices[a];
            Vector3 cross = Vector3.Cross(mesh.Vertices[b] - first, mesh.Vertices[c] - first);

            // Drops zero-area triangles, such as lathe cells on the axis where every column
            // collapses to a single point.
            if (cross.LengthSquared() < 1e-14f) {
                return;
            }

            Vector3 normal = mesh.Normals[a] + mesh.Normals[b] + mesh.Normals[c];

            // If the face normal (b − a) × (c − a) opposes the summed vertex normals, b and c are
            // swapped so the face points the same way as the supplied normals.
            if (Vector3.Dot(cross, normal) < 0f) {
                int swap = c;

                c = b;
                b = swap;
            }

            mesh.Triangles.Add(a);
            mesh.Triangles.Add(b);
            mesh.Triangles.Add(c);
        }

        /// <summary>
        /// Each profile point (r, y) becomes a ring with x = r·sin, z = r·cos, so angle 0 lies on
        /// +Z. There are segments + 1 columns, so a full turn repeats its seam column instead of
        /// wrapping. Each strip gets its own vertices, which keeps the joins between strips sharp.
        /// </summary>
        internal static MeshData Lathe(IEnumerable<Vector2[]> strips, int segments, float startAngle = 0f, float endAngle = MathF.PI * 2f) {
            var mesh = new MeshData();

            foreach (Vector2[] strip in strips) {
                var normals = new Vector2[strip.Length];

                for (int index = 0; index < strip.Length; index++) {
                    // A central difference is used for inner points and a one-sided difference at
                    // the strip ends. Rotating the tangent to (ty, −tx) makes a strip rising along
                    // +Y face +X, so the travel direction of a strip decides which side is the
                    // outside.
                    Vector2 tangent = strip[Math.Min(index + 1, strip.Length - 1)] - strip[Math.Max(index - 1, 0)];

                    normals[index] = Vector2.Normalize(new Vector2(tangent.Y, -tangent.X));
                }

                mesh.Append(Grid(strip.Length, segments + 1, (row, column) => {
                    float angle = startAngle + (endAngle - startAngle) * column / segments;
                    float sine = MathF.Sin(angle);
                    float cosine = MathF.Cos(angle);
                    Vector2 radius = strip[row];
                    Vector2 normal = normals[row];

                    return (
                        new Vector3(radius.X * sine, radius.Y, radius.X * cosine),
                        new Vector3(normal.X * sine, normal.Y, normal.X * cosine)
                    );
                }));
            }

            return mesh;
        }

        internal static MeshData Box(Vector3 center, Vector3 size) {
            Vector3 half = size / 2f;
            var mesh = new MeshData();
            (Vector3 normal, Vector3 across, Vector3 up)[] faces = {
                (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ),
                (-Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY),
                (Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX),
                (-Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ),
                (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY),
                (-Vector3.UnitZ, Vector3.UnitY, Vector3.UnitX)
            };

            foreach ((Vector3 normal, Vector3 across, Vector3 up) in faces) {
                // Multiplying component-wise by half keeps only this face's half-extent along its
                // own axis.
                Vector3 face = center + normal * half;
                Vector3 du = across * half;
                Vector3 dv = up * half;

                mesh.Append(Grid(2, 2, (row, column) =>
                    (face + du * (row * 2 - 1) + dv * (column * 2 - 1), normal)
                ));
            }

            return mesh;
        }

        /// <summary>
        /// Sweeps the tube centre in the axis1–axis2 plane from startAngle to endAngle, and goes a
        /// full circle around the tube using the radial and axis3 directions. The ends are left
        /// open.
        /// </summary>
        internal static MeshData TorusArc(Vector3 center, Vector3 axis1, Vector3 axis2, float majorRadius, float tubeRadius, float startAngle, float endAngle, int segments = 16, int sides = 10) {
            Vector3 axis3 = Vector3.Normalize(Vector3.Cross(axis1, axis2));

            return Grid(segments + 1, sides + 1, (row, column) => {
                float angle = startAngle + (endAngle - startAngle) * row / segments;
                float theta = MathF.PI * 2f * column / sides;
                Vector3 radial = axis1 * MathF.Cos(angle) + axis2 * MathF.Sin(angle);
                Vector3 normal = radial * MathF.Cos(theta) + axis3 * MathF.Sin(theta);

                return (center + radial * majorRadius + normal * tubeRadius, normal);
            });
        }

        /// <summary>
        /// Five strips centred on the origin along Y: bottom disc, lower chamfer, side, upper
        /// chamfer and top disc.
        /// </summary>
        internal static MeshData Cylinder(float radius, float height, float chamfer, int segments) {
            float half = height / 2f;

            return Lathe(new[] {
                new[] { new Vector2(0f, -half), new Vector2(radius - chamfer, -half) },
                new[] { new Vector2(radius - chamfer, -half), new Vector2(radius, -half + chamfer) },
                new[] { new Vector2(radius, -half + chamfer), new Vector2(radius, half - chamfer) },
                new[] { new Vector2(radius, half - chamfer), new Vector2(radius - chamfer, half) },
                new[] { new Vector2(radius - chamfer, half), new Vector2(0f, half) }
            }, segments);
        }
    }
}
