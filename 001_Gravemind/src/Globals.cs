/*
 * Holds application-wide settings in static fields and loads them from two text files under the
 * Settings folder next to the executable. Initialize reads Settings.cfg line by line, then
 * Collision.cfg, then fills two parallel 35-entry tables of numeric codes and the bracketed labels
 * that match them. If either file is missing, it shows a message and stops, so every field not yet
 * read keeps its initializer value.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX.Direct3D;
using System.IO;

namespace HaloMap
{
    public class Globals
    {
        public static double Version = 1.2;
        public static string ServerPath = "http://updates.example/Gravemind/";
        public static string UpdateFile = "Update.xml";
        public static string UpdateName = "GravemindUpdate.zip";

        /// <summary>
        /// False unless the fourth and fifth lines of Settings.cfg set them.
        /// </summary>
        public static bool CheckForUpdates = false;
        public static bool UpdateWithoutPrompt = false;

        public static void Initialize()
        {
            // When Settings.cfg is missing, nothing is read: the paths stay null and the code
            // tables stay empty.
            if (!File.Exists(Application.StartupPath + "\\Settings\\Settings.cfg"))
                MessageBox.Show("Please set settings!", "Settings");
            else
            {
                FileStream fs = new FileStream(Application.StartupPath + "\\Settings\\Settings.cfg", FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader sr = new StreamReader(fs);
                // The lines are read in a fixed order; bool.Parse throws when a line is missing or
                // is not True or False (any case). The finally block still closes the reader and
                // its file stream.
                try
                {
                    Shared = sr.ReadLine();
                    MainMenu = sr.ReadLine();
                    SingleplayerShared = sr.ReadLine();
                    CheckForUpdates = bool.Parse(sr.ReadLine());
                    UpdateWithoutPrompt = bool.Parse(sr.ReadLine());
                }
                finally { sr.Close(); }

                // Collision.cfg is looked for only after Settings.cfg has been read.
                if (!File.Exists(Application.StartupPath + "\\Settings\\Collision.cfg"))
                    MessageBox.Show("Please set Collision settings!", "Settings");
                else
                {
                    sr = new StreamReader(Application.StartupPath + "\\Settings\\Collision.cfg");
                    try
                    {
                        // Each line is one packed ARGB int: -16776961 (0xFF0000FF) gives opaque
                        // blue. A missing line converts to 0, which gives transparent black.
                        SphereColor = Color.FromArgb(Convert.ToInt32(sr.ReadLine()));
                        WorldColor = Color.FromArgb(Convert.ToInt32(sr.ReadLine()));
                        // The int is cast to the Direct3D fill mode without a range check.
                        FillMode = (FillMode)Convert.ToInt32(sr.ReadLine());
                    }
                    finally { sr.Close(); }

                    //Initialize Uni Dwords
                    uniDwords[0] = -30575; // (X)
                    // Each entry is paired by index with uniTranslations. Looking up a code's
                    // index here gives its label there.
                    uniDwords[1] = -30319;  // (Y)
                    uniDwords[2] = -30063; // (B)
                    uniDwords[3] = -24700; // Energy Sword
                    uniDwords[4] = -24956; // Plasma Rifle
                    uniDwords[5] = -21884; // Brute Plasma Rifle
                    uniDwords[6] = -25212; // Plasma Pistol
                    uniDwords[7] = -27260; // Covie Pistol
                    uniDwords[8] = -23164; // Disintegrator
                    uniDwords[9] = -23420; // Beam Rifle
                    uniDwords[10] = -27516; // Brute Shot
                    uniDwords[11] = -26748; // Fuel Rod
                    uniDwords[12] = -28028; // Battle Rifle
                    uniDwords[13] = -25724; // Needler
                    uniDwords[14] = -25980; // Magnum
                    uniDwords[15] = -24444; // Rocket
                    uniDwords[16] = -24188; // Shotgun
                    uniDwords[17] = -23932; // SMG
                    uniDwords[18] = -23676; // Sniper
                    uniDwords[19] = -22908; // Sentinel Beam
                    uniDwords[20] = -22396; // Sentinel Launcher
                    uniDwords[21] = -27772; // Bomb
                    uniDwords[22] = -25468; // Oddball
                    uniDwords[23] = -27004; // Flag
                    uniDwords[24] = -23920; // Num.
                    uniDwords[25] = -29551; // LT
                    uniDwords[26] = -28527; // Left Analog Stick Down/Up
                    uniDwords[27] = -26735; // Left Analog Strokd Left/Right
                    uniDwords[28] = -26991; // LT 2
                    uniDwords[29] = -24943; // Zero
                    uniDwords[30] = -28271; // Throw Grenade RT
                    uniDwords[31] = -29295; // RT
                    uniDwords[32] = -32380; // Boost
                    uniDwords[33] = -31100; // LT 3
                    uniDwords[34] = -32636; // Start

                    //Initialize Uni Translations
                    uniTranslations[0] = "(X)"; // (X)
                    // Same indices as uniDwords; entry 0 matches uniDwords[0].
                    uniTranslations[1] = "(Y)"; // (Y)
                    uniTranslations[2] = "(B)"; // (B)
                    uniTranslations[3] = "[Energy Sword]"; // Energy Sword
                    uniTranslations[4] = "[Plasma Rifle]"; // Plasma Rifle
                    uniTranslations[5] = "[Brute Plasma Rifle]"; // Brute Plasma Rifle
                    uniTranslations[6] = "[Plasma Pistol]"; // Plasma Pistol
                    uniTranslations[7] = "[Covenant Carbine]"; // Covie Pistol
                    uniTranslations[8] = "[Disintegrator]"; // Disintegrator
                    uniTranslations[9] = "[Beam Rifle]"; // Beam Rifle
                    uniTranslations[10] = "[Brute Shot]"; // Brute Shot
                    uniTranslations[11] = "[Fuel Rod Cannon]"; // Fuel Rod
                    uniTranslations[12] = "[Battle Rifle]"; // Battle Rifle
                    uniTranslations[13] = "[Needler]"; // Needler
                    uniTranslations[14] = "[Magnum]"; // Magnum
                    uniTranslations[15] = "[Rocket Launcher]"; // Rocket
                    uniTranslations[16] = "[Shotgun]"; // Shotgun
                    uniTranslations[17] = "[SMG]"; // SMG
                    uniTranslations[18] = "[Sniper Rifle]"; // Sniper
                    uniTranslations[19] = "[Sentinal Beam]"; // Sentinel Beam
                    uniTranslations[20] = "[Sentinal Grenade Launcher]"; // Sentinel Launcher
                    uniTranslations[21] = "[BOMB]"; // Bomb
                    uniTranslations[22] = "[ODDBALL]"; // Oddball
                    uniTranslations[23] = "[FLAG]"; // Flag
                    uniTranslations[24] = "[Num]"; // Num.
                    uniTranslations[25] = "(LT)"; // LT
                    uniTranslations[26] = "(Left Analog Stick)"; // Left Analog Stick Down/Up
                    uniTranslations[27] = "(Right Analog Stick Up Down)"; // Left Analog Strokd Left/Right
                    uniTranslations[28] = "(Left Analog Stick 2)"; // LT 2
                    uniTranslations[29] = "(Left Trigger 2)"; // Zero
                    uniTranslations[30] = "(Right Analog Stick Left Right)"; // Throw Grenade RT
                    uniTranslations[31] = "(Right Trigger)"; // RT
                    uniTranslations[32] = "[Banshee Boost]"; // Boost
                    uniTranslations[33] = "(Left Trigger 3)"; // LT 3
                    uniTranslations[34] = "(Start)"; // Start
                }

            }
        }

        /// <summary>
        /// Null until Initialize reads them from the first three lines of Settings.cfg.
        /// </summary>
        public static string Shared;
        public static string MainMenu;
        public static string SingleplayerShared;

        /// <summary>
        /// Static initializers run before Initialize, so these defaults apply when Collision.cfg is
        /// missing.
        /// </summary>
        public static Color SphereColor = Color.Blue;
        public static Color WorldColor = Color.Black;

        public static FillMode FillMode = FillMode.WireFrame;

        /// <summary>
        /// Indices 0 to 34 are set only when both files exist; otherwise codes stay 0 and labels
        /// stay null.
        /// </summary>
        public static int[] uniDwords = new int[35];
        public static string[] uniTranslations = new string[35];
    }
}
