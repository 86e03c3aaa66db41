/*
 * Builds the onboarding and firmware-update UI in code at runtime: a notification permission
 * dialog, scrim-backed dialogs, status cards, progress bars and loading bars. Each builder makes
 * child RectTransforms under a given parent, gives them rounded or plain images, and sizes them
 * with layout groups and preferred heights, so each container's height usually equals its padding,
 * spacing and children added together. Loading bars come in two kinds. Looping bars have a fixed
 * fill width and a LoopingProgressBar component on the track. Manual bars start with an empty
 * fill, hand it back through out parameters, and are resized later with SetManualProgress.
 */
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Creates a fixed 280×202 dialog centred on root by its centre anchors and pivot, so its size
    /// does not follow the parent. It stacks the icon, text and action blocks with
    /// PositionTopCenter rather than a layout group. It adds no scrim, unlike
    /// CreateOnboardingDialog.
    /// </summary>
    private void BuildAndroidNotificationPrompt(Transform root)
    {
        RectTransform dialog = CreateUiRect("Android Notification Dialog", root);
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        dialog.sizeDelta = new Vector2(280f, 202f);
        dialog.anchoredPosition = Vector2.zero;
        AddRoundedRectImage(dialog.gameObject, Color.white, 8f, true);

        RectTransform iconRoot = CreateUiRect("Icon Notifications Active", dialog);
        PositionTopCenter(iconRoot, 18f, 18f, 16f);
        // Resources.Load returns null when no sprite exists at this path, which selects the
        // fallback branch below.
        Sprite bellSprite = Resources.Load<Sprite>("DesktopPreferencesIcons/notification_bell_smooth_raster");
        // Both branches use the same tint and turn raycasting off, so the icon never swallows taps
        // meant for the dialog.
        if (bellSprite != null)
        {
            Image bellImage = iconRoot.gameObject.AddComponent<Image>();
            bellImage.sprite = bellSprite;
            bellImage.type = Image.Type.Simple;
            bellImage.preserveAspect = true;
            // Draws the sprite's own mesh instead of a plain quad, which trims the transparent
            // area around the bell.
            bellImage.useSpriteMesh = true;
            bellImage.color = AndroidPromptActionColor;
            bellImage.raycastTarget = false;
        }
        else
        {
            // Fallback for any build where the Resources sprite asset is missing.
            Graphic bellIcon = iconRoot.gameObject.AddComponent<BellIconGraphic>();
            bellIcon.color = AndroidPromptActionColor;
            bellIcon.raycastTarget = false;
        }

        RectTransform text = CreateUiRect("Dialog_permission", dialog);
        PositionTopCenter(text, 232f, 44f, 50f);
        // The <b> tag only renders as bold because richText is switched on below; without it the
        // tag would show as literal text.
        TextMeshProUGUI paragraph = CreateTmpText("Text Prompt", text, "Allow <b>SELDEREX</b> to send you\nnotifications?", 16f, AndroidPromptTextColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        paragraph.alignment = TextAlignmentOptions.Center;
        paragraph.overflowMode = TextOverflowModes.Overflow;
        paragraph.richText = true;
        paragraph.lineSpacing = 0f;
        // Makes the label fill its positioned "Dialog_permission" box, so the centre alignment
        // applies to that whole area.
        StretchToFill(paragraph.rectTransform);

        RectTransform actions = CreateUiRect("Prompt Actions", dialog);
        // This block's 110 and 92 add up to 202, the dialog's full height, so the buttons sit at
        // the dialog's bottom edge.
        PositionTopCenter(actions, 280f, 92f, 110f);
        // Stores both buttons in fields so other code can wire their clicks. The offsets 0 and 46
        // are the two halves of the action block's 92 height.
        notificationAllowBtn = CreateDialogActionButton(actions, NotificationAllowButtonName, "Allow", 0f);
        notificationDontAllowBtn = CreateDialogActionButton(actions, NotificationDontAllowButtonName, "Don’t allow", 46f);
    }

    private void BuildUpdateCheckCard(Transform parent)
    {
        // Height check: 24 top padding + 150 text + 24 spacing + 12 bar + 24 bottom padding = 234,
        // the card's preferred height.
        RectTransform card = CreateUiRect("Card Checking Updates", parent);
        AddPreferredHeight(card, 234f);
        MPImageBasic cardBg = AddRoundedRectImage(card.gameObject, Color.white, 8f, false);
        cardBg.OutlineWidth = 1f;
        cardBg.OutlineColor = ConnectedBorderColor;
        ConfigureVerticalLayout(card, 24f, 24, 24, 24, 24, true);

        RectTransform text = CreateUiRect("Text", card);
        AddPreferredHeight(text, 150f);
        // The 150 text block holds a 26 header, 8 spacing and a 116 body: 26 + 8 + 116 = 150.
        ConfigureVerticalLayout(text, 8f, 0, 0, 0, 0, true);

        TextMeshProUGUI header = CreateTmpText("Text Header", text, "Checking for updates...", 18f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        header.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(header.rectTransform, 26f);

        TextMeshProUGUI body = CreateTmpText("Text Body", text, "We continuously work on improving your gaming experience, and that includes updating your Omara with new features and bugfixes. What a time to be alive!", 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, 116f);

        // The fill width is fixed at 199 because this bar shows activity, not real progress.
        BuildLoadingBar(card, 199f);
    }

    /// <summary>
    /// Returns null when CreateOnboardingPageRoot gives null, so callers must check before using
    /// the page. Otherwise the page holds a progress bar with a 258-wide fill above a content
    /// column with the update-check card and the device image.
    /// </summary>
    private RectTransform CreateFirmwareCheckBasePage(string pageName, Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(pageName, parent);
        if (page == null)
        {
            return null;
        }

        // The main column stacks the progress bar and the content block 32 apart. Inside content,
        // the card and image are 24 apart.
        RectTransform main = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(main, 32f, 0, 0, 0, 0, true);
        BuildOnboardingProgressBar(main, 258f, ConnectedProgressFillColor);

        RectTransform content = CreateUiRect("Content", main);
        ConfigureVerticalLayout(content, 24f, 0, 0, 0, 0, true);
        BuildUpdateCheckCard(content);
        BuildOnboardingDeviceImage(content, "Image", new Vector2(210f, 116f));

        return page;
    }

    /// <summary>
    /// Draws a tinted, outlined error card. The body's height is whatever the caller's total height
    /// leaves after the fixed parts.
    /// </summary>
    private void BuildOnboardingErrorCard(Transform parent, string titleText, string bodyText, float height)
    {
        RectTransform card = CreateUiRect("Card Error", parent);
        AddPreferredHeight(card, height);
        MPImageBasic cardBg = AddRoundedRectImage(card.gameObject, ErrorCardColor, 8f, false);
        cardBg.OutlineWidth = 1f;
        cardBg.OutlineColor = ErrorBorderColor;
        ConfigureVerticalLayout(card, 8f, 24, 24, 24, 24, true);

        TextMeshProUGUI header = CreateTmpText("Text Header", card, titleText, 18f, ErrorTextColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        header.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(header.rectTransform, 26f);

        TextMeshProUGUI body = CreateTmpText("Text Body", card, bodyText, 16f, ErrorTextColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        // 82 is the fixed part: 24 + 24 padding, a 26 header and 8 spacing. For example, height
        // 200 leaves a 118 body. Mathf.Max keeps the preferred height at 0 instead of negative
        // when height is under 82.
        AddPreferredHeight(body.rectTransform, Mathf.Max(0f, height - 82f));
    }

    /// <summary>
    /// Builds a card with a manual progress bar and returns its fill and label, so the caller can
    /// update progress later through SetManualProgress.
    /// </summary>
    private void BuildFirmwareProgressCard(Transform parent, string titleText, string bodyText, string helperText, float height, out RectTransform progressFill, out TMP_Text progressText)
    {
        RectTransform card = CreateUiRect("ConnectionCard", parent);
        AddPreferredHeight(card, height);
        MPImageBasic cardBg = AddRoundedRectImage(card.gameObject, Color.white, 8f, false);
        cardBg.OutlineWidth = 1f;
        cardBg.OutlineColor = ConnectedBorderColor;
        ConfigureVerticalLayout(card, 24f, 24, 24, 24, 24, true);

        RectTransform text = CreateUiRect("Text", card);
        // The 200 threshold picks one of two text sizes: tall cards get 26 + 8 + 70 = 104, short
        // ones get 26 + 8 + 24 = 58. The body's height on the line below must use the same
        // threshold.
        AddPreferredHeight(text, height >= 200f ? 104f : 58f);
        ConfigureVerticalLayout(text, 8f, 0, 0, 0, 0, true);

        TextMeshProUGUI header = CreateTmpText("Text Header", text, titleText, 18f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        header.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(header.rectTransform, 26f);

        TextMeshProUGUI body = CreateTmpText("Text Body", text, bodyText, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.richText = true;
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, height >= 200f ? 70f : 24f);

        BuildManualLoadingBarWithHelper(card, helperText, out progressFill, out progressText);
        // Starts the bar at 30% with the label unchanged. If the track has not been given a width
        // yet (1 or less), SetManualProgress falls back to 295, so the fill becomes 295 × 0.3 =
        // 88.5.
        SetManualProgress(progressFill, progressText, 0.3f, helperText);
    }

    /// <summary>
    /// A firmware-updating card with a looping bar. Its "30%" label is plain text and does not
    /// follow the fill.
    /// </summary>
    private void BuildUpdatingCard(Transform parent)
    {
        RectTransform card = CreateUiRect("Card Updating Firmware", parent);
        AddPreferredHeight(card, 234f);
        MPImageBasic cardBg = AddRoundedRectImage(card.gameObject, Color.white, 8f, false);
        cardBg.OutlineWidth = 1f;
        cardBg.OutlineColor = ConnectedBorderColor;
        ConfigureVerticalLayout(card, 24f, 24, 24, 24, 24, true);

        RectTransform text = CreateUiRect("Text", card);
        // 26 header + 8 spacing + 80 body = 114.
        AddPreferredHeight(text, 114f);
        ConfigureVerticalLayout(text, 8f, 0, 0, 0, 0, true);

        TextMeshProUGUI header = CreateTmpText("Text Header", text, "Updating...", 18f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        AddPreferredHeight(header.rectTransform, 26f);
        // Rich text is enabled below so the <b> around "DO NOT" renders as bold.
        TextMeshProUGUI body = CreateTmpText("Text Body", text, "<b>DO NOT</b> turn off your Omara.\n\nNo, seriously.", 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.richText = true;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, 80f);

        BuildLoadingBarWithHelper(card, 199f, "30%");
    }

    /// <summary>
    /// Adds a full-size image with raycasting on, so taps on anything under it are blocked while a
    /// dialog is open.
    /// </summary>
    private void AddOnboardingScrim(Transform root)
    {
        RectTransform scrim = CreateUiRect("Scrim", root);
        StretchToFill(scrim);
        Image scrimImage = scrim.gameObject.AddComponent<Image>();
        scrimImage.color = NotificationScrimColor;
        scrimImage.raycastTarget = true;
    }

    /// <summary>
    /// Adds the scrim first, then the dialog, so the dialog is the later sibling and draws above
    /// the scrim. Each call adds another scrim, so one root should get one dialog. Height check: 71
    /// text + 24 spacing + 52 button row + 24 + 24 padding = 195.
    /// </summary>
    private RectTransform CreateOnboardingDialog(Transform root, string name)
    {
        AddOnboardingScrim(root);

        RectTransform dialog = CreateUiRect(name, root);
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        dialog.sizeDelta = new Vector2(343f, 195f);
        dialog.anchoredPosition = Vector2.zero;
        AddRoundedRectImage(dialog.gameObject, Color.white, 8f, true);
        ConfigureVerticalLayout(dialog, 24f, 16, 16, 24, 24, true);
        return dialog;
    }

    /// <summary>
    /// The 71 block holds a 24 header, 8 spacing and a 39 body: 24 + 8 + 39 = 71.
    /// </summary>
    private void BuildDialogText(Transform parent, string titleText, string bodyText)
    {
        RectTransform top = CreateUiRect("Top Content", parent);
        AddPreferredHeight(top, 71f);
        ConfigureVerticalLayout(top, 8f, 0, 0, 0, 0, true);

        TextMeshProUGUI header = CreateTmpText("Text Header", top, titleText, 18f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        header.alignment = TextAlignmentOptions.Center;
        AddPreferredHeight(header.rectTransform, 24f);

        TextMeshProUGUI body = CreateTmpText("Text Body", top, bodyText, 14f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.alignment = TextAlignmentOptions.Center;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, 39f);
    }

    /// <summary>
    /// A 52-high horizontal row with 8 between buttons. The caller fills it with its own buttons.
    /// </summary>
    private RectTransform CreateDialogButtonRow(Transform parent)
    {
        RectTransform actions = CreateUiRect("Button Group", parent);
        AddPreferredHeight(actions, 52f);
        ConfigureHorizontalLayout(actions, 8f, 0, 0, 0, 0);
        return actions;
    }

    /// <summary>
    /// Builds a 12-high track with a fill fixed to the left edge that stretches to the track's full
    /// height. Only sizeDelta.x sets the fill's width.
    /// </summary>
    private void BuildLoadingBar(Transform parent, float fillWidth)
    {
        RectTransform track = CreateUiRect("Loading Bar", parent);
        AddPreferredHeight(track, 12f);
        AddRoundedRectImage(track.gameObject, UpdateProgressTrackColor, 6f, false);

        RectTransform fill = CreateUiRect("Loading Fill", track);
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        // The fill starts 68 in from the track's left edge rather than at zero.
        fill.anchoredPosition = new Vector2(68f, 0f);
        fill.sizeDelta = new Vector2(fillWidth, 0f);
        AddRoundedRectImage(fill.gameObject, ConnectedSuccessFillColor, 6f, false);

        // The component goes on the track, not on the fill.
        AttachLoopingProgressBar(track);
    }

    /// <summary>
    /// Same track and fill as BuildLoadingBar, wrapped in a vertical block with a right-aligned
    /// label under the bar.
    /// </summary>
    private void BuildLoadingBarWithHelper(Transform parent, float fillWidth, string helperText)
    {
        RectTransform bar = CreateUiRect("Loading Bar", parent);
        AddPreferredHeight(bar, MobileTopNavigationNotificationButtonSize);
        ConfigureVerticalLayout(bar, 8f, 0, 0, 0, 0, true);

        RectTransform track = CreateUiRect("Progress Bar", bar);
        AddPreferredHeight(track, 12f);
        AddRoundedRectImage(track.gameObject, UpdateProgressTrackColor, 6f, false);

        RectTransform fill = CreateUiRect("Loading Fill", track);
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = new Vector2(68f, 0f);
        fill.sizeDelta = new Vector2(fillWidth, 0f);
        AddRoundedRectImage(fill.gameObject, ConnectedSuccessFillColor, 6f, false);
        AttachLoopingProgressBar(track);

        TextMeshProUGUI helper = CreateTmpText("Text Progress", bar, helperText, 14f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        helper.alignment = TextAlignmentOptions.Right;
        AddPreferredHeight(helper.rectTransform, MobileTopNavigationNotificationIconSize);
    }

    /// <summary>
    /// The manual bar's fill starts at zero width and zero offset, so its visible width comes only
    /// from later SetManualProgress calls.
    /// </summary>
    private void BuildManualLoadingBarWithHelper(Transform parent, string helperText, out RectTransform fill, out TMP_Text helper)
    {
        RectTransform bar = CreateUiRect("Loading Bar", parent);
        AddPreferredHeight(bar, MobileTopNavigationNotificationButtonSize);
        ConfigureVerticalLayout(bar, 8f, 0, 0, 0, 0, true);

        RectTransform track = CreateUiRect("Progress Bar", bar);
        AddPreferredHeight(track, 12f);
        AddRoundedRectImage(track.gameObject, UpdateProgressTrackColor, 6f, false);

        // Assigned straight into the out parameter, so the caller gets the same RectTransform that
        // SetManualProgress will resize.
        fill = CreateUiRect("Loading Fill", track);
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        fill.sizeDelta = new Vector2(0f, 0f);
        AddRoundedRectImage(fill.gameObject, ConnectedSuccessFillColor, 6f, false);

        helper = CreateTmpText("Text Progress", bar, helperText, 14f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        helper.alignment = TextAlignmentOptions.Right;
        AddPreferredHeight(helper.rectTransform, MobileTopNavigationNotificationIconSize);
    }

    /// <summary>
    /// Sets the fill width to a share of the track width and replaces the label text. Either
    /// reference may be null; a null one is skipped.
    /// </summary>
    private static void SetManualProgress(RectTransform fill, TMP_Text helper, float normalized, string helperText)
    {
        // Out-of-range input is clamped: for example, 1.4 gives 1 and -0.2 gives 0, so the fill
        // never overflows the track or goes negative.
        float clamped = Mathf.Clamp01(normalized);
        if (fill != null)
        {
            // Used when the fill has no RectTransform parent, or the parent's width is still 1 or
            // less. For example, a track 320 wide at 0.5 gives a fill 160 wide, while an unsized
            // track at 0.5 gives 147.5.
            float trackWidth = 295f;
            RectTransform track = fill.parent as RectTransform;
            if (track != null && track.rect.width > 1f)
            {
                trackWidth = track.rect.width;
            }
            // The left-edge pivot and anchors make the fill grow rightward from the track's start.
            fill.sizeDelta = new Vector2(trackWidth * clamped, 0f);
        }

        if (helper != null)
        {
            helper.text = helperText;
        }
    }

    /// <summary>
    /// Checks for an existing LoopingProgressBar first, so calling this twice on one track keeps a
    /// single component and only resets its speed.
    /// </summary>
    private static void AttachLoopingProgressBar(RectTransform progressBar)
    {
        if (progressBar == null)
        {
            return;
        }

        LoopingProgressBar loop = progressBar.GetComponent<LoopingProgressBar>();
        if (loop == null)
        {
            loop = progressBar.gameObject.AddComponent<LoopingProgressBar>();
        }
        // The speed value is taken from the CalibrationIntensityImageHeight constant.
        loop.SetSpeed(CalibrationIntensityImageHeight);
    }

    /// <summary>
    /// A 373-high speech bubble with a bold header and a long body. Rich text is enabled so the
    /// &lt;u&gt; underline tag renders.
    /// </summary>
    private void BuildAlmostThereSpeechBubble(Transform parent)
    {
        RectTransform bubble = CreateUiRect("Speech Bubble", parent);
        AddPreferredHeight(bubble, 373f);
        AddRoundedRectImage(bubble.gameObject, ConnectedInnerCardColor, 8f, false);
        ConfigureVerticalLayout(bubble, 14f, 24, 24, 16, 16, true);

        TextMeshProUGUI header = CreateTmpText("Text Header Oliver", bubble, "Hey there, I'm OliVR.", 18f, ConnectedTextSecondaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        header.alignment = TextAlignmentOptions.TopLeft;
        header.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(header.rectTransform, 24f);

        TextMeshProUGUI body = CreateTmpText("Text Body Oliver", bubble, "Welcome to the fascinating world of scent-enhanced gaming. I'll be your guide.\n\nIf you're into it, there's some <u>fascinating science</u> behind the impact of scents on otherwise visual experience.\n\nIf this is your first time with an Omara device, we recommend you learn how to calibrate it properly. Otherwise, just plunge ahead!", 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        body.alignment = TextAlignmentOptions.TopLeft;
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        body.richText = true;
        AddPreferredHeight(body.rectTransform, 304f);
    }

    /// <summary>
    /// Builds a row holding a 67-wide figure image pinned to the row's left edge.
    /// </summary>
    private void BuildOliverFigure(Transform parent)
    {
        RectTransform figureRow = CreateUiRect("img - Oliver Figure", parent);
        AddPreferredHeight(figureRow, MobileTopNavigationNotificationButtonSize);

        RectTransform image = CreateUiRect("img - Oliver", figureRow);
        image.anchorMin = new Vector2(0f, 0.5f);
        image.anchorMax = new Vector2(0f, 0.5f);
        image.pivot = new Vector2(0.5f, 0.5f);
        image.sizeDelta = new Vector2(67f, MobileTopNavigationNotificationButtonSize);
        // With a centred pivot on a left anchor, an x of 33.5 (half of 67) lines the image's left
        // side up with the row's left edge.
        image.anchoredPosition = new Vector2(33.5f, 0f);

        Image graphic = image.gameObject.AddComponent<Image>();
        graphic.sprite = ResolveOliverSprite();
        // A null sprite still draws as a solid rectangle, so the success fill color stands in as a
        // visible block; a real sprite gets a white tint to show its own colors.
        graphic.color = graphic.sprite != null ? Color.white : ConnectedSuccessFillColor;
        graphic.preserveAspect = true;
        graphic.raycastTarget = false;
    }

    /// <summary>
    /// A small inner-colored card holding one bold tip line with 16 padding.
    /// </summary>
    private void BuildAllDoneTipCard(Transform parent)
    {
        RectTransform card = CreateUiRect("Tip Text Box", parent);
        AddPreferredHeight(card, 104f);
        AddRoundedRectImage(card.gameObject, ConnectedInnerCardColor, 4f, false);
        ConfigureVerticalLayout(card, 8f, 16, 16, 16, 16, true);

        TextMeshProUGUI tip = CreateTmpText("Text Body Tip", card, "Tip: Omara Scent Studio is the place to be if you need to troubleshoot or look into your device.", 16f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        tip.richText = true;
        tip.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(tip.rectTransform, CalibrationTopNavigationHeight);
    }

    /// <summary>
    /// A 280-high panel with a 120 circle centred in it and a check icon centred inside the circle.
    /// </summary>
    private void BuildAllDoneCheckVisual(Transform parent)
    {
        RectTransform visual = CreateUiRect("Visual All Done", parent);
        AddPreferredHeight(visual, 280f);
        AddRoundedRectImage(visual.gameObject, ConnectedInnerCardColor, 4f, false);

        RectTransform circle = CreateUiRect("Check Circle", visual);
        circle.anchorMin = new Vector2(0.5f, 0.5f);
        circle.anchorMax = new Vector2(0.5f, 0.5f);
        circle.pivot = new Vector2(0.5f, 0.5f);
        circle.sizeDelta = new Vector2(120f, 120f);
        circle.anchoredPosition = Vector2.zero;
        AddCircleImage(circle.gameObject, AllDoneCircleColor, false);

        // The icon is a child of the circle, so its centre anchors place it in the middle of the
        // circle, not the panel.
        RectTransform check = CreateUiRect("Icon check_circle_filled", circle);
        check.anchorMin = new Vector2(0.5f, 0.5f);
        check.anchorMax = new Vector2(0.5f, 0.5f);
        check.pivot = new Vector2(0.5f, 0.5f);
        check.sizeDelta = new Vector2(OnboardingWelcomeParagraphHeight, OnboardingWelcomeParagraphHeight);
        check.anchoredPosition = Vector2.zero;
        Image checkGraphic = check.gameObject.AddComponent<Image>();
        checkGraphic.sprite = ResolveConnectedCheckSprite();
        checkGraphic.color = AllDoneCheckColor;
        checkGraphic.preserveAspect = true;
        checkGraphic.raycastTarget = false;
    }

    /// <summary>
    /// Same bar as the firmware page but with a 215 fill, a fixed value that marks this step's
    /// place in the onboarding.
    /// </summary>
    private void BuildConnectedProgressBar(Transform parent)
    {
        BuildOnboardingProgressBar(parent, 215f, ConnectedProgressFillColor);
    }

    /// <summary>
    /// A 6-high static progress bar. Its fill width is a fixed amount set by the caller, and the
    /// bar has no animation component.
    /// </summary>
    private void BuildOnboardingProgressBar(Transform parent, float fillWidth, Color fillColor)
    {
        RectTransform track = CreateUiRect("Onboarding Progress Bar", parent);
        AddPreferredHeight(track, 6f);
        AddRoundedRectImage(track.gameObject, ConnectedProgressTrackColor, 3f, false).color = ConnectedProgressTrackColor;

        // As in the loading bars, the left anchors and pivot make fillWidth the fill's exact width
        // from the left edge.
        RectTransform fill = CreateUiRect("Progress Fill", track);
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        fill.sizeDelta = new Vector2(fillWidth, 0f);
        AddRoundedRectImage(fill.gameObject, fillColor, 3f, false);
    }

    /// <summary>
    /// A horizontal card with the text column on the left and a 32×32 check icon on the right.
    /// </summary>
    private void BuildConnectedCard(Transform parent)
    {
        RectTransform card = CreateUiRect("Card Omara Connected", parent);
        AddPreferredHeight(card, 126f);
        MPImageBasic cardBg = AddRoundedRectImage(card.gameObject, ConnectedCardColor, 8f, false);
        cardBg.OutlineWidth = 1f;
        cardBg.OutlineColor = ConnectedBorderColor;
        ConfigureHorizontalLayout(card, 24f, 24, 24, 24, 24);

        RectTransform text = CreateUiRect("Text", card);
        ConfigureVerticalLayout(text, 8f, 0, 0, 0, 0, true);
        LayoutElement textLayout = text.gameObject.AddComponent<LayoutElement>();
        // A flexible width of 1 makes the text column take all leftover width, which pushes the
        // icon to the card's right end.
        textLayout.flexibleWidth = 1f;

        TextMeshProUGUI header = CreateTmpText("Text Header", text, "Omara connected!", 18f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Regular);
        AddPreferredHeight(header.rectTransform, 26f);
        TextMeshProUGUI body = CreateTmpText("Text Body", text, "Say hello to your new companion!", 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        // Normal wrapping lets a long message break onto more lines instead of running off the
        // card.
        body.textWrappingMode = TextWrappingModes.Normal;
        AddPreferredHeight(body.rectTransform, OnboardingWelcomeParagraphHeight);

        RectTransform check = CreateUiRect("Icon check_circle_filled", card);
        AddPreferredSize(check, 32f, 32f);
        Image checkGraphic = check.gameObject.AddComponent<Image>();
        checkGraphic.color = ConnectedSuccessColor;
        checkGraphic.raycastTarget = false;
        checkGraphic.sprite = ResolveConnectedCheckSprite();
        checkGraphic.preserveAspect = true;
    }

    /// <summary>
    /// A 252-high panel with a backdrop and a centred 210×116 device image. The backdrop is built
    /// first so the device draws above it.
    /// </summary>
    private void BuildConnectedDeviceImage(Transform parent)
    {
        RectTransform image = CreateUiRect("Image", parent);
        AddPreferredHeight(image, 252f);
        AddRoundedRectImage(image.gameObject, ConnectedInnerCardColor, 8f, false);
        BuildDeviceBackdrop(image);

        RectTransform device = CreateUiRect("img - Visual Device Connected", image);
        device.anchorMin = new Vector2(0.5f, 0.5f);
        device.anchorMax = new Vector2(0.5f, 0.5f);
        device.pivot = new Vector2(0.5f, 0.5f);
        device.sizeDelta = new Vector2(210f, 116f);
        device.anchoredPosition = Vector2.zero;

        Image deviceImage = device.gameObject.AddComponent<Image>();
        deviceImage.sprite = ResolveClosedDeviceSprite();
        // When no device sprite is found, a fixed light grey fills the image area so the layout
        // still shows a placeholder.
        deviceImage.color = deviceImage.sprite != null ? Color.white : (Color)new Color32(210, 214, 228, 255);
        deviceImage.preserveAspect = true;
        deviceImage.raycastTarget = false;
    }
}
