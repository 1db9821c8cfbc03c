/*
 * Stand-in for Unity's vector and matrix types, with the arithmetic that the plugin uses.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        /// <summary>
        /// Unity's Vector2 prints each value rounded to a fixed number of decimals; this stub
        /// prints the full float, so 0.5 shows as 0.5 and 1/3 with all its digits.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Vector2 size
        {
            get { return new Vector2(width, height); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity
        {
            get { return new Quaternion { w = 1f }; }
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get { return TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f)); }
        }

        /// <summary>
        /// Scales, then rotates, then moves.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = (1f - 2f * (q.y * q.y + q.z * q.z)) * s.x;
            m.m01 = 2f * (q.x * q.y - q.z * q.w) * s.y;
            m.m02 = 2f * (q.x * q.z + q.y * q.w) * s.z;
            m.m10 = 2f * (q.x * q.y + q.z * q.w) * s.x;
            m.m11 = (1f - 2f * (q.x * q.x + q.z * q.z)) * s.y;
            m.m12 = 2f * (q.y * q.z - q.x * q.w) * s.z;
            m.m20 = 2f * (q.x * q.z - q.y * q.w) * s.x;
            m.m21 = 2f * (q.y * q.z + q.x * q.w) * s.y;
            m.m22 = (1f - 2f * (q.x * q.x + q.y * q.y)) * s.z;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }
    }

    public static class Mathf
    {
        public static float Floor(float f)
        {
            return (float)Math.Floor(f);
        }
    }
}
