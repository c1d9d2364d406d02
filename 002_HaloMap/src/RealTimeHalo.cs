using System;
using System.IO;
using ConsoleLink;

namespace HaloMap
{
    /// <summary>
    /// The link to the console running the map, for poking edited values into the game
    /// (PluginReader.Poke). ps is the game's memory seen in the map's file positions: a value
    /// written at a field's file position lands at its meta address (file position +
    /// SecondaryMagic, the address the map's own pointers use).
    /// </summary>
    public static class RealTimeHalo
    {
        public static ConsoleMemory ps;

        /// <summary>
        /// Connects to the console and lines its memory up with this map. False when no console is
        /// reachable.
        /// </summary>
        public static bool Initialize(Map map)
        {
            ps = ConsoleMemory.Connect();
            if (ps == null) return false;
            ps.Base = map.Index.SecondaryMagic;
            return true;
        }

        /// <summary>
        /// Runs Write with the map's writer pointed at ps, so what it writes to the file goes into
        /// the game's memory instead (Ident and Reflex poke through their own Save and Write).
        /// </summary>
        public static void Redirect(Map map, Stream ps, Action Write)
        {
            BinaryWriter bw = map.bw;
            map.bw = new BinaryWriter(ps);
            try
            {
                Write();
                map.bw.Flush();
            }
            finally
            {
                map.bw = bw;
            }
        }
    }
}
