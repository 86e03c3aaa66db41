/*
 * Stores the given device name under a fixed PlayerPrefs key and writes it to disk at once.
 */
using UnityEngine;

namespace SELDEREX
{
    public static class LocalStorage
    {
        private const string LastIonKey = "LastIon";

        public static void SaveLastIon(string deviceName)
        {
            // Null is stored as an empty string.
            PlayerPrefs.SetString(LastIonKey, deviceName ?? "");
            PlayerPrefs.Save();
        }
    }
}
