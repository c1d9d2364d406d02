/*
 * Parses the fixed-size header at the start of the map from map.br into the public fields in a
 * single Read call. Read seeks to a set byte position before each group of fields instead of
 * reading straight through. The gaps between groups are therefore skipped, and no group's position
 * depends on the one before it. Integers come from BinaryReader.ReadInt32, so they are read
 * little-endian.
 */
using System;
using System.IO;

namespace HaloMap
{
    public class Header
    {
        public string Head;             // ASCII (should be "head")

        public int HaloVersion;

        public int MapSize;             // Uncompressed Map File Size
        public int IndexOffset;
        public int IndexSize;
        public int MetaTableSize;
        public int NonRawSize;
        public string BuildDate;
        public MapType MapType;

        public int SIDMetaTableOffset;
        public int SIDCount; //scenario instance definitions            
        public int SIDTableSize;
        public int SIDIndexOffset;
        public int SIDTableOffset; //scenario instance table

        public string MapName;
        public string Scenario;
        public int TagCount;
        public int FileTableOffset;
        public int FileTableSize;
        public int FileTableIndexOffset;

        public int ModelRawTableStart;
        public int ModelRawTableSize;

        public int Checksum;

        public string Foot;            // ASCII (should be "foot")

        public void Read(Map map)
        {
            // Starts from byte 0, whatever position earlier reads left on the shared reader.
            map.br.BaseStream.Position = 0;
            this.Head = new string(map.br.ReadChars(4));
            this.HaloVersion = map.br.ReadInt32();
            // Only the version value can stop the read, and it does so before MapSize or any later
            // field is set; Head and Foot are kept exactly as read.
            if (HaloVersion != 8)
            {
                throw (new Exception("Invalid Halo Map Type!"));
            }

            this.MapSize = map.br.ReadInt32();
            // The four bytes after MapSize are skipped and not kept.
            map.br.BaseStream.Position += 4;
            this.IndexOffset = map.br.ReadInt32();
            this.IndexSize = map.br.ReadInt32();
            this.MetaTableSize = map.br.ReadInt32();
            this.NonRawSize = map.br.ReadInt32();

            map.br.BaseStream.Position = 300;
            this.BuildDate = new string(map.br.ReadChars(32));
            this.MapType = (HaloMap.MapType)map.br.ReadInt32();

            map.br.BaseStream.Position = 364;
            this.SIDMetaTableOffset = map.br.ReadInt32();
            this.SIDCount = map.br.ReadInt32();
            this.SIDTableSize = map.br.ReadInt32();
            this.SIDIndexOffset = map.br.ReadInt32();
            this.SIDTableOffset = map.br.ReadInt32();

            map.br.BaseStream.Position = 420;
            // MapName takes 35 characters, and one byte is stepped over before Scenario; neither
            // string is trimmed, so any padding characters stay in the value.
            this.MapName = new string(map.br.ReadChars(35));
            map.br.BaseStream.Position += 1;
            this.Scenario = new string(map.br.ReadChars(80));

            map.br.BaseStream.Position = 716;
            this.TagCount = map.br.ReadInt32();
            this.FileTableOffset = map.br.ReadInt32();
            this.FileTableSize = map.br.ReadInt32();
            this.FileTableIndexOffset = map.br.ReadInt32();

            map.br.BaseStream.Position = 744;
            this.ModelRawTableStart = map.br.ReadInt32();
            this.ModelRawTableSize = map.br.ReadInt32();
            this.Checksum = map.br.ReadInt32();

            map.br.BaseStream.Position = 2044;
            // The footer starts at byte 2044 and is the last field Read takes.
            this.Foot = new string(map.br.ReadChars(4));
        }
    }
}
