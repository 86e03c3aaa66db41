using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bookmark icon on an explore card; visual only.
/// </summary>
public class BrandedBookmarkButton : MonoBehaviour
{
    [SerializeField] Image icon;
    [SerializeField] Sprite activeSprite;
    [SerializeField] Sprite inactiveSprite;

    public void SetBookmarked()
    {
        icon.sprite = activeSprite;
    }

    public void RemoveBookmark()
    {
        icon.sprite = inactiveSprite;
    }
}
