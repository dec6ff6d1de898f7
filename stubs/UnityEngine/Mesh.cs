// Stand-in for Unity's engine (Mesh), written for this project: plain vertex, normal and triangle
// arrays with no GPU behind them.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] vertexData = Array.Empty<Vector3>();
    private Vector3[] normalData = Array.Empty<Vector3>();
    private int[] triangleData = Array.Empty<int>();

    public Bounds bounds { get; set; }

    public Vector3[] vertices
    {
        get => (Vector3[])vertexData.Clone();
        set => vertexData = value is null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
    }

    public void SetVertices(List<Vector3> inVertices) => vertexData = inVertices.ToArray();
    /// <summary>
    /// Normals are stored whatever their count. Unity logs an error when the count differs from the
    /// vertex count.
    /// </summary>
    public void SetNormals(List<Vector3> inNormals) => normalData = inNormals.ToArray();

    public void SetTriangles(List<int> triangles, int submesh)
    {
        if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "The stand-in mesh has a single submesh.");
        SetTriangleData(triangles.ToArray());
    }

    public void RecalculateBounds()
    {
        if (vertexData.Length == 0)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            return;
        }
        Vector3 low = vertexData[0], high = vertexData[0];
        foreach (var vertex in vertexData)
        {
            low = new Vector3(Math.Min(low.x, vertex.x), Math.Min(low.y, vertex.y), Math.Min(low.z, vertex.z));
            high = new Vector3(Math.Max(high.x, vertex.x), Math.Max(high.y, vertex.y), Math.Max(high.z, vertex.z));
        }
        bounds = new Bounds((low + high) * 0.5f, high - low);
    }

    internal Mesh Copy(string copyName) => new Mesh
    {
        name = copyName,
        vertexData = vertexData,
        normalData = normalData,
        triangleData = triangleData,
        bounds = bounds,
    };

    /// <summary>
    /// Unity's built-in cube: 24 vertices (4 per face, so normals stay flat), centred on the origin.
    /// </summary>
    internal static Mesh Cube()
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();
        var faces = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (var normal in faces)
        {
            // Two half-size axes across the face, with Cross(across, along) == normal.
            var across = new Vector3(normal.y, normal.z, normal.x) * 0.5f;
            var along = Vector3.Cross(normal, across);
            var centre = normal * 0.5f;
            int first = vertices.Count;
            vertices.AddRange(new[] { centre - across - along, centre - across + along, centre + across + along, centre + across - along });
            normals.AddRange(new[] { normal, normal, normal, normal });
            // Clockwise when seen from outside, Unity's front face.
            triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
        var mesh = new Mesh { name = "Cube" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private void SetTriangleData(int[] indices)
    {
        if (indices.Length % 3 != 0 || Array.Exists(indices, index => index < 0 || index >= vertexData.Length))
        {
            Debug.LogError("Failed setting triangles of mesh '" + name + "': wrong count or indices out of bounds.");
            return;
        }
        triangleData = (int[])indices.Clone();
    }
}
