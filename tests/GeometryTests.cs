/*
 * Builds a map holding a scenario that references a BSP, the BSP itself, a two-section model and
 * two collision tags, with every raw block encoded from the same four vertices, normals and UVs.
 * The tests decode these through the library and compare them with the fixtures within small
 * tolerances. They cover an export and reimport of a BSP block, the OBJ written by Extract, the
 * vertex buffers and camera turns of the two viewers, the meshes the model draws, the camera's
 * view matrix, and one vertex's bone indices. The viewers run their own loop inside their
 * constructors, so WhileOpen acts on them from a timer until it closes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HaloMap;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using PNT = Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured;

namespace Gravemind.Tests
{
    /// <summary>
    /// Jobs 15 to 18 on a map holding a BSP (one detail object in ExportBSP's layout, two resources,
    /// one permutation), a model of two sections, a collision tag with two spheres and one with none.
    /// </summary>
    public class GeometryTests
    {
        /// <summary>
        /// The fixtures all the encoded raw blocks are made from. Model sections use vertices 0 to
        /// 2 and 1 to 3.
        /// </summary>
        static Vector3[] Verts = { new Vector3(1, 2, 3), new Vector3(-4, 5, 0.5f), new Vector3(2, -1, 7), new Vector3(0, 0, 0) };
        static Vector3[] Normals = { new Vector3(0.5f, -0.25f, 0.75f), new Vector3(0, 1, 0), new Vector3(-0.5f, 0, 0.25f), new Vector3(0, 0, -1) };
        static float[] U = { 0.25f, -0.5f, 0.125f, 0.625f }, V = { 0.5f, 0.75f, -0.25f, 0.375f };

        static byte[] PermutationRaw = { 0x70, 0x65, 0x72, 0x6D, 1, 2, 3 };

        /// <summary>
        /// A new writer on the same stream writes at its current position, so these floats
        /// interleave with the other writer's output.
        /// </summary>
        static void W(MemoryStream ms, params float[] f) { foreach (float x in f) new BinaryWriter(ms).Write(x); }

        /// <summary>A detail object raw block as ExportBSP writes it: 3 parts and indices, 4 vertices.</summary>
        static byte[] DetailRaw()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The words 0x626C6B68 and 0x72737263 are written as ExportBSP lays them out. Between
            // them lie 0x70 zero bytes.
            w.Write(0x626C6B68); w.Write(0); w.Write(new byte[0x70]); w.Write(0x72737263); w.Write(0);
            // Three parts of three shorts each; the second short, 0, 2 and 4, is what the test
            // reads back as IndiceStart.
            for (short i = 0; i < 3; i++) { w.Write(i); w.Write((short)(i * 2)); w.Write((short)3); }
            w.Write(0x72737263); w.Write((short)1); w.Write((short)2); w.Write((short)3);
            w.Write(0x72737263); w.Write(0x72737263);
            // The ranges must match the bounds Open writes at d + 0x54: -5 to 5, -5 to 5 and 0 to
            // 10.
            foreach (Vector3 v in Verts) W(ms, Bsp.CompressVertice(v.X, -5, 5), Bsp.CompressVertice(v.Y, -5, 5), Bsp.CompressVertice(v.Z, 0, 10));
            w.Write(0x72737263);
            for (int i = 0; i < 4; i++) W(ms, Bsp.CompressVertice(U[i], -1, 1), Bsp.CompressVertice(V[i], -1, 1));
            w.Write(0x72737263);
            // Each normal is followed by 8 zero bytes.
            foreach (Vector3 n in Normals) { w.Write(Bsp.CompressNormal(n)); w.Write(0L); }
            w.Write(0x72737263);
            return ms.ToArray();
        }

        /// <summary>Model section i's raw: 16-byte header, then vertices, UVs, normals of vertices i to i + 2.</summary>
        static byte[] SectionRaw(int i)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[16], 0, 16);
            // All three blocks are compressed in the ranges the model's bounding floats give: -10
            // to 10 for positions and -2 to 2 for UVs.
            for (int a = i; a < i + 3; a++) W(ms, Model.CompressVertice(Verts[a].X, -10, 10), Model.CompressVertice(Verts[a].Y, -10, 10), Model.CompressVertice(Verts[a].Z, -10, 10));
            for (int a = i; a < i + 3; a++) W(ms, Model.CompressVertice(U[a], -2, 2), Model.CompressVertice(V[a], -2, 2));
            // Each normal is followed by two zero floats.
            for (int a = i; a < i + 3; a++) { new BinaryWriter(ms).Write(Model.CompressNormal(Normals[a])); W(ms, 0, 0); }
            return ms.ToArray();
        }

        static Map Open(out MapForm form, byte[] detailRaw = null)
        {
            detailRaw = detailRaw ?? DetailRaw();
            MapBuilder b = new MapBuilder(0, 0x2000);
            b.Strings.AddRange(new[] { "default", "a", "b", "c", "d", "e", "f" });
            b.AddTag("scnr", "scenarios\\geo", 700);
            b.AddTag("sbsp", "scenarios\\geo_bsp", 776);
            b.AddTag("mode", "objects\\box", 400);
            b.AddTag("coll", "objects\\box", 48);
            b.AddTag("coll", "objects\\empty", 8);
            b.AddTag("ugh!", "sound\\cache", 0x58 + 44);
            b.Layout();
            int[] m = b.MetaOffset;
            // The scenario's reflexive at + 8 holds one tag reference, to tag 1, the BSP.
            b.Reflexive(m[0] + 8, 1, m[0] + 660);
            b.TagRef(m[0] + 660, 1);

            int s = m[1], d = s + 600;
            b.Reflexive(s + 156, 1, d);
            // The raw's file offset is stored at d + 40 and its length at d + 44.
            b.Int(d, 4); b.Int(d + 4, 3); b.Int(d + 40, b.Raw(detailRaw)); b.Int(d + 44, detailRaw.Length);
            // Two 16-byte resource entries at s + 200. Of each, the ints at + 4, + 8 and + 12 are
            // set: 0x30001, 5, 7 for the first, and 0x40002, 6, 8 for the second.
            b.Reflexive(d + 56, 2, s + 200);
            for (int i = 0; i < 2; i++) { b.Int(s + 204 + 16 * i, 0x30001 + i * 0x10001); b.Int(s + 208 + 16 * i, 5 + i); b.Int(s + 212 + 16 * i, 7 + i); }
            for (int i = 0; i < 6; i++) b.Float(d + 0x54 + 4 * i, new float[] { -5, 5, -5, 5, 0, 10 }[i]);
            // The permutation entry sits at s + 320. Its reflexive at + 24 points back at s, where
            // the floats 1 to 10 are written, and the test reads them as XMin 1 and VMax 10.
            b.Reflexive(s + 312, 1, s + 320);
            b.Reflexive(s + 320 + 24, 1, s);
            b.Int(s + 360, b.Raw(PermutationRaw)); b.Int(s + 364, PermutationRaw.Length);
            for (int i = 0; i < 10; i++) b.Float(s + 4 * i, i + 1);

            int md = m[2];
            b.Reflexive(md + 20, 1, md + 48);
            // The floats alternate sign: -10, 10, -10, 10, -10, 10, then -2, 2, -2, 2. These are
            // the ranges SectionRaw compresses in, and the test reads UMin as -2.
            for (int i = 0; i < 10; i++) b.Float(md + 48 + 4 * i, (i % 2 == 0 ? -1 : 1) * (i < 6 ? 10 : 2));
            b.Reflexive(md + 36, 2, md + 88);
            for (int i = 0; i < 2; i++)
            {
                // Section entries are 92 bytes apart. Each has three 16-byte resource entries, 48
                // bytes apart per section.
                int e = md + 88 + 92 * i, res = md + 280 + 48 * i;
                byte[] sr = SectionRaw(i);
                // The 16 matches the zero header at the start of SectionRaw.
                b.Int(e, 3); b.Int(e + 56, b.Raw(sr)); b.Int(e + 60, sr.Length); b.Int(e + 64, 16);
                b.Reflexive(e + 72, 3, res);
                // 36 and 60 match where the UVs (3 × 12) and the normals (36 + 3 × 8) start after
                // that header.
                b.Short(res + 6, 6); b.Int(res + 28, 36); b.Int(res + 44, 60);
            }
            // Two 20-byte sphere entries at m[3] + 8. The i / 4 term skips each entry's first 4
            // bytes.
            b.Reflexive(m[3], 2, m[3] + 8);
            // Sphere 0 gets 1, 5, 6, 7 and sphere 1 gets 2, 1, 2, 3. The viewer is expected to
            // place them at (5, 6, 7) and (1, 2, 3).
            for (int i = 0; i < 8; i++) b.Float(m[3] + 12 + 4 * i + 4 * (i / 4), new float[] { 1, 5, 6, 7, 2, 1, 2, 3 }[i]);
            TestMaps.Settings(TestMaps.Save(TestMaps.SinglePlayer(), "external.map"));
            form = TestMaps.Open(TestMaps.Save(b, "geometry.map"));
            return form.map;
        }

        /// <summary>What the BSP menu items run on the selected sbsp tag (MapForm.SelectedBsp).</summary>
        static Bsp SelectBsp(Map map)
        {
            map.SelectedTag = map.FindTag("sbsp", "scenarios\\geo_bsp");
            // Every detail object is loaded before returning, so the Raw data the tests read is
            // filled in.
            Bsp b = map.Bsps[map.FindBsp(map.SelectedTag.Identifier)];
            for (int i = 0; i < b.DetailObjects.Count; i++) b.LoadBSP(map, i);
            return b;
        }

        static void Near(Vector3 a, Vector3 b, float eps = 0.002f)
        {
            // Compares each component within eps and prints both vectors when one is off.
            Assert.True(Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) < eps && Math.Abs(a.Z - b.Z) < eps, a.X + " " + a.Y + " " + a.Z + " != " + b.X + " " + b.Y + " " + b.Z);
        }

        static void Near(Vector3[] want, Func<int, Vector3> got, float eps = 0.002f) { for (int i = 0; i < want.Length; i++) Near(want[i], got(i), eps); }

        /// <summary>
        /// Drops the line's leading token, such as v or vn, and parses the next three numbers with
        /// the current culture.
        /// </summary>
        static Vector3 Parse(string line) { float[] f = line.Split(' ').Skip(1).Select(float.Parse).ToArray(); return new Vector3(f[0], f[1], f[2]); }

        [Fact]
        public void ExportedBlockLoadsAgainAndExtractWritesObj()
        {
            string dir = Path.Combine(TestMaps.Dir, "bsp");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            MapForm form;
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 builds the map from DetailRaw. Pass 1 builds it from the Block[0].raw
                // that pass 0 exported, so both must decode to the same data.
                Map map = Open(out form, pass == 0 ? null : File.ReadAllBytes(Path.Combine(dir, "DetailObjects", "Block[0].raw")));
                try
                {
                    Bsp b = SelectBsp(map);
                    HaloMap.BSP.DetailObjectRaw r = SelectBsp(map).DetailObjects[0].Raw;
                    Assert.Equal(4, r.Vertices.Vertice.Count);
                    Near(Verts, i => r.Vertices.Vertice[i]);
                    Near(Normals, i => r.Normals.Normals[i], 0.003f);
                    for (int i = 0; i < 4; i++) { Assert.Equal(U[i], r.UVData.UVs[i].X, 3); Assert.Equal(V[i], r.UVData.UVs[i].Y, 3); }
                    Assert.Equal(new ushort[] { 1, 2, 3 }, r.Indices.Indice.ToArray());
                    Assert.Equal(new short[] { 0, 2, 4 }, r.Mesh.IndiceStart.ToArray());
                    // Pass 1 stops here; the finally still closes the form, and the export checks
                    // run only once.
                    if (pass == 1) return;
                    Assert.Equal(1f, b.Permutations[0].XMin);
                    Assert.Equal(10f, b.Permutations[0].VMax);

                    b.ExportBSP(map, dir);
                    // The OBJ keeps a decimal point where the culture writes a comma.
                    System.Globalization.CultureInfo was = System.Threading.Thread.CurrentThread.CurrentCulture;
                    // A culture that writes commas for decimals, restored in the finally whatever
                    // Extract does.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                    try { b.Extract(map, dir); }
                    finally { System.Threading.Thread.CurrentThread.CurrentCulture = was; }
                    // Both 16-byte resource entries, as Read took them.
                    Assert.Equal("010003000500000007000000020004000600000008000000", BitConverter.ToString(File.ReadAllBytes(Path.Combine(dir, "DetailObjects", "Block[0].meta"))).Replace("-", ""));
                    Assert.Equal(PermutationRaw, File.ReadAllBytes(Path.Combine(dir, "Permutations", "Block[0].raw")));
                }
                finally { form.Close(); }
                string[] obj = File.ReadAllLines(Path.Combine(dir, "DetailObject[0].obj"));
                // One v line per vertex, then one vn line per normal.
                Assert.Equal(8, obj.Length);
                Assert.True(obj.Take(4).All(l => l.StartsWith("v ")) && obj.Skip(4).All(l => l.StartsWith("vn ")));
                Near(Verts, i => Parse(obj[i]));
                Near(Normals, i => Parse(obj[4 + i]));
            }
        }

        /// <summary>
        /// Runs open (a viewer's constructor: it returns when its window closes) with a timer that
        /// calls act with the viewer and the tick number, once its window is up, until act is done.
        /// </summary>
        static void WhileOpen<T>(Action open, Func<T, int, bool> act) where T : Form
        {
            // Counts only the ticks that found the viewer open, since n++ is skipped when f is
            // null.
            int n = 0;
            Timer t = new Timer();
            t.Interval = 150;
            // A forms timer ticks on the thread's message loop, so it runs inside the loop the
            // viewer's constructor keeps.
            t.Tick += delegate
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (f != null && act(f, n++)) t.Stop();
            };
            t.Start();
            // The timer is disposed even if the viewer throws, so it cannot tick into a later
            // test.
            try { open(); }
            finally { t.Dispose(); }
        }

        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        static object Get(object o, string field) { return o.GetType().GetField(field, Private).GetValue(o); }
        /// <summary>
        /// The method is looked up on Control, and the invoke still runs the viewer's own override.
        /// </summary>
        static void Call(object o, string method, object e) { typeof(Control).GetMethod(method, Private).Invoke(o, new[] { e }); }

        /// <summary>
        /// Drags the mouse 50 by 20 pixels with the button, and returns a check that the look
        /// direction (camera at the origin) has turned by that from before.
        /// </summary>
        static Action<Vector3> Drag(Form v, MouseButtons button, Vector3 before)
        {
            Call(v, "OnMouseDown", new MouseEventArgs(button, 1, 10, 10, 0));
            Call(v, "OnMouseMove", new MouseEventArgs(button, 0, 60, 30, 0));
            // The expected change is 0.01 radians per pixel, so a 50 by 20 drag adds 0.5 to yaw
            // and 0.2 to pitch. From a look of (0, 0, 1), the expected look is about (0.470,
            // -0.199, 0.860).
            double yaw = Math.Atan2(before.X, before.Z) + 0.5, pitch = Math.Asin(-before.Y) + 0.2;
            return after => Near(new Vector3((float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)-Math.Sin(pitch), (float)(Math.Cos(yaw) * Math.Cos(pitch))), after);
        }

        const VertexFormats PNTFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;

        [Fact]
        public void BspViewerBuffersTheDetailObjectsAndTurnsOnARightDrag()
        {
            MapForm form;
            Map map = Open(out form);
            try
            {
                Bsp b = SelectBsp(map);
                BSPViewer seen = null;
                Action<Vector3> turned = null;
                WhileOpen<BSPViewer>(() => new BSPViewer(map, b), (v, n) =>
                {
                    seen = v;
                    // Tick 0 records the drag and lets the viewer handle it; tick 1 checks the
                    // turn and closes.
                    if (n == 0) { turned = Drag(v, MouseButtons.Right, v.Cam.LookAt); return false; }
                    turned(v.Cam.LookAt);
                    v.Close();
                    return true;
                });
                // The viewer is disposed once it is closed, and the map form stays visible.
                Assert.True(seen.IsDisposed && form.Visible);
                PNT[] buf = (PNT[])seen.DetailObjects.Data;
                Assert.Equal(4, buf.Length);
                // Buffer and device declare the texture coordinates the vertex type holds.
                Assert.Equal(new[] { PNTFormat, PNTFormat }, new[] { seen.DetailObjects.VertexFormat, seen.Dev.VertexFormat });
                Near(Verts, i => new Vector3(buf[i].X, buf[i].Y, buf[i].Z));
                Near(Normals, i => new Vector3(buf[i].Nx, buf[i].Ny, buf[i].Nz));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void CollisionViewerAimsAtTheFirstSphereTurnsOnALeftDragAndClosesOnEscape()
        {
            MapForm form;
            Map map = Open(out form);
            try
            {
                map.SelectedTag = map.FindTag("coll", "objects\\box");
                CollisionViewer seen = null;
                Vector3 aimed = new Vector3();
                Action<Vector3> turned = null;
                WhileOpen<CollisionViewer>(() => new CollisionViewer(map), (v, n) =>
                {
                    seen = v;
                    Camera cam = (Camera)Get(v, "Cam");
                    // The look direction is taken before the drag. It is both the aim checked
                    // below and the start the turn is measured from.
                    if (n == 0) { aimed = cam.LookAt; turned = Drag(v, MouseButtons.Left, aimed); return false; }
                    turned(cam.LookAt);
                    // Character 27 is Escape; the tick after it the viewer has closed.
                    Call(v, "OnKeyPress", new KeyPressEventArgs((char)27));
                    return true;
                });
                Assert.True(seen.IsDisposed && form.Visible);
                float l = (float)Math.Sqrt(110);
                // Aimed at the first sphere's centre from the origin: 5² + 6² + 7² = 110, so the
                // look is (5, 6, 7) / √110.
                Near(new Vector3(5 / l, 6 / l, 7 / l), aimed);
                VertexBuffer vb = (VertexBuffer)Get(seen, "vb");
                PNT[] buf = (PNT[])vb.Data;
                Assert.Equal(new[] { PNTFormat, PNTFormat }, new[] { vb.VertexFormat, ((Device)Get(seen, "Device")).VertexFormat });
                // One vertex per sphere, at each centre.
                Near(new[] { new Vector3(5, 6, 7), new Vector3(1, 2, 3) }, i => new Vector3(buf[i].X, buf[i].Y, buf[i].Z));
                Assert.Equal(2, buf.Length);

                // With no sphere it says so, and stays open once the message is closed.
                map.SelectedTag = map.FindTag("coll", "objects\\empty");
                bool stayed = false;
                Assert.Equal(new[] { "0 Spheres, Could not focus camera!" }, TestMaps.Answering(() =>
                    WhileOpen<CollisionViewer>(() => new CollisionViewer(map), (v, n) => { if (n < 2) return false; stayed = true; v.Close(); return true; })));
                Assert.True(stayed);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ModelReadsItsSectionsAndDrawMeshesBuffersAndDrawsThemAll()
        {
            MapForm form;
            Map map = Open(out form);
            try
            {
                map.SelectedTag = map.FindTag("mode", "objects\\box");
                Model m = new Model(map);
                // The bounding floats' seventh value, -2, is read as UMin.
                Assert.Equal(-2f, m.BoundingBox.UMin);
                Assert.Equal(2, m.Model1.Count);
                Device dev = new Device(0, DeviceType.Hardware, form, CreateFlags.SoftwareVertexProcessing, new PresentParameters());
                m.DrawMeshes(ref dev);
                HaloVertex[] all = (HaloVertex[])dev.VertexBuffers[0].Data;
                // Three vertices for each of the two sections.
                Assert.Equal(6, all.Length);
                int[] at = { 0, 1, 2, 1, 2, 3 };
                Near(at.Select(a => Verts[a]).ToArray(), i => all[i].Position, 0.01f);
                Near(at.Select(a => Normals[a]).ToArray(), i => all[i].Normal);
                // Texture coordinates keep their fraction, wrapped into 0..1.
                for (int i = 0; i < 6; i++) { Assert.Equal(U[at[i]] < 0 ? 1 + U[at[i]] : U[at[i]], all[i].Tu0, 3); Assert.Equal(V[at[i]] < 0 ? 1 + V[at[i]] : V[at[i]], all[i].Tv0, 3); }
                // One triangle of each section's strip; the buffers made for the call are released.
                Assert.Equal(2, dev.PrimitiveCount);
                Assert.True(dev.VertexBuffers.Count == 3 && dev.VertexBuffers.All(v => v.Disposed));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ViewMatrixAndMovesFollowYawAndPitch()
        {
            Vector3 at = new Vector3(1, 2, 3);
            FPCamera c = new FPCamera(at);
            c.Yaw(0.5f); c.Pitch(0.2f);
            Matrix m = Matrix.Identity;
            c.CalculateViewMatrix(ref m);
            Vector3 look = new Vector3((float)(Math.Sin(0.5) * Math.Cos(0.2)), (float)-Math.Sin(0.2), (float)(Math.Cos(0.5) * Math.Cos(0.2)));
            // For a look-at view matrix, the third column holds the look direction and M43 is
            // minus its dot product with the camera position.
            Near(look, new Vector3(m.M13, m.M23, m.M33));
            Assert.Equal(-Vector3.Dot(at, look), m.M43, 3);
            c.MoveForward(2);
            // Moving forward by 2 goes 2 units along the same look vector.
            Near(at + look * 2, c.m_position);
        }

        [Fact]
        public void TwoBoneVertexHasOneBoneEntry()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Six zero bytes, then a short 8 and the ints 28 and 16, read by the VerticeBlock
            // constructor.
            w.Write(new byte[6]); w.Write((short)8); w.Write(28); w.Write(16);
            // Stride 0x8: a position, then two bone indices (4 and 0 means one bone only).
            for (int i = 0; i < 2; i++) { W(ms, 0, 0, 0); w.Write((byte)(i + 1)); w.Write((byte)(4 - 4 * i)); }
            ms.Position = 0;
            BinaryReader br = new BinaryReader(ms);
            HaloMap.Models.VerticeBlock v = new HaloMap.Models.VerticeBlock(br);
            v.Read(br, new BoundingBox(), 0, 2);
            // Bones has one entry per vertex: vertex 0 keeps both indices, and vertex 1 drops its
            // zero index.
            Assert.Equal(new[] { "1 4", "2" }, v.Bones.Select(n => string.Join(" ", n.BoneIndex)).ToArray());
        }
    }
}
