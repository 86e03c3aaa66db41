using System.Collections;
using SELDEREX.Data;
using UnityEngine;

/// <summary>
/// Play/playing icon of a scent row; runs the row's device preview and frees the shared
/// one-preview-at-a-time flag when it ends.
/// </summary>
public class PlaybackStatusUIHandler : MonoBehaviour
{
    [SerializeField] GameObject playIcon;
    [SerializeField] GameObject playingIcon;

    private Coroutine _showPlayRoutine;
    private bool _previewing;

    private void OnDisable()
    {
        // Coroutines stop with the object, so a preview cut short must still free the flag.
        if (_previewing)
        {
            ShowPlayIcon(true);
        }
    }

    public void PlayScentPreview(SavedFormula formula)
    {
        float duration = formula.BurstCountInternal * formula.SendRateInternal;
        ScentPlaybackManager.Instance.StopSmellPlayback();
        ScentPlaybackManager.Instance.PlayScentPreview(formula, duration, formula.SendRateInternal);
        _previewing = true;
        playIcon.SetActive(false);
        playingIcon.SetActive(true);
        ShowPlayIconInSeconds(duration, true);
    }

    /// <summary>
    /// After the delay the play icon returns; endsPreview also frees the preview flag.
    /// </summary>
    public void ShowPlayIconInSeconds(float seconds, bool endsPreview)
    {
        if (_showPlayRoutine != null)
        {
            StopCoroutine(_showPlayRoutine);
            _showPlayRoutine = null;
        }

        if (seconds > 0)
        {
            _showPlayRoutine = StartCoroutine(ShowPlayIconAfter(seconds, endsPreview));
        }
        else
        {
            ShowPlayIcon(endsPreview);
        }
    }

    IEnumerator ShowPlayIconAfter(float seconds, bool endsPreview)
    {
        yield return new WaitForSeconds(seconds);
        ShowPlayIcon(endsPreview);
    }

    void ShowPlayIcon(bool endsPreview)
    {
        playIcon.SetActive(true);
        playingIcon.SetActive(false);
        if (endsPreview)
        {
            _previewing = false;
            Singleton<EditableScentManager>.Instance.isPreviewingScent = false;
        }
    }
}
