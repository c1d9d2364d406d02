namespace HaloMap
{
    partial class CollisionViewer
    {
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        Microsoft.DirectX.Direct3D.Device Device;
        Microsoft.DirectX.Direct3D.PresentParameters PParms = new Microsoft.DirectX.Direct3D.PresentParameters();
        Collision Coll;
        Camera Cam;

        bool IsPaused = false;
        Microsoft.DirectX.Matrix WorldTransform = Microsoft.DirectX.Matrix.Identity;
        bool Loaded = false;

        Microsoft.DirectX.Direct3D.Material SphereMaterial;
        Microsoft.DirectX.Direct3D.Material BlackMaterial;
        Microsoft.DirectX.Direct3D.Material GreenMaterial;
        Microsoft.DirectX.Direct3D.Material DefaultMaterial;
        Microsoft.DirectX.Direct3D.VertexBuffer vb;
        Map map;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CollisionViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 564);
            this.Name = "CollisionViewer";
            this.Text = "Collision Viewer - ";
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CollisionViewer_MouseDown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CollisionViewer_FormClosing);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.CollisionViewer_MouseMove);
            this.ResumeLayout(false);

        }

        #endregion

        #endregion
    }
}
