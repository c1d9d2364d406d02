/*
 * Reads a BSP tag's meta from the map's shared binary reader into four lists: detail objects,
 * permutations, water definitions and decorators, each with its raw-data fields and resource
 * entries. Read sets the stream position itself before each block and each entry, because every
 * Reflexive.Read call moves the same stream. Each block is found through a Reflexive at a fixed
 * offset from the tag's MetaOffset. That Reflexive gives a ChunkCount and a Translation, and entry
 * i starts at Translation plus i times the entry's fixed size.
 */
using System.Collections.Generic;

namespace Gravemind
{
    public class Bsp
    {
        //Header Fields
        public Lightmap Lightmap = new Lightmap();
        public int Magic = 0;

        //Other Fields
        public List<DetailObject> DetailObjects = new List<DetailObject>();
        public List<BSPPermutation> Permutations = new List<BSPPermutation>();
        public List<WaterDefinition> WaterDefinitions = new List<WaterDefinition>();
        public List<Decorator> Decorators = new List<Decorator>();

        /// <summary>
        /// The tag passed to the last Read call.
        /// </summary>
        public Tag tag;

        //Functions
        public void Read(Map map, Tag Tag)
        {
            // Read only appends to the lists, so a second call on the same object adds every entry
            // again.
            tag = Tag;

            // Detail objects: a reflexive at meta offset 156, with 176-byte entries.
            map.br.BaseStream.Position = Tag.MetaOffset + 156;
            // Chunk is reused for all four top-level blocks; each Read overwrites its count and
            // translation after the previous loop is done with them.
            Reflexive Chunk = new Reflexive();
            Chunk.Read(map, true);
            for (int i = 0; i < Chunk.ChunkCount; ++i)
            {
                DetailObject DObject = new DetailObject();
                // For example, entry 2 starts at Translation + 352.
                map.br.BaseStream.Position = Chunk.Translation + (176 * i);
                DObject.VertexCount = map.br.ReadInt32();
                DObject.FaceCount = map.br.ReadInt32();
                // The 8 bytes read plus these 32 put the raw fields at byte 40 of the entry.
                map.br.BaseStream.Position += 32; //Skip Rest of Header Section
                // Keeps the file position of the four raw ints, taken before they are read.
                DObject.RawPointerOffset = (int)map.br.BaseStream.Position;
                DObject.RawOffset = map.br.ReadInt32();
                DObject.RawSize = map.br.ReadInt32();
                DObject.RawHeaderSize = map.br.ReadInt32();
                DObject.RawSizeWithoutHeader = map.br.ReadInt32();
                DetailObjects.Add(DObject);
            }

            // Permutations: a reflexive at meta offset 312, with 200-byte entries.
            map.br.BaseStream.Position = Tag.MetaOffset + 312;
            Chunk.Read(map, true);
            for (int i = 0; i < Chunk.ChunkCount; ++i)
            {
                BSPPermutation Permutation = new BSPPermutation();
                map.br.BaseStream.Position = Chunk.Translation + (200 * i);
                Permutation.VertexCount = map.br.ReadInt16();
                Permutation.TriangleCount = map.br.ReadInt16();
                Permutation.PartCount = map.br.ReadInt16();
                // Three shorts (6 bytes) plus 34 skipped bytes put the raw fields at byte 40, as
                // for detail objects.
                map.br.BaseStream.Position += 34; //Unknowns
                Permutation.RawPointerOffset = (int)map.br.BaseStream.Position;
                Permutation.RawOffset = map.br.ReadInt32();
                Permutation.RawSize = map.br.ReadInt32();
                Permutation.RawHeaderSize = map.br.ReadInt32();
                Permutation.RawWithoutHeader = map.br.ReadInt32();
                // A separate Reflexive, so the outer Chunk's translation survives the inner loop;
                // it reads the reflexive that directly follows the four raw ints, so it must stay
                // right after them.
                Reflexive Resources = new Reflexive();
                Resources.Read(map, true);
                for (int a = 0; a < Resources.ChunkCount; ++a)
                {
                    Resource ModelResource = new Resource();
                    // Resource entries are 16 bytes; the first 4 are skipped, then two shorts and
                    // two ints fill the remaining 12.
                    map.br.BaseStream.Position = Resources.Translation + (16 * a) + 4;
                    ModelResource.PrimaryLocator = map.br.ReadInt16();
                    ModelResource.SecondaryLocator = map.br.ReadInt16();
                    ModelResource.ResourceSize = map.br.ReadInt32();
                    ModelResource.ResourceOffset = map.br.ReadInt32();
                    Permutation.Resources.Add(ModelResource);
                }
                
                Permutations.Add(Permutation);
            }

            // Water definitions: a reflexive at meta offset 532, with 172-byte entries whose first
            // field is the shader reference.
            map.br.BaseStream.Position = Tag.MetaOffset + 532;
            Chunk.Read(map, true);
            for (int i = 0; i < Chunk.ChunkCount; ++i)
            {
                WaterDefinition Water = new WaterDefinition();
                map.br.BaseStream.Position = Chunk.Translation + (172 * i);
                Water.Shader.Read(map, true);
                // The raw fields start 8 bytes past wherever Shader.Read leaves the stream.
                map.br.BaseStream.Position += 8;
                Water.RawPointerOffset = (int)map.br.BaseStream.Position;
                Water.RawOffset = map.br.ReadInt32();
                Water.RawSize = map.br.ReadInt32();
                Water.RawHeaderSize = map.br.ReadInt32();
                Water.RawWithoutHeader = map.br.ReadInt32();
                Reflexive Resources = new Reflexive();
                // As with permutations, the resource reflexive directly follows the raw ints.
                Resources.Read(map, true);
                for (int a = 0; a < Resources.ChunkCount; ++a)
                {
                    Resource ModelResource = new Resource();
                    map.br.BaseStream.Position = Resources.Translation + (16 * a) + 4;
                    ModelResource.PrimaryLocator = map.br.ReadInt16();
                    ModelResource.SecondaryLocator = map.br.ReadInt16();
                    ModelResource.ResourceSize = map.br.ReadInt32();
                    ModelResource.ResourceOffset = map.br.ReadInt32();
                    Water.Resources.Add(ModelResource);
                }

                WaterDefinitions.Add(Water);
            }

            // Decorators: a reflexive at meta offset 564, with 48-byte entries.
            map.br.BaseStream.Position = Tag.MetaOffset + 564;
            Chunk.Read(map, true);
            for (int i = 0; i < Chunk.ChunkCount; ++i)
            {
                Decorator Decorator = new Decorator();
                // Only the cache reflexive at byte 16 of each decorator entry is read.
                map.br.BaseStream.Position = Chunk.Translation + (48 * i) + 16;
                Reflexive Cache = new Reflexive();
                Cache.Read(map, true);
                for (int a = 0; a < Cache.ChunkCount; ++a)
                {
                    CacheBlock Block = new CacheBlock();
                    // Cache blocks are 44 bytes, with the raw ints at the start of each block and
                    // the resource reflexive after them at byte 16.
                    map.br.BaseStream.Position = Cache.Translation + (44 * a);
                    Block.RawPointerOffset = (int)map.br.BaseStream.Position;
                    Block.RawOffset = map.br.ReadInt32();
                    Block.RawSize = map.br.ReadInt32();
                    Block.RawHeaderSize = map.br.ReadInt32();
                    Block.RawWithoutHeader = map.br.ReadInt32();
                    Reflexive Resources = new Reflexive();
                    Resources.Read(map, true);
                    for (int b = 0; b < Resources.ChunkCount; ++b)
                    {
                        Resource ModelResource = new Resource();
                        map.br.BaseStream.Position = Resources.Translation + (16 * b) + 4;
                        ModelResource.PrimaryLocator = map.br.ReadInt16();
                        ModelResource.SecondaryLocator = map.br.ReadInt16();
                        ModelResource.ResourceSize = map.br.ReadInt32();
                        ModelResource.ResourceOffset = map.br.ReadInt32();
                        Block.Resources.Add(ModelResource);
                    }
                    Decorator.CacheBlocks.Add(Block);
                }

                Decorators.Add(Decorator);
            }
        }
    }
}
