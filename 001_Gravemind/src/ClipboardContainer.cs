using System;

namespace Gravemind
{
    /// <summary>
    /// What the chunk cloner puts on the clipboard: the bytes of one chunk, or of a whole
    /// reflexive's chunks, with the reflexive's name.
    /// </summary>
    [Serializable]
    public class ClipboardContainer
    {
        public byte[] Data;
        public bool IsChunk;
        public string Name;
    }
}
