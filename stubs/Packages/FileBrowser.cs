// Stand-in for SimpleFileBrowser (not the real package): the dialog asks for a path on the console; the file helpers hand on to System.IO.
using System;
using System.IO;
using UnityEngine;

namespace SimpleFileBrowser
{
    public class FileBrowser : MonoBehaviour
    {
        public enum PickMode
        {
            Files
        }

        public delegate void OnSuccess(string[] paths);
        public delegate void OnCancel();

        private static string _filters = string.Empty;

        private static bool _isOpen;

        public static string[] Result { get; private set; }

        public static void SetFilters(bool showAllFilesFilter, params string[] filters)
        {
            _filters = string.Join(" ", filters) + (showAllFilesFilter ? " *" : string.Empty);
        }

        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode = PickMode.Files, bool allowMultiSelection = false, string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            // Like ShowSaveDialog, this ignores pickMode, initialPath and the button text; the
            // real dialog uses them.
            return Show(true, onSuccess, onCancel, allowMultiSelection, initialFilename, title);
        }

        public static bool ShowSaveDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode = PickMode.Files, bool allowMultiSelection = false, string initialPath = null, string initialFilename = null, string title = "Save", string saveButtonText = "Save")
        {
            return Show(false, onSuccess, onCancel, allowMultiSelection, initialFilename, title);
        }

        /// <summary>Asks for the path(s) (';' between several); empty, or a missing file to load, cancels. The callback runs next frame.</summary>
        private static bool Show(bool load, OnSuccess onSuccess, OnCancel onCancel, bool allowMultiSelection, string initialFilename, string title)
        {
            if (_isOpen)
            {
                return false;
            }

            _isOpen = true;
            Result = null;
            string hint = string.IsNullOrEmpty(initialFilename) ? string.Empty : ", suggested " + initialFilename;
            string answer = ConsoleHost.ReadAnswer(title + " (" + _filters.Trim() + hint + ", empty = cancel):");
            string[] paths = null;
            if (answer.Length > 0)
            {
                paths = allowMultiSelection ? answer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { answer };
                paths = Array.ConvertAll(paths, Path.GetFullPath);
                if (load && !Array.TrueForAll(paths, File.Exists))
                {
                    Debug.LogWarning("File browser: no such file: " + answer);
                    paths = null;
                }
            }

            StandInRunner.Current.Post(() =>
            {
                _isOpen = false;
                if (paths == null)
                {
                    onCancel?.Invoke();
                    return;
                }

                Result = paths;
                onSuccess?.Invoke(paths);
            });
            return true;
        }
    }

    public static class FileBrowserHelpers
    {
        public static string ReadTextFromFile(string sourcePath) => File.ReadAllText(sourcePath);

        public static void WriteTextToFile(string targetPath, string text) => File.WriteAllText(targetPath, text);
    }
}
