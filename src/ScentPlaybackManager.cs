using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using Timeline;
using UnityEngine;

/// <summary>
/// Sends scents to the device: channel odors, send rate and burst count, formula previews and the
/// scene editor's scent timeline.
/// </summary>
public class ScentPlaybackManager : Singleton<ScentPlaybackManager>
{
    /// <summary>
    /// The odor in each device channel; names follow the cartridge's scent names.
    /// </summary>
    public OdorAsset[] coreOdorAssets;
    public ScentTimeline scentTimeline;
    public TMP_InputField SendRateInput;
    public TMP_InputField PlayBurstInputField;

    /// <summary>
    /// Seconds between bursts (the formula's send rate).
    /// </summary>
    public float BurstUpdateInterval = 1f;

    private Coroutine _playback;

    private void Start()
    {
        SELDEREXMessage.OnScentNameReceived.AddListener(OnScentNameReceived);
        SendRateInput.onEndEdit.AddListener(OnSendRateEdited);
    }

    void OnScentNameReceived(string scentName, int channelIndex)
    {
        if (channelIndex >= 0 && channelIndex < coreOdorAssets.Length)
        {
            coreOdorAssets[channelIndex].odorName = scentName;
        }
    }

    void OnSendRateEdited(string text)
    {
        if (float.TryParse(text, out float interval) && interval > 0)
        {
            BurstUpdateInterval = interval;
        }
    }

    /// <summary>
    /// Burst count from the burst field (1 when not a positive number) times the send rate.
    /// </summary>
    public float GetPreviewDuration()
    {
        if (!int.TryParse(PlayBurstInputField.text, out int bursts) || bursts < 1)
        {
            bursts = 1;
        }
        return bursts * BurstUpdateInterval;
    }

    /// <summary>
    /// Puffs the formula's mix once per send interval (the given one, else the editor's) for the given
    /// number of seconds.
    /// </summary>
    public void PlayScentPreview(SavedFormula formula, float duration, float? interval = null)
    {
        StopSmellPlayback();
        _playback = StartCoroutine(PlayBursts(formula, duration, interval));
    }

    /// <summary>
    /// Plays the scene's timed scents from now, each at its start time.
    /// </summary>
    public void PlaySceneScents(OMD omd)
    {
        StopSmellPlayback();
        if (omd.TimedOdors == null)
        {
            return;
        }
        _playback = StartCoroutine(PlayTimedOdors(omd.TimedOdors.OrderBy(x => x.startTime).ToList()));
    }

    IEnumerator PlayTimedOdors(List<TimedOdor> odors)
    {
        float start = Time.time;
        foreach (TimedOdor odor in odors)
        {
            float wait = start + odor.startTime - Time.time;
            if (wait > 0)
            {
                yield return new WaitForSeconds(wait);
            }
            yield return PlayBursts(odor.formula, odor.duration);
        }
    }

    /// <summary>
    /// Each send interval, plays the formula's odors on the device one after another, each at its
    /// intensity (0-255) once the device is ready, until the duration has passed.
    /// </summary>
    IEnumerator PlayBursts(SavedFormula formula, float duration, float? interval = null)
    {
        ConnectionManager device = ConnectionManager.instance;
        float end = Time.time + duration;
        do
        {
            float next = Time.time + (interval ?? BurstUpdateInterval);
            foreach (FormulaData data in formula.formulaDataList.Where(d => d.intensity > 0).ToList())
            {
                yield return new WaitUntil(() => device.CanAcceptNextOdorCommand || !device.isConnected);
                device.PlayOdorByte(new OdorAsset { odorName = data.odor }, (byte)Mathf.Min(data.intensity, 255));
            }
            yield return new WaitForSeconds(next - Time.time);
        }
        while ((interval ?? BurstUpdateInterval) > 0 && Time.time < end);
    }

    public void StopSmellPlayback()
    {
        if (_playback != null)
        {
            StopCoroutine(_playback);
            _playback = null;
        }
    }

    /// <summary>
    /// Appends the formula to the scene editor's timeline for its own bursts times its send rate.
    /// </summary>
    public void AdjustScentWithFormula(SavedFormula formula)
    {
        float start = 0f;
        foreach (ScentBlock block in scentTimeline.GetScentBlocks())
        {
            start = Mathf.Max(start, block.timedOdor.startTime + block.timedOdor.duration);
        }
        scentTimeline.AddScentBlock(new TimedOdor { formula = formula, startTime = start, duration = formula.BurstCountInternal * formula.SendRateInternal });
    }
}
