/*
 * Toggles a like on each Button click. The first click swaps in the liked sprite and color and
 * adds one to the counter; the next click reverts the image and subtracts one. Each click plays a
 * short punch-scale animation.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class LikeIncreaser : MonoBehaviour
{
    [SerializeField] TMP_Text _text;

    [SerializeField] private Sprite likedSprite;
    [SerializeField] private Color likedColor;
    [SerializeField] private Image image;
    private Sprite _unlikedSprite;
    private RectTransform _imageRect;
    private Button _button;

    private int      _likeCount;
    private bool _hasBeenLiked;

    void Awake()
    {
        _button = GetComponent<Button>();
        _unlikedSprite = image.sprite;
        // The int overload of Random.Range excludes its maximum, so the count starts between 0 and
        // 299.
        _likeCount = Random.Range(0, 300);
        _text.text = _likeCount.ToString();
        _imageRect = image.gameObject.GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(UpdateCounter);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(UpdateCounter);
    }

    private void UpdateCounter()
    {
        if (_hasBeenLiked == false)
        {
            image.sprite = likedSprite;
            image.color = likedColor;
            _hasBeenLiked = true;
            _likeCount++;
            _text.text = _likeCount.ToString();
            // Punches the icon 0.3 on each axis over 0.12 seconds, with vibrato and elasticity
            // both set to 0.
            _imageRect.DOPunchScale(new Vector3(0.3f, 0.3f, 0.3f), .12f, 0, 0f);
        }
        else if(_hasBeenLiked)
        {
            image.sprite = _unlikedSprite;
            // Reverts to white rather than to whatever color the image had at start.
            image.color = Color.white;
            _hasBeenLiked = false;
            _likeCount--;
            _text.text = _likeCount.ToString();
            _imageRect.DOPunchScale(new Vector3(0.3f, 0.3f, 0.3f), .12f, 0, 0f);
        }
    }
}
