/*
 * Two plain data holders with public fields and no behavior: one pairs a RawLocation with an
 * offset, size and byte buffer, and the other carries a bitmap's location, format, per-level
 * values, dimensions and source bytes.
 */
using System;
using Microsoft.DirectX.Direct3D;

namespace HaloMap
{
    public class RawChunk
    {
        public RawLocation RawLocation;
        public int Offset;
        public int Size;
        /// <summary>
        /// Nothing here ties this array's length to Size, and it stays null until assigned.
        /// </summary>
        public byte[] Raw;
    }

    public class BitmapChunk
    {
        public RawLocation RawLocation;
        public BitmapFormat BitmapFormat;
        public int LOD1;
        public int LOD2;
        public int LOD3;
        public int Size1;
        public int Size2;
        public int Size3;
        public char[] Class;
        
        /// <summary>
        /// Width, Height and Depth are ushort, so each holds 0 to 65535.
        /// </summary>
        public ushort Width;
        public ushort Height;
        public ushort Depth;
        public ushort BitmapType;
        public ushort Flags;
        public ushort RegPointX;
        public ushort RegPointY;
        public ushort MipMapCount;
        public ushort PixelOffset;

        public bool Swizzle;

        public byte[] SourceData;
    }



}
