/*
 * Slides a full-screen panel horizontally with DOTween and records each move in the shared
 * AppStateMachine. Enabling the object first places it one panel width to the right, or to the
 * left if isBacking was set, and AnimateIn then eases it to x = 0, makes it the current panel and
 * syncs theme and footer. AnimateForward and AnimateBackward slide it off to the opposite side and
 * deactivate it when the tween ends. transitionState returns to Idle only when an entering panel's
 * slide completes.
 */
using UnityEngine;
using DG.Tweening;
public class MainPanelTransitioner : MonoBehaviour
{
    RectTransform _rectTransform;
    MonoMainPanel _monoMainPanel;
    /// <summary>
    /// Seconds for each slide in or out.
    /// </summary>
    float duration = .25f;
    /// <summary>
    /// Set by a caller before re-enabling so the panel enters from the left; OnEnable consumes and
    /// clears it.
    /// </summary>
    public bool isBacking;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _monoMainPanel = GetComponent<MonoMainPanel>();
    }

    void SetOffsetForward()
    {
        // Zero duration puts the panel one rect width to the right as the start of the slide in;
        // e.g. a 1080-wide panel starts at x = 1080.
        _rectTransform.DOLocalMoveX(_rectTransform.rect.width, 0);
    }
    void SetOffsetBackward()
    {
        _rectTransform.DOLocalMoveX(-_rectTransform.rect.width, 0);

    }
    public void AnimateIn()
    {
        _rectTransform.DOLocalMoveX(0, duration).SetEase(Ease.OutQuart).OnComplete(UpdateState);

        // Screen state is updated at once, not on completion, so screenState already names this
        // panel while it is still moving.
        Singleton<AppManager>.Instance.appStateMachine.SetScreenState(_monoMainPanel.screenState);
        Singleton<AppManager>.Instance.appStateMachine.currentHomePanel = this;
        UpdateTheme();
        UpdateFooter();


    }
    public void AnimateForward()
    {
        // Forward exit sends this panel left, matching a new panel that enters from the right.
        _rectTransform.DOLocalMoveX(-_rectTransform.rect.width, duration).SetEase(Ease.OutQuart).OnComplete(Deactivate);
        
        Singleton<AppManager>.Instance.appStateMachine.SetPreviousState(_monoMainPanel.screenState);
        Singleton<AppManager>.Instance.appStateMachine.SetTransitionState(TransitionState.MovingForward);


    }

    public void AnimateBackward()
    {
        _rectTransform.DOLocalMoveX(_rectTransform.rect.width, duration).SetEase(Ease.OutQuart).OnComplete(Deactivate);
        
        Singleton<AppManager>.Instance.appStateMachine.SetPreviousState(_monoMainPanel.screenState);
        Singleton<AppManager>.Instance.appStateMachine.SetTransitionState(TransitionState.MovingBackward);
    }

    private void OnEnable()
    {
        // isBacking is cleared after one use, so the next enable enters from the right unless a
        // caller sets it again.
        if(isBacking)
        {
            SetOffsetBackward();
            isBacking = false;
        }
        else
        {
            SetOffsetForward();
        }
        AnimateIn();
    }

    void Deactivate()
    {
        gameObject.SetActive(false);
    }

    void UpdateState()
    {
        Singleton<AppManager>.Instance.appStateMachine.SetTransitionState(TransitionState.Idle);
    }

    void UpdateTheme()
    {
        var currentState = Singleton<AppManager>.Instance.appStateMachine.themesState;
        var newState = _monoMainPanel.themeState;
        // The background is only changed when the theme differs from the one already recorded.
        if (currentState != newState)
        {
            Singleton<UIManager>.Instance.SetBackgroundTheme(newState);
            Singleton<AppManager>.Instance.appStateMachine.themesState = _monoMainPanel.themeState;
        }
    }

    void UpdateFooter()
    {
        var currentState = Singleton<AppManager>.Instance.appStateMachine.footerState;
        var newState = _monoMainPanel.footerState;
        if (currentState != newState)
        {
            // HideFooter hides the footer; any other footer value shows it and is recorded as the
            // current footer.
            if (newState == FooterState.HideFooter)
            {
                Singleton<UIManager>.Instance.SetFooterActive(false);
                Singleton<AppManager>.Instance.appStateMachine.footerState = newState;
            }
            else
            {
                Singleton<UIManager>.Instance.SetFooterActive(true);
                Singleton<AppManager>.Instance.appStateMachine.footerState = newState;
            }

        }
    }

}
