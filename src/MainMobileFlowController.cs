/*
 * Builds and drives the mobile onboarding screens: the assembly guide slideshow, the permissions
 * and notification pages, the nearby-devices and phone-setting dialogs, and the welcome text. A
 * swipe surface raises swipe events that step the slide index. RefreshAssemblyGuideSlide then
 * rebuilds the visible slide from the static AssemblyGuideSlides table, and
 * StartAssemblyGuideVideoPreload loads neighbouring clips in a coroutine. The slide index, a
 * sprite cache and a video clip cache are shared state: the resolve methods and the preload
 * routine fill the caches, and ReleaseAssemblyGuideActiveVideoResources stops the routine before
 * emptying them. The Build methods create UI objects under a given parent, and some keep
 * references in fields that the refresh code reads later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Adds a full-size layer over root that carries the swipe gesture controller for the assembly
    /// guide.
    /// </summary>
    private void AddAssemblyGuideSwipeSurface(RectTransform root)
    {
        RectTransform surfaceRect = CreateUiRect("Assembly Guide Swipe Surface", root);
        StretchToFill(surfaceRect);

        // The Image is fully transparent and not a raycast target, so it draws nothing and does
        // not take clicks meant for the UI under it.
        Image surfaceImage = surfaceRect.gameObject.AddComponent<Image>();
        surfaceImage.color = new Color(1f, 1f, 1f, 0f);
        surfaceImage.raycastTarget = false;

        // Configure receives the assembly guide threshold and flick-speed constants along with
        // fixed values, and the controller is kept in a field.
        assemblyGuideSwipeController = surfaceRect.gameObject.AddComponent<MobileSwipeGestureController>();
        assemblyGuideSwipeController.Configure(
            true,
            true,
            true,
            true,
            AssemblyGuideSwipeThresholdPixels,
            0.08f,
            AssemblyGuideFlickSpeedPixelsPerSecond,
            1f,
            0.65f,
            OnboardingWelcomeParagraphHeight,
            0.08f,
            96f,
            true,
            true,
            true,
            true);
        // Left and right swipes reach MoveAssemblyGuideSlide through this handler.
        assemblyGuideSwipeController.SwipeDetected += HandleAssemblyGuideSwipeDetected;
    }

    /// <summary>
    /// Builds the "Swipe to go next!" speech bubble and keeps its RectTransform, so
    /// RefreshAssemblyGuideSlide can show it only on slides whose showSwipeTip is set.
    /// </summary>
    private void BuildAssemblyGuideSwipeTip(Transform root)
    {
        RectTransform tipRect = CreateUiRect("Content / Speech Bubble Tip", root);
        assemblyGuideSwipeTipRect = tipRect;
        // Anchor and pivot sit at the bottom centre, so the 141x44 bubble has its centre 99 units
        // above root's bottom edge whatever root's width is.
        tipRect.anchorMin = new Vector2(0.5f, 0f);
        tipRect.anchorMax = new Vector2(0.5f, 0f);
        tipRect.pivot = new Vector2(0.5f, 0.5f);
        tipRect.sizeDelta = new Vector2(141f, 44f);
        tipRect.anchoredPosition = new Vector2(0f, 99f);

        AddRoundedRectImage(tipRect.gameObject, Color.white, 8f, false);
        // The shadow is offset 3 units downward, with a translucent tint built from
        // SwipeTipShadowRed.
        Shadow tipShadow = tipRect.gameObject.AddComponent<Shadow>();
        tipShadow.effectColor = new Color(
            SwipeTipShadowRed,
            0.34f,
            0.45f,
            0.18f);
        tipShadow.effectDistance = new Vector2(0f, -3f);

        TextMeshProUGUI tipText = CreateTmpText(
            "Text / Body / Mobile Pagination Tip (Swipe)",
            tipRect,
            "Swipe to go next!",
            14f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Medium);
        // The text is stretched over the whole bubble and centred, and Overflow mode lets it
        // extend past the bubble's bounds instead of being truncated.
        tipText.alignment = TextAlignmentOptions.Center;
        tipText.overflowMode = TextOverflowModes.Overflow;
        StretchToFill(tipText.rectTransform);

        // The tail is a 12x12 white square centred on the bubble's bottom edge and lowered 6
        // units, then rotated about its centre by SwipeTipTailRotationDegrees.
        RectTransform tailRect = CreateUiRect("Shape / Speech Bubble Tail", tipRect);
        tailRect.anchorMin = new Vector2(0.5f, 0f);
        tailRect.anchorMax = new Vector2(0.5f, 0f);
        tailRect.pivot = new Vector2(0.5f, 0.5f);
        tailRect.sizeDelta = new Vector2(12f, 12f);
        tailRect.anchoredPosition = new Vector2(0f, -6f);

        Image tailImage = tailRect.gameObject.AddComponent<Image>();
        tailImage.color = Color.white;
        tailImage.raycastTarget = false;
        tailRect.localRotation = Quaternion.Euler(0f, 0f, SwipeTipTailRotationDegrees);
    }

    /// <summary>
    /// Applies the current slide from AssemblyGuideSlides to each cached UI reference and skips any
    /// that are null, so it can run before every part is built.
    /// </summary>
    private void RefreshAssemblyGuideSlide()
    {
        // With no slides, clamping against Length - 1 = -1 would yield index -1, so nothing is
        // shown.
        if (AssemblyGuideSlides.Length == 0)
        {
            return;
        }

        // Clamping pulls an out-of-range index back into the table; for example, index 7 with 5
        // slides becomes 4.
        assemblyGuideSlideIndex = Mathf.Clamp(assemblyGuideSlideIndex, 0, AssemblyGuideSlides.Length - 1);
        MobileAssemblyGuideSlide slide = AssemblyGuideSlides[assemblyGuideSlideIndex];
        bool mediaHidden = !slide.mediaVisible;
        // Slides without media use AssemblyGuideFinalHeaderHeight instead of
        // AssemblyGuideHeaderHeight, and the same value also sets the subtitle's bottom offset
        // below.
        float headerHeight = mediaHidden ? AssemblyGuideFinalHeaderHeight : AssemblyGuideHeaderHeight;

        if (assemblyGuideHeaderRect != null)
        {
            AddPreferredHeight(assemblyGuideHeaderRect, headerHeight);
        }

        if (assemblyGuideTitleText != null)
        {
            assemblyGuideTitleText.text = slide.title;
        }

        if (assemblyGuideSubtitleText != null)
        {
            assemblyGuideSubtitleText.text = slide.subtitle;
            // The subtitle's bottom offset follows the chosen header height, so its box resizes
            // with the header, while the right and top insets stay at 42 and 37.
            assemblyGuideSubtitleText.rectTransform.offsetMin = new Vector2(0f, -headerHeight);
            assemblyGuideSubtitleText.rectTransform.offsetMax = new Vector2(-42f, -37f);
        }

        if (assemblyGuideMediaCardRect != null)
        {
            // The card is toggled before RefreshAssemblyGuideVideo runs, because that method
            // checks the card's activeInHierarchy and would not play on a card still inactive from
            // the previous slide.
            assemblyGuideMediaCardRect.gameObject.SetActive(slide.mediaVisible);
        }

        // On a slide without media, a null clip sends the player to its all-false flow state.
        if (!slide.mediaVisible)
        {
            RefreshAssemblyGuideVideo(null, false);
        }

        // Both the image and the video are resolved from the slide; a video that loads decides the
        // frame size, and otherwise the sprite does.
        if (assemblyGuideMediaImage != null && assemblyGuideMediaImageRect != null && slide.mediaVisible)
        {
            Sprite sprite = ResolveAssemblyGuideSprite(slide.imageResource);
            VideoClip videoClip = ResolveAssemblyGuideVideoClip(slide.videoResource);
            bool playingVideo = videoClip != null;
            assemblyGuideMediaImage.sprite = sprite;
            assemblyGuideMediaImage.preserveAspect = sprite != null;
            // A missing sprite leaves the Image disabled, with a light grey colour and no aspect
            // lock.
            assemblyGuideMediaImage.color = sprite != null ? Color.white : (Color)new Color32(210, 214, 228, 255);
            assemblyGuideMediaImage.enabled = sprite != null;
            // Both cover calculations return slide.imageSize unchanged when their media is missing
            // or has no size.
            assemblyGuideMediaImageRect.sizeDelta = playingVideo
                ? CalculateAssemblyGuideVideoCoverSize(videoClip, slide.imageSize)
                : CalculateAssemblyGuideImageCoverSize(sprite, slide.imageSize);
            // The position comes from slide.imageOffset whichever media sized the frame.
            assemblyGuideMediaImageRect.anchoredPosition = slide.imageOffset;
            RefreshAssemblyGuideVideo(videoClip, playingVideo);
        }

        if (assemblyGuideBodyText != null)
        {
            // At most one of the three body containers matches bodyLayout and is activated; the
            // others are hidden, and only the active one receives slide.bodyHeight as its
            // preferred height.
            bool standardBody = slide.bodyLayout == MobileAssemblyGuideBodyLayout.StandardText;
            assemblyGuideBodyText.gameObject.SetActive(standardBody);
            if (standardBody)
            {
                assemblyGuideBodyText.text = slide.body;
                AddPreferredHeight(assemblyGuideBodyText.rectTransform, slide.bodyHeight);
            }
        }

        if (assemblyGuideOrderedBodyRoot != null)
        {
            bool orderedBody = slide.bodyLayout == MobileAssemblyGuideBodyLayout.OrderedList;
            assemblyGuideOrderedBodyRoot.gameObject.SetActive(orderedBody);
            if (orderedBody)
            {
                AddPreferredHeight(assemblyGuideOrderedBodyRoot, slide.bodyHeight);
            }
        }

        if (assemblyGuideRecommendationsBodyRoot != null)
        {
            bool recommendationBody = slide.bodyLayout == MobileAssemblyGuideBodyLayout.RecommendationList;
            assemblyGuideRecommendationsBodyRoot.gameObject.SetActive(recommendationBody);
            if (recommendationBody)
            {
                AddPreferredHeight(assemblyGuideRecommendationsBodyRoot, slide.bodyHeight);
            }
        }

        if (assemblyGuideSwipeTipRect != null)
        {
            assemblyGuideSwipeTipRect.gameObject.SetActive(slide.showSwipeTip);
        }

        // The continue button appears only on slides without media, the same condition that picks
        // the final header height.
        if (assemblyGuideContinueBtn != null)
        {
            assemblyGuideContinueBtn.gameObject.SetActive(mediaHidden);
        }

        // dotIndex comes from the slide rather than from the slide index, so several slides can
        // highlight the same dot.
        RefreshAssemblyGuideDots(slide.dotIndex);
    }

    /// <summary>
    /// Restarts the background clip preload around the current slide, but only while the guide page
    /// is active in the hierarchy and slides exist.
    /// </summary>
    private void StartAssemblyGuideVideoPreload()
    {
        if (assemblyGuidePage == null || !assemblyGuidePage.gameObject.activeInHierarchy || AssemblyGuideSlides.Length == 0)
        {
            return;
        }

        // Any running preload is stopped first, so a single routine fills the cache and it is
        // centred on the newest index.
        StopAssemblyGuideVideoPreload();
        assemblyGuideVideoPreloadRoutine = StartCoroutine(PreloadAssemblyGuideVideoClips(assemblyGuideSlideIndex));
    }

    /// <summary>
    /// Does nothing when no routine is recorded; nulling the field afterwards keeps it in step with
    /// whether a routine is running.
    /// </summary>
    private void StopAssemblyGuideVideoPreload()
    {
        if (assemblyGuideVideoPreloadRoutine == null)
        {
            return;
        }

        StopCoroutine(assemblyGuideVideoPreloadRoutine);
        assemblyGuideVideoPreloadRoutine = null;
    }

    /// <summary>
    /// Loads each clip named by BuildAssemblyGuideVideoPreloadOrder asynchronously, one at a time,
    /// into assemblyGuideVideoCache.
    /// </summary>
    private IEnumerator PreloadAssemblyGuideVideoClips(int centerIndex)
    {
        List<string> preloadOrder = BuildAssemblyGuideVideoPreloadOrder(centerIndex);
        for (int i = 0; i < preloadOrder.Count; i++)
        {
            string resourceName = preloadOrder[i];
            // Names already cached are skipped, including names stored as null after a failed
            // load, so a missing clip is not requested again until the cache is cleared.
            if (string.IsNullOrWhiteSpace(resourceName) || assemblyGuideVideoCache.ContainsKey(resourceName))
            {
                continue;
            }

            ResourceRequest request = Resources.LoadAsync<VideoClip>(AssemblyGuideVideoResourcePrefix + resourceName);
            // Yielding the ResourceRequest resumes the routine once the asynchronous load has
            // finished.
            yield return request;

            VideoClip clip = request.asset as VideoClip;
            if (clip == null)
            {
                Debug.LogWarning("[MainMobileFlowController] Missing Assembly Guide video resource: MobileAssemblyGuideVideos/" + resourceName);
            }

            // A null clip is still stored so that ResolveAssemblyGuideVideoClip finds the entry
            // and does not try a synchronous load.
            assemblyGuideVideoCache[resourceName] = clip;
            // Waiting one more frame before the next name spreads the loads across frames.
            yield return null;
        }

        // Reached only when the loop completes; a stopped routine has its field cleared by
        // StopAssemblyGuideVideoPreload instead.
        assemblyGuideVideoPreloadRoutine = null;
    }

    /// <summary>
    /// Lists video names in load priority: the centre slide, then one step forward, one step back,
    /// and two steps forward. For centre 3 the slide order is 3, 4, 2, 5; indices outside the table
    /// and slides without a video are dropped.
    /// </summary>
    private static List<string> BuildAssemblyGuideVideoPreloadOrder(int centerIndex)
    {
        List<string> order = new List<string>();
        AddAssemblyGuideVideoPreloadName(order, centerIndex);
        // radius evaluates to 2, so the loop covers distances 1 and 2; the inner checks let
        // forward slides reach distance 2 and backward slides only distance 1.
        int radius = Mathf.Max(2, 1);
        for (int distance = 1; distance <= radius; distance++)
        {
            if (distance <= 2)
            {
                AddAssemblyGuideVideoPreloadName(order, centerIndex + distance);
            }

            if (distance <= 1)
            {
                AddAssemblyGuideVideoPreloadName(order, centerIndex - distance);
            }
        }

        return order;
    }

    /// <summary>
    /// Adds a slide's video name only if the index is in range, the slide shows media and the video
    /// name is not blank.
    /// </summary>
    private static void AddAssemblyGuideVideoPreloadName(List<string> order, int slideIndex)
    {
        if (order == null || slideIndex < 0 || slideIndex >= AssemblyGuideSlides.Length)
        {
            return;
        }

        MobileAssemblyGuideSlide slide = AssemblyGuideSlides[slideIndex];
        if (!slide.mediaVisible || string.IsNullOrWhiteSpace(slide.videoResource))
        {
            return;
        }

        // A clip name shared by several slides is listed once.
        if (!order.Contains(slide.videoResource))
        {
            order.Add(slide.videoResource);
        }
    }

    /// <summary>
    /// Frees the assembly guide media by stopping the preload, releasing the player's resources,
    /// detaching the shown sprite and emptying both caches.
    /// </summary>
    private void ReleaseAssemblyGuideActiveVideoResources()
    {
        // The preload is stopped first so it cannot write a clip into the video cache after the
        // cache is cleared below.
        StopAssemblyGuideVideoPreload();

        if (assemblyGuideVideoPlayer != null)
        {
            assemblyGuideVideoPlayer.ReleasePlaybackResources(true);
        }

        if (assemblyGuideMediaImage != null)
        {
            // The sprite is detached before the cache destroys it, so the Image is not left
            // holding a destroyed sprite.
            assemblyGuideMediaImage.sprite = null;
            assemblyGuideMediaImage.enabled = false;
        }

        ClearAssemblyGuideSpriteCache();
        assemblyGuideVideoCache.Clear();
    }

    /// <summary>
    /// Destroys the sprites built by ResolveAssemblyGuideSprite and then empties the dictionary;
    /// the textures loaded through Resources are not destroyed here.
    /// </summary>
    private void ClearAssemblyGuideSpriteCache()
    {
        foreach (Sprite sprite in assemblyGuideSpriteCache.Values)
        {
            if (sprite != null)
            {
                DestroyUnityObject(sprite);
            }
        }

        assemblyGuideSpriteCache.Clear();
    }

    /// <summary>
    /// Plays only when a clip is given, shouldPlay is set and the media card is active in the
    /// hierarchy; in every other case the player gets ApplyFlowState with all flags false.
    /// </summary>
    private void RefreshAssemblyGuideVideo(VideoClip clip, bool shouldPlay)
    {
        if (assemblyGuideVideoPlayer == null)
        {
            return;
        }

        bool playVideo = shouldPlay && assemblyGuideMediaCardRect != null && assemblyGuideMediaCardRect.gameObject.activeInHierarchy;

        if (clip == null || !playVideo)
        {
            assemblyGuideVideoPlayer.ApplyFlowState(false, false, false);
            return;
        }

        // Configure runs before ApplyFlowState, so the player holds the new clip when its state is
        // applied.
        assemblyGuideVideoPlayer.Configure(AssemblyGuideVideoPlayer.VideoSourceMode.VideoClip, clip, null, null, true, true, 0f, null, true, false);
        assemblyGuideVideoPlayer.ApplyFlowState(true, false, true);
    }

    /// <summary>
    /// Falls back to the frame size when there is no sprite or the frame is empty; otherwise it
    /// sizes from the sprite's rect in pixels.
    /// </summary>
    private static Vector2 CalculateAssemblyGuideImageCoverSize(Sprite sprite, Vector2 frameSize)
    {
        if (sprite == null || frameSize.x <= 0f || frameSize.y <= 0f)
        {
            return frameSize;
        }

        return CalculateAssemblyGuideMediaCoverSize(sprite.rect.width, sprite.rect.height, frameSize);
    }

    /// <summary>
    /// Does the same for a clip, using its pixel width and height.
    /// </summary>
    private static Vector2 CalculateAssemblyGuideVideoCoverSize(VideoClip clip, Vector2 frameSize)
    {
        if (clip == null || frameSize.x <= 0f || frameSize.y <= 0f)
        {
            return frameSize;
        }

        return CalculateAssemblyGuideMediaCoverSize(clip.width, clip.height, frameSize);
    }

    /// <summary>
    /// Scales the media to cover the frame while keeping its aspect ratio: the tighter side matches
    /// the frame and the other side overflows. A 1920x1080 clip (aspect 1.78) in a 300x200 frame
    /// (aspect 1.5) is wider, so it becomes 355.6x200; a 1080x1920 clip in the same frame becomes
    /// 300x533.3.
    /// </summary>
    private static Vector2 CalculateAssemblyGuideMediaCoverSize(float mediaWidth, float mediaHeight, Vector2 frameSize)
    {
        // Any zero or negative dimension returns the frame unchanged, which also keeps the
        // divisions below from dividing by zero.
        if (mediaWidth <= 0f || mediaHeight <= 0f || frameSize.x <= 0f || frameSize.y <= 0f)
        {
            return frameSize;
        }

        float mediaAspect = mediaWidth / mediaHeight;
        float frameAspect = frameSize.x / frameSize.y;
        if (mediaAspect > frameAspect)
        {
            return new Vector2(frameSize.y * mediaAspect, frameSize.y);
        }

        return new Vector2(frameSize.x, frameSize.x / mediaAspect);
    }

    /// <summary>
    /// Gives the dot at activeIndex a 12x12 size and the accent colour, and the rest 8x8 in the
    /// progress fill colour; an activeIndex outside the list leaves every dot inactive.
    /// </summary>
    private void RefreshAssemblyGuideDots(int activeIndex)
    {
        for (int i = 0; i < assemblyGuideDotRects.Count; i++)
        {
            bool active = i == activeIndex;
            float size = active
                ? 12f
                : 8f;
            AddPreferredSize(assemblyGuideDotRects[i], size, size);

            // assemblyGuideDotImages is indexed with the same i, so it must hold at least as many
            // entries as assemblyGuideDotRects.
            if (assemblyGuideDotImages[i] != null)
            {
                assemblyGuideDotImages[i].color = active
                    ? PermissionAccentColor
                    : ConnectedProgressFillColor;
            }
        }

        // The first dot's parent is taken as the row, and marking it for rebuild makes the layout
        // pick up the changed preferred sizes.
        RectTransform dotRow = assemblyGuideDotRects.Count > 0
            ? assemblyGuideDotRects[0].parent as RectTransform
            : null;
        if (dotRow != null)
        {
            LayoutRebuilder.MarkLayoutForRebuild(dotRow);
        }
    }

    /// <summary>
    /// Returns a cached sprite or builds one from a Texture2D under AssemblyGuideResourcePrefix;
    /// blank names give null.
    /// </summary>
    private Sprite ResolveAssemblyGuideSprite(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        // A cache entry that is null or holds a destroyed sprite compares equal to null in Unity,
        // so it falls through to a fresh load.
        if (assemblyGuideSpriteCache.TryGetValue(resourceName, out Sprite cachedSprite) && cachedSprite != null)
        {
            return cachedSprite;
        }

        string resourcePath = AssemblyGuideResourcePrefix + resourceName;
        Texture2D texture = Resources.Load<Texture2D>(resourcePath);
        // A missing texture is logged and not cached, so the next call tries again.
        if (texture == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Missing Assembly Guide resource: MobileAssemblyGuide/" + resourceName);
            return null;
        }

        // The sprite covers the whole texture with a centred pivot, and its pixels-per-unit
        // argument is CalibrationIntensityImageHeight.
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            CalibrationIntensityImageHeight);
        sprite.name = resourceName;
        assemblyGuideSpriteCache[resourceName] = sprite;
        return sprite;
    }

    /// <summary>
    /// Unlike the sprite path, a failed load is cached as null, and TryGetValue then returns that
    /// null without retrying.
    /// </summary>
    private VideoClip ResolveAssemblyGuideVideoClip(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        // Clips already loaded by the preload routine are returned here without a synchronous
        // load.
        if (assemblyGuideVideoCache.TryGetValue(resourceName, out VideoClip cachedClip))
        {
            return cachedClip;
        }

        string resourcePath = AssemblyGuideVideoResourcePrefix + resourceName;
        VideoClip clip = Resources.Load<VideoClip>(resourcePath);
        if (clip == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Missing Assembly Guide video resource: MobileAssemblyGuideVideos/" + resourceName);
        }

        assemblyGuideVideoCache[resourceName] = clip;
        return clip;
    }

    /// <summary>
    /// Left swipes advance, right swipes go back, and other directions are ignored.
    /// </summary>
    private void HandleAssemblyGuideSwipeDetected(MobileSwipeGestureController.SwipeEvent swipe)
    {
        if (swipe.Direction == MobileSwipeGestureController.SwipeDirection.Left)
        {
            MoveAssemblyGuideSlide(1);
        }
        else if (swipe.Direction == MobileSwipeGestureController.SwipeDirection.Right)
        {
            MoveAssemblyGuideSlide(-1);
        }
    }

    /// <summary>
    /// Moves without wrapping: at either end the clamped index equals the current one, so nothing
    /// is refreshed or preloaded. With 5 slides at index 4, +1 clamps to 4 and the method returns.
    /// </summary>
    private void MoveAssemblyGuideSlide(int direction)
    {
        if (direction == 0)
        {
            return;
        }

        int nextIndex = Mathf.Clamp(assemblyGuideSlideIndex + direction, 0, AssemblyGuideSlides.Length - 1);
        if (nextIndex == assemblyGuideSlideIndex)
        {
            return;
        }

        assemblyGuideSlideIndex = nextIndex;
        // The slide is refreshed first, taking its clip from the cache or loading it directly, and
        // the preload then centres on the new index.
        RefreshAssemblyGuideSlide();
        StartAssemblyGuideVideoPreload();
    }

    /// <summary>
    /// Builds the permissions page body, a content column holding a progress bar and a
    /// title-and-text block.
    /// </summary>
    private void BuildPermissionsContent(Transform root)
    {
        RectTransform content = CreateOnboardingMainContent(root, 58f, 112f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        // The progress bar is given 129 here and 258 on the notification page.
        BuildOnboardingProgressBar(content, 129f, ConnectedProgressFillColor);

        RectTransform textContent = CreateUiRect("Content", content);
        ConfigureVerticalLayout(textContent, 24f, 0, 0, 0, 0, true);
        BuildOnboardingTextBlock(
            textContent,
            "App Permissions",
            "To connect, Quarira Scent Studio needs permission to find and connect to nearby devices.",
            28f,
            CalibrationTopNavigationHeight);
    }

    /// <summary>
    /// Builds a centred 313x260 dialog laid out like the Android nearby-devices prompt, and keeps
    /// its allow and don't-allow buttons in fields.
    /// </summary>
    private void BuildNearbyDevicesPrompt(Transform root)
    {
        RectTransform dialog = CreateUiRect("Android Nearby Devices Dialog", root);
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        dialog.sizeDelta = new Vector2(313f, 260f);
        dialog.anchoredPosition = Vector2.zero;

        MPImageBasic dialogImage = AddRoundedRectImage(dialog.gameObject, Color.white, 28f, true);
        dialogImage.OutlineWidth = 1f;
        dialogImage.OutlineColor = ConnectedBorderColor;
        ConfigureVerticalLayout(dialog, 16f, 24, 24, 24, 24, true);

        RectTransform iconRect = CreateUiRect("nearby", dialog);
        AddPreferredSize(iconRect, 24f, 24f);
        AddDiamondIcon(iconRect, PermissionAccentColor);
        TextMeshProUGUI prompt = CreateTmpText(
            "Text Prompt",
            dialog,
            "Allow <b>Quarira Scent Studio</b> to find and connect to nearby devices?",
            14f,
            AndroidPromptTextColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        // Rich text is enabled so the <b> tag around the app name renders as bold.
        prompt.richText = true;
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(prompt.rectTransform, 82f);

        // The 88-unit Actions column stacks the two buttons with 8 units between them.
        RectTransform actions = CreateUiRect("Actions", dialog);
        AddPreferredHeight(actions, 88f);
        ConfigureVerticalLayout(actions, 8f, 0, 0, 0, 0, true);
        permissionsAllowBtn = CreateMaterialPermissionButton(
            actions,
            PermissionsAllowButtonName,
            "Allow",
            true);
        permissionsDontAllowBtn = CreateMaterialPermissionButton(
            actions,
            PermissionsDontAllowButtonName,
            "Don’t allow",
            true);
    }

    /// <summary>
    /// Builds a centred 280x186 dialog with an icon, a message and one action button, and returns
    /// the button so the caller can attach its behaviour; the bluetooth flag picks both the icon
    /// object's name and the icon kind drawn.
    /// </summary>
    private Button BuildPhoneSettingDialog(Transform root, string title, string message, string buttonText, string buttonName, bool bluetooth)
    {
        RectTransform dialog = CreateUiRect("Android Setting Dialog", root);
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        dialog.sizeDelta = new Vector2(280f, 186f);
        dialog.anchoredPosition = Vector2.zero;

        AddRoundedRectImage(dialog.gameObject, Color.white, 8f, true);
        ConfigureVerticalLayout(dialog, 16f, 24, 24, 18, 0, true);

        RectTransform iconRect = CreateUiRect(bluetooth ? "bluetooth_disabled" : "location_off", dialog);
        AddPreferredSize(iconRect, 18f, 18f);
        PhoneSettingIconGraphic icon = iconRect.gameObject.AddComponent<PhoneSettingIconGraphic>();
        icon.Kind = bluetooth ? PhoneSettingIconKind.Bluetooth : PhoneSettingIconKind.Location;
        icon.color = AndroidPromptActionColor;
        icon.raycastTarget = false;

        TextMeshProUGUI prompt = CreateTmpText("Text Prompt", dialog, message, 16f, AndroidPromptTextColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(prompt.rectTransform, 74f);

        RectTransform actions = CreateUiRect("Actions", dialog);
        AddPreferredHeight(actions, 46f);
        // The button is created inside the 46-unit Actions row.
        return CreateDialogActionButton(actions, buttonName, buttonText, 0f);
    }

    /// <summary>
    /// Builds the notification permission page, with a progress bar, a title and body, and then the
    /// device image below them.
    /// </summary>
    private void BuildNotificationPermissionContent(Transform root)
    {
        RectTransform content = CreateOnboardingMainContent(root, 58f, 112f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        BuildOnboardingProgressBar(content, 258f, ConnectedProgressFillColor);

        RectTransform textContent = CreateUiRect("Content", content);
        ConfigureVerticalLayout(textContent, 24f, 0, 0, 0, 0, true);
        BuildOnboardingTextBlock(
            textContent,
            "Let us notify you",
            "We can let you know if your Quarira requires your attention, for example recharging, replacing the scent cassette, or upgrading firmware.\n\nTo do so, we need your permission.",
            28f,
            144f);
        BuildOnboardingDeviceImage(textContent, "Image", new Vector2(210f, 116f));
    }

    /// <summary>
    /// Builds the welcome heading and a body column fixed at 176 units with three paragraphs; the
    /// last one uses Medium weight and the emphasis font size and line spacing.
    /// </summary>
    private void BuildWelcomeOnboardingTextBlock(Transform parent)
    {
        RectTransform textContent = CreateUiRect("Text Content", parent);
        ConfigureVerticalLayout(textContent, 16f, 0, 0, 0, 0, true);

        TextMeshProUGUI heading = CreateTmpText("Text Header", textContent, "Nice to see you!", MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        heading.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(heading.rectTransform, OnboardingWelcomeTitleHeight);

        RectTransform body = CreateUiRect("Text Body", textContent);
        ConfigureVerticalLayout(body, 16f, 0, 0, 0, 0, true);
        AddPreferredHeight(body, 176f);

        BuildOnboardingParagraph(
            body,
            "Text Body Paragraph 1",
            "We're hyped you've got yourself an Quarira device, and we hope you're hyped too!",
            MobileTypographyWeight.Regular,
            16f,
            29f);
        BuildOnboardingParagraph(
            body,
            "Text Body Paragraph 2",
            "We can't wait for you to experience the difference scent makes in gaming.",
            MobileTypographyWeight.Regular,
            16f,
            29f);
        BuildOnboardingParagraph(
            body,
            "Text Body Emphasis",
            "But first things first. If you need help assembling your Quarira, we're happy to help!",
            MobileTypographyWeight.Medium,
            OnboardingWelcomeEmphasisFontSize,
            OnboardingWelcomeEmphasisLineSpacing);
    }

    /// <summary>
    /// Paragraph spacing is zeroed so the gaps come from the parent layout's spacing, and each
    /// paragraph's preferred height is OnboardingWelcomeParagraphHeight whatever the length of its
    /// text.
    /// </summary>
    private void BuildOnboardingParagraph(Transform parent, string name, string text, MobileTypographyWeight weight, float fontSize, float lineSpacing)
    {
        TextMeshProUGUI paragraph = CreateTmpText(name, parent, text, fontSize, ConnectedTextSecondaryColor, FontStyles.Normal, weight);
        paragraph.lineSpacing = lineSpacing;
        paragraph.paragraphSpacing = 0f;
        paragraph.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(paragraph.rectTransform, OnboardingWelcomeParagraphHeight);
    }

    /// <summary>
    /// Shared title-and-body block for the permissions and notification pages; callers pass both
    /// heights because the preferred heights are fixed and not measured from the text.
    /// </summary>
    private void BuildOnboardingTextBlock(Transform parent, string titleText, string bodyText, float titleHeight, float bodyHeight)
    {
        RectTransform textContent = CreateUiRect("Text Content", parent);
        ConfigureVerticalLayout(textContent, 16f, 0, 0, 0, 0, true);

        TextMeshProUGUI heading = CreateTmpText(
            "Text Header",
            textContent,
            titleText,
            MobileTopNavigationNotificationIconSize,
            ConnectedTextPrimaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Medium);
        heading.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(heading.rectTransform, titleHeight);

        TextMeshProUGUI body = CreateTmpText(
            "Text Body",
            textContent,
            bodyText,
            16f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, bodyHeight);
    }

    /// <summary>
    /// Builds a 252-unit card with backdrop shapes, and centres the closed-device image on it at
    /// deviceSize.
    /// </summary>
    private void BuildOnboardingDeviceImage(Transform parent, string name, Vector2 deviceSize)
    {
        RectTransform device = CreateUiRect(name, parent);
        AddPreferredHeight(device, 252f);
        AddRoundedRectImage(device.gameObject, ConnectedInnerCardColor, 8f, false);
        // The backdrop is created before the device image, and later siblings draw over earlier
        // ones in Unity UI, so the device appears in front.
        BuildDeviceBackdrop(device);

        RectTransform visualRect = CreateUiRect("img - Visual Device", device);
        visualRect.anchorMin = new Vector2(0.5f, 0.5f);
        visualRect.anchorMax = new Vector2(0.5f, 0.5f);
        visualRect.pivot = new Vector2(0.5f, 0.5f);
        visualRect.sizeDelta = deviceSize;
        visualRect.anchoredPosition = Vector2.zero;

        Image image = visualRect.gameObject.AddComponent<Image>();
        image.sprite = ResolveClosedDeviceSprite();
        // Without a sprite, the Image shows a flat light grey box of size deviceSize.
        image.color = image.sprite != null ? Color.white : (Color)new Color32(210, 214, 228, 255);
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Three rounded shapes centred in the card: a wide neutral bar and a tall purple bar that
    /// cross at the centre, and a neutral square offset 117 left and 8 down.
    /// </summary>
    private void BuildDeviceBackdrop(Transform parent)
    {
        CreateDeviceBackdropShape(parent, "Device Backdrop Horizontal", new Vector2(296f, 64f), new Vector2(0f, 0f), DeviceBackdropNeutralColor);
        CreateDeviceBackdropShape(parent, "Device Backdrop Left", new Vector2(63f, 63f), new Vector2(-117f, -8f), DeviceBackdropNeutralColor);
        CreateDeviceBackdropShape(parent, "Device Backdrop Vertical", new Vector2(63f, 138f), new Vector2(0f, 0f), DeviceBackdropPurpleColor);
    }

    /// <summary>
    /// Creates one rounded rectangle of the given size and colour as a child of parent, anchored
    /// and pivoted at its centre and shifted by position.
    /// </summary>
    private void CreateDeviceBackdropShape(Transform parent, string name, Vector2 size, Vector2 position, Color color)
    {
        RectTransform rect = CreateUiRect(name, parent);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        AddRoundedRectImage(rect.gameObject, color, 4f, false);
    }
}
