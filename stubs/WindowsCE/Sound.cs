/*
 * Stand-in for the device's sound call (coredll PlaySound): Play plays a .wav file once, without
 * waiting. A path that is not an existing file (an empty setting leaves the app folder) plays
 * nothing. LastPlayed tells which file was played last.
 */
using System;
using System.IO;

namespace OpenNETCF.Win32
{
    public class Sound
    {
        public static string LastPlayed;

        public static void Play(string fileName)
        {
            if (!File.Exists(fileName))
                return;
            LastPlayed = fileName;
            try
            {
                System.Media.SoundPlayer p = new System.Media.SoundPlayer(fileName);
                p.Play();
            }
            catch
            {
            }
        }
    }
}
