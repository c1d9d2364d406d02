/*
 * Numeric codes used by the map code: DDS header flag bits, map and string kinds, bitmap pixel
 * formats, raw data categories and raw location markers.
 */
namespace HaloMap
{
    /// <summary>
    /// Each value is a single bit, so the DDS code adds them together. Groups reuse values
    /// (DDSD_CAPS and DDPF_ALPHAPIXELS are both 0x1), so a member only has meaning in its own
    /// header field.
    /// </summary>
    public enum DDSEnum
    {
        DDSD_CAPS = 0x1,
        DDSD_HEIGHT = 0x2,
        DDSD_WIDTH = 0x4,
        DDSD_PITCH = 0x8,
        DDSD_PIXELFORMAT = 0x1000,
        DDSD_MIPMAPCOUNT = 0x20000,
        DDSD_LINEARSIZE = 0x80000,
        DDSD_DEPTH = 0x800000,

        DDPF_ALPHAPIXELS = 0x1,
        DDPF_FOURCC = 0x4,
        DDPF_RGB = 0x40,

        DDSCAPS_COMPLEX = 0x8,
        DDSCAPS_TEXTURE = 0x1000,
        DDSCAPS_MIPMAP = 0x400000,

        DDSCAPS2_CUBEMAP = 0x200,
        DDSCAPS2_CUBEMAP_POSITIVEX = 0x400,
        DDSCAPS2_CUBEMAP_NEGATIVEX = 0x800,
        DDSCAPS2_CUBEMAP_POSITIVEY = 0x1000,
        DDSCAPS2_CUBEMAP_NEGATIVEY = 0x2000,
        DDSCAPS2_CUBEMAP_POSITIVEZ = 0x4000,
        DDSCAPS2_CUBEMAP_NEGATIVEZ = 0x8000,
        DDSCAPS2_VOLUME = 0x200000
    }

    public enum MapType
    {
        Singleplayer = 0,
        Multiplayer = 1,
        Mainmenu = 2,
        Shared = 3,
        SingleplayerShared = 4
    }

    public enum StringType
    {
        String32 = 0,
        String64 = 1,
        Unicode64 = 2,
        Unicode256 = 3
    }

    /// <summary>
    /// Declared out of numeric order. Lightmap and Unknown share values with P8 and V8U8, so 18 or
    /// 22 may print under either name.
    /// </summary>
    public enum BitmapFormat
    {
        A1R5G5B5 = 8,
        A4R4G4B4 = 9,
        A8 = 0,
        A8R8G8B8 = 11,
        A8Y8 = 3,
        ARGBFP32 = 19,
        AY8 = 2,
        DXT1 = 14,
        DXT3 = 15,
        DXT5 = 16,
        G8B8 = 23,
        P8 = 18,
        P8Bump = 17,
        R5G6B5 = 6,
        RGBFP16 = 21,
        RGBFP32 = 20,
        V8U8 = 22,
        X8R8G8B8 = 10,
        Y8 = 1,
        Lightmap = P8,
        Unknown = V8U8
    }

    public enum RawType
    {
        Sound = 0,
        Model = 1,
        BSP = 2,
        Lightmap = 3,
        Decorator = 4,
        Particle = 5,
        Weather = 6,
        Animation = 7,
        Bitmap = 8,
        Coconut = 9

    }

    /// <summary>
    /// Backed by long so that 0xC0000000 and 0x80000000 stay positive; an int could not hold them.
    /// </summary>
    public enum RawLocation : long
    {
        Internal = 0,
        Mainmenu = 0xC0000000, // 3221225472
        Shared = 0x80000000, // 2147483648
        SingleplayerShared = 0x40000000, // 1073741824
        Unknown = 0x40000001 //1073741825
    } 

}
