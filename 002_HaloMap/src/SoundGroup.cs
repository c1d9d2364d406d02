/*
 * Plain data classes for sound entries: a permutation holds a list of choices and each choice
 * holds a list of chunks, with every list and the name reference created on construction so they
 * start non-null.
 */
using System.Collections.Generic;

namespace HaloMap
{
    public class SoundName
    {
        public ScriptReference Name = new ScriptReference();
    }

    public class SoundChoice
    {
        public int NameIndex;
        public int Unknown1;
        public int Unknown2;
        public short SoundIndex;
        public short ChunkCount;
        public List<SoundChunk> SoundChunks = new List<SoundChunk>();
    }

    public class SoundPermutation
    {
        public short Unknown1;
        public short Unknown2;
        public byte Unknown3;
        public byte ChunkNumber;
        public short Unknown4;
        public short ChoiceIndex;
        public short ChunkCount;
        public List<SoundChoice> Choices = new List<SoundChoice>();
    }

    public class SoundChunk
    {
        public int Offset;
        public int Size;
        public int ChunkOffset;
        public RawLocation RawLocation;
        /// <summary>
        /// Left null until assigned, since unlike the lists no array is created here.
        /// </summary>
        public byte[] Raw;
    }
}
