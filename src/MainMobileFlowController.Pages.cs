/*
 * Builds the mobile onboarding flow page by page in code under this object, keeping at most one
 * page on screen through ShowPage. The pages run welcome, assembly guide, app permissions, the
 * app's device search, connected, notifications, firmware check, almost there and all done, with
 * each page's buttons building the next. The firmware check subscribes to MCUBootDFU's static
 * events and removes them on finish, failure or destroy. Reaching the end sets a PlayerPrefs flag
 * that keeps the flow hidden on later starts.
 */
using System.Collections.Generic;
using MPUIKIT;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Fields, constants, slide data, UI helpers and the page sequence of the mobile onboarding flow.
/// The layout is built for a 375-unit wide screen: 16-unit margins leave 343 for content.
/// </summary>
public partial class MainMobileFlowController : MonoBehaviour
{
    private const string AssemblyGuideResourcePrefix = "MobileAssemblyGuide/";
    private const string AssemblyGuideVideoResourcePrefix = "MobileAssemblyGuideVideos/";
    /// <summary>
    /// Sprite paths are built from this prefix for Resources.Load, for example
    /// MobileOnboarding/oliver in ResolveOliverSprite.
    /// </summary>
    private const string OnboardingSpriteResourcePrefix = "MobileOnboarding/";
    private const string PermissionsAllowButtonName = "PermissionsAllowButton";
    private const string PermissionsDontAllowButtonName = "PermissionsDontAllowButton";
    private const string NotificationAllowButtonName = "NotificationAllowButton";
    private const string NotificationDontAllowButtonName = "NotificationDontAllowButton";
    /// <summary>
    /// Stored as 1 only when the all-done button is pressed; leaving earlier starts the flow again
    /// from the welcome page next time.
    /// </summary>
    private const string OnboardingSeenKey = "HasSeenOnboarding";

    private const float AssemblyGuideSwipeThresholdPixels = 64f;
    private const float AssemblyGuideHeaderHeight = 84f;
    private const float AssemblyGuideFinalHeaderHeight = 108f;
    /// <summary>
    /// 343 is the 375-unit layout width less two 16-unit margins, so guide media spans the content
    /// column; 240 is also the media card's preferred height.
    /// </summary>
    private const float AssemblyGuideMediaWidth = 343f;
    private const float AssemblyGuideMediaHeight = 240f;
    private const float AssemblyGuideFlickSpeedPixelsPerSecond = 400f;
    private const float CalibrationIntensityImageHeight = 100f;
    private const float SwipeTipShadowRed = 0.2f;
    private const float CalibrationTopNavigationHeight = 72f;
    private const float SwipeTipTailRotationDegrees = 45f;
    /// <summary>
    /// Also used as the assembly guide title's font size, 24.
    /// </summary>
    private const float MobileTopNavigationNotificationIconSize = 24f;
    private const float MobileTopNavigationNotificationButtonSize = 44f;
    private const float OnboardingWelcomeParagraphHeight = 48f;
    private const float OnboardingWelcomeTitleHeight = 32f;
    private const float OnboardingWelcomeEmphasisFontSize = 18f;
    private const float OnboardingWelcomeEmphasisLineSpacing = 13f;

    /// <summary>
    /// Color32 values convert implicitly to Color, each byte divided by 255, so 28 becomes about
    /// 0.11.
    /// </summary>
    private static readonly Color ConnectedTextPrimaryColor = new Color32(28, 27, 31, 255);
    private static readonly Color ConnectedTextSecondaryColor = new Color32(73, 69, 79, 255);
    private static readonly Color ConnectedBorderColor = new Color32(221, 220, 228, 255);
    private static readonly Color ConnectedCardColor = new Color32(240, 250, 244, 255);
    private static readonly Color ConnectedInnerCardColor = new Color32(243, 242, 248, 255);
    private static readonly Color ConnectedProgressFillColor = new Color32(190, 174, 235, 255);
    private static readonly Color ConnectedProgressTrackColor = new Color32(233, 228, 246, 255);
    private static readonly Color ConnectedSuccessColor = new Color32(46, 160, 90, 255);
    private static readonly Color ConnectedSuccessFillColor = new Color32(76, 175, 110, 255);
    private static readonly Color PermissionAccentColor = new Color32(103, 80, 164, 255);
    private static readonly Color AndroidPromptTextColor = new Color32(28, 27, 31, 255);
    private static readonly Color AndroidPromptActionColor = new Color32(103, 80, 164, 255);
    private static readonly Color DeviceBackdropNeutralColor = new Color32(226, 224, 236, 255);
    private static readonly Color DeviceBackdropPurpleColor = new Color32(190, 174, 235, 255);
    private static readonly Color ErrorCardColor = new Color32(253, 236, 236, 255);
    private static readonly Color ErrorBorderColor = new Color32(240, 180, 180, 255);
    private static readonly Color ErrorTextColor = new Color32(179, 38, 30, 255);
    private static readonly Color UpdateProgressTrackColor = new Color32(232, 232, 238, 255);
    private static readonly Color NotificationScrimColor = new Color(0f, 0f, 0f, 0.32f);
    private static readonly Color AllDoneCircleColor = new Color32(220, 242, 228, 255);
    private static readonly Color AllDoneCheckColor = new Color32(46, 160, 90, 255);

    /// <summary>
    /// Shown as a numbered list, "1. Open the lid." and so on, by BuildAssemblyGuideList.
    /// </summary>
    private static readonly string[] AssemblyGuideOrderedSteps =
    {
        "Open the lid.",
        "Slide the scent cassette in, label facing up.",
        "Push it down until it sits flat."
    };

    /// <summary>
    /// Shown as a bulleted list.
    /// </summary>
    private static readonly string[] AssemblyGuideRecommendations =
    {
        "Place it on a flat, steady surface near you.",
        "Keep the vents free.",
        "Keep it away from heat and direct sunlight."
    };

    /// <summary>
    /// dotIndex groups slides under pagination dots: inserting the cassette and closing the lid
    /// share dot 2, so six slides show five dots. Slides with no body text use the list layouts,
    /// and the lid slide reuses the cassette video. The final slide is made directly, with its own
    /// title, no media fields set and no swipe tip.
    /// </summary>
    private static readonly MobileAssemblyGuideSlide[] AssemblyGuideSlides =
    {
        GuideSlide("Unbox your Quarira", "Take the device, the scent cassette and the charging cable out of the box.", "unbox", "unbox", MobileAssemblyGuideBodyLayout.StandardText, 48f, 0, true),
        GuideSlide("Charge it", "Plug in the cable and let your Quarira charge before first use.", "charge", "charge", MobileAssemblyGuideBodyLayout.StandardText, 48f, 1, false),
        GuideSlide("Insert the scent cassette", null, "cassette", "cassette", MobileAssemblyGuideBodyLayout.OrderedList, 96f, 2, false),
        GuideSlide("Close the lid", "Press the lid down until it clicks.", "lid", "cassette", MobileAssemblyGuideBodyLayout.StandardText, 48f, 2, false),
        GuideSlide("Find a good spot", null, "placement", null, MobileAssemblyGuideBodyLayout.RecommendationList, 96f, 3, false),
        new MobileAssemblyGuideSlide
        {
            title = "You're all set!",
            subtitle = "Your Quarira is assembled. Next, let's connect it to this phone.",
            body = "Keep the device switched on and close to your phone.",
            bodyHeight = 48f,
            dotIndex = 4
        }
    };

    /// <summary>
    /// The one page on screen, or null after ShowPage(null); ShowPage destroys it when the next
    /// page arrives.
    /// </summary>
    private RectTransform currentPage;

    private RectTransform assemblyGuidePage;
    private RectTransform assemblyGuideHeaderRect;
    private RectTransform assemblyGuideMediaCardRect;
    private RectTransform assemblyGuideMediaImageRect;
    private RectTransform assemblyGuideOrderedBodyRoot;
    private RectTransform assemblyGuideRecommendationsBodyRoot;
    private RectTransform assemblyGuideSwipeTipRect;
    private TextMeshProUGUI assemblyGuideTitleText;
    private TextMeshProUGUI assemblyGuideSubtitleText;
    private TextMeshProUGUI assemblyGuideBodyText;
    private Image assemblyGuideMediaImage;
    private Button assemblyGuideContinueBtn;
    private AssemblyGuideVideoPlayer assemblyGuideVideoPlayer;
    private MobileSwipeGestureController assemblyGuideSwipeController;
    /// <summary>
    /// Index into AssemblyGuideSlides, reset to 0 each time the guide page is built.
    /// </summary>
    private int assemblyGuideSlideIndex;
    private Coroutine assemblyGuideVideoPreloadRoutine;
    private readonly Dictionary<string, VideoClip> assemblyGuideVideoCache = new Dictionary<string, VideoClip>();
    private readonly Dictionary<string, Sprite> assemblyGuideSpriteCache = new Dictionary<string, Sprite>();
    private readonly List<RectTransform> assemblyGuideDotRects = new List<RectTransform>();
    private readonly List<Image> assemblyGuideDotImages = new List<Image>();

    private Button permissionsAllowBtn;
    private Button permissionsDontAllowBtn;
    private Button notificationAllowBtn;
    private Button notificationDontAllowBtn;

    /// <summary>The firmware image the app offers the device; null when it has none.</summary>
    [SerializeField] private byte[] firmwareImage;
    /// <summary>
    /// The firmware page's Main Content/Content; its first child is the status card that
    /// ReplaceFirmwareCard swaps.
    /// </summary>
    private Transform firmwareContent;
    /// <summary>
    /// Null until the first progress event builds the updating card; HandleFirmwareFinished uses it
    /// to choose between the Done label and the up-to-date header.
    /// </summary>
    private TMP_Text firmwareProgressText;

    /// <summary>
    /// Start runs once per component, so the flag is read only when this object first starts.
    /// </summary>
    private void Start()
    {
        // As with the intro: shown on every start until the user has once reached its end.
        if (PlayerPrefs.GetInt(OnboardingSeenKey, 0) == 1)
        {
            gameObject.SetActive(false);
            return;
        }

        ShowWelcomePage();
    }

    private void OnDestroy()
    {
        // Removing handlers that were never added is harmless, so this runs whether or not the
        // firmware check happened; it keeps MCUBootDFU's static events from reaching a destroyed
        // controller.
        StopFirmwareUpdateEvents();
    }

    /// <summary>Replaces the page on screen; the previous page and its dialogs are destroyed.</summary>
    private void ShowPage(RectTransform page)
    {
        // ShowPage(null) only destroys the current page and leaves none.
        if (currentPage != null)
        {
            DestroyUnityObject(currentPage.gameObject);
        }

        currentPage = page;
    }

    private void ShowWelcomePage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page Welcome", transform);
        // 58 units are kept at the top for navigation and 112 at the bottom for the primary button
        // area.
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        BuildWelcomeOnboardingTextBlock(content);
        CreateOnboardingPrimaryButton(page, "WelcomeContinueButton", "Help me assemble").onClick.AddListener(ShowAssemblyGuidePage);
        ShowPage(page);
    }

    private void ShowAssemblyGuidePage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page Assembly Guide", transform);
        ShowPage(page);
        assemblyGuidePage = page;
        // Added before anything else on the page, so it sits behind all later siblings in draw and
        // hit order.
        AddAssemblyGuideSwipeSurface(page);

        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 24f, 0, 0, 0, 0, true);

        assemblyGuideHeaderRect = CreateUiRect("Header", content);
        assemblyGuideTitleText = CreateTmpText("Text Header", assemblyGuideHeaderRect, string.Empty, MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        AnchorTopStretch(assemblyGuideTitleText.rectTransform);
        // With the top-stretch anchor and top pivot, an offsetMin y of -37 and an offsetMax of
        // zero make the title 37 units tall, flush with the header's top.
        assemblyGuideTitleText.rectTransform.offsetMin = new Vector2(0f, -37f);
        assemblyGuideTitleText.rectTransform.offsetMax = Vector2.zero;
        assemblyGuideSubtitleText = CreateTmpText("Text Subtitle", assemblyGuideHeaderRect, string.Empty, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        AnchorTopStretch(assemblyGuideSubtitleText.rectTransform);

        assemblyGuideMediaCardRect = CreateUiRect("Media Card", content);
        // The card's height comes from the vertical layout's preferred height, 240.
        AddPreferredHeight(assemblyGuideMediaCardRect, AssemblyGuideMediaHeight);
        AddRoundedRectImage(assemblyGuideMediaCardRect.gameObject, ConnectedInnerCardColor, 8f, false);
        // Media is sized to cover the card, so the card clips what overflows.
        assemblyGuideMediaCardRect.gameObject.AddComponent<RectMask2D>();
        assemblyGuideMediaImageRect = CreateUiRect("Media", assemblyGuideMediaCardRect);
        // Centred at 343 by 240, the media fills the card's full height and the width of the
        // content column.
        CenterIn(assemblyGuideMediaImageRect, new Vector2(AssemblyGuideMediaWidth, AssemblyGuideMediaHeight));
        assemblyGuideMediaImage = assemblyGuideMediaImageRect.gameObject.AddComponent<Image>();
        assemblyGuideMediaImage.raycastTarget = false;
        RectTransform videoRect = CreateUiRect("Video", assemblyGuideMediaImageRect);
        StretchToFill(videoRect);
        RawImage videoImage = videoRect.gameObject.AddComponent<RawImage>();
        videoImage.raycastTarget = false;
        // Kept off until AssemblyGuideVideoPlayer enables it; with no image passed to Configure,
        // the player uses this RawImage on its own object.
        videoImage.enabled = false;
        assemblyGuideVideoPlayer = videoRect.gameObject.AddComponent<AssemblyGuideVideoPlayer>();

        assemblyGuideBodyText = CreateTmpText("Text Body", content, string.Empty, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        assemblyGuideOrderedBodyRoot = BuildAssemblyGuideList(content, "Ordered Body", AssemblyGuideOrderedSteps, true);
        // Both list bodies are built once up front, next to the plain text body.
        assemblyGuideRecommendationsBodyRoot = BuildAssemblyGuideList(content, "Recommendations Body", AssemblyGuideRecommendations, false);

        RectTransform dotRow = CreateUiRect("Pagination Dots", content);
        AddPreferredHeight(dotRow, 12f);
        ConfigureHorizontalLayout(dotRow, 8f, 0, 0, 0, 0);
        // Cleared so the lists hold only this page's dots.
        assemblyGuideDotRects.Clear();
        assemblyGuideDotImages.Clear();
        // The dot count is the last slide's dotIndex plus one: 4 + 1 gives 5 dots, and no slides
        // give none. This relies on the last slide having the highest index.
        int dotCount = AssemblyGuideSlides.Length > 0 ? AssemblyGuideSlides[AssemblyGuideSlides.Length - 1].dotIndex + 1 : 0;
        for (int i = 0; i < dotCount; i++)
        {
            RectTransform dot = CreateUiRect("Dot " + (i + 1), dotRow);
            assemblyGuideDotRects.Add(dot);
            assemblyGuideDotImages.Add(AddCircleImage(dot.gameObject, ConnectedProgressFillColor, false));
        }

        BuildAssemblyGuideSwipeTip(page);
        assemblyGuideContinueBtn = CreateOnboardingPrimaryButton(page, "AssemblyGuideContinueButton", "Continue");
        assemblyGuideContinueBtn.onClick.AddListener(LeaveAssemblyGuide);

        assemblyGuideSlideIndex = 0;
        RefreshAssemblyGuideSlide();
        StartAssemblyGuideVideoPreload();
    }

    private RectTransform BuildAssemblyGuideList(Transform parent, string name, string[] items, bool numbered)
    {
        RectTransform root = CreateUiRect(name, parent);
        ConfigureVerticalLayout(root, 8f, 0, 0, 0, 0, true);
        for (int i = 0; i < items.Length; i++)
        {
            // Numbered items read like "1. Open the lid."; the others get a bullet, as in "• Keep
            // the vents free."
            string text = (numbered ? (i + 1) + ". " : "• ") + items[i];
            // Each item is its own text object under a vertical layout with 8-unit spacing.
            CreateTmpText("Text Item " + (i + 1), root, text, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        }

        return root;
    }

    private void LeaveAssemblyGuide()
    {
        // Video resources are released here because showing the next page destroys the guide page.
        ReleaseAssemblyGuideActiveVideoResources();
        ShowPermissionsPage();
    }

    private void ShowPermissionsPage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page App Permissions", transform);
        BuildPermissionsContent(page);
        CreateOnboardingPrimaryButton(page, "PermissionsContinueButton", "Continue").onClick.AddListener(() =>
        {
            AddOnboardingScrim(page);
            // BuildNearbyDevicesPrompt must set permissionsAllowBtn and permissionsDontAllowBtn,
            // which the next lines use.
            BuildNearbyDevicesPrompt(page);
            permissionsAllowBtn.onClick.AddListener(StartDeviceSearch);
            // Without the permission there is no search, so the page stays for another try.
            permissionsDontAllowBtn.onClick.AddListener(ShowPermissionsPage);
        });
        ShowPage(page);
    }

    /// <summary>The app's device search (as the settings' Connect button) takes over until a device connects.</summary>
    private void StartDeviceSearch()
    {
        // The onboarding page is removed so the search UI can be seen; no page is shown until a
        // connection is made.
        ShowPage(null);
        // Already connected: skip the search and go straight to the connected page.
        if (ConnectionManager.instance.isConnected)
        {
            ShowConnectedPage();
            return;
        }

        // Subscribed before the search is invoked, so a connection made during it still reaches
        // ShowConnectedPage.
        ConnectionManager.instance.OnBLEConnected.AddListener(ShowConnectedPage);
        AppManager.Instance.OnConnectBtnPressed.Invoke();
    }

    private void ShowConnectedPage()
    {
        // Removed so a later reconnection does not rebuild this page; this is also harmless on the
        // already-connected path, where it was never added.
        ConnectionManager.instance.OnBLEConnected.RemoveListener(ShowConnectedPage);
        RectTransform page = CreateOnboardingPageRoot("Page Connected", transform);
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        BuildConnectedProgressBar(content);
        BuildConnectedCard(content);
        BuildConnectedDeviceImage(content);
        // The lookup depends on the child names BuildConnectedCard creates; renaming them breaks
        // this with a null reference. The header reads the device name followed by " connected!".
        content.Find("Card Omara Connected/Text/Text Header").GetComponent<TMP_Text>().text = ConnectionManager.instance.GetDeviceName() + " connected!";
        CreateOnboardingPrimaryButton(page, "ConnectedContinueButton", "Continue").onClick.AddListener(ShowNotificationPage);
        ShowPage(page);
    }

    private void ShowNotificationPage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page Notifications", transform);
        BuildNotificationPermissionContent(page);
        CreateOnboardingPrimaryButton(page, "NotificationContinueButton", "Continue").onClick.AddListener(() =>
        {
            AddOnboardingScrim(page);
            BuildAndroidNotificationPrompt(page);
            // Allow and don't allow both lead to the firmware check.
            notificationAllowBtn.onClick.AddListener(ShowFirmwareCheckPage);
            notificationDontAllowBtn.onClick.AddListener(ShowFirmwareCheckPage);
        });
        ShowPage(page);
    }

    /// <summary>MCUBootDFU compares the app's image with the device's slot 0 and updates when they differ.</summary>
    private void ShowFirmwareCheckPage()
    {
        RectTransform page = CreateFirmwareCheckBasePage("Page Firmware Check", transform);
        ShowPage(page);
        // The path depends on the child names CreateFirmwareCheckBasePage creates.
        firmwareContent = page.Find("Main Content/Content");
        // Reset so a progress text from an earlier check is not reused.
        firmwareProgressText = null;
        // With no image there is nothing to compare, so the error card and its Continue button are
        // shown at once and no events are subscribed.
        if (firmwareImage == null)
        {
            HandleFirmwareFailed("This app has no firmware image to compare with the device's.");
            return;
        }

        // Handlers are attached before the coroutine starts, so no early event is missed.
        MCUBootDFU.OnDfuProgress += HandleFirmwareProgress;
        MCUBootDFU.OnDfuFinished += HandleFirmwareFinished;
        MCUBootDFU.OnDfuFailed += HandleFirmwareFailed;
        MCUBootDFU.Instance.SubscribeForFirmwareUpdate();
        // The coroutine runs on MCUBootDFU's instance, so destroying this page does not stop it.
        MCUBootDFU.Instance.StartCoroutine(MCUBootDFU.Instance.PerformDFU(firmwareImage));
    }

    private void HandleFirmwareProgress(float progress)
    {
        // The first progress event swaps the checking card for the updating card and keeps its
        // Loading Bar/Text Progress label.
        if (firmwareProgressText == null)
        {
            firmwareProgressText = ReplaceFirmwareCard(BuildUpdatingCard).Find("Loading Bar/Text Progress").GetComponent<TMP_Text>();
        }

        // Progress is a fraction: 0.374 shows as 37%.
        firmwareProgressText.text = Mathf.RoundToInt(progress * 100f) + "%";
    }

    private void HandleFirmwareFinished(bool success)
    {
        // A failure has already been shown by HandleFirmwareFailed.
        if (!success)
        {
            return;
        }

        // Unsubscribed first, so no later event changes the page once it is finished.
        StopFirmwareUpdateEvents();
        if (firmwareProgressText != null)
        {
            firmwareProgressText.text = "Done";
        }
        else
        {
            // Finished without uploading: the device already runs the app's image.
            firmwareContent.Find("Card Checking Updates/Text/Text Header").GetComponent<TMP_Text>().text = "Your firmware is up to date";
        }

        AddFirmwareContinueButton();
    }

    private void HandleFirmwareFailed(string error)
    {
        StopFirmwareUpdateEvents();
        // The error card, built with the message from MCUBootDFU, takes the place of whatever card
        // is showing.
        ReplaceFirmwareCard(parent => BuildOnboardingErrorCard(parent, "Something went wrong", error, 160f));
        // Failure does not block the flow: Continue still leads on.
        AddFirmwareContinueButton();
    }

    private void StopFirmwareUpdateEvents()
    {
        MCUBootDFU.OnDfuProgress -= HandleFirmwareProgress;
        MCUBootDFU.OnDfuFinished -= HandleFirmwareFinished;
        MCUBootDFU.OnDfuFailed -= HandleFirmwareFailed;
    }

    /// <summary>Builds a card in place of the firmware page's first card and returns it.</summary>
    private Transform ReplaceFirmwareCard(System.Action<Transform> build)
    {
        // Needs at least one card under firmwareContent; GetChild(0) throws otherwise.
        Transform previous = firmwareContent.GetChild(0);
        build(firmwareContent);
        // build appends its card as the last child, which is moved to the front before the old
        // first card is destroyed, so the new card takes the old one's place.
        Transform card = firmwareContent.GetChild(firmwareContent.childCount - 1);
        card.SetAsFirstSibling();
        DestroyUnityObject(previous.gameObject);
        return card;
    }

    private void AddFirmwareContinueButton()
    {
        // Placed on the current page, which is the firmware page while its events run.
        CreateOnboardingPrimaryButton(currentPage, "FirmwareContinueButton", "Continue").onClick.AddListener(ShowAlmostTherePage);
    }

    private void ShowAlmostTherePage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page Almost There", transform);
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 16f, 0, 0, 0, 0, true);
        BuildOliverFigure(content);
        BuildAlmostThereSpeechBubble(content);
        CreateOnboardingPrimaryButton(page, "AlmostThereContinueButton", "Continue").onClick.AddListener(ShowAllDonePage);
        ShowPage(page);
    }

    private void ShowAllDonePage()
    {
        RectTransform page = CreateOnboardingPageRoot("Page All Done", transform);
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 24f, 0, 0, 0, 0, true);
        BuildOnboardingTextBlock(content, "All done!", "Your Omara is set up and ready.", 28f, 24f);
        BuildAllDoneCheckVisual(content);
        BuildAllDoneTipCard(content);
        CreateOnboardingPrimaryButton(page, "AllDoneButton", "Let's go").onClick.AddListener(() =>
        {
            // The flag is written only here, on the last button.
            PlayerPrefs.SetInt(OnboardingSeenKey, 1);
            gameObject.SetActive(false);
        });
        ShowPage(page);
    }

    private static MobileAssemblyGuideSlide GuideSlide(string subtitle, string body, string image, string video, MobileAssemblyGuideBodyLayout layout, float bodyHeight, int dotIndex, bool swipeTip)
    {
        // Every slide made here has the title Assembly guide and visible media sized 343 by 240
        // with no offset.
        return new MobileAssemblyGuideSlide
        {
            title = "Assembly guide",
            subtitle = subtitle,
            body = body,
            mediaVisible = true,
            imageResource = image,
            videoResource = video,
            imageSize = new Vector2(AssemblyGuideMediaWidth, AssemblyGuideMediaHeight),
            imageOffset = Vector2.zero,
            bodyLayout = layout,
            bodyHeight = bodyHeight,
            showSwipeTip = swipeTip,
            dotIndex = dotIndex
        };
    }

    private static RectTransform CreateUiRect(string name, Transform parent)
    {
        // Each UI object is created with a RectTransform from the start.
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // worldPositionStays false keeps the new rect's local values instead of shifting it to
        // hold its world position.
        rect.SetParent(parent, false);
        return rect;
    }

    private static void StretchToFill(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Width follows the parent; height comes from sizeDelta or offsets, measured down from the top
    /// because the pivot is on the top edge.
    /// </summary>
    private static void AnchorTopStretch(RectTransform rect)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1f);
    }

    private static void CenterIn(RectTransform rect, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
    }

    private static void PositionTopCenter(RectTransform rect, float width, float height, float top)
    {
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        // The rect hangs from the parent's top centre; a top of 20 gives an anchoredPosition y of
        // -20.
        rect.anchoredPosition = new Vector2(0f, -top);
    }

    private static TextMeshProUGUI CreateTmpText(string name, Transform parent, string text, float fontSize, Color color, FontStyles style, MobileTypographyWeight weight)
    {
        TextMeshProUGUI label = CreateUiRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        label.color = color;
        label.fontStyle = style;
        // Only Medium maps to FontWeight.Medium; every other weight is drawn Regular.
        label.fontWeight = weight == MobileTypographyWeight.Medium ? FontWeight.Medium : FontWeight.Regular;
        // Text never takes raycasts, so labels do not catch pointer events meant for controls or
        // the swipe surface.
        label.raycastTarget = false;
        return label;
    }

    private static MPImageBasic AddRoundedRectImage(GameObject target, Color color, float radius, bool raycastTarget)
    {
        MPImageBasic image = target.AddComponent<MPImageBasic>();
        image.DrawShape = DrawShape.Rectangle;
        image.RectangleCornerRadius = new Vector4(radius, radius, radius, radius);
        image.color = color;
        image.raycastTarget = raycastTarget;
        return image;
    }

    private static MPImageBasic AddCircleImage(GameObject target, Color color, bool raycastTarget)
    {
        // A circle is a zero-radius rectangle image switched to the Circle shape.
        MPImageBasic image = AddRoundedRectImage(target, color, 0f, raycastTarget);
        image.DrawShape = DrawShape.Circle;
        return image;
    }

    private static LayoutElement GetLayoutElement(RectTransform rect)
    {
        LayoutElement element = rect.GetComponent<LayoutElement>();
        // An existing LayoutElement is reused, so separate height and size calls add up on one
        // element.
        return element != null ? element : rect.gameObject.AddComponent<LayoutElement>();
    }

    private static void AddPreferredHeight(RectTransform rect, float height)
    {
        GetLayoutElement(rect).preferredHeight = height;
    }

    private static void AddPreferredSize(RectTransform rect, float width, float height)
    {
        LayoutElement element = GetLayoutElement(rect);
        element.preferredWidth = width;
        element.preferredHeight = height;
    }

    /// <summary>Children stretch to the width; with controlChildHeight they take their preferred heights.</summary>
    private static void ConfigureVerticalLayout(RectTransform rect, float spacing, int left, int right, int top, int bottom, bool controlChildHeight)
    {
        VerticalLayoutGroup layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        // RectOffset takes ints, which is why the padding parameters are ints while spacing is a
        // float.
        layout.padding = new RectOffset(left, right, top, bottom);
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = controlChildHeight;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
    }

    /// <summary>Children take their preferred (or flexible) widths, centred in the row.</summary>
    private static void ConfigureHorizontalLayout(RectTransform rect, float spacing, int left, int right, int top, int bottom)
    {
        HorizontalLayoutGroup layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(left, right, top, bottom);
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
    }

    /// <summary>A full-screen white page; null when there is no parent to put it under.</summary>
    private static RectTransform CreateOnboardingPageRoot(string pageName, Transform parent)
    {
        if (parent == null)
        {
            // A null parent yields a null page, which ShowPage treats as showing nothing.
            return null;
        }

        RectTransform page = CreateUiRect(pageName, parent);
        StretchToFill(page);
        page.gameObject.AddComponent<Image>().color = Color.white;
        return page;
    }

    /// <summary>The page body between the top navigation (top) and the bottom button area (bottom).</summary>
    private static RectTransform CreateOnboardingMainContent(Transform root, float top, float bottom)
    {
        RectTransform content = CreateUiRect("Main Content", root);
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        // On a 375-wide screen, with top 58 and bottom 112, the content is 343 wide, starting 58
        // units below the top and ending 112 above the bottom.
        content.offsetMin = new Vector2(16f, bottom);
        content.offsetMax = new Vector2(-16f, -top);
        return content;
    }

    private static void AddDiamondIcon(RectTransform rect, Color color)
    {
        RectTransform diamond = CreateUiRect("Diamond", rect);
        CenterIn(diamond, new Vector2(14f, 14f));
        // A 14-unit square rotated 45 degrees draws the diamond.
        diamond.localRotation = Quaternion.Euler(0f, 0f, 45f);
        Image image = diamond.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    private static Button CreateLabeledButton(RectTransform rect, string label, Color background, Color textColor, float radius)
    {
        Button button = rect.gameObject.AddComponent<Button>();
        // The rounded background is the button's target graphic, so state tints apply to it.
        button.targetGraphic = AddRoundedRectImage(rect.gameObject, background, radius, true);
        TextMeshProUGUI text = CreateTmpText("Text", rect, label, 16f, textColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        text.alignment = TextAlignmentOptions.Center;
        StretchToFill(text.rectTransform);
        return button;
    }

    /// <summary>The page's main action, 48 units high inside the 112-unit bottom area.</summary>
    private static Button CreateOnboardingPrimaryButton(Transform root, string name, string label)
    {
        RectTransform rect = CreateUiRect(name, root);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        // Offsets of 40 and 88 from the bottom give a 48-unit button with 16-unit side margins,
        // leaving 24 units above it within the 112-unit bottom area.
        rect.offsetMin = new Vector2(16f, 40f);
        rect.offsetMax = new Vector2(-16f, 88f);
        return CreateLabeledButton(rect, label, PermissionAccentColor, Color.white, 24f);
    }

    /// <summary>A 40-unit Material pill in a layout column; filled gives it a tonal background.</summary>
    private static Button CreateMaterialPermissionButton(RectTransform parent, string name, string label, bool filled)
    {
        RectTransform rect = CreateUiRect(name, parent);
        AddPreferredHeight(rect, 40f);
        // Filled pills use the progress track colour; others are transparent, showing only the
        // label.
        return CreateLabeledButton(rect, label, filled ? ConnectedProgressTrackColor : Color.clear, AndroidPromptActionColor, 20f);
    }

    /// <summary>A 46-unit text button across the top of parent, yOffset units down.</summary>
    private static Button CreateDialogActionButton(RectTransform parent, string name, string label, float yOffset)
    {
        RectTransform rect = CreateUiRect(name, parent);
        AnchorTopStretch(rect);
        // The height is 46; a yOffset of 50 places its top edge 50 units below the parent's top.
        rect.sizeDelta = new Vector2(0f, 46f);
        rect.anchoredPosition = new Vector2(0f, -yOffset);
        return CreateLabeledButton(rect, label, Color.clear, AndroidPromptActionColor, 0f);
    }

    private static Sprite ResolveClosedDeviceSprite()
    {
        // Resources.Load returns null when the sprite is missing, so callers get null rather than
        // an error.
        return Resources.Load<Sprite>(OnboardingSpriteResourcePrefix + "device_closed");
    }

    private static Sprite ResolveOliverSprite()
    {
        return Resources.Load<Sprite>(OnboardingSpriteResourcePrefix + "oliver");
    }

    private static Sprite ResolveConnectedCheckSprite()
    {
        return Resources.Load<Sprite>(OnboardingSpriteResourcePrefix + "check_circle_filled");
    }

    private static void DestroyUnityObject(Object target)
    {
        // Unity's null check is also true for already destroyed objects, so a second call does
        // nothing.
        if (target == null)
        {
            return;
        }

        // In play mode Destroy removes the object at the end of the frame; outside play mode,
        // where Destroy is not allowed, the object is removed at once.
        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }
}
