/*
 * Slides the footer down by the panel's height to hide it, or back to y = 0 to show it, each in
 * 0.08 seconds with DOTween.
 */
using DG.Tweening;
using UnityEngine;

public class StaticFooterTransitioner : MonoBehaviour
{
    RectTransform _rectTransform;
    [SerializeField] RectTransform panelRect;
    [SerializeField] RectTransform shadowRect;

    float _rectHeight;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        // The height is read once in Awake, so a later resize of panelRect doesn't change the exit
        // distance.
        _rectHeight = panelRect.rect.height;
    }

    public void TransitionFooterExit()
    {
        _rectTransform.DOAnchorPosY(-_rectHeight, .08f);
    }

    public void TransitionFooterEnter()
    {
        _rectTransform.DOAnchorPosY(0f, .08f);
    }
}
