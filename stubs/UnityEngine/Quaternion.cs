// Stand-in for Unity's engine (Quaternion), written for this project. Euler angles follow Unity:
// rotate around Z, then X, then Y, in degrees.
using System;

namespace UnityEngine;

[Serializable]
public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public static Quaternion Euler(float x, float y, float z)
    {
        double halfX = x * Mathf.Deg2Rad / 2, halfY = y * Mathf.Deg2Rad / 2, halfZ = z * Mathf.Deg2Rad / 2;
        var aroundX = new Quaternion((float)Math.Sin(halfX), 0f, 0f, (float)Math.Cos(halfX));
        var aroundY = new Quaternion(0f, (float)Math.Sin(halfY), 0f, (float)Math.Cos(halfY));
        var aroundZ = new Quaternion(0f, 0f, (float)Math.Sin(halfZ), (float)Math.Cos(halfZ));
        return aroundY * aroundX * aroundZ;
    }

    /// <summary>
    /// Angles of the same Z, X, Y convention as Euler, each in 0..360.
    /// </summary>
    public Vector3 eulerAngles
    {
        get
        {
            // Rotation matrix entries of Ry * Rx * Rz that carry the three angles.
            double m01 = 2.0 * (x * y - w * z), m02 = 2.0 * (x * z + w * y);
            double m10 = 2.0 * (x * y + w * z), m11 = 1.0 - 2.0 * (x * x + z * z), m12 = 2.0 * (y * z - w * x);
            double m00 = 1.0 - 2.0 * (y * y + z * z), m20 = 2.0 * (x * z - w * y), m22 = 1.0 - 2.0 * (x * x + y * y);
            // cosX is |cos X| from the entries of column 1 that do not involve Y.
            double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
            double angleX = Math.Atan2(-m12, cosX), angleY, angleZ;
            if (cosX > 1e-3)
            {
                angleY = Math.Atan2(m02, m22);
                angleZ = Math.Atan2(m10, m11);
            }
            else
            {
                // Gimbal lock (X near +-90): only Y +- Z is defined, so Z is folded into Y.
                angleY = Math.Atan2(-m20, m00);
                angleZ = 0.0;
            }
            return new Vector3(Degrees(angleX), Degrees(angleY), Degrees(angleZ));
        }
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        var axis = new Vector3(rotation.x, rotation.y, rotation.z);
        var twice = 2f * Vector3.Cross(axis, point);
        return point + rotation.w * twice + Vector3.Cross(axis, twice);
    }

    public override bool Equals(object other) =>
        other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

    public static Quaternion Inverse(Quaternion rotation)
    {
        float norm = Dot(rotation, rotation);
        if (norm == 0f) return identity;
        return new Quaternion(-rotation.x / norm, -rotation.y / norm, -rotation.z / norm, rotation.w / norm);
    }

    private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    private static float Degrees(double radians)
    {
        double degrees = radians * Mathf.Rad2Deg % 360.0;
        if (degrees < 0.0) degrees += 360.0;
        float result = (float)degrees;
        return result >= 360f ? 0f : result + 0f;
    }
}
