/*
 * Reads and writes whole text files under Application.persistentDataPath and reports success as a
 * bool instead of throwing. Any exception is caught, logged with the full path and turned into
 * false, so callers must check the return value. The two export methods write into fixed
 * subfolders and create the folder first if it is absent; the plain write and load use the file
 * name directly under the data path.
 */
using System;
using System.IO;
using UnityEngine;

public static class FileManager
{
    public static bool WriteToFile(string a_FileName, string a_FileContents)
    {
        var fullPath = Path.Combine(Application.persistentDataPath, a_FileName);

        try
        {
            // WriteAllText replaces any existing file with the same name.
            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to write to {fullPath} with exception {e}");
            return false;
        }
    }

    public static bool ExportOMDFile(string a_FileName, string a_FileContents)
    {
        var folderName = "OMD Exports";
        var directoryPath = Path.Combine(Application.persistentDataPath, folderName);
        // Same path as combining directoryPath with a_FileName.
        var fullPath = Path.Combine(Application.persistentDataPath, folderName, a_FileName);
        try
        {
            // Creating the folder before the write lets the first export succeed in a fresh data
            // folder.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to export {fullPath} with exception {e}");
            return false;
        }
    }

    public static bool ExportScentFile(string a_FileName, string a_FileContents)
    {
        var folderName = "User Scent Exports";
        var directoryPath = Path.Combine(Application.persistentDataPath, folderName);
        var fullPath = Path.Combine(Application.persistentDataPath, folderName, a_FileName);
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to export {fullPath} with exception {e}");
            return false;
        }
    }

    public static bool LoadFromFile(string a_FileName, out string result)
    {
        var fullPath = Path.Combine(Application.persistentDataPath, a_FileName);

        try
        {
            // A missing file is an expected case, logged as plain info rather than an error;
            // result is set to an empty string on this and the failure path, so the out parameter
            // is always assigned.
            if (!File.Exists(fullPath))
            {
                Debug.Log($"No save data exists for {a_FileName}, returning load operation");
                result = "";
                return false;
            }
            result = File.ReadAllText(fullPath);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to read from {fullPath} with exception {e}");
            result = "";
            return false;
        }
    }
}
