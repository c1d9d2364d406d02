// Stands in for the managed DirectX maths types (namespace Microsoft.DirectX): the vectors and the
// 4x4 matrix the viewers, the camera and the geometry readers use. Written from those callers; the
// maths is computed for real, row-vector convention (a point times the matrix).
using System;

namespace Microsoft.DirectX
{
    public struct Vector2
    {
        public float X;
        public float Y;
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
        public static Vector3 operator *(Vector3 v, float s)
        {
            return new Vector3(v.X * s, v.Y * s, v.Z * s);
        }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get
            {
                Matrix m = new Matrix();
                m.M11 = m.M22 = m.M33 = m.M44 = 1;
                return m;
            }
        }

        /// <summary>
        /// Sets this matrix to roll about Z, then pitch about X, then yaw about Y. Its rows are the
        /// rotated X, Y and Z axes: yaw turns +Z towards +X, a positive pitch tips +Z down to -Y.
        /// </summary>
        public void RotateYawPitchRoll(float yaw, float pitch, float roll)
        {
            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw);
            float cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            float cr = (float)Math.Cos(roll), sr = (float)Math.Sin(roll);
            this = Identity;
            M11 = cr * cy + sr * sp * sy; M12 = sr * cp; M13 = sr * sp * cy - cr * sy;
            M21 = cr * sp * sy - sr * cy; M22 = cr * cp; M23 = sr * sy + cr * sp * cy;
            M31 = cp * sy; M32 = -sp; M33 = cp * cy;
        }

        /// <summary>
        /// Right-handed view matrix: the eye looks down its -Z axis towards at.
        /// </summary>
        public static Matrix LookAtRH(Vector3 eye, Vector3 at, Vector3 up)
        {
            Vector3 z = Normalize(new Vector3(eye.X - at.X, eye.Y - at.Y, eye.Z - at.Z));
            Vector3 x = Normalize(Cross(up, z));
            Vector3 y = Cross(z, x);
            Matrix m = Identity;
            m.M11 = x.X; m.M12 = y.X; m.M13 = z.X;
            m.M21 = x.Y; m.M22 = y.Y; m.M23 = z.Y;
            m.M31 = x.Z; m.M32 = y.Z; m.M33 = z.Z;
            m.M41 = -Vector3.Dot(x, eye); m.M42 = -Vector3.Dot(y, eye); m.M43 = -Vector3.Dot(z, eye);
            return m;
        }

        /// <summary>
        /// Right-handed projection: view depth -zn maps to 0 and -zf to 1 after the divide by w.
        /// </summary>
        public static Matrix PerspectiveFovRH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float yScale = 1 / (float)Math.Tan(fieldOfViewY / 2);
            Matrix m = new Matrix();
            m.M11 = yScale / aspectRatio;
            m.M22 = yScale;
            m.M33 = zfarPlane / (znearPlane - zfarPlane);
            m.M34 = -1;
            m.M43 = znearPlane * zfarPlane / (znearPlane - zfarPlane);
            return m;
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        private static Vector3 Normalize(Vector3 v)
        {
            return v * (1 / (float)Math.Sqrt(Vector3.Dot(v, v)));
        }
    }
}
