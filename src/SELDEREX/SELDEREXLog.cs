/*
 * Filters plugin log messages by a global level and a category mask, then passes them to Unity's
 * Debug log with a "[SELDEREX category]" prefix. Configure replaces both filters at once; until it
 * is called, Warning and every category are on. Exceptions are gated at Error level like errors.
 */
using System;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// Plugin logger: passes a message to the Unity log only if its level and category are enabled.
    /// </summary>
    public static class SELDEREXLog
    {
        private static SELDEREXLogLevel _level = SELDEREXLogLevel.Warning;
        private static SELDEREXLogCategory _categories = SELDEREXLogCategory.All;

        public static void Configure(SELDEREXLogLevel level, SELDEREXLogCategory categories)
        {
            _level = level;
            _categories = categories;
        }

        public static void Error(SELDEREXLogCategory category, string message, UnityEngine.Object context)
        {
            if (IsEnabled(SELDEREXLogLevel.Error, category))
            {
                Debug.LogError(Format(category, message), context);
            }
        }

        public static void Warning(SELDEREXLogCategory category, string message, UnityEngine.Object context)
        {
            if (IsEnabled(SELDEREXLogLevel.Warning, category))
            {
                Debug.LogWarning(Format(category, message), context);
            }
        }

        public static void Info(SELDEREXLogCategory category, string message, UnityEngine.Object context)
        {
            if (IsEnabled(SELDEREXLogLevel.Info, category))
            {
                Debug.Log(Format(category, message), context);
            }
        }

        public static void Verbose(SELDEREXLogCategory category, string message, UnityEngine.Object context)
        {
            if (IsEnabled(SELDEREXLogLevel.Verbose, category))
            {
                Debug.Log(Format(category, message), context);
            }
        }

        /// <summary>
        /// Gated at Error level; the exception goes to Unity as is, without the category prefix.
        /// </summary>
        public static void Exception(SELDEREXLogCategory category, System.Exception exception, UnityEngine.Object context)
        {
            if (IsEnabled(SELDEREXLogLevel.Error, category))
            {
                Debug.LogException(exception, context);
            }
        }

        /// <summary>
        /// A message passes when its level is no more detailed than the set level and its category
        /// shares a bit with the mask. For example, with level Warning (2), Info (3) is dropped;
        /// with mask BLE|Serial (12), a Messages entry (16) is dropped, since 16 &amp; 12 = 0.
        /// Level None (0) silences everything, because Error (1) already exceeds it.
        /// </summary>
        private static bool IsEnabled(SELDEREXLogLevel level, SELDEREXLogCategory category)
        {
            return level <= _level && (_categories & category) != 0;
        }

        private static string Format(SELDEREXLogCategory category, string message)
        {
            return $"[SELDEREX {category}] {message}";
        }
    }
}
