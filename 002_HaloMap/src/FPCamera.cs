/*
 * Keeps a first-person camera as a position plus yaw, pitch and roll angles in radians, and builds
 * a Direct3D view matrix from them. Yaw, Pitch and Roll only change the angles. The right, up and
 * look axes are refreshed only inside CalculateViewMatrix, so the Move methods travel along the
 * axes from its last call.
 */
using System;
using Microsoft.DirectX;

namespace HaloMap
{
    public class FPCamera
    {
        public Vector3 m_position;
        public Vector3 m_up;
        public Vector3 m_look;
        public Vector3 m_right;
        public float m_yaw = 0.0f;
        public float m_pitch = 0.0f;
        public float m_roll = 0.0f;

        public FPCamera(Vector3 startPos)
        {
            m_position = startPos;
            m_up = new Vector3(0, 1, 0);
            m_look = new Vector3(0, 0, 1);
            m_right = new Vector3(1, 0, 0);
        }
        /// <summary>
        /// Fills the caller's matrix in three steps. The rotation's rows are copied in as columns
        /// of the 3x3 block, which is its transpose and so its inverse. The bottom row holds the
        /// position negated along each axis; for example, position (0,0,5) with no rotation gives
        /// M43 = -5.
        /// </summary>
        public void CalculateViewMatrix(ref Matrix viewMatrix)
        {
            // The basis is the rows of the yaw, pitch and roll rotation, turned afresh on every
            // call, so movement follows the rotated view.
            viewMatrix.RotateYawPitchRoll(m_yaw, m_pitch, m_roll);
            m_right = new Vector3(viewMatrix.M11, viewMatrix.M12, viewMatrix.M13);
            m_up = new Vector3(viewMatrix.M21, viewMatrix.M22, viewMatrix.M23);
            m_look = new Vector3(viewMatrix.M31, viewMatrix.M32, viewMatrix.M33);
            viewMatrix.M11 = m_right.X;
            viewMatrix.M12 = m_up.X;
            viewMatrix.M13 = m_look.X;

            viewMatrix.M21 = m_right.Y;
            viewMatrix.M22 = m_up.Y;
            viewMatrix.M23 = m_look.Y;

            viewMatrix.M31 = m_right.Z;
            viewMatrix.M32 = m_up.Z;
            viewMatrix.M33 = m_look.Z;

            viewMatrix.M41 = -Vector3.Dot(m_position, m_right);
            viewMatrix.M42 = -Vector3.Dot(m_position, m_up);
            viewMatrix.M43 = -Vector3.Dot(m_position, m_look);
        }
        public void MoveForward(float amount)
        {
            m_position += (m_look * amount);
        }
        public void MoveRight(float amount)
        {
            m_position += (m_right * amount);
        }
        public void MoveUp(float amount)
        {
            m_position += (m_up * amount);
        }
        public void Yaw(float amount)
        {
            m_yaw += amount;
            m_yaw = RestrictAngleTo360Range(m_yaw);
        }
        public void Pitch(float amount)
        {
            m_pitch += amount;
            m_pitch = RestrictAngleTo360Range(m_pitch);
        }
        public void Roll(float amount)
        {
            m_roll += amount;
            m_roll = RestrictAngleTo360Range(m_roll);
        }

        /// <summary>
        /// Wraps the angle into the 0 to 2π range by adding or removing whole turns. For example,
        /// 7.0 becomes about 0.717 and -0.5 becomes about 5.783.
        /// </summary>
        public float RestrictAngleTo360Range(float angle)
        {
            while (angle > Math.PI * 2) angle -= (float)Math.PI * 2;
            while (angle < 0) angle += (float)Math.PI * 2;
            return angle;
        }

        public void Move()
        {

        }
    }
}
