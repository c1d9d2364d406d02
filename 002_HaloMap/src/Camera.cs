using System;
using System.Windows.Forms;
using Microsoft.DirectX;

namespace HaloMap
{
    /// <summary>
    /// The viewers' camera: FPCamera's angles and moves, turned by dragging the mouse (change) and
    /// flown with W/S (forward, back), A/D (sideways) and Q/E (down, up) held on the form.
    /// </summary>
    public class Camera : FPCamera
    {
        public Form Form;
        public int oldx;
        public int oldy;
        public float Speed = 1.0f;
        public float Sensitivity = 0.01f;
        private Keys Held = Keys.None;

        public Camera(Form form) : base(new Vector3(0, 0, 0))
        {
            Form = form;
            Form.KeyDown += Form_KeyDown;
            Form.KeyUp += Form_KeyUp;
        }

        public Vector3 Position
        {
            get { return m_position; }
        }
        /// <summary>
        /// The point one unit ahead of the camera.
        /// </summary>
        public Vector3 LookAt
        {
            get { return m_position + m_look; }
        }
        public Vector3 UpVector
        {
            get { return m_up; }
        }

        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            Held = e.KeyCode;
        }
        private void Form_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Held)
                Held = Keys.None;
        }

        /// <summary>
        /// Turns the axes to the current yaw, pitch and roll, then moves by Speed along them for
        /// the key held. Called once a frame.
        /// </summary>
        public void move()
        {
            Turn();
            switch (Held)
            {
                case Keys.W: MoveForward(Speed); break;
                case Keys.S: MoveForward(-Speed); break;
                case Keys.D: MoveRight(Speed); break;
                case Keys.A: MoveRight(-Speed); break;
                case Keys.E: MoveUp(Speed); break;
                case Keys.Q: MoveUp(-Speed); break;
            }
        }
        private void Turn()
        {
            Matrix r = new Matrix();
            r.RotateYawPitchRoll(m_yaw, m_pitch, m_roll);
            m_right = new Vector3(r.M11, r.M12, r.M13);
            m_up = new Vector3(r.M21, r.M22, r.M23);
            m_look = new Vector3(r.M31, r.M32, r.M33);
        }

        /// <summary>
        /// Turns by how far the mouse moved since (oldx, oldy), then keeps this point for the next
        /// call.
        /// </summary>
        public void change(int x, int y)
        {
            Yaw((x - oldx) * Sensitivity);
            Pitch((y - oldy) * Sensitivity);
            oldx = x;
            oldy = y;
        }

        /// <summary>
        /// Sets yaw and pitch so the camera looks from where it stands towards target.
        /// </summary>
        public void AimCamera(Vector3 target)
        {
            float dx = target.X - m_position.X;
            float dy = target.Y - m_position.Y;
            float dz = target.Z - m_position.Z;
            m_yaw = RestrictAngleTo360Range((float)Math.Atan2(dx, dz));
            m_pitch = RestrictAngleTo360Range((float)Math.Atan2(-dy, Math.Sqrt(dx * dx + dz * dz)));
            m_roll = 0;
            Turn();
        }

        public void Dispose()
        {
            Form.KeyDown -= Form_KeyDown;
            Form.KeyUp -= Form_KeyUp;
            Held = Keys.None;
        }
    }
}
