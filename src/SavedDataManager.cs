/*
 * Holds the user's scenes, scents, bookmarks and published scenes in memory. It loads them from
 * "UserScenes.dat" in Awake and writes them in OnDestroy and after clearing or removing a scent.
 * SaveData sits between the lists and the file: PopulateSaveData hands it the lists, and
 * LoadFromSaveData replaces the lists with its contents. Scenes are matched by OMDSceneName and
 * scents by name. Deletes take two steps: set the pending item, then remove it.
 */
using System.Collections.Generic;
using System.Linq;
using DataCore;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;



public class SavedDataManager : Singleton<SavedDataManager>, ISaveable
{

    #region sceneStorage

    /// <summary>
    /// New scenes and scents go in at index 0, so the lists run newest first and stored indices
    /// shift after each insert.
    /// </summary>
    public List<OMD> MyScenes = new List<OMD>();
    public List<SavedFormula> UserScents = new List<SavedFormula>();
    public List<OMD> BookmarkedScenes = new List<OMD>();
    public List<OMD> UserPublishedScenes = new List<OMD>();

    #endregion

    #region sceneHelpers



    #endregion

    #region savingAndLoading

    private const string DataFileExtension = ".dat";
    private const string DataFileName = "UserScenes" + DataFileExtension;
    #endregion
	
	private SavedFormula _pendingFormulaDelete;
	private OMD _pendingSceneDelete;
	
    #region gameDirector

    private void Awake()
    {
        // If LoadFromFile returns false, the empty lists from the field initializers stay in
        // place.
        LoadJsonData();
    }

    private void OnDestroy()
    {
        SaveJsonData();
    }

    #endregion


    #region PublicSceneRetrieval

    public OMD GetOMDByName(string sceneName)
    {
        return MyScenes.FirstOrDefault(x => x.OMDSceneName == sceneName);

    }

    /// <summary>
    /// Returns -1 when no scene has that name.
    /// </summary>
    public int GetOMDIndexByName(string sceneName)
    {
        return MyScenes.FindIndex(x => x.OMDSceneName == sceneName);
    }

    public int GetScentIndexByName(string formulaName)
    {
        return UserScents.FindIndex(x => x.name == formulaName);
    }

    public void SaveOMDToLibrary(OMD tempOMD)
    {
        //save to userprofile
        MyScenes.Insert(0, tempOMD);
    }
    public void SaveScentToUserLibrary(SavedFormula savedFormula)
    {
        //save to userprofile
        UserScents.Insert(0, savedFormula);
    }
    
    public void SaveBookmark(OMD tempOMD)
    {
        //just saveing
        BookmarkedScenes.Add(tempOMD);
    }

    /// <summary>
    /// Remove deletes the first element equal to the one at index, and an out-of-range index
    /// throws.
    /// </summary>
    public void RemoveBookmarkFromList(int index)
    {
        //just removing
        BookmarkedScenes.Remove(BookmarkedScenes[index]);
    }


    public void ReplaceOdorAtIndex(SavedFormula newScent, int index)
    {
        Debug.Log($"Trying to replace but not breaking");
        UserScents[index] = newScent;
        
    }
    
    public void ReplaceOMDAtIndex(OMD newOMD, int index)
    {
        MyScenes[index] = newOMD;
    }
    
    /// <summary>
    /// Copies the scene out, sets the flag and writes it back, so the change lands in the list
    /// whether OMD is a value or a reference type.
    /// </summary>
    public void SetScenePublished(OMD omd)
    {
        var index = MyScenes.FindIndex(x => x.OMDSceneName == omd.OMDSceneName);
        var setOMD=MyScenes[index];
        setOMD.IsPublished = true;
        MyScenes[index]=setOMD;
    }
    

    public OMD GetPendingSceneToDelete()
    {
	    return _pendingSceneDelete;
    }

    #endregion

    #region sceneLibraryHelpers

   

    #endregion

    #region DataPopulationFunctions

    public void SaveJsonData()
    {
        var saveData = new SaveData();
        PopulateSaveData(saveData);

        // Success is logged only when WriteToFile returns true; a failed write logs nothing here.
        if(FileManager.WriteToFile(DataFileName, saveData.ToJson()))
        {
            Debug.Log("Save Successful");
        }
    }

    /// <summary>
    /// Assigns the same list instances rather than copies.
    /// </summary>
    public void PopulateSaveData(SaveData saveData)
    {
        saveData.UserScenes = MyScenes;
        saveData.UserScents = UserScents;
        saveData.BookmarkedScenes = BookmarkedScenes;
        saveData.PublishedScenes = UserPublishedScenes;
        
    }

    public void LoadJsonData()
    {
        if (FileManager.LoadFromFile(DataFileName, out string json))
        {
            var saveData = new SaveData();
            saveData.LoadFromJson(json);

            LoadFromSaveData(saveData);
            Debug.Log("Loading finished");
        }
    }
    public void LoadFromSaveData(SaveData saveData)
    {
        MyScenes = saveData.UserScenes;
        UserScents = saveData.UserScents;
        BookmarkedScenes = saveData.BookmarkedScenes;
        UserPublishedScenes = saveData.PublishedScenes;
    }

    #endregion

    #region Upload/Download

    public void ExportOmdByName(string sceneName)
    {
        // With no matching name, scene is an empty OMD, so the file written is named ".omd".
        var scene = MyScenes.FirstOrDefault(i => i.OMDSceneName == sceneName);
        string filename = scene.OMDSceneName + ".omd";
        string json = JsonUtility.ToJson(scene);

        //save to file manager
        FileManager.ExportOMDFile(filename, json);
        Debug.Log(json);
    }
    
    /// <summary>
    /// Same path as the scene export, but with the ".scent" extension and matching on the formula
    /// name.
    /// </summary>
    public void ExportScentByName(string scentName)
    {
        var scent = UserScents.FirstOrDefault(i => i.name == scentName);
        string filename = scent.name + ".scent";
        string json = JsonUtility.ToJson(scent);

        //save to file manager
        FileManager.ExportScentFile(filename, json);
        Debug.Log(json);
    }

    #endregion

    #region checks

    /// <summary>
    /// Exact, case-sensitive match; SaveNewScene uses it to refuse duplicate names.
    /// </summary>
    public bool CheckForExistingSceneName(string sceneName)
    {
        for (int i = 0; i < MyScenes.Count; i++)
        {
            if (MyScenes[i].OMDSceneName == sceneName)
            {
                return true;
            }
        }

        return false;
    }


    public bool CheckForExistingScentName(string scentName)
    {
        for (int i = 0; i < UserScents.Count; i++)
        {
            if (UserScents[i].name == scentName)
            {
                return true;
            }
        }

        return false;
    }


    #endregion

    public void SetPendingScentToDelete(SavedFormula savedFormula)
    {
	    _pendingFormulaDelete = savedFormula;
    }
    /// <summary>
    /// Removes nothing unless the formula set by SetPendingScentToDelete is in the list; nothing is
    /// saved until a later save or OnDestroy.
    /// </summary>
    public void RemovePendingScent()
    {
	    UserScents.Remove(_pendingFormulaDelete);
    }

    public void SetPendingSceneToDelete(OMD omd)
    {
	    _pendingSceneDelete = omd;
    }
    /// <summary>
    /// Matches by scene name in both MyScenes and UserPublishedScenes; the published entry is
    /// removed only when one exists.
    /// </summary>
    public void RemovePendingScene()
    {
	    var removeIndex = MyScenes.FindIndex(x => x.OMDSceneName == _pendingSceneDelete.OMDSceneName);
	    var userPublishIndex = UserPublishedScenes.FindIndex(x => x.OMDSceneName == _pendingSceneDelete.OMDSceneName);
	    MyScenes.Remove(MyScenes[removeIndex]);
	    if (userPublishIndex != -1)
	    {
		    UserPublishedScenes.Remove(UserPublishedScenes[userPublishIndex]);
	    }

    }

	/// <summary>
	/// Saves right away, so the cleared lists are on disk even if OnDestroy never runs.
	/// </summary>
	public void ClearUserData()
    {
        MyScenes.Clear();
        UserScents.Clear();
        BookmarkedScenes.Clear();
        SaveJsonData();
    }

    /// <summary>
    /// Removes the formula held by EditableScentManager, saves, then rebuilds the scent previews so
    /// the UI matches the list.
    /// </summary>
    public void RemoveUserScent()
    {
        UserScents.Remove(EditableScentManager.Instance._savedFormula);
        SaveJsonData();
        UIManager.Instance.InitializeMyScentPreviews();
    }
}
