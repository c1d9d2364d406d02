/*
 * Decorator holds CacheBlocks, each recording a raw block's offset field position, offset, sizes
 * and resource entries.
 */
using System.Collections.Generic;

namespace HaloMap.BSP
{
	public class Decorator
	{
		public List<CacheBlock> CacheBlocks = new List<CacheBlock>();
	}

	public class CacheBlock
	{
		public int RawPointerOffset;
		public int RawOffset;
		public int RawSize;
		public int RawHeaderSize;
		public int RawWithoutHeader;
		public List<Resource> Resources = new List<Resource>();
	}
}
