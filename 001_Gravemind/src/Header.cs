/*
 * Reads a map's file header from fixed absolute positions in the first 2048 bytes and stores each
 * field as read. Read throws before reading anything after the version when the version is not 8.
 */
using System;

namespace Gravemind
{
    public class Header
    {
        public string Head;
        public int HaloVersion;
        public int MapSize; //In Bytes
        public int IndexOffset;
        public int IndexSize;
        public int MetaTableSize;
        public int NonRawSize;
        public string BuildDate;
        public MapType MapType;
        public int SIDMetaTableOffset;
        public int SIDCount;
        public int SIDTableSize;
        public int SIDIndexOffset;
        public int SIDTableOffset;
        public string MapName;
        public string Scenario;
        public int TagCount;
        public int FileTableOffset;
        public int FileTableSize;
        public int FileTableIndexOffset;
        public int ModelRawTableStart;
        public int ModelRawTableSize;
        public int Checksum;
        public string Foot;

        public void Read(Map map)
        {
            map.br.BaseStream.Position = 0;
            Head = new string(map.br.ReadChars(4));
            HaloVersion = map.br.ReadInt32();
            // Only version 8 maps are accepted; Head and HaloVersion are already set when this
            // throws.
            if (HaloVersion != 8)
                throw new Exception("Invalid Halo Map Type!");
            MapSize = map.br.ReadInt32();
            // Four bytes after the map size are skipped.
            map.br.BaseStream.Position += 4;
            IndexOffset = map.br.ReadInt32();
            IndexSize = map.br.ReadInt32();
            MetaTableSize = map.br.ReadInt32();
            NonRawSize = map.br.ReadInt32();
            // Each jump sets an absolute position, so fields between these offsets are not read.
            map.br.BaseStream.Position = 300;
            // Fixed-length char reads keep any trailing padding characters in the string.
            BuildDate = new string(map.br.ReadChars(30));
            MapType = (MapType)map.br.ReadInt32();
            map.br.BaseStream.Position = 364;
            SIDMetaTableOffset = map.br.ReadInt32();
            SIDCount = map.br.ReadInt32();
            SIDTableSize = map.br.ReadInt32();
            SIDIndexOffset = map.br.ReadInt32();
            SIDTableOffset = map.br.ReadInt32();
            map.br.BaseStream.Position = 420;
            MapName = new string(map.br.ReadChars(35));
            // The map name takes 35 chars and 1 byte is skipped, so the scenario path starts at
            // 456.
            map.br.BaseStream.Position += 1;
            Scenario = new string(map.br.ReadChars(80));
            map.br.BaseStream.Position = 716;
            TagCount = map.br.ReadInt32();
            FileTableOffset = map.br.ReadInt32();
            FileTableSize = map.br.ReadInt32();
            FileTableIndexOffset = map.br.ReadInt32();
            map.br.BaseStream.Position = 744;
            ModelRawTableStart = map.br.ReadInt32();
            ModelRawTableSize = map.br.ReadInt32();
            Checksum = map.br.ReadInt32();
            // The footer is the last 4 bytes of the 2048-byte header.
            map.br.BaseStream.Position = 2044;
            Foot = new string(map.br.ReadChars(4)); 
        }
    }
}
