/*
 * Stand-in for the Unity engine's math and clock (UnityEngine): the vectors, rotations, matrices
 * and bounds that callers use, with the engine's conventions (left-handed, Euler angles in Z, X, Y
 * order, vectors printed as "(1.00, 2.00, 3.00)"), plus Mathf, Random and Time.
 */
using System;
using System.Globalization;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int index]
        {
            // Unity throws for an index other than 0, 1 or 2, but this stub reads any such index
            // as z, and the setter below writes it to z.
            get => index == 0 ? x : index == 1 ? y : z;
            set { if (index == 0) x = value; else if (index == 1) y = value; else z = value; }
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // The rotation whose forward is the given direction and whose up is as close to world up as it can be.
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(Vector3.up, f).normalized;
            if (r.sqrMagnitude < 0.5f) r = new Vector3(1f, 0f, 0f);
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }

        // Degrees in [0, 360), for a rotation made as Z, then X, then Y.
        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2f * (x * z + w * y), m12 = 2f * (y * z - w * x), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m00 = 1f - 2f * (y * y + z * z), m20 = 2f * (x * z - w * y);
                double ax = Math.Asin(Math.Max(-1f, Math.Min(1f, -m12)));
                bool locked = Math.Abs(m12) > 0.9999f;
                double ay = locked ? Math.Atan2(-m20, m00) : Math.Atan2(m02, m22), az = locked ? 0d : Math.Atan2(m10, m11);
                return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
            }
        }

        static float Degrees(double radians) => (float)((radians * 180d / Math.PI % 360d + 360d) % 360d);
    }

    public struct Matrix4x4
    {
        Numerics.Matrix4x4 _m;

        Matrix4x4(Numerics.Matrix4x4 m) { _m = m; }

        public static Matrix4x4 identity => new Matrix4x4(Numerics.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4(new Numerics.Matrix4x4(
                (1f - 2f * (y * y + z * z)) * s.x, 2f * (x * y - w * z) * s.y, 2f * (x * z + w * y) * s.z, pos.x,
                2f * (x * y + w * z) * s.x, (1f - 2f * (x * x + z * z)) * s.y, 2f * (y * z - w * x) * s.z, pos.y,
                2f * (x * z - w * y) * s.x, 2f * (y * z + w * x) * s.y, (1f - 2f * (x * x + y * y)) * s.z, pos.z,
                0f, 0f, 0f, 1f));
        }

        public Matrix4x4 inverse => new Matrix4x4(Numerics.Matrix4x4.Invert(_m, out var inverted) ? inverted : default);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(a._m * b._m);

        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(_m.M14, _m.M24, _m.M34);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            _m.M11 * v.x + _m.M12 * v.y + _m.M13 * v.z,
            _m.M21 * v.x + _m.M22 * v.y + _m.M23 * v.z,
            _m.M31 * v.x + _m.M32 * v.y + _m.M33 * v.z);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2f;
        }

        public Vector3 center { get; private set; }
        public Vector3 extents { get; private set; }
        public Vector3 size => extents * 2f;

        public void Encapsulate(Vector3 point)
        {
            Vector3 min = center - extents, max = center + extents;
            min = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
            max = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            center = (min + max) / 2f;
            extents = (max - min) / 2f;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();

        public static float value => (float)Source.NextDouble();

        /// <summary>
        /// Unity's float Range can return maxInclusive itself. Here NextDouble stays below 1, so
        /// the result lies in [min, max) and never reaches the top.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        /// <summary>
        /// Unity lets fixedDeltaTime be set, with 0.02 as its default; here it is fixed at 0.02 and
        /// has no setter.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }
}
