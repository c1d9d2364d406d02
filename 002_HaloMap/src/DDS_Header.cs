/*
 * Holds the header at the start of a DDS file, which is a four-character magic tag followed by a
 * surface descriptor, and reads, writes or fills both in that order.
 */
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace HaloMap
{
    #region Structures
    
    #region DirectDraw Structures

    public struct DDS_Header
    {
        public string Magic;
        public DDS_SurfaceDesc dds_SurfaceDesc;
        public void ReadStruct(ref BinaryReader br)
        {
            Magic = new string(br.ReadChars(4));
            dds_SurfaceDesc.ReadStruct(ref br);
        }
        public void WriteStruct(ref BinaryWriter br)
        {
            br.Write(Magic.ToCharArray());
            dds_SurfaceDesc.WriteStruct(ref br);
        }
        public void Generate(ref BitmapChunk bi)
        {
            // The trailing space makes four characters, matching the four that ReadStruct reads
            // back.
            Magic = "DDS ";
            dds_SurfaceDesc.Generate(ref bi);
        }
    }
#endregion

    #endregion
}
