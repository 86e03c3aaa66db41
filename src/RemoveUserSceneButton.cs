/*
 * On click, removes the scene pending deletion and refreshes the user scene and explore lists. It
 * then drops the bookmark whose scene name matches and refreshes the bookmark list.
 */
using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

public class RemoveUserSceneButton : MonoBehaviour
{
    private Button _button;
    
    private  List<OMD> possibleBookmarks = new List<OMD>();

    void Awake()
    {
        _button = GetComponent<Button>();
    }


    private void OnEnable()
    {
        _button.onClick.AddListener(TryDeleteScene);

        // This is taken again at each enable. The index found in it is passed back to
        // RemoveBookmarkFromList, so it must follow the manager's own bookmark order.
        possibleBookmarks = SavedDataManager.Instance.BookmarkedScenes;
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(TryDeleteScene);
    }

    void TryDeleteScene()
    {
        
        SavedDataManager.Instance.RemovePendingScene();
        UIManager.Instance.ReinitalizeUserScenes();
        UIManager.Instance.ReinitalizeExplore();
        // This is read after RemovePendingScene has run; the bookmark match relies on it still
        // returning the removed scene.
        OMD pendingOMD = SavedDataManager.Instance.GetPendingSceneToDelete();

        int index = possibleBookmarks.FindIndex(x => x.OMDSceneName == pendingOMD.OMDSceneName);

        // FindIndex gives -1 when no bookmark has that name, and the bookmarks are then left
        // untouched.
        if (index >= 0)
        {
            SavedDataManager.Instance.RemoveBookmarkFromList(index);
        }
        
        UIManager.Instance.ReinitalizeBookmarks();
    }
}
