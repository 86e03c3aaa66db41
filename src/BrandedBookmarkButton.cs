using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bookmark button on an explore card: its icon shows whether the card's scene is bookmarked, and a
/// press bookmarks the scene or removes its bookmark.
/// </summary>
public class BrandedBookmarkButton : MonoBehaviour
{
    [SerializeField] Image icon;
    [SerializeField] Sprite activeSprite;
    [SerializeField] Sprite inactiveSprite;
    [SerializeField] ExploreScenePreview preview;

    private Button _button;

    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(ToggleBookmark);
        icon.sprite = BookmarkIndex() < 0 ? inactiveSprite : activeSprite;
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(ToggleBookmark);
    }

    public void SetBookmarked()
    {
        icon.sprite = activeSprite;
    }

    public void RemoveBookmark()
    {
        icon.sprite = inactiveSprite;
    }

    /// <summary>
    /// Bookmarks are matched by scene name, as the other cards match them.
    /// </summary>
    private int BookmarkIndex()
    {
        return Singleton<SavedDataManager>.Instance.BookmarkedScenes.FindIndex(x => x.OMDSceneName == preview.SceneOmd.OMDSceneName);
    }

    private void ToggleBookmark()
    {
        int index = BookmarkIndex();
        if (index < 0)
        {
            Singleton<SavedDataManager>.Instance.SaveBookmark(preview.SceneOmd);
            Singleton<UIManager>.Instance.AddNewBookmark();
            preview.SetBookMarkActive();
            return;
        }

        Singleton<SavedDataManager>.Instance.RemoveBookmarkFromList(index);
        Singleton<UIManager>.Instance.RemoveBookmarkAtIndex(index);
        preview.SetBookmarkInactive();
    }
}
