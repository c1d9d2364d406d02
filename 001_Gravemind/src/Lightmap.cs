/*
 * Reads a lightmap tag's group tree: for each group it gathers the raw block fields and resource
 * entries of three kinds of sub-entries into Clustor, PoopDefinition and GeometryBucket objects.
 * Lightmap.Read walks reflexives from the tag's meta, setting the stream position before every
 * read, and appends one LightmapGroup per group entry to Groups.
 */
using System.Collections.Generic;

namespace HaloMap.BSP
{
    public class LightmapGroup
    {
        public List<Clustor> Clustors = new List<Clustor>();
        public List<PoopDefinition> PoopDefintions = new List<PoopDefinition>();
        public List<GeometryBucket> GeometryBuckets = new List<GeometryBucket>();
    }

    public class Clustor
    {
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }

    public class PoopDefinition
    {
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }

    public class GeometryBucket
    {
        public int RawPointerOffset;
        public int RawOffset;
        public int RawSize;
        public int RawHeaderSize;
        public int RawWithoutHeader;
        public List<Resource> Resources = new List<Resource>();
    }

    public class Lightmap
    {
        public Tag Tag;
        /// <summary>
        /// Not cleared by Read, so a second Read on the same instance appends after the earlier
        /// groups.
        /// </summary>
        public List<LightmapGroup> Groups = new List<LightmapGroup>();

        public void Read(Map map, Tag Tag)
        {
            this.Tag = Tag;
            
            // The group reflexive sits at byte 128 of the tag's meta; its ChunkCount and
            // Translation give the number of groups and the base they are read from.
            map.br.BaseStream.Position = Tag.MetaOffset + 128;
            Reflexive GroupRef = new Reflexive(); GroupRef.Read(map, true);

            for (int i = 0; i < GroupRef.ChunkCount; i++)
            {
                LightmapGroup Group = new LightmapGroup();

				// Groups are 104 bytes apart and hold three reflexives at +32, +48 and +64; for
				// example group 2's first reflexive is read at Translation + 208 + 32.
				map.br.BaseStream.Position = GroupRef.Translation + (104 * i) + 32;
				Reflexive BucketRef1 = new Reflexive(); BucketRef1.Read(map, true);

				for (int j = 0; j < BucketRef1.ChunkCount; j++)
				{
					Clustor Clustor = new Clustor();

					// Clustor entries are 84 bytes apart with the raw fields at +40. The position
					// is set anew on every pass because reading the resources below moves the
					// stream.
					map.br.BaseStream.Position = BucketRef1.Translation + (84 * j) + 40;
					// Records where RawOffset itself lies, before the four ints move the stream
					// on.
					Clustor.RawPointerOffset = (int)map.br.BaseStream.Position;
					Clustor.RawOffset = map.br.ReadInt32();
					Clustor.RawSize = map.br.ReadInt32();
					Clustor.RawHeaderSize = map.br.ReadInt32();
					Clustor.RawWithoutHeader = map.br.ReadInt32();
					
					Reflexive RawRef1 = new Reflexive();
                    // Reads from where the four ints ended, so the resource reflexive is the one
                    // at +56 of the entry.
                    RawRef1.Read(map, true);
					for (int k = 0; k < RawRef1.ChunkCount; k++)
					{
						Resource Resource = new Resource();

                        // Resource entries are 16 bytes apart; the first 4 bytes are skipped and
                        // the next 12 hold two shorts and two ints.
                        map.br.BaseStream.Position = RawRef1.Translation + (16 * k) + 4;
						Resource.PrimaryLocator = map.br.ReadInt16();
						Resource.ChunkSize = map.br.ReadInt16();
						Resource.Size = map.br.ReadInt32();
						Resource.Offset = map.br.ReadInt32();

                        Clustor.Resources.Add(Resource);
                    }
                    Group.Clustors.Add(Clustor);
                }

				map.br.BaseStream.Position = GroupRef.Translation + (104 * i) + 48;
				Reflexive BucketRef2 = new Reflexive(); BucketRef2.Read(map, true);

				for (int j = 0; j < BucketRef2.ChunkCount; j++)
				{
					PoopDefinition Defintion = new PoopDefinition();

					// Same 84-byte layout as the Clustor entries, raw fields at +40 and the
					// resource reflexive right after them.
					map.br.BaseStream.Position = BucketRef2.Translation + (84 * j) + 40;
					Defintion.RawPointerOffset = (int)map.br.BaseStream.Position;
					Defintion.RawOffset = map.br.ReadInt32();
					Defintion.RawSize = map.br.ReadInt32();
					Defintion.RawHeaderSize = map.br.ReadInt32();
					Defintion.RawWithoutHeader = map.br.ReadInt32();

					Reflexive RawRef2 = new Reflexive();
                    RawRef2.Read(map, true);
					for (int k = 0; k < RawRef2.ChunkCount; k++)
					{
						Resource Resource = new Resource();

                        map.br.BaseStream.Position = RawRef2.Translation + (16 * k) + 4;
						Resource.PrimaryLocator = map.br.ReadInt16();
						Resource.ChunkSize = map.br.ReadInt16();
						Resource.Size = map.br.ReadInt32();
						Resource.Offset = map.br.ReadInt32();

						Defintion.Resources.Add(Resource);
					}
					Group.PoopDefintions.Add(Defintion);
				}

				map.br.BaseStream.Position = GroupRef.Translation + (104 * i) + 64;
				Reflexive BucketRef3 = new Reflexive(); BucketRef3.Read(map, true);

				for (int j = 0; j < BucketRef3.ChunkCount; j++)
				{
					GeometryBucket Bucket = new GeometryBucket();

					// Geometry bucket entries are 56 bytes apart with the raw fields at +12, so
					// their resource reflexive follows at +28.
					map.br.BaseStream.Position = BucketRef3.Translation + (56 * j) + 12;
					Bucket.RawPointerOffset = (int)map.br.BaseStream.Position;
					Bucket.RawOffset = map.br.ReadInt32();
					Bucket.RawSize = map.br.ReadInt32();
					Bucket.RawHeaderSize = map.br.ReadInt32();
					Bucket.RawWithoutHeader = map.br.ReadInt32();

					Reflexive RawRef3 = new Reflexive();
                    RawRef3.Read(map, true);
					for (int k = 0; k < RawRef3.ChunkCount; k++)
					{
						Resource Resource = new Resource();

                        map.br.BaseStream.Position = RawRef3.Translation + (16 * k) + 4;
						Resource.PrimaryLocator = map.br.ReadInt16();
						Resource.ChunkSize = map.br.ReadInt16();
						Resource.Size = map.br.ReadInt32();
						Resource.Offset = map.br.ReadInt32();

						Bucket.Resources.Add(Resource);
					}
					Group.GeometryBuckets.Add(Bucket);
				}

                Groups.Add(Group);
            }
        }
    }
}
