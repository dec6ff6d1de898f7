using System.Numerics;
using Xunit;

namespace LostAndFound.Tests;

public class BinGeometryTests
{
    static void AssertWellFormed(MeshData mesh, string name)
    {
        Assert.True(mesh.Normals.Count == mesh.Vertices.Count, name + ": normals and vertices differ in count");
        Assert.True(mesh.Triangles.Count % 3 == 0, name + ": triangle list is not a multiple of 3");
        foreach (int index in mesh.Triangles)
            Assert.True(index >= 0 && index < mesh.Vertices.Count, name + ": index " + index + " out of range");
        for (int t = 0; t < mesh.Triangles.Count; t += 3)
        {
            int a = mesh.Triangles[t], b = mesh.Triangles[t + 1], c = mesh.Triangles[t + 2];
            Vector3 face = Vector3.Cross(mesh.Vertices[b] - mesh.Vertices[a], mesh.Vertices[c] - mesh.Vertices[a]);
            Assert.True(face.LengthSquared() > 0f, name + ": zero-area triangle at " + t);
            foreach (int corner in new[] { a, b, c })
                Assert.True(Vector3.Dot(face, mesh.Normals[corner]) > 0f, name + ": triangle " + t + " faces against its normals");
        }
    }

    [Fact]
    public void LatheTouchingAxisDropsCollapsedTriangles()
    {
        // Bottom disc, side and top disc of a closed can; the first and last points lie on the axis.
        var strip = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };

        MeshData mesh = BinMesh.Lathe(new[] { strip }, 8);

        AssertWellFormed(mesh, "lathe");
        // 8 cells per row: the two axis rows keep one triangle per cell, the side keeps two.
        Assert.Equal(8 + 16 + 8, mesh.Triangles.Count / 3);
    }

    [Fact]
    public void DesignBuildsWellFormedParts()
    {
        var parts = BinDesign.Build();

        Assert.NotEmpty(parts);
        foreach (var part in parts)
            AssertWellFormed(part.Mesh, part.Name);
    }
}
