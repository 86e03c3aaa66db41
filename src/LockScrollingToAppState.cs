/*
 * Caches the ScrollRect on the same GameObject in Awake; the class does nothing more.
 */
using UnityEngine;
using UnityEngine.UI;

public class LockScrollingToAppState : MonoBehaviour
{
    private ScrollRect _scrollRect;
    private bool       _isLocked;

    private void Awake()
    {
        _scrollRect = GetComponent<ScrollRect>();
    }
}
