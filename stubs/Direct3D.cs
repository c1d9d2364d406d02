// Stands in for the managed Direct3D renderer (namespace Microsoft.DirectX.Direct3D) that the BSP
// and collision viewers and Model.DrawMeshes call. Written from those callers. Nothing is drawn:
// the device keeps the states, matrices and buffers it is given and counts what it is asked to
// draw, and a vertex buffer keeps the array it hands out from Lock, so what is put in it can be
// read back. Dispose only marks the device or buffer as released; a disposed buffer keeps its array.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    #region Enums
    public enum DeviceType { Hardware }
    public enum CreateFlags { SoftwareVertexProcessing }
    public enum PresentInterval { Default }
    public enum SwapEffect { Discard }
    public enum DepthFormat { D16 }
    public enum Cull { Clockwise, CounterClockwise }
    /// <summary>
    /// Numbered as Direct3D numbers them: Collision.cfg stores the number.
    /// </summary>
    public enum FillMode { Point = 1, WireFrame = 2, Solid = 3 }
    public enum Blend { SourceAlpha, InvSourceAlpha }
    public enum TextureFilter { Linear }
    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2 }
    [Flags]
    public enum VertexFormats { Position = 1, Normal = 2, Diffuse = 4, Specular = 8, Texture1 = 16 }
    public enum PrimitiveType { TriangleStrip }
    public enum Usage { Dynamic, WriteOnly }
    public enum Pool { Default, Managed }
    public enum LockFlags { None }
    #endregion

    public class PresentParameters
    {
        public bool Windowed;
        public PresentInterval PresentationInterval;
        public int FullScreenRefreshRateInHz;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
    }

    public struct Material
    {
        public Color Ambient;
        public Color Diffuse;
        public Color Specular;
    }

    public class CustomVertex
    {
        public struct PositionNormalTextured
        {
            public float X, Y, Z;
            public float Nx, Ny, Nz;
            public float Tu, Tv;
        }
    }

    public class RenderStates
    {
        public Cull CullMode;
        public bool Lighting;
        public bool ZBufferEnable;
        public FillMode FillMode = FillMode.Solid;
        public Blend SourceBlend;
        public Blend DestinationBlend;
        public Color Ambient;
        public bool AlphaTestEnable;
        public bool AlphaBlendEnable;
    }

    public class Sampler
    {
        public TextureFilter MinFilter;
        public TextureFilter MagFilter;
        public TextureFilter MipFilter;
    }

    /// <summary>
    /// One sampler per stage, made the first time its stage is asked for.
    /// </summary>
    public class SamplerStates
    {
        private List<Sampler> Stages = new List<Sampler>();
        public Sampler this[int stage]
        {
            get
            {
                while (Stages.Count <= stage)
                    Stages.Add(new Sampler());
                return Stages[stage];
            }
        }
    }

    public class Transforms
    {
        public Matrix World = Matrix.Identity;
        public Matrix View = Matrix.Identity;
        public Matrix Projection = Matrix.Identity;
    }

    public class Device
    {
        public Control RenderWindow;
        public PresentParameters PresentParameters;
        public RenderStates RenderState = new RenderStates();
        public SamplerStates SamplerState = new SamplerStates();
        public Transforms Transform = new Transforms();
        public Material Material;
        public VertexFormats VertexFormat;
        public event EventHandler DeviceReset;

        /// <summary>
        /// What was asked for: the last clear colour, whether a scene is open, the buffer bound to
        /// stream 0, the triangles drawn since the last Present, the frames presented and the vertex
        /// buffers made on it.
        /// </summary>
        public Color ClearColor;
        public bool InScene;
        public VertexBuffer StreamSource;
        public int PrimitiveCount;
        public int FramesPresented;
        public List<VertexBuffer> VertexBuffers = new List<VertexBuffer>();

        public bool Disposed;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters)
        {
            RenderWindow = renderWindow;
            PresentParameters = presentationParameters;
        }
        public void Dispose()
        {
            Disposed = true;
        }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            if ((flags & ClearFlags.Target) != 0)
                ClearColor = color;
        }
        public void BeginScene()
        {
            InScene = true;
        }
        public void EndScene()
        {
            InScene = false;
        }
        public void Present()
        {
            FramesPresented++;
            PrimitiveCount = 0;
        }
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes)
        {
            StreamSource = streamData;
        }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            PrimitiveCount += primitiveCount;
        }
    }

    /// <summary>
    /// Holds an array of the vertex type and length it was made with; Lock hands out that same
    /// array, so what the caller writes stays in Data.
    /// </summary>
    public class VertexBuffer
    {
        public Array Data;
        public VertexFormats VertexFormat;
        public bool Locked;
        public bool Disposed;

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
            Data = Array.CreateInstance(typeVertexType, numVerts);
            device.VertexBuffers.Add(this);
            VertexFormat = vertexFormat;
        }
        public Array Lock(int offsetToLock, LockFlags flags)
        {
            Locked = true;
            return Data;
        }
        public void Unlock()
        {
            Locked = false;
        }
        public void Dispose()
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// A mesh drawn as one triangle strip out of its vertex buffer; all its faces are in subset 0.
    /// </summary>
    public class Mesh
    {
        public Device Device;
        public VertexBuffer VertexBuffer;
        public int NumberFaces;

        public Mesh(int numFaces, VertexBuffer vertexBuffer, Device device)
        {
            NumberFaces = numFaces;
            VertexBuffer = vertexBuffer;
            Device = device;
        }
        public void DrawSubset(int attributeID)
        {
            if (attributeID != 0)
                return;
            Device.SetStreamSource(0, VertexBuffer, 0);
            Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, NumberFaces);
        }
        /// <summary>
        /// Releases the mesh's own vertex buffer.
        /// </summary>
        public void Dispose()
        {
            VertexBuffer.Dispose();
        }
    }
}
