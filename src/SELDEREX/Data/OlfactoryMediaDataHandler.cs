/*
 * Saves a scene as JsonUtility text in UTF-8 bytes and loads it back the same way.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SELDEREX.Data
{
    /// <summary>
    /// Reads and writes .omd scene files (UTF-8 JsonUtility text).
    /// </summary>
    public static class OlfactoryMediaDataHandler
    {
        public static void SaveOMDAsByteFile(OMD omd, string path)
        {
            // WriteAllBytes replaces any file already at path.
            File.WriteAllBytes(path, Encoding.UTF8.GetBytes(JsonUtility.ToJson(omd)));
        }

        public static bool LoadOMDFile(string path, ref OMD omd)
        {
            try
            {
                // omd is assigned only when reading and parsing succeed. Any failure is logged as
                // a warning and returns false, leaving omd unchanged.
                omd = JsonUtility.FromJson<OMD>(Encoding.UTF8.GetString(File.ReadAllBytes(path)));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not load OMD file " + path + ": " + e.Message);
                return false;
            }
        }
    }
}
