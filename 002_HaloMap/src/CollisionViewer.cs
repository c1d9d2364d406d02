/*
 * Builds a Direct3D device on the form itself, loads the collision vertices from the map's
 * selected tag into a vertex buffer, and runs its own render loop until the window is gone. The
 * constructor calls Intialize, which sets up the device, the material and the mesh through
 * InitializeGraphics and LoadMesh, then creates the camera and aims it. Mouse drags with the left
 * button feed the camera, and each frame Render moves the camera, rebuilds the matrices and draws
 * the buffer. Device, vb, Coll, Cam and IsPaused are shared across these methods, and closing the
 * form releases the camera, buffer and device.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows;
using System.Drawing;

namespace HaloMap
{
    public partial class CollisionViewer : System.Windows.Forms.Form
    {

        public CollisionViewer(Map map)
        {
            InitializeComponent();
            this.map = map;
            // This replaces the designer's title with one that names the selected tag's path, and
            // the next line replaces the designer's 784x564 size.
            this.Text = "Collision Viewer - " + map.SelectedTag.Path;
            this.ClientSize = new System.Drawing.Size(800, 600);
            // Intialize only returns once the form is no longer created, so the constructor blocks
            // while the viewer is open.
            Intialize();
        }
        private void CollisionViewer_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The press position is stored in the camera before any drag, so later moves have
                // a starting point.
                Cam.oldx = e.X;
                Cam.oldy = e.Y;
            }
        }
        private void CollisionViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Only left-button drags pass coordinates on to the camera.
                Cam.change(e.X, e.Y);
            }
        }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // Painting draws through Render, which does nothing while the viewer is paused.
            Render();
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if ((int)e.KeyChar == (int)Keys.Escape)
            {
                // Disposing the form makes Created false, which ends the loop in Intialize.
                this.Dispose();
            }
        }
        protected override void OnResize(EventArgs e)
        {
            // While the form is minimized or hidden, Render skips drawing.
            IsPaused = this.WindowState == FormWindowState.Minimized || !this.Visible;
        }
        /// <summary>
        /// Render states are lost when the device resets, so this reapplies them. Render sets
        /// FillMode to Solid each frame, overriding the wireframe mode set here.
        /// </summary>
        public void OnResetDevice(object sender, EventArgs e)
        {
            Device dev = (Device)sender;
            dev.RenderState.CullMode = Cull.Clockwise;
            dev.RenderState.Lighting = true;
            dev.RenderState.ZBufferEnable = true;
            dev.RenderState.FillMode = FillMode.WireFrame;
            dev.RenderState.SourceBlend = Blend.SourceAlpha;
            dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            dev.RenderState.Ambient = System.Drawing.Color.White;

            Device.SamplerState[0].MinFilter = TextureFilter.Linear;
            Device.SamplerState[0].MagFilter = TextureFilter.Linear;
            Device.SamplerState[0].MipFilter = TextureFilter.Linear;
            Device.SamplerState[1].MinFilter = TextureFilter.Linear;
            Device.SamplerState[1].MagFilter = TextureFilter.Linear;
            Device.SamplerState[1].MipFilter = TextureFilter.Linear;

        }
        public void Intialize()
        {
            using (CollisionViewer frm = this)
            {
                // Graphics must be ready before the camera is created, because Render and the
                // camera both depend on the device and the mesh.
                if (!frm.InitializeGraphics())
                {
                    MessageBox.Show("Error could not initialize Direct3D!");
                    return;
                }
                Cam = new Camera(this);
                frm.Show();
                frm.Focus();
                try
                {
                    // With no vertices, indexing the first one throws, and the catch below reports
                    // it instead.
                    Cam.AimCamera(Coll.Verts[0]);
                }
                catch (Exception)
                {
                    MessageBox.Show("0 Spheres, Could not focus camera!");
                }
                Loaded = true;
                // Frames are drawn only while the window has focus; without it the viewer pauses.
                while (frm.Created)
                {
                    if (frm.Focused)
                        frm.Render();
                    // DoEvents pumps window messages so that input, painting and closing keep
                    // working inside this loop.
                    Application.DoEvents();
                }
            }
        }
        public bool InitializeGraphics()
        {
            //create our device
            Show();
            Focus();
            // The window is shown and its messages are processed before the device is created on
            // it.
            Application.DoEvents();

            PresentParameters pp = new PresentParameters();
            pp.Windowed = true;

            pp.PresentationInterval = PresentInterval.Default;
            pp.FullScreenRefreshRateInHz = 0;
            pp.SwapEffect = SwapEffect.Discard;
            pp.EnableAutoDepthStencil = true;
            pp.AutoDepthStencilFormat = DepthFormat.D16;
            // Adapter 0 with a hardware device and software vertex processing; the D16 depth
            // buffer backs the ZBufferEnable state set in the reset handler.
            this.Device = new Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, pp);
            Device.DeviceReset += new EventHandler(this.OnResetDevice);
            // The handler is called directly once, because DeviceReset only fires on later resets.
            OnResetDevice(Device, null);

            IsPaused = false;

            DefaultMaterial = new Material();
            DefaultMaterial.Diffuse = System.Drawing.Color.White;
            DefaultMaterial.Ambient = System.Drawing.Color.White;

            LoadMesh();

            return true;
        }
        public void LoadMesh()
        {
            Coll = new Collision(map);
            // The managed pool keeps the buffer's contents when the device is reset.
            vb = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), Coll.Verts.Count, Device, Usage.WriteOnly, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, Pool.Managed);
            // Locking from offset 0 with size 0 locks the whole buffer and returns it as a vertex
            // array.
            CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])vb.Lock(0, 0);
            for (int i = 0; i < Coll.Verts.Count; i++)
            {
                // Only positions are copied; normals and texture coordinates keep their default
                // zero values.
                verts[i].X = Coll.Verts[i].X;
                verts[i].Y = Coll.Verts[i].Y;
                verts[i].Z = Coll.Verts[i].Z;
            }
            vb.Unlock();
        }
        public void Render()
        {
            if (!IsPaused)
            {
                Device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

                Device.BeginScene();
                // The camera moves before SetupMatrices, so the view matrix uses this frame's
                // position.
                Cam.move();
                SetupMatrices();
                Device.Material = DefaultMaterial;
                Device.RenderState.FillMode = FillMode.Solid;
                Device.SetStreamSource(0, vb, 0);
                Device.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
                // A triangle strip of n vertices yields n - 2 triangles, so every vertex in the
                // buffer is drawn.
                Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, Coll.Verts.Count - 2);
                Device.RenderState.AlphaTestEnable = false;
                Device.RenderState.AlphaBlendEnable = false;
                Device.EndScene();
                Device.Present();
            }
        }
        public void SetupMatrices()
        {
            Device.Transform.World = Matrix.Identity;
            // The view and projection matrices are both right-handed, matching LookAtRH and
            // PerspectiveFovRH.
            Device.Transform.View = Matrix.LookAtRH(Cam.Position, Cam.LookAt, Cam.UpVector);
            // Aspect ratio follows the client area, and the depth range runs from 0.1 to 10000.
            Device.Transform.Projection = Matrix.PerspectiveFovRH((float)Math.PI / 4, (float)ClientSize.Width / ClientSize.Height, 0.1f, 10000.0f);
        }

        private void CollisionViewer_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // The camera, buffer and device are released before the references are cleared and the
            // form is disposed.
            Cam.Dispose();
            vb.Dispose();
            Device.Dispose();
            Device = null;
            Coll = null;
            this.Dispose();
        }
    }
}
