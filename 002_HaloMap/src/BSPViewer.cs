/*
 * A Windows Forms window that draws a BSP's detail objects with Managed DirectX. The constructor
 * stores the map and BSP and then runs the whole viewer: it creates the device, fills one vertex
 * buffer, and loops over Render and message pumping until the window closes. The Camera shares the
 * form's mouse input: the right button feeds it coordinates, and each frame reads its position for
 * the view matrix.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace HaloMap
{
    public class BSPViewer : Form
    {
        public Map map;
        public Bsp b;
        public Camera Cam;
        public Device Dev;
        public Material m;
        public VertexBuffer DetailObjects;
        /// <summary>
        /// Number of vertices in DetailObjects, set by SetUp and used by Render to size the draw
        /// call.
        /// </summary>
        public int Count;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BSPViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(894, 763);
            this.Name = "BSPViewer";
            this.Text = "BSPViewer";
            this.Load += new System.EventHandler(this.BSPViewer_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.BSPViewer_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.BSPViewer_MouseMove);
            this.ResumeLayout(false);

        }
        private System.ComponentModel.IContainer components = null;
        public BSPViewer(Map map, Bsp b)
        {
            // The form must exist before Init, because the device is created on this window's
            // handle.
            this.InitializeComponent();
            this.map = map;
            this.b = b;
            // Init holds the render loop, so the constructor returns only after the window has
            // closed or rendering has failed.
            this.Init();
        }
        private void BSPViewer_Load(object sender, EventArgs e)
        {
            
        }
        public void Init()
        {
            // The using block disposes the form itself once the loop ends.
            using (var form = this)
            {
                form.InitGraphics();
                this.Cam = new Camera(this);
                form.Show();
                form.Focus();
                // The loop ends when the window is destroyed or when Render or DoEvents throws,
                // because the catch breaks out of it.
                while (form.Created)
                {
                    try
                    {
                        this.Render();
                        Application.DoEvents();
                    }
                    catch { break; }
                }
                // The buffer and device are released only after the last frame, since Render uses
                // both.
                DetailObjects.Dispose();
                Dev.Dispose();
            }
        }
        public void InitGraphics()
        {
            base.Show();
            this.Focus();
            var presentParams = new PresentParameters();
            presentParams.Windowed = true;
            presentParams.PresentationInterval = PresentInterval.Default;
            presentParams.FullScreenRefreshRateInHz = 0;
            presentParams.SwapEffect = SwapEffect.Discard;
            presentParams.EnableAutoDepthStencil = true;
            presentParams.AutoDepthStencilFormat = DepthFormat.D16;

            // The device is hooked to this form. Vertices are processed in software, and the depth
            // buffer is created automatically with 16 bits.
            Dev = new Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, presentParams);
            Dev.DeviceReset += new EventHandler(OnResetDevice);
            // The handler is called once by hand so the first frame gets the same states that a
            // device reset would restore.
            OnResetDevice(Dev, null);
            // SetUp needs Dev, so it can only run after the device exists.
            this.SetUp();

            m = new Material();
            m.Ambient = Color.White;
            m.Diffuse = Color.White;
            m.Specular = Color.White;
        }
        public void Render()
        {
            Dev.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);
            Dev.BeginScene();
            // The camera is advanced before SetupMatrices so that the view matrix uses this
            // frame's position.
            Cam.move();
            //Draw Scene
            this.SetupMatrices();
            Dev.Material = m;
            // This overrides the wireframe mode set in OnResetDevice, so frames are drawn solid.
            Dev.RenderState.FillMode = FillMode.Solid;
            Dev.SetStreamSource(0, DetailObjects, 0);
            Dev.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
            // A triangle strip of n vertices yields n - 2 triangles, so every buffered vertex is
            // drawn.
            Dev.DrawPrimitives(PrimitiveType.TriangleStrip, 0, Count - 2);

            //End
            Dev.RenderState.AlphaTestEnable = false;
            Dev.RenderState.AlphaBlendEnable = false;
            Dev.EndScene();
            Dev.Present();
        }
        public void OnResetDevice(Object sender, EventArgs e)
        {
            // The states are set through the sender, while the sampler states below go through the
            // Dev field.
            Device dev = (Device)sender;

            dev.RenderState.CullMode = Cull.CounterClockwise;
            dev.RenderState.Lighting = true;
            dev.RenderState.ZBufferEnable = true;
            dev.RenderState.FillMode = FillMode.WireFrame;
            // These blend factors give standard alpha blending whenever blending is enabled.
            dev.RenderState.SourceBlend = Blend.SourceAlpha;
            dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            dev.RenderState.Ambient = Color.White;

            Dev.SamplerState[0].MinFilter = TextureFilter.Linear;
            Dev.SamplerState[0].MagFilter = TextureFilter.Linear;
            Dev.SamplerState[0].MipFilter = TextureFilter.Linear;
            Dev.SamplerState[1].MinFilter = TextureFilter.Linear;
            Dev.SamplerState[1].MagFilter = TextureFilter.Linear;
            Dev.SamplerState[1].MipFilter = TextureFilter.Linear;
        }
        public void SetUp()
        {
                // The buffer holds the vertices of all detail objects, one after another.
                // The managed pool keeps the contents when the device is reset.
                int v = 0;
                // For example, objects with 4 and 6 vertices give Count 10.
                Count = 0;
                for (int i = 0; i < b.DetailObjects.Count; i++)
                    Count += b.DetailObjects[i].Raw.Vertices.Vertice.Count;
                DetailObjects = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), Count, this.Dev, Usage.WriteOnly, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, Pool.Managed);
                // Lock returns the buffer as an array of Count vertices, written through verts
                // until Unlock.
                CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])DetailObjects.Lock(0, LockFlags.None);
                // Any entry that throws is dropped by the empty catch, and the loop moves on.
                for (int i = 0; i < b.DetailObjects.Count; i++)
                for (int a = 0; a < b.DetailObjects[i].Raw.Vertices.Vertice.Count; a++, v++)
                {
                    try
                    {
                        BSP.DetailObject d = b.DetailObjects[i];
                        verts[v].X = d.Raw.Vertices.Vertice[a].X;
                        verts[v].Y = d.Raw.Vertices.Vertice[a].Y;
                        verts[v].Z = d.Raw.Vertices.Vertice[a].Z;
                        verts[v].Nx = d.Raw.Normals.Normals[a].X;
                        verts[v].Ny = d.Raw.Normals.Normals[a].Y;
                        verts[v].Nz = d.Raw.Normals.Normals[a].Z;
                        verts[v].Tu = d.Raw.UVData.UVs[a].X;
                        verts[v].Tv = d.Raw.UVData.UVs[a].Y;
                    }
                    catch { }
                }
                DetailObjects.Unlock();
            
        }
        public void SetupMatrices()
        {
            Dev.Transform.World = Matrix.Identity;
            Dev.Transform.View = Matrix.LookAtRH(Cam.Position, Cam.LookAt, Cam.UpVector);
            // 45-degree field of view, the client area's aspect, near plane 0.1 and far plane 10000,
            // right-handed like the view matrix.
            Dev.Transform.Projection = Matrix.PerspectiveFovRH((float)Math.PI / 4, (float)ClientSize.Width / ClientSize.Height, 0.1f, 10000.0f);
        }

        private void BSPViewer_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // The press position is stored as the camera's starting point, so the first move
                // is measured from where the drag began.
                this.Cam.oldx = e.X;
                this.Cam.oldy = e.Y;
            }
        }

        private void BSPViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Only moves made while the right button is held reach the camera.
                this.Cam.change(e.X, e.Y);
            }
        }
    }
}
