using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.Events;
using SELDEREX.API;
using SELDEREX.Data;
using SELDEREX.Helper;
using SELDEREXTechnology.CoreBluetooth;

namespace SELDEREX
{
    /// <summary>
    /// A negative DefaultExecutionOrder makes Unity call this component's Awake, OnEnable and
    /// Update before scripts left at the default order 0. As a result, `instance`, the added
    /// SerialManager, OdorantManager and MessageQueueManager components and the serial settings
    /// already exist when those scripts run their own Awake.
    /// </summary>
    [DefaultExecutionOrder(-1300)]
    [MovedFrom(true, "", null, null)]
    public class ConnectionManager : MonoBehaviour
    {
        /// <summary>
        /// Despite the BLE prefix, InitConnected raises OnBLEConnected for serial, native BLE and
        /// Companion sessions alike. OnBLEDisconnected comes from Disconnected or the deferred
        /// flush, and only when a session, an attempt or a notification hold existed.
        /// </summary>
        public UnityEvent OnBLEConnected = new UnityEvent();
        public UnityEvent OnBLEDisconnected = new UnityEvent();
        /// <summary>
        /// Raised from Init when the InApp style is chosen and when CoreBluetooth setup throws; for
        /// an exception the argument is "error:" followed by the exception text.
        /// </summary>
        public UnityEvent<string> OnBLEInitError = new UnityEvent<string>();
        public UnityEvent<string> OnBLECompanionPairingFailed = new UnityEvent<string>();
        /// <summary>
        /// Receives a short reason code: ConnectAttemptTimeout from the watchdog,
        /// InvalidDeviceReference, InvalidAppleDeviceReference or AppleBleManagerUnavailable from
        /// ConnectToDevice, and whatever reason is handed to FailAppleConnectionSetup.
        /// </summary>
        public UnityEvent<string> OnBLEConnectionAttemptFailed = new UnityEvent<string>();
        /// <summary>
        /// Receives the raw CoreBluetooth state string, for example "poweredOff".
        /// NotifyAppleBleAvailabilityUnavailable suppresses a repeat of the same string until BLE
        /// reports poweredOn again.
        /// </summary>
        public UnityEvent<string> OnBLEAvailabilityUnavailable = new UnityEvent<string>();
        /// <summary>
        /// Fires with the same text that is stored in LastSerialAutoConnectFailureReason. A
        /// GlobalAutoConnect attempt that falls back to BLE raises HandleBLEOnGlobalConnect instead
        /// and does not fire this.
        /// </summary>
        public UnityEvent<string> OnSerialAutoConnectFailed = new UnityEvent<string>();
        /// <summary>
        /// Cleared to empty when an attempt starts and again after a success, so a non-empty value
        /// belongs to the latest failed attempt.
        /// </summary>
        public string LastSerialAutoConnectFailureReason { get; private set; } = string.Empty;
        /// <summary>
        /// Read only in Awake; when true, the object and the components Awake adds to it persist
        /// across scene loads.
        /// </summary>
        public bool DontDestroyOnLoad = true;

        /// <summary>
        /// Sentinel below the 0-100 range that SetBatteryPercent clamps to. HasBatteryPercent can
        /// therefore test LastBatteryPercent &gt;= 0, and a real reading of 0% still counts as
        /// known.
        /// </summary>
        public const int UnknownBatteryPercent = -1;
        public const int ScentChannelCount = 16;

        /// <summary>
        /// Failure codes for LastSerialAutoConnectFailureReason. This class assigns
        /// AutoConnectFailed, AlreadyRunning, NativeUnavailable and Exception (as
        /// "SerialAutoConnectException:" plus the exception message). Any other text comes from
        /// SerialManager.LastAutoConnectFailureReason through
        /// ResolveSerialAutoConnectFailureReason.
        /// </summary>
        public const string SerialFailureAutoConnectFailed = "SerialAutoConnectFailed";
        public const string SerialFailureAlreadyRunning = "SerialAutoConnectAlreadyRunning";
        public const string SerialFailureEnumerationFailed = "SerialEnumerationFailed";
        public const string SerialFailureException = "SerialAutoConnectException";
        public const string SerialFailureHandshakeFailed = "SerialHandshakeFailed";
        public const string SerialFailureInvalidPort = "InvalidSerialPort";
        public const string SerialFailureNativeUnavailable = "NativeSerialUnavailable";
        public const string SerialFailureNoPortsFound = "NoSerialPortsFound";
        public const string SerialFailureNoSupportedAdapter = "NoSupportedSerialAdapterFound";
        public const string SerialFailurePortOpenFailed = "SerialPortOpenFailed";

        /// <summary>
        /// Changes only through SetBatteryPercent, which clamps to 0-100, and
        /// ClearBatteryPercentCache. InitConnected and Disconnected both call the latter, so each
        /// session starts at UnknownBatteryPercent.
        /// </summary>
        public int LastBatteryPercent { get; private set; } = UnknownBatteryPercent;
        /// <summary>
        /// Raised right after OnBatteryPercentChanged with the same clamped value, and only when
        /// the value differs from the previous one.
        /// </summary>
        public event Action<int> BatteryPercentChanged;
        /// <summary>
        /// Subscribers receive a clone made in RaiseRawCharacteristicNotification, so the array
        /// passed to the protocol parsers is never the one listeners can modify.
        /// </summary>
        public event Action<string, byte[]> RawCharacteristicNotificationReceived;

        public UnityEvent OnBLEInit = new UnityEvent();
        /// <summary>
        /// Fires whenever this class calls manager.StartScan. That happens in the poweredOn state
        /// callback when a scan was requested, or in EnsureAppleCoreBluetoothStarted when BLE is
        /// already enabled.
        /// </summary>
        public UnityEvent ONBLEStartScan = new UnityEvent();
        /// <summary>
        /// Raised once per device id, when AddDiscoveredDevice first inserts it; later
        /// advertisements from the same id update the stored entry without raising it again.
        /// </summary>
        public UnityEvent<CrossPlatformDevice> OnNewDeviceFound = new UnityEvent<CrossPlatformDevice>();

        /// <summary>
        /// Raised only by CompleteSerialAutoConnectAttempt, after a GlobalAutoConnect serial search
        /// fails with BLE fallback allowed. This class switches the preferred transport back to BLE
        /// at that point but starts no scan itself.
        /// </summary>
        public UnityEvent HandleBLEOnGlobalConnect = new UnityEvent();
        /// <summary>
        /// Carries CanAcceptNextOdorCommand. Most callers raise it only when that value flips, but
        /// ResumeQueueFromSubscription with ensureReady raises true every time it releases a hold.
        /// </summary>
        public UnityEvent<bool> OnDeviceReadyStateChanged = new UnityEvent<bool>();
        public UnityEvent<int> OnBatteryPercentChanged = new UnityEvent<int>();

        // Fires the moment a connection attempt is dispatched.
        // Params: (DeviceState state, BLEConnectionStyle style, string callSiteContext)
        public event Action<DeviceState, BLEConnectionStyle, string> OnConnectionAttemptStarted;

        /// <summary>
        /// Both components are added to this GameObject in Awake after the duplicate check, so a
        /// destroyed duplicate never receives them.
        /// </summary>
        public OdorantManager Odorant { get; private set; }
        public MessageQueueManager MessageQueue { get; private set; }

        public bool HasBatteryPercent => LastBatteryPercent >= 0;
        public bool IsBleConnected => isConnected && deviceState == DeviceState.BLE_STATE;
        public bool IsSerialConnected => _serialManager != null && _serialManager.IsConnected;
        public SELDEREXConnectionTransportMode ActiveTransportMode => activeTransportMode;
        /// <summary>
        /// Set in Disconnected from the consumed reason by
        /// ShouldSuppressAutoReconnectForDisconnectReason. "ManualDisconnect" or "LifecycleDisable"
        /// give true; "CoreBluetoothDisconnectCallback" or "SerialLivenessProbeExhausted" give
        /// false.
        /// </summary>
        public bool LastDisconnectSuppressesAutoReconnect { get; private set; }
        public bool IsDeviceSleeping => bIsDeviceSleeping;
        /// <summary>
        /// Captured in Disconnected before LatestErrorStatusBytes is cleared. It is true if the
        /// device was flagged as sleeping or the last error status contained SLEEP_ERROR_CODE;
        /// InitConnected resets it to false.
        /// </summary>
        public bool LastDisconnectWasDeviceSleep { get; private set; }

        /// <summary>
        /// Incremented only when InitConnected runs while isConnected is false, and moved from 0 to
        /// 1 on wrap-around, so 0 means no session has started since launch.
        /// </summary>
        public uint ConnectionSessionId { get; private set; }
        /// <summary>
        /// Needs both flags. bIsDeviceReady follows the device's ready-state notifications.
        /// bIsDeviceReadyLocal is cleared by MarkOdorCommandDispatchStarted and restored by the
        /// next 0x01 or 0x00 ready notification, so PlayOdor refuses a second command until the
        /// device answers.
        /// </summary>
        public bool CanAcceptNextOdorCommand => isConnected && bIsDeviceReady && bIsDeviceReadyLocal;
        /// <summary>
        /// Holds the reason consumed by the latest Disconnected call, for example
        /// "ExternalOrUnknown" when nothing had been queued.
        /// </summary>
        public string LastDisconnectReason { get; private set; } = string.Empty;
        /// <summary>
        /// Incremented by each RaiseErrorUpdateResponse and reset to 0 by InitConnected and
        /// Disconnected, so a consumer can tell a new error status from one it has already read in
        /// the same session.
        /// </summary>
        public int ErrorStatusVersion { get; private set; }
        public DeviceState PreferredTransport => _preferredTransport;

        /// <summary>
        /// These are public fields. Code that writes them directly bypasses
        /// OnDeviceReadyStateChanged, which is raised only from MarkOdorCommandDispatchStarted,
        /// BeginSubscriptionHold, ResumeQueueFromSubscription and OnDeviceReadyStateNotify.
        /// </summary>
        public bool bIsDeviceReady = true;
        public bool bIsDeviceReadyLocal = true;
        /// <summary>
        /// Awake seeds it from EnableSerial. ApplyPreferredTransport updates it through
        /// ResolvePreferredTransport, and it is set directly when serial or the Companion bridge
        /// connects.
        /// </summary>
        private DeviceState _preferredTransport = DeviceState.BLE_STATE;

        [Header("Companion WebSocket (Desktop)")]
        [Tooltip("When enabled on desktop, the plugin opportunistically uses the local Companion WebSocket bridge if it is available and already has a connected device.")]
        public bool AutoPreferCompanionBridge = true;
        /// <summary>
        /// Reconnects are scheduled from OnCompanionBridgeClientConnectionFailed and
        /// OnCompanionBridgeClientClosed. DisconnectCompanionBridge and
        /// StopCompanionBridgeForNativePath set the manual-disconnect flag that blocks them.
        /// </summary>
        [Tooltip("When enabled, Companion bridge disconnects/unavailable states use capped reconnect attempts. Manual disconnect suppresses reconnect until manual retry/connect.")]
        public bool EnableCompanionBridgeReconnect = true;
        [Tooltip("Desktop Companion bridge endpoint. The current validated default is ws://127.0.0.1:8080.")]
        public string CompanionBridgeUrl = "ws://127.0.0.1:8080";
        [Tooltip("Optional bearer token for future Companion bridge pairing/auth flows. Leave blank for today's local bridge.")]
        public string CompanionBridgePairingToken = "";
        [Min(0.1f)]
        public float CompanionBridgeConnectTimeoutSeconds = 1.5f;
        [Min(0.1f)]
        public float CompanionBridgeReconnectInitialDelaySeconds = 0.5f;
        [Min(0.1f)]
        public float CompanionBridgeReconnectMaxDelaySeconds = 8f;
        [Min(0)]
        public int CompanionBridgeMaxReconnectAttempts = 3;

        public UnityEvent OnCompanionBridgeConnected = new UnityEvent();
        public UnityEvent OnCompanionBridgeDisconnected = new UnityEvent();
        public UnityEvent<string> OnCompanionBridgeUnavailable = new UnityEvent<string>();
        /// <summary>
        /// Raised when a bridge connection fails. It is also raised when the bridge connects after
        /// native BLE, a connect attempt or serial has already taken over, in which case the bridge
        /// socket is closed again.
        /// </summary>
        public UnityEvent OnCompanionBridgeFallbackToNative = new UnityEvent();
        /// <summary>
        /// SetActiveTransportMode raises this only when the mode actually changes, so repeated
        /// Disconnected calls do not raise None again.
        /// </summary>
        public UnityEvent<SELDEREXConnectionTransportMode> OnActiveTransportChanged = new UnityEvent<SELDEREXConnectionTransportMode>();

        [Header("Logging")]
        [Tooltip("Controls the maximum detail level emitted by SELDEREXLog-wrapped plugin messages.")]
        public SELDEREXLogLevel PluginLogLevel = SELDEREXLogLevel.Warning;
        [Tooltip("Controls which SELDEREXLog-wrapped plugin categories are allowed through.")]
        public SELDEREXLogCategory PluginLogCategories = SELDEREXLogCategory.All;

        /// <summary>
        /// A copy of the latest error-status notification, replaced by RaiseErrorUpdateResponse and
        /// emptied at connect and disconnect. Disconnected reads it for the sleep check before
        /// emptying it.
        /// </summary>
        public byte[] LatestErrorStatusBytes { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Set from the serial port, from the Connect argument, or from GetDeviceName at the end of
        /// InitConnected. GetDeviceName falls back to it when no transport object supplies a name.
        /// </summary>
        public string activeDeviceName = "";

        /// <summary>
        /// Found during characteristic discovery by a UUID substring. Its notifications are routed
        /// to OnFirmwareUpdateResponse instead of the message parser.
        /// </summary>
        private CoreBluetoothCharacteristic smpCharacteristic;

        /// <summary>
        /// Created once by EnsureCompanionBridgeClient in Awake with all event handlers attached;
        /// OnDestroy disposes it and sets it to null.
        /// </summary>
        private SELDEREXCompanionWebSocketBridgeClient CompanionBridgeClient;
        private Coroutine _companionBridgeReconnectCoroutine;
        /// <summary>
        /// Counts reconnects scheduled since the last successful bridge connect or manual
        /// connect/retry, both of which reset it to 0.
        /// </summary>
        private int _companionBridgeReconnectAttempt;
        /// <summary>
        /// Set after a manual or native-path stop. While it is set, CanUseCompanionBridge refuses
        /// every connect; a manual connect or retry clears it before the eligibility check.
        /// </summary>
        private bool _companionBridgeManualDisconnect;

        // BLE Auto-Connect target (one-shot)
        private bool _bleAutoConnectTargetActive = false;
        /// <summary>
        /// Lets the target set by BeginBleAutoConnectToDevice survive exactly the one Init call
        /// that method makes. Otherwise Init clears the target, and it always resets this flag.
        /// </summary>
        private bool _preserveBleAutoConnectTargetForNextInit = false;
        /// <summary>
        /// IsSupportedBleDeviceName accepts names that begin with one of these tokens, compared
        /// without case.
        /// </summary>
        private static readonly string[] SupportedBleNameTokens = { "ION", "SELDEREX", "Omara" };

        /// <summary>
        /// Accepts a name only if, after leading whitespace is removed, it starts with one of the
        /// tokens and the next character is a letter, a digit, '-', '_' or whitespace, or the name
        /// ends there. Example: "SELDEREX-12" and "ion" pass; "IO" and "SELDEREX.X" fail. A null or
        /// empty name is always rejected.
        /// </summary>
        public static bool IsSupportedBleDeviceName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return false;
            }

            // Only leading whitespace is removed, so the character right after the token still has
            // to pass the separator check.
            string trimmedName = deviceName.TrimStart();
            // Tokens are tried in order, and a name that fails the separator check for one token
            // can still pass on a later token.
            foreach (string token in SupportedBleNameTokens)
            {
                if (!trimmedName.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (trimmedName.Length == token.Length)
                {
                    return true;
                }

                // Letters and digits are accepted here as well, so "IONIC" and "SELDEREX2" pass
                // while "ION.x" is rejected.
                char separator = trimmedName[token.Length];
                if (char.IsLetterOrDigit(separator) || separator == '-' || separator == '_' || char.IsWhiteSpace(separator))
                {
                    return true;
                }
            }

            return false;
        }

        // Dictionary<uuid, characteristic>
        private Dictionary<string, CoreBluetoothCharacteristic> discoveredCharacteristics
            = new Dictionary<string, CoreBluetoothCharacteristic>(StringComparer.OrdinalIgnoreCase);

        // Keep your device list for scanning
        private List<CrossPlatformDevice> discoveredDevices = new List<CrossPlatformDevice>();

        // Queue for thread-safe addition of discovered devices from BLE.
        private ConcurrentQueue<CrossPlatformDevice> _pendingDevices = new ConcurrentQueue<CrossPlatformDevice>();

        /// <summary>
        /// Trimmed id and name for the one-shot auto-connect. An id match connects at once; a name
        /// match waits for the fallback window.
        /// </summary>
        private string _bleAutoConnectTargetDeviceId = string.Empty;
        private string _bleAutoConnectTargetDeviceName = string.Empty;
        /// <summary>
        /// Keyed by trimmed device id, so repeated advertisements from one device count as a single
        /// candidate in the uniqueness check.
        /// </summary>
        private readonly Dictionary<string, CrossPlatformDevice> _bleAutoConnectNameFallbackCandidates =
            new Dictionary<string, CrossPlatformDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means no fallback window is open. The first name-matched candidate sets it to the
        /// realtime clock plus BleAutoConnectNameFallbackDelaySeconds.
        /// </summary>
        private float _bleAutoConnectNameFallbackReadyAt = -1f;
        private const float BleAutoConnectNameFallbackDelaySeconds = 1.5f;

        /// <summary>
        /// Serialized so the current mode shows in the inspector. Changes go through
        /// SetActiveTransportMode so that OnActiveTransportChanged fires.
        /// </summary>
        [SerializeField] private SELDEREXConnectionTransportMode activeTransportMode = SELDEREXConnectionTransportMode.None;
        [Header("General")]
        [SerializeField] public GameObject connectedScreen;
        /// <summary>
        /// Optional; when it is assigned, InitConnected calls Connected("usb") or
        /// Connected("bluetooth") on it.
        /// </summary>
        [SerializeField] private ConnectionUI connectionUI;

        /// <summary>
        /// Static handle, set by the first Awake or by OnEnable when it is empty and cleared in
        /// OnDestroy; CSVMultiUpload sends through it.
        /// </summary>
        public static ConnectionManager instance;
        [HideInInspector]
        public string connectionType;
        public DeviceState deviceState;
        /// <summary>
        /// With the OS style, the service-discovery callback keeps only the ION primary service and
        /// the Battery Service. The style is captured when ConfigureAppleCoreBluetoothCallbacks
        /// runs, not read on each callback.
        /// </summary>
        public BLEConnectionStyle bleStyle;
        public bool bIsSubbedToReadyState;
        /// <summary>
        /// Set once an error-status notification arrives over BLE; from then on
        /// TrySubscribeToErrorStatusCharacteristic makes no further attempts in this session.
        /// </summary>
        private bool bHasReceivedErrorStatusNotification;
        private int _errorStatusSubscriptionAttempts;
        /// <summary>
        /// -999 means no attempt yet. TrySubscribeToErrorStatusCharacteristic tests &gt; -998, so
        /// the sentinel never counts as a recent attempt.
        /// </summary>
        private float _lastErrorStatusSubscriptionAttemptRealtime = -999f;
        /// <summary>
        /// Set only when CoreBluetooth has confirmed both the data and the ready-state
        /// notifications. Until then, ResumeQueueFromSubscription ignores callers that do not pass
        /// allowUnconfirmedAppleNotifications.
        /// </summary>
        private bool _appleEssentialNotificationsConfirmed;
        /// <summary>
        /// At most two error-status subscribe attempts per session, and forced retries at least
        /// 0.75 s apart in unscaled time.
        /// </summary>
        private const int MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS = 2;
        private const float ERROR_STATUS_SUBSCRIPTION_RETRY_INTERVAL_SECONDS = 0.75f;
        public bool isConnected = false;
        /// <summary>
        /// Uploaded by AppleMultiCSVUploadSolution three seconds after each InitConnected, through
        /// CSVMultiUploadStart.
        /// </summary>
        public SELDEREX.Data.OdorAsset[] OdorAssetsToUpload;

        [Header("Legacy Device List")]
        [SerializeField] private GameObject deviceHolder;

        #region COREBLUETOOTH
        [Header("Bluetooth")]
        CoreBluetoothManager manager;

        /// <summary>
        /// Characteristic handles resolved during discovery. PrepareAppleCharacteristicDiscovery
        /// sets all of them to null for each new native connection, and write, notify and
        /// ready-state must all be present before the connection is adopted.
        /// </summary>
        private CoreBluetoothCharacteristic characteristicWrite;
        private CoreBluetoothCharacteristic characteristicNotify;
        private CoreBluetoothCharacteristic characteristicReadyStateNotify;
        private CoreBluetoothCharacteristic characteristicErrorStatusNotify;
        private CoreBluetoothCharacteristic characteristicBatteryLevelNotify;
        // For connected ION
        CoreBluetoothPeripheral connectedION;
        /// <summary>
        /// The peripheral of a native connect that has not been adopted yet. It is set by
        /// ConnectToDevice and the connect callback, and cleared when
        /// InitializeAppleConnectionAfterDiscoveryFrame adopts it or on disconnect;
        /// CancelApplePendingConnection uses it before connectedION.
        /// </summary>
        CoreBluetoothPeripheral _applePendingConnectionPeripheral;
        /// <summary>
        /// Id of a peripheral this class disconnected itself. ShouldIgnoreAppleDisconnectCallback
        /// consumes it so the matching native callback does not run Disconnected a second time.
        /// </summary>
        string _locallyHandledAppleDisconnectPeripheralId;
        bool _appleCallbacksConfigured;
        /// <summary>
        /// Adoption guards: "scheduled" stops a second coroutine from starting during the same
        /// discovery burst, and "initialized" stops a second InitConnected for the same connection.
        /// </summary>
        bool _appleConnectionInitializationScheduled;
        bool _appleConnectionInitialized;
        /// <summary>
        /// Records that manager.Start has been called. StopAppleCoreBluetoothForLifecycle resets it
        /// so the next EnsureAppleCoreBluetoothStarted starts the manager again.
        /// </summary>
        bool _appleCoreBluetoothStarted;
        bool _appleBleStateHandlerRegistered;
        /// <summary>
        /// Records that a scan was requested. The poweredOn handler starts scanning while this is
        /// set; only StopScan and StopAppleCoreBluetoothForLifecycle clear it.
        /// </summary>
        bool _appleStartScanWhenPoweredOnRequested;
        /// <summary>
        /// False until a recognised state string arrives. When it is false, or the state is Unknown
        /// or Resetting, IsAppleBleAvailabilityPending returns true.
        /// </summary>
        bool _appleBleStateKnown;
        SELDEREXBleAvailabilityState _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unknown;
        /// <summary>
        /// The last state passed to OnBLEAvailabilityUnavailable, kept to drop repeats; reset on
        /// poweredOn and on lifecycle stop.
        /// </summary>
        string _appleLastNotifiedUnavailableState;

        void OnMessageReceived()
        {
           
        }

        /// <summary>
        /// Unity's Destroy takes effect only after the current frame's update, so childCount stays
        /// stable during the loop and indexing by i reaches every child.
        /// </summary>
        public void CleanIonButtons()
        {
            if (deviceHolder == null)
                return;

            for (int i = 0; i < deviceHolder.transform.childCount; i++)
            {
                Destroy(deviceHolder.transform.GetChild(i).gameObject);
            }
        }

        public void DisconnectBLEFirmwareUpdate()
        {
        }

        /// <summary>
        /// True only while the last CoreBluetooth state was poweredOn; each state callback first
        /// resets it to false.
        /// </summary>
        private bool isBLEEnabled = false;

        /// <summary>
        /// Main teardown path. It sends a power-off state write if it can, closes whichever
        /// transport is live, cancels a pending native connect and finishes in Disconnected, which
        /// consumes the reason chosen here.
        /// </summary>
        public void Disconnect()
        {
            // A reason queued earlier, such as "SerialLivenessProbeExhausted" or
            // "LifecycleDisable", is kept; ManualDisconnect only fills an empty slot.
            if (string.IsNullOrWhiteSpace(_pendingDisconnectReason))
            {
                QueueDisconnectReason("ManualDisconnect");
            }

            // Peeks instead of consuming, so Disconnected later reads and clears the same reason.
            string reason = PeekDisconnectReason("ManualOrUnknown");

            if (isConnected)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection, $"Disconnect requested. reason={reason}", this);
            }
            else
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection, $"Disconnect requested while not connected. reason={reason}", this);
            }

            // The state write comes before any transport is closed because
            // CanDispatchOutboundPacket needs isConnected, which Disconnected clears. During
            // OnDisable and quit the write is skipped, because _isLifecycleShuttingDown is already
            // set.
            if (CanDispatchOutboundPacket("Disconnect state write"))
            {
                SendData(MessageTypes.DEVICE_SET_STATE, -1, new byte[] { (byte)0 });
            }


            // The Companion path returns before the native and serial teardown. Setting the manual
            // flag first makes OnCompanionBridgeClientClosed skip its reconnect.
            if (IsUsingCompanionBridge())
            {
                _companionBridgeManualDisconnect = true;
                ClearCompanionBridgeReconnect();
                CompanionBridgeClient.Disconnect();
                Disconnected();
                return;
            }

            switch (deviceState)
            {
                // Serial needs nothing here, because _serialManager?.Disconnect below closes the
                // port on every non-bridge path.
                case DeviceState.SERIAL_STATE:
                    break;
                case DeviceState.BLE_STATE:
                    if (connectedION != null && manager != null)
                    {
                        // Recorded before the native call, so the disconnect callback for this
                        // peripheral is recognised as already handled and ignored.
                        _locallyHandledAppleDisconnectPeripheralId = connectedION.identifier;
                        manager.DisconnectPeripheral(connectedION);
                        // When the component is going away, the shared manager is stopped and its
                        // flags reset, so a later enable registers callbacks and starts
                        // CoreBluetooth from scratch.
                        if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
                        {
                            StopAppleCoreBluetoothForLifecycle();
                        }
                    }
                    break;
            }

            // A native connect that is still pending is cancelled, so its late callback is not
            // adopted after this disconnect.
            if (connectedION == null && _applePendingConnectionPeripheral != null)
            {
                // Disconnected below sets both peripheral fields to null, so the cancel has to run
                // first while the pending peripheral is still known.
                CancelPendingBleConnectionAttempt();
            }

            _serialManager?.Disconnect();
            Disconnected();
        }

        /// <summary>
        /// Also withdraws any scan request, so a later poweredOn callback does not start scanning.
        /// The native StopScan call is made only while BLE is Available.
        /// </summary>
        public void StopScan()
        {
            _appleStartScanWhenPoweredOnRequested = false;
            if (manager != null && _appleBleAvailabilityState == SELDEREXBleAvailabilityState.Available)
            {
                manager.StopScan();
            }
        }

        /// <summary>
        /// Shared end point for native callbacks, failed setup, bridge close, serial failure and
        /// Disconnect. It resets session, subscription, queue and transport state. It may run when
        /// nothing is connected; then wasConnected is false and no event fires.
        /// </summary>
        public void Disconnected()
        {
            // Evaluated first, because LatestErrorStatusBytes is emptied a few lines below.
            LastDisconnectWasDeviceSleep =
                bIsDeviceSleeping ||
                (
                    LatestErrorStatusBytes != null &&
                    LatestErrorStatusBytes.Contains(SLEEP_ERROR_CODE)
                );
            // Consuming clears the pending reason so the next disconnect does not inherit it; with
            // nothing queued, the reason is "ExternalOrUnknown".
            string disconnectReason = ConsumeDisconnectReason("ExternalOrUnknown");
            LastDisconnectReason = disconnectReason;
            LastDisconnectSuppressesAutoReconnect = ShouldSuppressAutoReconnectForDisconnectReason(disconnectReason);
            // A connect attempt, a non-empty connectionType or a pending notification hold also
            // count as a session here, so a failed setup still raises OnBLEDisconnected.
            bool wasConnected = isConnected || _isConnecting || !string.IsNullOrEmpty(connectionType) || _waitingForNotificationReady;
            bool suppressDeferredNotification = _isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled;

            // Clearing the liveness timers keeps UpdateSerialLiveness and the stall check from
            // probing a transport that is already gone.
            ResetSerialLivenessTracking();
            isConnected = false;
            connectionType = "";
            _isConnecting = false;
            _connectingDeviceId = null;
            LatestErrorStatusBytes = Array.Empty<byte>();
            ErrorStatusVersion = 0;
            ClearBatteryPercentCache();
            // An upload left unanswered by this session must not block the next one.
            bcanUploadCSV = true;

            // The connect watchdog is stopped so it cannot later report ConnectAttemptTimeout for
            // an attempt that has already ended.
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            // With both peripheral references and the adoption flags cleared, a late discovery
            // coroutine finds connectedION null and exits.
            connectedION = null;
            _applePendingConnectionPeripheral = null;
            _appleConnectionInitializationScheduled = false;
            _appleConnectionInitialized = false;
            bIsSubbedToReadyState = false;
            // Subscription bookkeeping is reset so the next session subscribes again instead of
            // treating old keys as active.
            ResetNotificationSubscriptions();
            _waitingForNotificationReady = false;

            // Outbound packets still queued for the ended session are handed to
            // MessageQueueManager for removal.
            MessageQueueManager.ClearPendingMessagesForDisconnect();

            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }


            // A hold from BeginSubscriptionHold would otherwise leave the queue paused.
            // InitConnected resumes it for serial sessions and pauses it again for BLE ones.
            if (MessageQueueManager.IsPaused())
            {
                MessageQueueManager.ResumeQueue();
            }
            MessageQueueManager.ResetDeviceAppConnectState();
            // The mode returns to None for every transport; SetActiveTransportMode raises its
            // event only if the mode was something else.
            SetActiveTransportMode(SELDEREXConnectionTransportMode.None);

            if (wasConnected)
            {
                if (suppressDeferredNotification)
                {
                    // Unity can surface native callbacks during lifecycle transitions (app focus/quit).
                    // Queue the notification until ConnectionManager is active again so UI side-effects
                    // cannot run while Unity is tearing down object state.
                    QueueDeferredDisconnectNotification();
                }
                else
                {
                    ClearDeferredDisconnectNotification();
                    OnBLEDisconnected.Invoke();
                }
            }

            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                $"Disconnected. reason={disconnectReason}, shouldNotify={wasConnected}, suppressNotify={suppressDeferredNotification}",
                this);
        }

        /// <summary>
        /// Tests the start of the reason. "ManualDisconnect", "LifecycleDisable",
        /// "ProtocolInitializationFailed..." and "ApplicationQuit" return true, while
        /// "CoreBluetoothDisconnectCallback" or "SerialTransportFailure:..." return false.
        /// "CompanionBridgeManualDisconnect" needs its own equality test because it does not start
        /// with "Manual".
        /// </summary>
        private static bool ShouldSuppressAutoReconnectForDisconnectReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return false;
            }

            return reason.StartsWith("Manual", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("ProtocolInitializationFailed", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("Lifecycle", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("ApplicationQuit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "CompanionBridgeManualDisconnect", StringComparison.OrdinalIgnoreCase);
        }

        public void SetIsDoingOTA(bool bIsDoingOTA = false)
        {
            // Stores the flag on MessageQueueManager; this class never reads it back.
            MessageQueueManager.bIsDoingOTA = bIsDoingOTA;
        }

        /// <summary>
        /// Gate for outbound writes: it needs a live session and a component that is playing,
        /// enabled and not shutting down. A refusal for lifecycle reasons is logged with the given
        /// context; a refusal for lack of a connection is not logged.
        /// </summary>
        private bool CanDispatchOutboundPacket(string context)
        {
            if (!isConnected)
            {
                return false;
            }

            if (!_isLifecycleShuttingDown && Application.isPlaying && isActiveAndEnabled)
            {
                return true;
            }

            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                $"{context} skipped because ConnectionManager is shutting down or inactive. " +
                $"lifecycle={_isLifecycleShuttingDown}, playing={Application.isPlaying}, active={isActiveAndEnabled}",
                this);
            return false;
        }

        private void InitializeAppleCoreBluetoothForBackgroundRestore()
        {
            if (deviceState == DeviceState.UNKNOWN)
            {
                deviceState = DeviceState.BLE_STATE;
                bleStyle = BLEConnectionStyle.SCAN;
                _preferredTransport = DeviceState.BLE_STATE;
            }

            ConfigureAppleCoreBluetoothCallbacks(bleStyle);
            EnsureAppleCoreBluetoothStarted(startScanIfPoweredOn: false);
        }

        /// <summary>
        /// Registers handlers on the shared CoreBluetoothManager. The lambdas capture
        /// connectionStyle, so the service filter keeps the style from the latest call. Init calls
        /// this on every BLE start, while EnsureAppleCoreBluetoothStarted calls it only when
        /// nothing is configured yet.
        /// </summary>
        private void ConfigureAppleCoreBluetoothCallbacks(BLEConnectionStyle connectionStyle)
        {
            if (manager == null)
            {
                manager = CoreBluetoothManager.Shared;
            }

            manager.OnDiscoverPeripheral((peripheral) =>
            {
                // Logged before the name filter, so named devices that are later rejected still
                // appear in the log.
                if (!string.IsNullOrEmpty(peripheral.name))
                {
                    SELDEREXLog.Info(SELDEREXLogCategory.BLE, "discover peripheral name: " + peripheral.name + ", rssi=" + FormatAppleDiscoveryRssi(peripheral), this);
                }

                // Only names accepted by IsSupportedBleDeviceName reach the device list;
                // peripherals without a name are rejected here too.
                if (!IsSupportedBleDeviceName(peripheral.name))
                {
                    return;
                }

                OnAdvertisementReceived(peripheral);
            });

            manager.OnDisconnectPeripheral((peripheral) =>
            {
                // Stale or self-initiated disconnects stop here. Any other disconnect, including
                // one that arrives during a pending connect, tears the session down.
                if (ShouldIgnoreAppleDisconnectCallback(peripheral))
                {
                    return;
                }

                QueueDisconnectReason("CoreBluetoothDisconnectCallback");
                Disconnected();
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "disconnected peripheral name: " + peripheral.name, this);
            });

            manager.OnDiscoverService((service) =>
            {
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "discover service uuid: " + service.uuid, this);

                // Scanning must ignore non-ION services. Companion mode needs the standard Battery
                // Service as well so the bounded, read-only BLE percentage cache can be populated.
                if (connectionStyle == BLEConnectionStyle.OS)
                {
                    // With the OS style, only the ION primary service and the Battery Service have
                    // their characteristics discovered.
                    if (!IsIonPrimaryServiceUuid(service.uuid) && !IsBatteryServiceUuid(service.uuid))
                    {
                        return;
                    }
                }
                else if (service.uuid.Contains("180A"))
                {
                    // With the other styles, characteristics are discovered for every service
                    // except those whose UUID contains "180A".
                    return;
                }

                service.discoverCharacteristics();
            });

            manager.OnDiscoverCharacteristic((characteristic) =>
            {
                OnDiscoverCharacteristicApple(characteristic);
            });

            manager.OnUpdateValue((characteristic, data) =>
            {
                // Updates that arrive after Disconnected, or without a characteristic, are dropped
                // with a warning.
                if (!isConnected || characteristic == null)
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "Ignoring a BLE value update without an active connection and characteristic.", this);
                    return;
                }

                // Identity is checked with RepresentsSameNativeCharacteristic. A notification from
                // a characteristic object of an earlier session therefore falls through to the
                // final branch and is ignored.
                if (characteristicNotify != null && characteristicNotify.RepresentsSameNativeCharacteristic(characteristic))
                {
                    RaiseRawCharacteristicNotification(characteristic.Uuid, data);
                    SELDEREXMessage.ReceiveMessage(data);
                    // The first response on the data channel releases the subscription hold and
                    // marks the device ready, even if notification confirmation is still
                    // outstanding.
                    ResumeQueueFromSubscription("apple-data-notify", ensureReady: true, allowUnconfirmedAppleNotifications: true);
                }
                else if (characteristicReadyStateNotify != null && characteristicReadyStateNotify.RepresentsSameNativeCharacteristic(characteristic))
                {
                    RaiseRawCharacteristicNotification(characteristic.Uuid, data);
                    // Ready-state bytes go to the handler shared by all transports, where a 0x01
                    // can release the hold once notifications are confirmed.
                    OnDeviceReadyStateNotify(data.ToList());
                }
                else if (smpCharacteristic != null && smpCharacteristic.RepresentsSameNativeCharacteristic(characteristic))
                {
                    RaiseRawCharacteristicNotification(characteristic.Uuid, data);
                    RaiseFirmwareUpdateResponse(data);
                }
                else if (characteristicErrorStatusNotify != null && characteristicErrorStatusNotify.RepresentsSameNativeCharacteristic(characteristic))
                {
                    RaiseRawCharacteristicNotification(characteristic.Uuid, data);
                    // Stores the bytes, increments ErrorStatusVersion and, through
                    // OnErrorBytesReceived, updates the sleeping flag.
                    RaiseErrorUpdateResponse(data);
                }
                else if (characteristicBatteryLevelNotify != null && characteristicBatteryLevelNotify.RepresentsSameNativeCharacteristic(characteristic))
                {
                    RaiseRawCharacteristicNotification(characteristic.Uuid, data);
                    OnBatteryLevelNotify(data);
                }
                else
                {
                    SELDEREXLog.Info(
                        SELDEREXLogCategory.BLE,
                        "Ignoring stale or unrecognized Apple BLE notification. characteristic=" + characteristic.Uuid,
                        this);
                }
            });

            manager.OnWriteError((bluetoothCharacteristic, message) =>
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE write error: " + message, this);
            });

            manager.OnWriteSuccess((bluetoothCharacteristic, message) =>
            {
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE write success.", this);
            });

            manager.OnError(HandleAppleCoreBluetoothError);
            manager.OnUpdateNotificationState(HandleAppleNotificationStateUpdated);

            manager.OnConnectPeripheral((peripheral) =>
            {
                string connectedId = peripheral != null ? peripheral.identifier : null;
                // Remove consumes the cancel mark, so a peripheral that was cancelled once is
                // rejected for this one callback only.
                bool explicitlyCanceled = !string.IsNullOrEmpty(connectedId) && _appleCanceledConnectionPeripheralIds.Remove(connectedId);
                // Stale means the callback names a different peripheral from the one being
                // connected; when _connectingDeviceId is empty, any peripheral is accepted.
                bool staleCallback = !string.IsNullOrEmpty(_connectingDeviceId)
                    && !string.Equals(connectedId, _connectingDeviceId, StringComparison.OrdinalIgnoreCase);

                if (peripheral == null || explicitlyCanceled || staleCallback)
                {
                    SELDEREXLog.Info(
                        SELDEREXLogCategory.BLE,
                        "Ignoring stale iOS/macOS connected callback. callback=" + connectedId + ", expected=" + _connectingDeviceId,
                        this);
                    if (peripheral != null)
                    {
                        // A rejected connection is closed again, and its id is recorded so the
                        // resulting disconnect callback is ignored.
                        _locallyHandledAppleDisconnectPeripheralId = connectedId;
                        manager.DisconnectPeripheral(peripheral);
                    }
                    return;
                }

                // A connect callback received while deviceState is still UNKNOWN switches the
                // manager to BLE, so the BLE branches of InitConnected and Send apply.
                if (deviceState == DeviceState.UNKNOWN)
                {
                    deviceState = DeviceState.BLE_STATE;
                    _preferredTransport = DeviceState.BLE_STATE;
                }

                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "connected peripheral name: " + peripheral.name, this);
                // Old characteristic handles are cleared before connectedION is assigned, so
                // adoption waits for this peripheral's own discovery.
                PrepareAppleCharacteristicDiscovery();
                connectedION = peripheral;
                _applePendingConnectionPeripheral = peripheral;
                // Adoption continues asynchronously: discovered services lead to characteristic
                // discovery, and OnDiscoverCharacteristicApple schedules InitConnected once write,
                // notify and ready-state are present.
                peripheral.discoverServices();
            });

            _appleCallbacksConfigured = true;
        }

        /// <summary>
        /// Rejects empty packets, and writes issued before both a peripheral and its write
        /// characteristic exist, logging a warning instead of writing.
        /// </summary>
        private bool CanWriteAppleBlePacket(byte[] packet, string context)
        {
            if (packet == null || packet.Length == 0)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, context + " skipped because packet is empty.", this);
                return false;
            }

            if (connectedION == null || characteristicWrite == null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, context + " skipped because the iOS/macOS BLE write characteristic is not ready.", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The scan request is recorded even when the handler is already registered, so a later
        /// poweredOn callback honours it. Registration happens once until
        /// StopAppleCoreBluetoothForLifecycle resets the flag.
        /// </summary>
        private void RegisterAppleBleStateHandler(bool startScanWhenPoweredOn)
        {
            if (manager == null)
            {
                manager = CoreBluetoothManager.Shared;
            }

            if (startScanWhenPoweredOn)
            {
                _appleStartScanWhenPoweredOnRequested = true;
            }

            if (_appleBleStateHandlerRegistered)
            {
                return;
            }

            _appleBleStateHandlerRegistered = true;
            manager.OnUpdateState(HandleAppleBleStateUpdated);
        }

        /// <summary>
        /// Maps CoreBluetooth state strings onto availability. The supported and enabled flags are
        /// cleared first and each case sets only what applies, so poweredOff and resetting count as
        /// supported but not enabled.
        /// </summary>
        private void HandleAppleBleStateUpdated(string state)
        {
            string normalizedState = string.IsNullOrEmpty(state) ? "unknown" : state;
            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE State: " + normalizedState, this);
            AppleBleSupported = false;
            isBLEEnabled = false;
            _appleBleStateKnown = true;

            switch (normalizedState)
            {
                case "unsupported":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unsupported;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE not supported on this device.", this);
                    break;
                case "unauthorized":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unauthorized;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE usage not authorized. Check permissions.", this);
                    break;
                case "poweredOff":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.PoweredOff;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE supported but currently powered off. Please enable Bluetooth.", this);
                    AppleBleSupported = true;
                    break;
                case "resetting":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Resetting;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE is resetting. Please wait.", this);
                    AppleBleSupported = true;
                    break;
                case "unknown":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unknown;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE state is unknown. Waiting for further updates.", this);
                    break;
                // poweredOn clears the unavailable dedupe so the next outage is reported again,
                // and returns before the unavailable and no-scan logging. The scan request is
                // kept, so after a later off/on cycle scanning starts again until StopScan is
                // called.
                case "poweredOn":
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Available;
                    _appleLastNotifiedUnavailableState = null;
                    AppleBleSupported = true;
                    isBLEEnabled = true;

                    if (_appleStartScanWhenPoweredOnRequested)
                    {
                        SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE is supported and powered on. Starting scan.", this);
                        manager.StartScan();
                        ONBLEStartScan.Invoke();
                    }
                    else
                    {
                        SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE is supported and powered on.", this);
                    }
                    return;
                default:
                    // An unrecognised string is treated as not knowing the state at all, which
                    // keeps IsAppleBleAvailabilityPending true.
                    _appleBleStateKnown = false;
                    _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unknown;
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "Unhandled BLE state: " + normalizedState, this);
                    break;
            }

            // Only PoweredOff, Unauthorized and Unsupported are reported to listeners; Unknown and
            // Resetting count as pending instead.
            if (IsAppleBleAvailabilityUnavailable())
            {
                NotifyAppleBleAvailabilityUnavailable(normalizedState);
            }

            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE scanning will not start due to current state: " + normalizedState, this);
        }

        /// <summary>
        /// Pending means there is no usable answer yet: no state callback has arrived, or the state
        /// is Unknown or Resetting. CheckForBle answers true while this holds.
        /// </summary>
        private bool IsAppleBleAvailabilityPending()
        {
            return !_appleBleStateKnown ||
                   _appleBleAvailabilityState == SELDEREXBleAvailabilityState.Unknown ||
                   _appleBleAvailabilityState == SELDEREXBleAvailabilityState.Resetting;
        }

        private bool IsAppleBleAvailabilityUnavailable()
        {
            return _appleBleAvailabilityState == SELDEREXBleAvailabilityState.PoweredOff ||
                   _appleBleAvailabilityState == SELDEREXBleAvailabilityState.Unauthorized ||
                   _appleBleAvailabilityState == SELDEREXBleAvailabilityState.Unsupported;
        }

        /// <summary>
        /// Drops a repeat of the last reported state. For example, poweredOff followed by
        /// poweredOff fires once, while poweredOff followed by unauthorized fires twice.
        /// </summary>
        private void NotifyAppleBleAvailabilityUnavailable(string state)
        {
            if (_appleLastNotifiedUnavailableState == state)
            {
                return;
            }

            _appleLastNotifiedUnavailableState = state;
            OnBLEAvailabilityUnavailable.Invoke(state);
        }

        /// <summary>
        /// The first call configures callbacks if needed, registers the state handler, starts the
        /// manager and returns; scanning then starts from the poweredOn callback if it was
        /// requested. Later calls scan straight away when BLE is already enabled.
        /// </summary>
        private void EnsureAppleCoreBluetoothStarted(bool startScanIfPoweredOn)
        {
            if (manager == null)
            {
                manager = CoreBluetoothManager.Shared;
            }

            if (!_appleCallbacksConfigured)
            {
                ConfigureAppleCoreBluetoothCallbacks(bleStyle);
            }

            RegisterAppleBleStateHandler(startScanIfPoweredOn);

            if (!_appleCoreBluetoothStarted)
            {
                manager.Start();
                _appleCoreBluetoothStarted = true;
                return;
            }

            if (startScanIfPoweredOn && isBLEEnabled)
            {
                manager.StartScan();
                ONBLEStartScan.Invoke();
            }
        }

        /// <summary>
        /// Stops the native manager and resets every start, registration and availability flag, so
        /// the next EnsureAppleCoreBluetoothStarted repeats the full configure, register and start
        /// sequence.
        /// </summary>
        private void StopAppleCoreBluetoothForLifecycle()
        {
            if (manager != null && _appleCoreBluetoothStarted)
            {
                manager.Stop();
            }

            _appleCoreBluetoothStarted = false;
            _appleCallbacksConfigured = false;
            _appleBleStateHandlerRegistered = false;
            _appleStartScanWhenPoweredOnRequested = false;
            _appleBleStateKnown = false;
            _appleBleAvailabilityState = SELDEREXBleAvailabilityState.Unknown;
            _appleLastNotifiedUnavailableState = null;
            AppleBleSupported = false;
            isBLEEnabled = false;
        }

        /// <summary>
        /// Decides whether a native disconnect callback is ignored. A self-initiated disconnect is
        /// consumed once and ignored unless it is for the still-active connectedION with no attempt
        /// running. A callback for any peripheral other than connectedION is also ignored; with no
        /// connectedION, every callback passes through.
        /// </summary>
        private bool ShouldIgnoreAppleDisconnectCallback(CoreBluetoothPeripheral peripheral)
        {
            string disconnectedId = peripheral != null ? peripheral.identifier : null;

            if (!string.IsNullOrEmpty(_locallyHandledAppleDisconnectPeripheralId)
                && string.Equals(disconnectedId, _locallyHandledAppleDisconnectPeripheralId, StringComparison.OrdinalIgnoreCase))
            {
                // The mark is single-use, so a second disconnect for the same peripheral is judged
                // by the checks below.
                _locallyHandledAppleDisconnectPeripheralId = null;

                string activeId = connectedION != null ? connectedION.identifier : null;
                // For example, Disconnect records id A and Disconnected then sets connectedION to
                // null, so A's callback finds no active id and is ignored.
                if (_isConnecting || string.IsNullOrEmpty(activeId)
                    || !string.Equals(disconnectedId, activeId, StringComparison.OrdinalIgnoreCase))
                {
                    SELDEREXLog.Info(
                        SELDEREXLogCategory.BLE,
                        "Ignoring already-handled iOS/macOS disconnect callback. peripheral=" + disconnectedId,
                        this);
                    return true;
                }
            }

            if (connectedION == null)
            {
                return false;
            }

            string activeIdentifier = connectedION.identifier;
            if (!string.IsNullOrEmpty(disconnectedId)
                && !string.IsNullOrEmpty(activeIdentifier)
                && !string.Equals(disconnectedId, activeIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                SELDEREXLog.Info(
                    SELDEREXLogCategory.BLE,
                    "Ignoring stale iOS/macOS disconnect callback. disconnected=" + disconnectedId + ", active=" + activeIdentifier,
                    this);
                return true;
            }

            return false;
        }

        #endregion COREBLUETOOTH

        private const string ION_Write_Characteristic = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        private const string ION_Primary_Service = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Used for the data-channel subscription and for matching Companion notifications.
        /// Subscription keys built from it are normalised to lower case without braces.
        /// </summary>
        private string ION_Sub_Characteristic = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        // Standard Battery Service (BAS). READ value[0] = 0-100; only notify is subscribed.
        private const string Battery_Service = "0000180f-0000-1000-8000-00805f9b34fb";
        /// <summary>
        /// Full and short forms are both kept because IsUuidMatch accepts either, so a Companion
        /// UUID of "2a19" and the 128-bit form resolve to the same characteristic.
        /// </summary>
        private const string Battery_Level_Characteristic = "00002a19-0000-1000-8000-00805f9b34fb";
        private const string Battery_Service_Short = "180f";
        private const string Battery_Level_Characteristic_Short = "2a19";
        private string ION_Sub_ErrorCharacteristic = "6e400006-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Public, so it can be replaced at runtime. Subscription, notification confirmation and
        /// Companion routing all read its current value.
        /// </summary>
        public string ION_Sub_ReadyStateCharacteristic = "6e400005-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// OnErrorBytesReceived and Disconnected look for this byte anywhere in the error-status
        /// payload, not only at index 0.
        /// </summary>
        private const byte SLEEP_ERROR_CODE = 0x02;
        /// <summary>
        /// GetDeviceSetStateValue returns this for serial sessions instead of casting
        /// SERIAL_STATE's enum value.
        /// </summary>
        private const byte SERIAL_DEVICE_SET_STATE_VALUE = 0x02;

        private bool bIsDeviceSleeping = false;
        /// <summary>
        /// Set while TryWakeIfSleeping is inside its own Send call, so the nested TryWakeIfSleeping
        /// returns without sending another wake packet.
        /// </summary>
        private bool _injectingWake = false;
        private float _lastWakeAttemptTime = 0f;
        /// <summary>
        /// Minimum gap between wake packets, measured with Time.time.
        /// </summary>
        private const float WAKE_THROTTLE_SECONDS = 0.15f;

        /// <summary>
        /// True between BeginSubscriptionHold and ResumeQueueFromSubscription. Disconnected and
        /// TryResetIdleAppleBleTransportForRecovery treat it as an active session.
        /// </summary>
        private bool _waitingForNotificationReady = false;
        /// <summary>
        /// The 8-second guard started by BeginSubscriptionHold. The paths that release or end the
        /// hold stop it.
        /// </summary>
        private Coroutine _subscriptionGuardCoroutine = null;
        private SerialManager _serialManager;

        private bool _isConnecting = false;
        /// <summary>
        /// Identifier of the native connect in progress. The watchdog and the connect callback use
        /// it to ignore results for a different peripheral.
        /// </summary>
        private string _connectingDeviceId = null;
        private Coroutine _connectAttemptTimeoutCoroutine = null;
        /// <summary>
        /// Incremented for each new serial attempt and by CancelGlobalAutoConnect and OnDisable.
        /// CompleteSerialAutoConnectAttempt discards a result whose id no longer matches.
        /// </summary>
        private int _serialAutoConnectAttemptId = 0;
        private bool _serialAutoConnectTaskActive = false;
        /// <summary>
        /// Completion of the running background attempt. StartSerialAutoConnectAttempt hands its
        /// Task to later callers instead of starting a second search.
        /// </summary>
        private TaskCompletionSource<bool> _serialAutoConnectCompletion;
        /// <summary>
        /// Set by OnDisable and OnApplicationQuit and cleared by OnEnable. While it is set,
        /// outbound writes and new attempts are refused and the disconnect event is deferred.
        /// </summary>
        private bool _isLifecycleShuttingDown = false;
        private bool _pendingDeferredDisconnectNotification = false;
        private string _pendingDisconnectReason = null;
        /// <summary>
        /// Realtime at which the deferred disconnect was queued; -1 means no time has been
        /// recorded.
        /// </summary>
        private float _deferredDisconnectQueuedRealtime = -1f;
        /// <summary>
        /// Grace period before a deferred OnBLEDisconnected is emitted once the component is active
        /// again.
        /// </summary>
        private const float DeferredDisconnectInitialDelaySeconds = 0.2f;
        /// <summary>
        /// Realtime budget for a native connect before ConnectAttemptTimeout cancels it.
        /// </summary>
        private const float CONNECT_ATTEMPT_TIMEOUT_SECONDS = 15f;

        /// <summary>
        /// Realtime budget for the BLE notification hold before the fallback releases the queue.
        /// </summary>
        private const float SUBSCRIPTION_READY_TIMEOUT = 8f;

        [Header("Serial (Desktop)")]
        [Tooltip("USB serial transport for Windows and macOS desktop editors and standalone builds.")]
        public bool EnableSerial = false;
        [Tooltip("When enabled, automatically searches available serial ports and connects.")]
        public bool SerialAutoConnect = false;
        [Tooltip("Compatibility fallback. When enabled, serial auto-connect may probe unrelated ports after supported ION adapters. This can delay completion when no device is connected.")]
        public bool SerialProbeAllPortsOnAutoConnect = false;
        [Tooltip("When enabled, emits detailed serial telemetry to the console.")]
        public bool SerialDebugLogging = false;
        [Tooltip("When enabled, logs raw serial buffer chunks as they arrive.")]
        public bool SerialRawBufferLogging = false;
        [Tooltip("When enabled, writes raw serial RX bytes to a file for later analysis.")]
        public bool SerialRawFileLogging = false;
        [Header("Serial Liveness (Advanced)")]
        [Tooltip("When enabled, tracks serial transport health and reconciles stale connected state after editor stalls/hitches.")]
        public bool SerialLivenessEnabled = true;
        [Tooltip("Milliseconds to wait before treating missing serial transport as unhealthy. Set to 0 only with the debug override below.")]
        [Min(0)]
        public int SerialNoDataGraceMs = 3000;
        [Tooltip("When enabled, sends DEVICE_STATE_REQUEST probes before forcing a disconnect on serial health failure.")]
        public bool SerialProbeOnSilence = true;
        [Tooltip("Debug-only override. When true and grace is 0, serial liveness will not force disconnects.")]
        public bool SerialAllowNeverTimeout = false;
        [Tooltip("Milliseconds between liveness probes once serial health grace has elapsed.")]
        [Min(250)]
        public int SerialProbeTimeoutMs = 3000;
        [Tooltip("Number of consecutive probe windows allowed before forcing disconnect.")]
        [Min(1)]
        public int SerialMaxConsecutiveProbeFailures = 2;
        [Tooltip("When enabled, a long main-thread stall triggers serial session revalidation after resume.")]
        public bool SerialRevalidateAfterStall = true;
        [Tooltip("Main-thread hitch/stall threshold in milliseconds used to trigger serial session revalidation.")]
        [Min(250)]
        public int SerialStallThresholdMs = 1000;
        /// <summary>
        /// Shadow copies of the inspector fields. Update compares against them each frame and
        /// applies only what changed, and code that sets a field itself also sets its shadow so
        /// Update does not apply it a second time.
        /// </summary>
        private bool _previousEnableSerial = false;
        private bool _previousSerialAutoConnect = false;
        private bool _previousSerialDebugLogging = false;
        private bool _previousSerialRawBufferLogging = false;
        private bool _previousSerialRawFileLogging = false;
        private bool _previousSerialLivenessEnabled = false;
        private int _previousSerialNoDataGraceMs = 0;
        private bool _previousSerialProbeOnSilence = false;
        private int _previousSerialProbeTimeoutMs = 0;
        private int _previousSerialMaxConsecutiveProbeFailures = 0;
        private bool _previousSerialAllowNeverTimeout = false;
        /// <summary>
        /// Realtime when the session was first seen marked connected while SerialManager was not;
        /// -1 when there is no mismatch.
        /// </summary>
        private float _serialTransportLostSinceRealtime = -1f;
        private float _serialLastProbeSentRealtime = -1f;
        private int _serialConsecutiveProbeFailures = 0;
        /// <summary>
        /// Realtime of the previous Update, used to detect frame-gap stalls; -1 makes the next
        /// Update only record the time.
        /// </summary>
        private float _serialLastUpdateRealtime = -1f;
        /// <summary>
        /// Revalidation state for the stall check: whether it is running, when the last probe was
        /// sent and how many probes have been sent.
        /// </summary>
        private bool _serialSessionRevalidationActive = false;
        private float _serialSessionLastProbeRealtime = -1f;
        private int _serialSessionProbeAttempts = 0;
        /// <summary>
        /// Realtime of the last inbound serial traffic; a value at or after the last probe time
        /// counts as a reply.
        /// </summary>
        private float _serialLastInboundRealtime = -1f;

        /// <summary>
        /// Sets up the singleton and the components it owns. Logging is configured first, so the
        /// duplicate warning below already follows the configured level and categories.
        /// </summary>
        private void Awake()
        {
            ApplyPluginLoggingSettings(initializing: true);
            _previousPluginLogLevel = PluginLogLevel;
            _previousPluginLogCategories = PluginLogCategories;

            if (instance != null && instance != this)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Connection,
                    "Duplicate ConnectionManager instance detected. Destroying duplicate to preserve singleton lifecycle.",
                    this);
                // The duplicate returns before adding components or listeners, so it holds nothing
                // that needs undoing.
                Destroy(gameObject);
                return;
            }

            instance = this;

            MainThreadDispatcher.Init();

            // SerialManager is added before the Apply*Flag calls below, which push the inspector
            // values into it.
            _serialManager = gameObject.AddComponent<SerialManager>();
            _serialManager.ConnectionManagerRef = this;
            EnsureCompanionBridgeClient();

            // The CSV-upload acknowledgement sets bcanUploadCSV back to true so the next asset can
            // be sent.
            SELDEREXMessage.OnCSVCanUpload.AddListener(OnCSVCanUpload);
  

            if (DontDestroyOnLoad)
            {
                // Unity's DontDestroyOnLoad only works on root objects, so the object is detached
                // from its parent first.
                if (transform.parent != null)
                    transform.SetParent(null);

                UnityEngine.Object.DontDestroyOnLoad(gameObject);
            }

            Odorant = gameObject.AddComponent<OdorantManager>();
            MessageQueue = gameObject.AddComponent<MessageQueueManager>();
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;
            _previousSerialDebugLogging = SerialDebugLogging;
            _previousSerialRawBufferLogging = SerialRawBufferLogging;
            _previousSerialRawFileLogging = SerialRawFileLogging;
            _previousSerialLivenessEnabled = SerialLivenessEnabled;
            _previousSerialNoDataGraceMs = SerialNoDataGraceMs;
            _previousSerialProbeOnSilence = SerialProbeOnSilence;
            _previousSerialProbeTimeoutMs = SerialProbeTimeoutMs;
            _previousSerialMaxConsecutiveProbeFailures = SerialMaxConsecutiveProbeFailures;
            _previousSerialAllowNeverTimeout = SerialAllowNeverTimeout;
            // The initial preference follows the EnableSerial inspector value.
            _preferredTransport = EnableSerial ? DeviceState.SERIAL_STATE : DeviceState.BLE_STATE;
            ApplySerialDebugLoggingFlag(initializing: true);
            ApplySerialRawBufferLoggingFlag(initializing: true);
            ApplySerialRawFileLoggingFlag(initializing: true);
            ApplySerialLivenessSettingsFlag(initializing: true);
            // Runs after the other flags, so SerialManager is fully configured before this may
            // start a serial auto-connect.
            ApplySerialInspectorToggles(initializing: true);

            // Both handlers feed the sleep and serial-activity tracking; OnDestroy detaches them.
            OnErrorUpdateResponse += OnErrorBytesReceived;
            MessageQueueManager.OnHandleResponse.AddListener(OnAnyMessageHandled);
        }

        private void Start()
        {
           
        }

        private SELDEREXLogLevel _previousPluginLogLevel;
        private SELDEREXLogCategory _previousPluginLogCategories;

        /// <summary>
        /// The confirmation log is skipped during Awake and written only for runtime changes.
        /// </summary>
        private void ApplyPluginLoggingSettings(bool initializing = false)
        {
            SELDEREXLog.Configure(PluginLogLevel, PluginLogCategories);

            if (!initializing)
            {
                SELDEREXLog.Info(
                    SELDEREXLogCategory.General,
                    $"Logging configured. level={PluginLogLevel}, categories={PluginLogCategories}.",
                    this);
            }
        }


        /// <summary>
        /// Registers as instance if none is set, clears the shutdown flag and restarts the stall
        /// clock at the current time, so the time spent disabled is not mistaken for a main-thread
        /// stall.
        /// </summary>
        private void OnEnable()
        {
            if (instance == null)
            {
                instance = this;
            }
            else if (instance != this)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "OnEnable called on duplicate ConnectionManager instance. Ignoring duplicate lifecycle callbacks.", this);
                return;
            }

            _isLifecycleShuttingDown = false;
            _serialLastUpdateRealtime = Time.realtimeSinceStartup;
            ResetSerialSessionRevalidation();

            // A serial session still marked connected without a live port only queues a deferred
            // notification here. FlushDeferredDisconnectNotificationIfReady emits it once no
            // session or attempt is active.
            if (Application.isPlaying && isConnected && deviceState == DeviceState.SERIAL_STATE)
            {
                bool hasLiveSerial = _serialManager != null && _serialManager.IsConnected;
                if (!hasLiveSerial)
                {
                    LogSerialDebug("Lifecycle resume found stale serial connected state; queueing deferred disconnect.", force: true);
                    QueueDeferredDisconnectNotification(resetDispatchWindow: true);
                }
            }
        }

        private void OnDisable()
        {
            // A duplicate destroyed in Awake owns no session, so it must not tear down the live one.
            if (instance != null && instance != this)
            {
                return;
            }

            // The shutdown flag is set first, so Disconnect skips its state write and Disconnected
            // defers the event. Incrementing the attempt id makes any background serial result be
            // discarded.
            _isLifecycleShuttingDown = true;
            _serialAutoConnectAttemptId++;
            _serialLastUpdateRealtime = -1f;
            ResetSerialSessionRevalidation();
            QueueDisconnectReason("LifecycleDisable");
            Disconnect();
            // Repeats resets that Disconnected has already made.
            isConnected = false;
            connectionType = "";
        }

        /// <summary>
        /// The last non-blank reason wins and is stored trimmed; Disconnect reads it and
        /// Disconnected consumes it.
        /// </summary>
        public void QueueDisconnectReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            _pendingDisconnectReason = reason.Trim();
        }

        private string PeekDisconnectReason(string fallback)
        {
            if (!string.IsNullOrWhiteSpace(_pendingDisconnectReason))
            {
                return _pendingDisconnectReason;
            }

            return fallback;
        }

        /// <summary>
        /// Reads and then clears the reason, so each reason is reported by exactly one Disconnected
        /// call.
        /// </summary>
        private string ConsumeDisconnectReason(string fallback)
        {
            string resolved = PeekDisconnectReason(fallback);
            _pendingDisconnectReason = null;
            return resolved;
        }

        private void ClearDeferredDisconnectNotification()
        {
            _pendingDeferredDisconnectNotification = false;
            _deferredDisconnectQueuedRealtime = -1f;
        }

        /// <summary>
        /// The first queue records the time. A repeat keeps the earlier time unless
        /// resetDispatchWindow asks for a fresh window, so repeated callbacks do not keep
        /// postponing the event.
        /// </summary>
        private void QueueDeferredDisconnectNotification(bool resetDispatchWindow = false)
        {
            float now = Time.realtimeSinceStartup;
            if (!_pendingDeferredDisconnectNotification || resetDispatchWindow)
            {
                _deferredDisconnectQueuedRealtime = now;
            }
            else if (_deferredDisconnectQueuedRealtime < 0f)
            {
                _deferredDisconnectQueuedRealtime = now;
            }

            _pendingDeferredDisconnectNotification = true;
        }

        /// <summary>
        /// Called every Update. Emits the deferred event once the component is live again and
        /// DeferredDisconnectInitialDelaySeconds have passed, and drops it if a new session or
        /// attempt has started. Example: queued at 10.00 s and re-enabled at 10.05 s, it is emitted
        /// on the first Update at or after 10.20 s.
        /// </summary>
        private void FlushDeferredDisconnectNotificationIfReady()
        {
            if (!_pendingDeferredDisconnectNotification)
            {
                return;
            }

            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
            {
                return;
            }

            if (_isConnecting || isConnected)
            {
                ClearDeferredDisconnectNotification();
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_deferredDisconnectQueuedRealtime < 0f)
            {
                _deferredDisconnectQueuedRealtime = now;
            }

            if ((now - _deferredDisconnectQueuedRealtime) < DeferredDisconnectInitialDelaySeconds)
            {
                return;
            }

            ClearDeferredDisconnectNotification();
            LogSerialDebug("Emitting deferred disconnect notification.");
            OnBLEDisconnected.Invoke();
        }

        /// <summary>
        /// Releases what Awake set up: the bridge client is disposed and the handlers attached in
        /// Awake are removed.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            StopScan();
            ClearCompanionBridgeReconnect();
            CompanionBridgeClient?.Dispose();
            CompanionBridgeClient = null;
            OnErrorUpdateResponse -= OnErrorBytesReceived;
            MessageQueueManager.OnHandleResponse.RemoveListener(OnAnyMessageHandled);
            SELDEREXMessage.OnCSVCanUpload.RemoveListener(OnCSVCanUpload);
        }

        public bool IsBLESupported()
        {
            return AppleBleSupported;
        }

        public bool IsBLEEnabled()
        {
            return isBLEEnabled;
        }

        public bool IsAndroidLocationServicesEnabled()
        {
            return true;
        }
        /// <summary>
        /// True for poweredOn, poweredOff and resetting; every state callback and the lifecycle
        /// stop reset it.
        /// </summary>
        private bool AppleBleSupported { get; set; } = false;

        /// <summary>
        /// Starts BLE or serial according to ds and bs. ApplyPreferredTransport can override ds:
        /// with EnableSerial true, Init(BLE_STATE) ends with deviceState SERIAL_STATE, and no BLE
        /// setup runs in the switch below.
        /// </summary>
        public void Init(DeviceState ds, BLEConnectionStyle bs = BLEConnectionStyle.SCAN)
        {
            // An auto-connect target survives only the Init call made by
            // BeginBleAutoConnectToDevice.
            if (!_preserveBleAutoConnectTargetForNextInit)
            {
                ClearBleAutoConnectTarget();
            }

            _preserveBleAutoConnectTargetForNextInit = false;

            deviceState = ds;
            bleStyle = bs;
            ApplyPreferredTransport(deviceState, context: "Init", allowAutoConnect: Application.isPlaying);

            // Notify listeners immediately that a connection attempt has started.
            OnConnectionAttemptStarted?.Invoke(deviceState, bleStyle, "init");

            manager = CoreBluetoothManager.Shared;

            switch (deviceState)
            {
                case DeviceState.SERIAL_STATE:
                    break;
                case DeviceState.BLE_STATE:
                    try
                    {
                        // SCAN empties the discovered list before scanning, while OS keeps it.
                        // Both configure callbacks with the chosen style, and that style sets the
                        // service filter.
                        switch (bleStyle)
                        {
                            case BLEConnectionStyle.SCAN:
                                ClearDiscoveredDevices();
                                ConfigureAppleCoreBluetoothCallbacks(bleStyle);
                                EnsureAppleCoreBluetoothStarted(startScanIfPoweredOn: true);
                                break;
                            case BLEConnectionStyle.OS:
                                ConfigureAppleCoreBluetoothCallbacks(bleStyle);
                                EnsureAppleCoreBluetoothStarted(startScanIfPoweredOn: true);
                                break;
                            case BLEConnectionStyle.InApp:
                                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "In-app BLE pairing is not implemented on iOS/macOS; use SCAN or OS connection style.", this);
                                OnBLEInitError.Invoke("In-app BLE pairing is not implemented on iOS/macOS; use SCAN or OS connection style.");
                                break;
                        }

                        OnBLEInit.Invoke();
                    }
                    catch (Exception e)
                    {
                        SELDEREXLog.Exception(SELDEREXLogCategory.BLE, e, this);
                        OnBLEInitError.Invoke($"error:{e}");
                    }
                    break;
            }

            // The Companion bridge is tried only for BLE, and only if AutoPreferCompanionBridge is
            // on.
            if (deviceState == DeviceState.BLE_STATE)
            {
                TryAutoConnectCompanionBridge();
            }

            if (deviceState == DeviceState.BLE_STATE)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE Supported: " + IsBLESupported().ToString(), this);
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE Enabled: " + IsBLEEnabled().ToString(), this);
            }
        }
        /// <summary>
        /// Kick off the serial adapter search. Subscribers should look at
        /// <see cref="LastSerialAutoConnectFailureReason"/> when
        /// <see cref="OnSerialAutoConnectFailed"/> fires.
        /// </summary>
        public void GlobalAutoConnect(bool allowBleFallback = true)
        {
            // Returns without raising anything when the component is not live, or when a session,
            // connect or serial search is already running.
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
            {
                return;
            }

            // A pending deferred disconnect event is dropped as soon as a global attempt is
            // requested, even if the busy check below then returns.
            ClearDeferredDisconnectNotification();

            if (isConnected || _isConnecting || _serialAutoConnectTaskActive)
            {
                return;
            }

            // Forces serial on and updates the shadows, so Update does not apply the toggles again
            // and start a second search.
            EnableSerial = true;
            SerialAutoConnect = true;
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;

            ApplyPreferredTransport(DeviceState.SERIAL_STATE, context: "GlobalAutoConnect", allowAutoConnect: false);
            // resetTransportOnFailure is true here, so a failed search switches the preference
            // back to BLE and, when allowBleFallback is set, raises HandleBLEOnGlobalConnect.
            StartSerialAutoConnectAttempt(115200, true, "GlobalAutoConnect", true, allowBleFallback, SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Invalidates any background serial result and stops scanning. When no session is up, it
        /// also returns the preference to BLE and tears down serial, the bridge and any pending
        /// native connect.
        /// </summary>
        public void CancelGlobalAutoConnect()
        {
            _serialAutoConnectAttemptId++;
            StopScan();

            // With a live session, only the connect bookkeeping is cleared and the session itself
            // stays up.
            if (isConnected)
            {
                _isConnecting = false;
                _connectingDeviceId = null;
                if (_connectAttemptTimeoutCoroutine != null)
                {
                    StopCoroutine(_connectAttemptTimeoutCoroutine);
                    _connectAttemptTimeoutCoroutine = null;
                }

                return;
            }

            if (EnableSerial || SerialAutoConnect)
            {
                EnableSerial = false;
                SerialAutoConnect = false;
                _previousEnableSerial = EnableSerial;
                _previousSerialAutoConnect = SerialAutoConnect;
                ApplyPreferredTransport(DeviceState.BLE_STATE, context: "GlobalAutoConnectCancel", allowAutoConnect: false);
            }

            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }

            StopCompanionBridgeForNativePath("Global auto-connect canceled.");

            // Checked before _isConnecting is cleared below, so a native connect that is in flight
            // is cancelled first.
            if (_isConnecting && deviceState == DeviceState.BLE_STATE)
            {
                CancelPendingBleConnectionAttempt();
            }

            _isConnecting = false;
            _connectingDeviceId = null;

            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            connectedION = null;
            bIsSubbedToReadyState = false;
            _waitingForNotificationReady = false;

            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }
        }

        /// <summary>
        /// Clears scanning, native connect bookkeeping, any open port and the bridge, so the serial
        /// search that follows has the device to itself.
        /// </summary>
        public void PrepareForSerialAutoConnect()
        {
            ClearDeferredDisconnectNotification();
            StopScan();
            _isConnecting = false;
            _connectingDeviceId = null;
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            _serialManager?.Disconnect();
            StopCompanionBridgeForNativePath("Serial auto-connect requested.");
        }

        /// <summary>
        /// A manual connect clears the manual-disconnect flag and the reconnect counter first.
        /// </summary>
        public void ConnectCompanionBridge()
        {
            StartCompanionBridgeConnect(manualConnect: true);
        }

        /// <summary>
        /// Blocks automatic reconnects. Disconnected runs only when the bridge was the active
        /// transport or still connecting, with a reason that suppresses auto-reconnect.
        /// </summary>
        public void DisconnectCompanionBridge()
        {
            _companionBridgeManualDisconnect = true;
            ClearCompanionBridgeReconnect();
            CompanionBridgeClient?.Disconnect();

            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket || IsCompanionBridgeConnecting())
            {
                QueueDisconnectReason("CompanionBridgeManualDisconnect");
                Disconnected();
            }
        }

        /// <summary>
        /// Like ConnectCompanionBridge, but it also cancels a scheduled reconnect first.
        /// </summary>
        public void RetryCompanionBridge()
        {
            _companionBridgeManualDisconnect = false;
            _companionBridgeReconnectAttempt = 0;
            ClearCompanionBridgeReconnect();
            StartCompanionBridgeConnect(manualConnect: true);
        }

        public bool IsCompanionBridgeConnected()
        {
            return CompanionBridgeClient != null && CompanionBridgeClient.IsConnected;
        }

        public bool IsCompanionBridgeConnecting()
        {
            return CompanionBridgeClient != null && CompanionBridgeClient.IsConnecting;
        }

        public SELDEREXConnectionTransportMode GetActiveTransportMode()
        {
            return activeTransportMode;
        }

        public bool TryGetMaxBleWritePayloadBytes(string serviceUuid, string characteristicUuid, out int bytes)
        {
            bytes = 0;
            if (!isConnected)
            {
                return false;
            }

            switch (deviceState)
            {
                case DeviceState.BLE_STATE:
                    return false;
                default:
                    return false;
            }
        }

        public bool ReadCompanionGattCharacteristic(string characteristicUuid)
        {
            // Requires the bridge to be the active, connected transport; the result arrives later
            // through OnCompanionBridgeReadResultReceived.
            return IsUsingCompanionBridge() && CompanionBridgeClient.SendGattRead(characteristicUuid);
        }

        /// <summary>
        /// Creates the client once and attaches every handler; later calls return immediately.
        /// </summary>
        private void EnsureCompanionBridgeClient()
        {
            if (CompanionBridgeClient != null)
            {
                return;
            }

            CompanionBridgeClient = new SELDEREXCompanionWebSocketBridgeClient();
            CompanionBridgeClient.Connected += OnCompanionBridgeClientConnected;
            CompanionBridgeClient.ConnectionFailed += OnCompanionBridgeClientConnectionFailed;
            CompanionBridgeClient.Closed += OnCompanionBridgeClientClosed;
            CompanionBridgeClient.NotificationReceived += OnCompanionBridgeNotificationReceived;
            CompanionBridgeClient.WriteResultReceived += OnCompanionBridgeWriteResultReceived;
            CompanionBridgeClient.ReadResultReceived += OnCompanionBridgeReadResultReceived;
            CompanionBridgeClient.ErrorReceived += OnCompanionBridgeErrorReceived;
        }

        private void TryAutoConnectCompanionBridge()
        {
            if (!AutoPreferCompanionBridge)
            {
                return;
            }

            StartCompanionBridgeConnect(manualConnect: false);
        }

        /// <summary>
        /// Manual connects reset the blocking flags before the eligibility check, so an earlier
        /// manual disconnect does not refuse them. Non-manual connects return without a report when
        /// ineligible, and a client that is already connected or connecting is left alone.
        /// </summary>
        private void StartCompanionBridgeConnect(bool manualConnect)
        {
            if (manualConnect)
            {
                _companionBridgeManualDisconnect = false;
                _companionBridgeReconnectAttempt = 0;
            }

            if (!CanUseCompanionBridge())
            {
                if (manualConnect)
                {
                    OnCompanionBridgeUnavailable.Invoke("Companion bridge is not eligible because another transport is active, connecting, or the URL is empty.");
                }
                return;
            }

            EnsureCompanionBridgeClient();

            if (CompanionBridgeClient == null || CompanionBridgeClient.IsConnected || CompanionBridgeClient.IsConnecting)
            {
                return;
            }

            ClearCompanionBridgeReconnect();
            _companionBridgeManualDisconnect = false;
            CompanionBridgeClient.Connect(
                CompanionBridgeUrl,
                CompanionBridgePairingToken,
                CompanionBridgeConnectTimeoutSeconds);
        }

        /// <summary>
        /// The bridge is eligible only while the component is live, a URL is set, no manual stop is
        /// in force, serial is not preferred, connected or searching, and no other transport is
        /// active or connecting.
        /// </summary>
        private bool CanUseCompanionBridge()
        {
            if (!Application.isPlaying || _isLifecycleShuttingDown || !isActiveAndEnabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(CompanionBridgeUrl))
            {
                return false;
            }

            if (_companionBridgeManualDisconnect)
            {
                return false;
            }

            if (deviceState == DeviceState.SERIAL_STATE || IsSerialConnected || _serialAutoConnectTaskActive)
            {
                return false;
            }

            if (isConnected && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return false;
            }

            if (_isConnecting && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return false;
            }

            return activeTransportMode == SELDEREXConnectionTransportMode.None
                || activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket;
        }

        private bool IsUsingCompanionBridge()
        {
            return activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket
                && CompanionBridgeClient != null
                && CompanionBridgeClient.IsConnected;
        }

        /// <summary>
        /// Closes the bridge so a native or serial path can take over, and sets the manual flag so
        /// no bridge reconnect competes with that path.
        /// </summary>
        private void StopCompanionBridgeForNativePath(string reason)
        {
            if (CompanionBridgeClient == null && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return;
            }

            ClearCompanionBridgeReconnect();
            _companionBridgeManualDisconnect = true;
            CompanionBridgeClient?.Disconnect();

            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
            }

            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Companion bridge stopped for native path. reason=" + reason, this);
        }

        /// <summary>
        /// Adopts a newly opened bridge as a BLE-style session. If the component is shutting down,
        /// or another transport already took over, the socket is closed instead.
        /// </summary>
        private void OnCompanionBridgeClientConnected()
        {
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
            {
                CompanionBridgeClient?.Disconnect();
                return;
            }

            if ((isConnected && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket) ||
                _isConnecting ||
                IsSerialConnected)
            {
                CompanionBridgeClient?.Disconnect();
                OnCompanionBridgeFallbackToNative.Invoke();
                return;
            }

            _companionBridgeReconnectAttempt = 0;
            _companionBridgeManualDisconnect = false;
            // Forcing BLE_STATE makes InitConnected use its BLE branch. The queue is then held
            // until a ready signal, and ResumeQueueFromSubscription skips the CoreBluetooth
            // confirmation gate because IsUsingCompanionBridge is true.
            deviceState = DeviceState.BLE_STATE;
            _preferredTransport = DeviceState.BLE_STATE;
            SetActiveTransportMode(SELDEREXConnectionTransportMode.CompanionWebSocket);
            InitConnected();
            OnCompanionBridgeConnected.Invoke();
        }

        /// <summary>
        /// Drops the Companion mode, reports the failure and asks for a backoff reconnect, which
        /// ScheduleCompanionBridgeReconnect may refuse.
        /// </summary>
        private void OnCompanionBridgeClientConnectionFailed(string reason)
        {
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
            }

            OnCompanionBridgeUnavailable.Invoke(string.IsNullOrWhiteSpace(reason) ? "Companion bridge unavailable." : reason);
            OnCompanionBridgeFallbackToNative.Invoke();
            ScheduleCompanionBridgeReconnect(reason);
        }

        /// <summary>
        /// Ends the session only if the bridge was the active transport; a reconnect is scheduled
        /// unless the close was manual.
        /// </summary>
        private void OnCompanionBridgeClientClosed(string reason)
        {
            OnCompanionBridgeDisconnected.Invoke();

            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                QueueDisconnectReason(string.IsNullOrWhiteSpace(reason) ? "CompanionBridgeClosed" : reason);
                Disconnected();
            }

            if (!_companionBridgeManualDisconnect)
            {
                ScheduleCompanionBridgeReconnect(reason);
            }
        }

        /// <summary>
        /// Schedules one delayed reconnect with exponential backoff. With the defaults (0.5 s, 8 s,
        /// 3 attempts), attempts 1 to 3 wait 0.5, 1 and 2 s, and a fourth failure only logs that
        /// reconnects have stopped.
        /// </summary>
        private void ScheduleCompanionBridgeReconnect(string reason)
        {
            if (!EnableCompanionBridgeReconnect || _companionBridgeManualDisconnect || !CanUseCompanionBridge())
            {
                return;
            }

            if (CompanionBridgeMaxReconnectAttempts > 0 && _companionBridgeReconnectAttempt >= CompanionBridgeMaxReconnectAttempts)
            {
                SELDEREXLog.Info(
                    SELDEREXLogCategory.Connection,
                    $"Companion bridge reconnect stopped after {_companionBridgeReconnectAttempt} attempts. lastReason={reason}",
                    this);
                return;
            }

            ClearCompanionBridgeReconnect();
            _companionBridgeReconnectAttempt++;
            float delay = Mathf.Min(
                CompanionBridgeReconnectMaxDelaySeconds,
                CompanionBridgeReconnectInitialDelaySeconds * Mathf.Pow(2f, _companionBridgeReconnectAttempt - 1));

            // WaitForSecondsRealtime keeps the backoff independent of Time.timeScale, and
            // eligibility is checked again when the wait ends.
            _companionBridgeReconnectCoroutine = StartCoroutine(DelayedExecutionRealtime(delay, () =>
            {
                _companionBridgeReconnectCoroutine = null;
                if (CanUseCompanionBridge())
                {
                    StartCompanionBridgeConnect(manualConnect: false);
                }
            }));
        }

        private void ClearCompanionBridgeReconnect()
        {
            if (_companionBridgeReconnectCoroutine != null)
            {
                StopCoroutine(_companionBridgeReconnectCoroutine);
                _companionBridgeReconnectCoroutine = null;
            }
        }

        private void SetActiveTransportMode(SELDEREXConnectionTransportMode nextMode)
        {
            if (activeTransportMode == nextMode)
            {
                return;
            }

            activeTransportMode = nextMode;
            OnActiveTransportChanged.Invoke(activeTransportMode);
        }

        /// <summary>
        /// Routes bridge notifications to the same handlers as native BLE. The order matters
        /// because IsUuidMatch also accepts a UUID that contains the short id, and anything
        /// unmatched goes to the firmware-update handler.
        /// </summary>
        private void OnCompanionBridgeNotificationReceived(string characteristicUuid, byte[] payload)
        {
            if (!isConnected || activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket || payload == null)
            {
                return;
            }

            RaiseRawCharacteristicNotification(characteristicUuid, payload);

            if (IsUuidMatch(characteristicUuid, ION_Sub_Characteristic, "6e400003"))
            {
                SELDEREXMessage.ReceiveMessage(payload);
                // Data on this path releases the hold without marking the device ready; readiness
                // then comes from the ready-state notification.
                ResumeQueueFromSubscription("companion-data-notify");
                return;
            }

            if (IsUuidMatch(characteristicUuid, ION_Sub_ReadyStateCharacteristic, "6e400005"))
            {
                OnDeviceReadyStateNotify(payload.ToList());
                return;
            }

            if (IsUuidMatch(characteristicUuid, ION_Sub_ErrorCharacteristic, "6e400006"))
            {
                RaiseErrorUpdateResponse(payload);
                return;
            }

            if (IsBatteryLevelCharacteristicUuid(characteristicUuid))
            {
                OnBatteryLevelNotify(payload);
                return;
            }

            RaiseFirmwareUpdateResponse(payload);
        }

        private void OnCompanionBridgeWriteResultReceived(int requestId, bool ok, string error)
        {
            if (ok)
            {
                SELDEREXLog.Verbose(SELDEREXLogCategory.Connection, $"Companion gatt.write.result ok id={requestId}", this);
            }
            else
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Companion gatt.write.result failed id={requestId} error={error}", this);
            }
        }

        /// <summary>
        /// Successful reads go through the notification routing, so reading the battery
        /// characteristic updates the percentage just as a notification would.
        /// </summary>
        private void OnCompanionBridgeReadResultReceived(int requestId, bool ok, string characteristicUuid, byte[] payload, string error)
        {
            if (!ok)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Companion gatt.read.result failed id={requestId} characteristic={characteristicUuid} error={error}", this);
                return;
            }

            OnCompanionBridgeNotificationReceived(characteristicUuid, payload);
        }

        private void OnCompanionBridgeErrorReceived(int requestId, string error)
        {
            SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Companion bridge error id={requestId} error={error}", this);
        }

        /// <summary>
        /// Per-frame driver. It applies logging changes, flushes a deferred disconnect, completes
        /// the BLE name fallback and applies changed serial settings, then runs the stall check
        /// before the liveness check.
        /// </summary>
        private void Update()
        {
            if (PluginLogLevel != _previousPluginLogLevel || PluginLogCategories != _previousPluginLogCategories)
            {
                ApplyPluginLoggingSettings(initializing: false);
                _previousPluginLogLevel = PluginLogLevel;
                _previousPluginLogCategories = PluginLogCategories;
            }

            FlushDeferredDisconnectNotificationIfReady();
            TryCompleteBleAutoConnectNameFallback();

            if (EnableSerial != _previousEnableSerial || SerialAutoConnect != _previousSerialAutoConnect)
            {
                ApplySerialInspectorToggles(initializing: false);
                _previousEnableSerial = EnableSerial;
                _previousSerialAutoConnect = SerialAutoConnect;
            }

            if (SerialDebugLogging != _previousSerialDebugLogging)
            {
                ApplySerialDebugLoggingFlag(initializing: false);
                _previousSerialDebugLogging = SerialDebugLogging;
            }

            if (SerialRawBufferLogging != _previousSerialRawBufferLogging)
            {
                ApplySerialRawBufferLoggingFlag(initializing: false);
                _previousSerialRawBufferLogging = SerialRawBufferLogging;
            }

            if (SerialRawFileLogging != _previousSerialRawFileLogging)
            {
                ApplySerialRawFileLoggingFlag(initializing: false);
                _previousSerialRawFileLogging = SerialRawFileLogging;
            }

            if (SerialLivenessEnabled != _previousSerialLivenessEnabled ||
                SerialNoDataGraceMs != _previousSerialNoDataGraceMs ||
                SerialProbeOnSilence != _previousSerialProbeOnSilence ||
                SerialProbeTimeoutMs != _previousSerialProbeTimeoutMs ||
                SerialMaxConsecutiveProbeFailures != _previousSerialMaxConsecutiveProbeFailures ||
                SerialAllowNeverTimeout != _previousSerialAllowNeverTimeout)
            {
                ApplySerialLivenessSettingsFlag(initializing: false);
                _previousSerialLivenessEnabled = SerialLivenessEnabled;
                _previousSerialNoDataGraceMs = SerialNoDataGraceMs;
                _previousSerialProbeOnSilence = SerialProbeOnSilence;
                _previousSerialProbeTimeoutMs = SerialProbeTimeoutMs;
                _previousSerialMaxConsecutiveProbeFailures = SerialMaxConsecutiveProbeFailures;
                _previousSerialAllowNeverTimeout = SerialAllowNeverTimeout;
            }

            UpdateSerialStallRevalidation();
            UpdateSerialLiveness();
        }

        public event Action<byte[]> OnFirmwareUpdateResponse;
        public void RaiseFirmwareUpdateResponse(byte[] data)
        {
            OnFirmwareUpdateResponse?.Invoke(data);
        }

        /// <summary>
        /// Blank UUIDs and null data are dropped; listeners receive a clone.
        /// </summary>
        public void RaiseRawCharacteristicNotification(string characteristicUuid, byte[] data)
        {
            if (string.IsNullOrWhiteSpace(characteristicUuid) || data == null)
            {
                return;
            }

            byte[] payloadCopy = (byte[])data.Clone();
            RawCharacteristicNotificationReceived?.Invoke(characteristicUuid, payloadCopy);
        }

        public event Action<byte[]> OnErrorUpdateResponse;
        /// <summary>
        /// Error statuses from all routed sources arrive here. A clone is stored while the original
        /// array goes to OnErrorUpdateResponse, and on BLE the first one stops further error-status
        /// subscribe attempts.
        /// </summary>
        public void RaiseErrorUpdateResponse(byte[] data)
        {
            LatestErrorStatusBytes = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            ErrorStatusVersion++;

            if (deviceState == DeviceState.BLE_STATE)
            {
                bHasReceivedErrorStatusNotification = true;
            }

            OnErrorUpdateResponse?.Invoke(data);
        }

        /// <summary>
        /// Sends the protocol request only when ShouldUseProtocolBatteryFallback allows it, and
        /// SendData also needs a live session.
        /// </summary>
        public void RequestBatteryLevel()
        {
            if (!ShouldUseProtocolBatteryFallback())
            {
                return;
            }

            SendData(MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST);
        }

        /// <summary>
        /// Treats the first byte as a 0-100 percentage; empty payloads are ignored.
        /// </summary>
        public void OnBatteryLevelNotify(IList<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            SetBatteryPercent(data[0], "ble-bas");
        }

        /// <summary>
        /// Clamps the value and raises both events only on a change. Example: 130 becomes 100, and
        /// a repeated 100 raises nothing.
        /// </summary>
        private void SetBatteryPercent(int percent, string source)
        {
            int clampedPercent = Mathf.Clamp(percent, 0, 100);
            if (LastBatteryPercent == clampedPercent)
            {
                return;
            }

            LastBatteryPercent = clampedPercent;
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, $"Battery percent {clampedPercent}% via {source}.", this);
            OnBatteryPercentChanged.Invoke(clampedPercent);
            BatteryPercentChanged?.Invoke(clampedPercent);
        }

        private void ClearBatteryPercentCache()
        {
            LastBatteryPercent = UnknownBatteryPercent;
        }

        private void OnDataReceived(string CharacteristicUUID, sbyte[] DataRecieved)
        {
            if (!isConnected)
            {
                return;
            }

            if (DataRecieved != null)
            {
                byte[] data = Array.ConvertAll(DataRecieved, b => (byte)b);
                RaiseRawCharacteristicNotification(CharacteristicUUID, data);

                if (CharacteristicUUID == ION_Sub_Characteristic)
                {
                    SELDEREXMessage.ReceiveMessage(data);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Message Received Response", this);
                    ResumeQueueFromSubscription("data-notify");
                }
                else if (CharacteristicUUID == ION_Sub_ErrorCharacteristic)
                {
                    RaiseErrorUpdateResponse(data);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Error Update Response", this);
                }
                else if (CharacteristicUUID == ION_Sub_ReadyStateCharacteristic)
                {
                    SELDEREXLog.Verbose(SELDEREXLogCategory.BLE, $"ReadyState Notification value: {data[0]}", this);

                    OnDeviceReadyStateNotify(data.ToList());
                }
                else if (IsBatteryLevelCharacteristicUuid(CharacteristicUUID))
                {
                    OnBatteryLevelNotify(data);
                }
                else
                {
                    RaiseFirmwareUpdateResponse(data);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Firmware Update Response", this);
                }
            }
        }

        /// <summary>
        /// Returns an empty array when no SerialManager exists; otherwise it returns whatever
        /// SerialManager enumerates.
        /// </summary>
        public string[] GetAvailableSerialPorts()
        {
            if (_serialManager == null)
            {
                return Array.Empty<string>();
            }

            return _serialManager.GetAvailablePorts();
        }

        public string[] GetAvailableSupportedSerialPorts()
        {
            if (_serialManager == null)
            {
                return Array.Empty<string>();
            }

            return _serialManager.GetAvailableSupportedPorts();
        }

        [Obsolete("AutoConnectSerial blocks the calling thread. Use AutoConnectSerialAsync or StartSerialAutoConnect instead.")]
        public bool AutoConnectSerial(int baudRate = 115200, bool logDetails = true)
        {
            return AutoConnectSerialBlocking(baudRate, logDetails, SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Runs SerialManager.AutoConnect on the calling thread. Unlike the background path, it
        /// refuses a search that is already running instead of sharing it.
        /// </summary>
        private bool AutoConnectSerialBlocking(int baudRate, bool logDetails, bool probeAllPorts)
        {
            // Notify listeners before any work begins.
            OnConnectionAttemptStarted?.Invoke(DeviceState.SERIAL_STATE, bleStyle, "serial_auto_connect");
            LastSerialAutoConnectFailureReason = string.Empty;

            if (_serialAutoConnectTaskActive)
            {
                LastSerialAutoConnectFailureReason = SerialFailureAlreadyRunning;
                if (logDetails)
                {
                    LogSerialDebug("Serial auto-connect is already running in the background.", force: true);
                }

                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
                return false;
            }

            if (_serialManager == null)
            {
                LastSerialAutoConnectFailureReason = SerialFailureNativeUnavailable;
                if (logDetails)
                {
                    LogSerialDebug("Serial manager unavailable when attempting auto-connect.", force: true);
                }

                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
                return false;
            }
            bool connected;
            try
            {
                // An exception here becomes a failure whose reason carries the exception message.
                connected = _serialManager.AutoConnect(baudRate, probeAllPorts);
            }
            catch (Exception ex)
            {
                connected = false;
                LastSerialAutoConnectFailureReason = $"{SerialFailureException}:{ex.Message}";
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Synchronous serial auto-connect threw an exception: {ex}", this);
            }

            if (connected)
            {
                LastSerialAutoConnectFailureReason = string.Empty;
                FinalizeSerialAutoConnectSuccess(_serialManager.ActivePort, logDetails);
            }
            else
            {
                // Only a failure with no recorded exception asks SerialManager for its reason.
                if (string.IsNullOrWhiteSpace(LastSerialAutoConnectFailureReason))
                {
                    LastSerialAutoConnectFailureReason = ResolveSerialAutoConnectFailureReason();
                }

                if (logDetails)
                {
                    LogSerialDebug($"Serial auto-connect failed: {LastSerialAutoConnectFailureReason}.", force: true);
                }
                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
            }

            return connected;
        }

        public Task<bool> AutoConnectSerialAsync(int baudRate = 115200, bool logDetails = true)
        {
            return AutoConnectSerialAsync(baudRate, logDetails, SerialProbeAllPortsOnAutoConnect);
        }

        public Task<bool> AutoConnectSerialAsync(int baudRate, bool logDetails, bool probeAllPorts)
        {
            return StartSerialAutoConnectAttempt(baudRate, logDetails, "serial_auto_connect_async", false, false, probeAllPorts);
        }

        public void StartSerialAutoConnect()
        {
            AutoConnectSerialAsync();
        }

        private void FinalizeSerialAutoConnectSuccess(string activePort, bool logDetails)
        {
            deviceState = DeviceState.SERIAL_STATE;
            _preferredTransport = DeviceState.SERIAL_STATE;
            if (!string.IsNullOrWhiteSpace(activePort))
            {
                activeDeviceName = activePort;
            }

            if (logDetails)
            {
                LogSerialDebug($"Serial auto-connect succeeded: {activeDeviceName}.");
            }

            InitConnected();
        }

        /// <summary>
        /// Starts, reuses or completes at once a serial search. It is refused while the component
        /// is not live and shared while one is running, and it succeeds at once when a port is
        /// already open. Otherwise SerialManager.AutoConnect runs on the thread pool and the
        /// outcome is handled on the main thread.
        /// </summary>
        private Task<bool> StartSerialAutoConnectAttempt(
            int baudRate,
            bool logDetails,
            string context,
            bool resetTransportOnFailure,
            bool allowBleFallback,
            bool probeAllPorts)
        {
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
            {
                return Task.FromResult(false);
            }

            if (_serialAutoConnectTaskActive)
            {
                // Reuse the in-flight native handshake/port ownership rather than starting a second
                // competing scan. Returning its completion lets a later caller observe the same
                // terminal success/failure without corrupting shared serial state.
                LogSerialDebug($"Serial auto-connect is already running; reusing the active attempt for '{context}'.");
                return _serialAutoConnectCompletion?.Task ?? Task.FromResult(false);
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult on the main thread.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _serialAutoConnectCompletion = completion;
            LastSerialAutoConnectFailureReason = string.Empty;

            // Without a SerialManager the attempt still goes through
            // CompleteSerialAutoConnectAttempt, so failure reporting and BLE fallback behave as
            // for a normal failure.
            if (_serialManager == null)
            {
                OnConnectionAttemptStarted?.Invoke(DeviceState.SERIAL_STATE, bleStyle, context);
                int nullFailureAttemptId = ++_serialAutoConnectAttemptId;
                _serialAutoConnectTaskActive = true;
                CompleteSerialAutoConnectAttempt(
                    nullFailureAttemptId,
                    false,
                    null,
                    completion,
                    logDetails,
                    context,
                    resetTransportOnFailure,
                    allowBleFallback);
                return completion.Task;
            }

            // An already open port counts as success at once, without raising
            // OnConnectionAttemptStarted.
            if (_serialManager.IsConnected)
            {
                FinalizeSerialAutoConnectSuccess(_serialManager.ActivePort, logDetails);
                _serialAutoConnectCompletion = null;
                completion.TrySetResult(true);
                return completion.Task;
            }

            OnConnectionAttemptStarted?.Invoke(DeviceState.SERIAL_STATE, bleStyle, context);
            // The id captured here is compared when the result comes back.
            int attemptId = ++_serialAutoConnectAttemptId;
            _serialAutoConnectTaskActive = true;
            LogSerialDebug($"Starting background serial auto-connect (context: {context}).");

            Task.Run(() =>
            {
                bool connected = false;
                Exception error = null;

                try
                {
                    connected = _serialManager.AutoConnect(baudRate, probeAllPorts);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // Completion touches Unity objects, so it is marshalled back through
                // MainThreadDispatcher.
                MainThreadDispatcher.ExecuteOnMainThread(() =>
                    CompleteSerialAutoConnectAttempt(
                        attemptId,
                        connected,
                        error,
                        completion,
                        logDetails,
                        context,
                        resetTransportOnFailure,
                        allowBleFallback));
            });

            return completion.Task;
        }

        /// <summary>
        /// Main-thread completion of a serial attempt. Results from an outdated attempt or a dead
        /// component are discarded and any port they opened is closed. Success finalises the
        /// session; failure closes the port and then either reports the failure or switches back to
        /// BLE.
        /// </summary>
        private void CompleteSerialAutoConnectAttempt(
            int attemptId,
            bool connected,
            Exception error,
            TaskCompletionSource<bool> completion,
            bool logDetails,
            string context,
            bool resetTransportOnFailure,
            bool allowBleFallback)
        {
            // Only the current completion clears the running flags, so an older attempt finishing
            // late cannot mark a newer one as finished.
            if (_serialAutoConnectCompletion == completion)
            {
                _serialAutoConnectTaskActive = false;
                _serialAutoConnectCompletion = null;
            }

            if (attemptId != _serialAutoConnectAttemptId
                || _isLifecycleShuttingDown
                || !Application.isPlaying
                || !isActiveAndEnabled)
            {
                if (connected && _serialManager != null)
                {
                    // The Unity lifetime changed while native code was connecting. Do not adopt or
                    // initialize a transport on a dead ConnectionManager.
                    _serialManager.Disconnect();
                }

                completion?.TrySetResult(false);
                return;
            }

            if (error != null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Serial auto-connect from '{context}' threw an exception: {error}", this);
            }

            if (connected)
            {
                LastSerialAutoConnectFailureReason = string.Empty;
                string activePort = _serialManager != null ? _serialManager.ActivePort : activeDeviceName;
                FinalizeSerialAutoConnectSuccess(activePort, logDetails);
                completion?.TrySetResult(true);
                return;
            }

            string reason = error != null
                ? $"{SerialFailureException}:{error.Message}"
                : ResolveSerialAutoConnectFailureReason();
            LastSerialAutoConnectFailureReason = reason;
            SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Serial auto-connect from '{context}' failed: {reason}.", this);

            if (logDetails)
            {
                LogSerialDebug($"Serial auto-connect from '{context}' failed: {reason}.", force: true);
            }

            // A timed-out handshake can leave native ownership or the managed stream in a partial
            // state. Unconditionally release it from this terminal failure boundary.
            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }

            // Non-global callers get the failure event and keep their transport preference.
            if (!resetTransportOnFailure)
            {
                OnSerialAutoConnectFailed?.Invoke(reason);
                completion?.TrySetResult(false);
                return;
            }

            // Global attempts turn serial off, with the shadows updated so Update does not apply
            // the toggle again.
            EnableSerial = false;
            SerialAutoConnect = false;
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;

            ApplyPreferredTransport(
                DeviceState.BLE_STATE,
                context: allowBleFallback ? "GlobalAutoConnectFallback" : "GlobalAutoConnectSerialOnlyFailed",
                allowAutoConnect: false);

            if (!allowBleFallback)
            {
                OnSerialAutoConnectFailed?.Invoke(reason);
                completion?.TrySetResult(false);
                return;
            }

            // With fallback, HandleBLEOnGlobalConnect is raised instead of
            // OnSerialAutoConnectFailed, and the Task still reports false.
            HandleBLEOnGlobalConnect?.Invoke();
            completion?.TrySetResult(false);
        }

        /// <summary>
        /// Uses SerialManager's own reason when it has one, otherwise the generic code.
        /// </summary>
        private string ResolveSerialAutoConnectFailureReason()
        {
            if (_serialManager == null)
            {
                return SerialFailureNativeUnavailable;
            }

            string nativeReason = _serialManager.LastAutoConnectFailureReason;
            if (!string.IsNullOrWhiteSpace(nativeReason))
            {
                return nativeReason;
            }

            return SerialFailureAutoConnectFailed;
        }

        /// <summary>
        /// Applies the two serial toggles. Turning serial off closes the port and returns to BLE;
        /// turning it on prefers serial and, while playing, may start an auto-connect.
        /// </summary>
        private void ApplySerialInspectorToggles(bool initializing = false)
        {
            string reason = initializing ? "InspectorInit" : "Inspector";

            if (!initializing)
            {
                LogSerialDebug($"Inspector toggles -> EnableSerial={EnableSerial}, SerialAutoConnect={SerialAutoConnect}, playing={Application.isPlaying}.");
            }

            if (!EnableSerial)
            {
                LogSerialDebug("Serial disabled via inspector; tearing down active serial session if any.");

                if (Application.isPlaying && _serialManager != null)
                {
                    _serialManager.Disconnect();
                }

                ApplyPreferredTransport(DeviceState.BLE_STATE, context: reason, allowAutoConnect: false);
                LogSerialDebug("Serial disabled; returning to BLE state.");
                return;
            }

            ApplyPreferredTransport(DeviceState.SERIAL_STATE, context: reason, allowAutoConnect: Application.isPlaying);
        }

        /// <summary>
        /// Examples: with EnableSerial true, any request gives SERIAL_STATE; with EnableSerial
        /// false, a SERIAL_STATE request becomes BLE_STATE, and other requests pass through
        /// unchanged.
        /// </summary>
        private DeviceState ResolvePreferredTransport(DeviceState requested)
        {
            // The explicit inspector switch always wins. When it is disabled the runtime returns to
            // the BLE default.
            if (EnableSerial)
            {
                return DeviceState.SERIAL_STATE;
            }

            if (requested == DeviceState.SERIAL_STATE)
            {
                return DeviceState.BLE_STATE;
            }

            return requested;
        }

        /// <summary>
        /// Stores the resolved preference and moves deviceState to it. Switching to serial stops
        /// the bridge and scanning, and switching to BLE drops a Serial transport mode.
        /// Auto-connect is considered only when allowAutoConnect is set.
        /// </summary>
        private void ApplyPreferredTransport(DeviceState requested, string context, bool allowAutoConnect = true)
        {
            DeviceState resolved = ResolvePreferredTransport(requested);
            _preferredTransport = resolved;

            if (deviceState == resolved)
            {
                if (resolved == DeviceState.SERIAL_STATE && allowAutoConnect)
                {
                    MaybeAutoConnectSerial(context);
                }

                return;
            }

            if (resolved == DeviceState.SERIAL_STATE)
            {
                LogSerialDebug($"Switching transport to Serial (context: {context}).");
                StopCompanionBridgeForNativePath($"Preferred transport switched to Serial ({context}).");
                deviceState = DeviceState.SERIAL_STATE;
                StopScan();

                if (allowAutoConnect)
                {
                    MaybeAutoConnectSerial(context);
                }
            }
            else
            {
                if (deviceState == DeviceState.SERIAL_STATE)
                {
                    LogSerialDebug($"Switching transport to BLE (context: {context}).");
                }

                deviceState = DeviceState.BLE_STATE;
                if (activeTransportMode == SELDEREXConnectionTransportMode.Serial)
                {
                    SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
                }
            }
        }

        /// <summary>
        /// Starts a quiet background search only when the component is live and playing,
        /// SerialAutoConnect is on, and no port or search exists. A failure is reported through
        /// OnSerialAutoConnectFailed without changing transport.
        /// </summary>
        private void MaybeAutoConnectSerial(string context)
        {
            if (_isLifecycleShuttingDown || !isActiveAndEnabled)
            {
                return;
            }

            if (!Application.isPlaying)
            {
                return;
            }

            if (!SerialAutoConnect)
            {
                return;
            }

            if (_serialManager == null || _serialManager.IsConnected || _serialAutoConnectTaskActive)
            {
                return;
            }

            LogSerialDebug("Serial auto-connect conditions met.");
            StartSerialAutoConnectAttempt(115200, false, context, false, false, SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Code-side counterpart of the inspector switch. For serial it enables the switch and may
        /// start a logged search; for BLE it disables the switch and closes an open port. The
        /// shadows are updated so Update does not apply the changes again.
        /// </summary>
        public void SetPreferredTransport(DeviceState preferred, bool autoConnectSerial = true)
        {
            if (preferred == DeviceState.SERIAL_STATE)
            {
                EnableSerial = true;
                _previousEnableSerial = EnableSerial;
                ApplyPreferredTransport(DeviceState.SERIAL_STATE, context: "SetPreferredTransport", allowAutoConnect: false);

                if (autoConnectSerial)
                {
                    StartSerialAutoConnectAttempt(115200, true, "SetPreferredTransport", false, false, SerialProbeAllPortsOnAutoConnect);
                }
            }
            else
            {
                EnableSerial = false;
                _previousEnableSerial = EnableSerial;

                if (_serialManager != null && _serialManager.IsConnected)
                {
                    _serialManager.Disconnect();
                }
                ApplyPreferredTransport(DeviceState.BLE_STATE, context: "SetPreferredTransport", allowAutoConnect: false);
            }

            _previousSerialAutoConnect = SerialAutoConnect;
            _previousSerialDebugLogging = SerialDebugLogging;
            _previousSerialRawBufferLogging = SerialRawBufferLogging;
            _previousSerialRawFileLogging = SerialRawFileLogging;
        }

        /// <summary>
        /// Pushes the flag into SerialManager; during Awake only an enabled flag is logged.
        /// </summary>
        private void ApplySerialDebugLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.DebugLogging = SerialDebugLogging;
            }

            if (initializing)
            {
                if (SerialDebugLogging)
                {
                    SELDEREXLog.Info(SELDEREXLogCategory.Serial, "Debug logging enabled.", this);
                }

                return;
            }

            string state = SerialDebugLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Debug logging {state}.", this);
        }

        private void ApplySerialRawBufferLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.RawBufferLogging = SerialRawBufferLogging;
            }

            if (initializing)
            {
                return;
            }

            string state = SerialRawBufferLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Raw buffer logging {state}.", this);
        }

        private void ApplySerialRawFileLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.RawFileLogging = SerialRawFileLogging;
            }

            if (initializing)
            {
                return;
            }

            string state = SerialRawFileLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Raw file logging {state}.", this);
        }

        /// <summary>
        /// Resolves the liveness settings with the same floors used at runtime and pushes them to
        /// SerialManager. SerialAllowNeverTimeout with a grace of 0 switches SerialManager's
        /// heartbeat watchdog off and clears local tracking, and the log then shows grace=never.
        /// </summary>
        private void ApplySerialLivenessSettingsFlag(bool initializing = false)
        {
            int resolvedGrace = Math.Max(0, SerialNoDataGraceMs);
            int resolvedProbeTimeout = Math.Max(250, SerialProbeTimeoutMs);
            int resolvedMaxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);
            int resolvedStallThreshold = Math.Max(250, SerialStallThresholdMs);
            bool hasNeverTimeoutOverride = SerialAllowNeverTimeout && resolvedGrace <= 0;

            if (_serialManager != null)
            {
                _serialManager.HeartbeatWatchdogEnabled = SerialLivenessEnabled && !hasNeverTimeoutOverride;
                _serialManager.HeartbeatStartupGraceMs = resolvedGrace;
                _serialManager.HeartbeatTimeoutMs = resolvedProbeTimeout;
            }

            if (!SerialLivenessEnabled || hasNeverTimeoutOverride)
            {
                ResetSerialLivenessTracking();
            }

            if (initializing)
            {
                return;
            }

            string livenessState = SerialLivenessEnabled ? "enabled" : "disabled";
            string graceText = hasNeverTimeoutOverride ? "never (debug override)" : $"{resolvedGrace}ms";
            SELDEREXLog.Info(
                SELDEREXLogCategory.Serial,
                $"Liveness {livenessState}. grace={graceText}, probeTimeout={resolvedProbeTimeout}ms, maxProbeFailures={resolvedMaxProbeFailures}, probeOnSilence={SerialProbeOnSilence}, stallRevalidate={SerialRevalidateAfterStall}, stallThreshold={resolvedStallThreshold}ms.",
                this);
        }

        /// <summary>
        /// Clears only the transport-mismatch timers used by UpdateSerialLiveness.
        /// </summary>
        private void ResetTransportMismatchTracking()
        {
            _serialTransportLostSinceRealtime = -1f;
            _serialLastProbeSentRealtime = -1f;
            _serialConsecutiveProbeFailures = 0;
        }

        private void ResetSerialSessionRevalidation()
        {
            _serialSessionRevalidationActive = false;
            _serialSessionLastProbeRealtime = -1f;
            _serialSessionProbeAttempts = 0;
        }

        /// <summary>
        /// Any inbound serial traffic at or after the last revalidation probe ends revalidation as
        /// a success.
        /// </summary>
        private void NoteSerialInboundActivity()
        {
            _serialLastInboundRealtime = Time.realtimeSinceStartup;

            if (_serialSessionRevalidationActive &&
                _serialSessionLastProbeRealtime >= 0f &&
                _serialLastInboundRealtime >= _serialSessionLastProbeRealtime)
            {
                LogSerialDebug("Serial session revalidation succeeded after receiving inbound data.");
                ResetSerialSessionRevalidation();
            }
        }

        /// <summary>
        /// Public hook for inbound serial traffic; it does nothing unless the session is serial.
        /// </summary>
        public void NotifySerialInboundActivity()
        {
            if (deviceState == DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }
        }

        /// <summary>
        /// Clears the mismatch, revalidation and inbound timing together.
        /// </summary>
        private void ResetSerialLivenessTracking()
        {
            ResetTransportMismatchTracking();
            ResetSerialSessionRevalidation();
            _serialLastInboundRealtime = -1f;
        }

        /// <summary>
        /// Detects long frame gaps during a serial session and checks the link with
        /// DEVICE_STATE_REQUEST probes. With the defaults (1000 ms threshold, 3000 ms probe
        /// timeout, 2 probes), a 1.4 s frame gap sends probe 1 at once and probe 2 three seconds
        /// later; three seconds after that, with no inbound traffic, Disconnect runs.
        /// </summary>
        private void UpdateSerialStallRevalidation()
        {
            float now = Time.realtimeSinceStartup;
            if (_serialLastUpdateRealtime < 0f)
            {
                _serialLastUpdateRealtime = now;
                return;
            }

            // The previous frame time is advanced before any of the checks below can return, so a
            // stall is measured as a single frame gap.
            float deltaSeconds = now - _serialLastUpdateRealtime;
            _serialLastUpdateRealtime = now;

            if (!SerialLivenessEnabled || !SerialRevalidateAfterStall)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (!isConnected || _isConnecting || deviceState != DeviceState.SERIAL_STATE)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (_serialManager == null || !_serialManager.IsConnected)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            int stallThresholdMs = Math.Max(250, SerialStallThresholdMs);
            float deltaMs = deltaSeconds * 1000f;
            if (!_serialSessionRevalidationActive && deltaMs >= stallThresholdMs)
            {
                _serialSessionRevalidationActive = true;
                _serialSessionLastProbeRealtime = -1f;
                _serialSessionProbeAttempts = 0;
                LogSerialDebug($"Main-thread stall detected ({deltaMs:0}ms); starting serial session revalidation.");
            }

            if (!_serialSessionRevalidationActive)
            {
                return;
            }

            // Inbound traffic seen after the last probe means the device answered.
            if (_serialSessionLastProbeRealtime >= 0f && _serialLastInboundRealtime >= _serialSessionLastProbeRealtime)
            {
                LogSerialDebug("Serial session revalidation succeeded.");
                ResetSerialSessionRevalidation();
                return;
            }

            int probeTimeoutMs = Math.Max(250, SerialProbeTimeoutMs);
            int maxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);

            if (_serialSessionLastProbeRealtime < 0f)
            {
                _serialSessionProbeAttempts = 1;
                _serialSessionLastProbeRealtime = now;
                LogSerialDebug($"Serial stall revalidation probe {_serialSessionProbeAttempts}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
                SendData(MessageTypes.DEVICE_STATE_REQUEST);
                return;
            }

            float sinceProbeMs = (now - _serialSessionLastProbeRealtime) * 1000f;
            if (sinceProbeMs < probeTimeoutMs)
            {
                return;
            }

            // Reached only after the last probe's timeout has passed without a reply.
            if (_serialSessionProbeAttempts >= maxProbeFailures)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Serial,
                    $"Serial session revalidation timed out after stall ({maxProbeFailures} probes); forcing disconnect.",
                    this);
                ResetSerialSessionRevalidation();
                QueueDisconnectReason("SerialStallRevalidationTimeout");
                Disconnect();
                return;
            }

            _serialSessionProbeAttempts++;
            _serialSessionLastProbeRealtime = now;
            LogSerialDebug($"Serial stall revalidation probe {_serialSessionProbeAttempts}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
            SendData(MessageTypes.DEVICE_STATE_REQUEST);
        }

        /// <summary>
        /// Handles a session that still says it is connected over serial while SerialManager
        /// reports no port. With the defaults (3000 ms grace, 3000 ms probe timeout, 2 failures):
        /// mismatch seen at t=0, first probe at t=3 s, retry at t=6 s, Disconnect at t=9 s. It
        /// recovers only when SerialManager reports connected again.
        /// </summary>
        private void UpdateSerialLiveness()
        {
            if (!SerialLivenessEnabled)
            {
                ResetSerialLivenessTracking();
                return;
            }

            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
            {
                ResetSerialLivenessTracking();
                return;
            }

            if (!isConnected || _isConnecting || deviceState != DeviceState.SERIAL_STATE)
            {
                ResetSerialLivenessTracking();
                return;
            }

            if (_serialManager == null)
            {
                ResetSerialLivenessTracking();
                return;
            }

            // A live port clears the mismatch timers; inbound silence alone triggers nothing in
            // this method.
            if (_serialManager.IsConnected)
            {
                ResetTransportMismatchTracking();
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_serialTransportLostSinceRealtime < 0f)
            {
                _serialTransportLostSinceRealtime = now;
                _serialLastProbeSentRealtime = -1f;
                _serialConsecutiveProbeFailures = 0;
                LogSerialDebug("Serial liveness mismatch detected; entering grace period.");
                return;
            }

            int graceMs = Math.Max(0, SerialNoDataGraceMs);
            bool hasNeverTimeoutOverride = SerialAllowNeverTimeout && graceMs <= 0;
            if (hasNeverTimeoutOverride)
            {
                return;
            }

            // With a grace of 0 and no override, probing starts on the frame after the mismatch is
            // first seen.
            if (graceMs > 0)
            {
                float elapsedMs = (now - _serialTransportLostSinceRealtime) * 1000f;
                if (elapsedMs < graceMs)
                {
                    return;
                }
            }

            // When probing is off, the end of the grace period alone forces the disconnect.
            if (!SerialProbeOnSilence)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial liveness grace exceeded; forcing disconnect.", this);
                QueueDisconnectReason("SerialLivenessGraceExceeded");
                Disconnect();
                return;
            }

            int probeTimeoutMs = Math.Max(250, SerialProbeTimeoutMs);
            int maxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);

            if (_serialLastProbeSentRealtime < 0f)
            {
                _serialLastProbeSentRealtime = now;
                LogSerialDebug("Serial liveness probe -> DEVICE_STATE_REQUEST.");
                SendData(MessageTypes.DEVICE_STATE_REQUEST);
                return;
            }

            float sinceProbeMs = (now - _serialLastProbeSentRealtime) * 1000f;
            if (sinceProbeMs < probeTimeoutMs)
            {
                return;
            }

            _serialConsecutiveProbeFailures++;
            if (_serialConsecutiveProbeFailures >= maxProbeFailures)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Serial,
                    $"Serial liveness probes exhausted ({_serialConsecutiveProbeFailures}/{maxProbeFailures}); forcing disconnect.",
                    this);
                QueueDisconnectReason("SerialLivenessProbeExhausted");
                Disconnect();
                return;
            }

            _serialLastProbeSentRealtime = now;
            LogSerialDebug($"Serial liveness probe retry {_serialConsecutiveProbeFailures + 1}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
            SendData(MessageTypes.DEVICE_STATE_REQUEST);
        }

        /// <summary>
        /// Forced messages are logged at Info even when SerialDebugLogging is off; the others are
        /// logged at Verbose and only when it is on.
        /// </summary>
        private void LogSerialDebug(string message, bool force = false)
        {
            if (!force && !SerialDebugLogging)
            {
                return;
            }

            if (force)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Serial, message, this);
            }
            else
            {
                SELDEREXLog.Verbose(SELDEREXLogCategory.Serial, message, this);
            }
        }

        /// <summary>
        /// Builds a one-line description of a queued packet only when SerialDebugLogging is on; a
        /// tube of -1 is shown as "--".
        /// </summary>
        private void MaybeLogSerialEnqueue(MessageTypes messageType, int tube, byte[] payload, byte[] packet, string stringPayload = null)
        {
            if (!SerialDebugLogging)
            {
                return;
            }

            var builder = new System.Text.StringBuilder();
            builder.Append("Enqueue -> message=");
            builder.Append(messageType);
            builder.Append(" tube=");
            builder.Append(tube >= 0 ? tube.ToString() : "--");
            builder.Append(" payloadBytes=");
            builder.Append(payload != null ? payload.Length : 0);

            if (payload != null && payload.Length > 0)
            {
                builder.Append(" payload=");
                builder.Append(FormatBytesHex(payload));
            }

            if (!string.IsNullOrEmpty(stringPayload))
            {
                builder.Append(" text=\"");
                builder.Append(TruncateForLog(stringPayload));
                builder.Append("\"");
            }

            if (packet != null && packet.Length > 0)
            {
                builder.Append(" packet=");
                builder.Append(FormatBytesHex(packet));
            }

            builder.Append(" transport=");
            builder.Append(deviceState == DeviceState.SERIAL_STATE ? "Serial" : $"{deviceState}");

            LogSerialDebug(builder.ToString());
        }

        /// <summary>
        /// BitConverter formats bytes as dash-separated hex pairs, for example {0x0A, 0xFF} as
        /// "0A-FF".
        /// </summary>
        private static string FormatBytesHex(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "(empty)";
            }

            return BitConverter.ToString(data);
        }

        /// <summary>
        /// Example: a 100-character string becomes its first 61 characters plus "...", 64
        /// characters in total.
        /// </summary>
        private static string TruncateForLog(string value, int maxLength = 64)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Order of preference: the Companion device name, then the open serial port, then the
        /// native peripheral name, then activeDeviceName.
        /// </summary>
        public string GetDeviceName()
        {
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket && CompanionBridgeClient != null)
            {
                return CompanionBridgeClient.DeviceName ?? activeDeviceName;
            }

            if (deviceState == DeviceState.SERIAL_STATE && _serialManager != null && _serialManager.IsConnected)
            {
                return _serialManager.ActivePort ?? activeDeviceName;
            }

            if (connectedION == null)
            {
                return activeDeviceName;
            }

            switch (deviceState)
            {
                case DeviceState.BLE_STATE:
                    return connectedION.name;
                default:
                    return connectedION.name;
            }
        }

        public bool IsConnectingInProgress()
        {
            return _isConnecting || _serialAutoConnectTaskActive;
        }

        /// <summary>
        /// Arms a one-shot BLE auto-connect and starts BLE through Init. An id match connects on
        /// the next advertisement; a name match connects only if it is the only one found within
        /// the fallback window. Returns false while busy or when both inputs are blank.
        /// </summary>
        public bool BeginBleAutoConnectToDevice(string targetDeviceId, string targetDeviceName, BLEConnectionStyle connectionStyle = BLEConnectionStyle.SCAN)
        {
            if (isConnected || _isConnecting)
            {
                return false;
            }

            string normalizedTargetId = string.IsNullOrWhiteSpace(targetDeviceId) ? string.Empty : targetDeviceId.Trim();
            string normalizedTargetName = string.IsNullOrWhiteSpace(targetDeviceName) ? string.Empty : targetDeviceName.Trim();

            if (string.IsNullOrEmpty(normalizedTargetId) && string.IsNullOrEmpty(normalizedTargetName))
            {
                return false;
            }

            ResetBleAutoConnectNameFallback();
            _bleAutoConnectTargetDeviceId = normalizedTargetId;
            _bleAutoConnectTargetDeviceName = normalizedTargetName;
            _bleAutoConnectTargetActive = true;
            // Set just before Init, so Init keeps the target it would otherwise clear.
            _preserveBleAutoConnectTargetForNextInit = true;

            Init(DeviceState.BLE_STATE, connectionStyle);
            return true;
        }

        /// <summary>
        /// Disarms the auto-connect and closes any open name-fallback window.
        /// </summary>
        public void ClearBleAutoConnectTarget()
        {
            _bleAutoConnectTargetActive = false;
            _preserveBleAutoConnectTargetForNextInit = false;
            _bleAutoConnectTargetDeviceId = string.Empty;
            _bleAutoConnectTargetDeviceName = string.Empty;
            ResetBleAutoConnectNameFallback();
        }

        public string GetConnectingDeviceId()
        {
            return _connectingDeviceId;
        }

        /// <summary>
        /// Same order of preference as GetDeviceName. For serial the id is the port name, and null
        /// is returned when nothing is known.
        /// </summary>
        public string GetActiveDeviceId()
        {
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket && CompanionBridgeClient != null)
            {
                return CompanionBridgeClient.DeviceId;
            }

            if (deviceState == DeviceState.SERIAL_STATE && _serialManager != null && _serialManager.IsConnected)
            {
                return _serialManager.ActivePort;
            }

            if (connectedION == null)
            {
                return null;
            }

            switch (deviceState)
            {
                case DeviceState.BLE_STATE:
                    return connectedION.identifier;
                default:
                    return connectedION.identifier;
            }
        }

        public void Connect(string str)
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Connect requested. target=" + str, this);
            switch (deviceState)
            {
                case DeviceState.SERIAL_STATE:
                    if (_serialManager == null)
                    {
                        LogSerialDebug("Serial manager unavailable when attempting manual serial connect.", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial manager unavailable on this platform instance.", this);
                        return;
                    }

                    LogSerialDebug($"Manual serial connect attempt: {str}");
                    // A manual serial connect opens the named port at 115200 baud and starts a
                    // session through InitConnected; a failure is only logged.
                    if (_serialManager.Connect(str, 115200))
                    {
                        activeDeviceName = str;
                        InitConnected();
                        LogSerialDebug($"Manual serial connect succeeded: {str}");
                    }
                    else
                    {
                        LogSerialDebug($"Manual serial connect failed: {str}", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Failed to open serial connection on {str}.", this);
                    }
                    break;
                case DeviceState.BLE_STATE:
                    try
                    {
                        activeDeviceName = str;
                    }
                    catch (Exception ex)
                    {
                        SELDEREXLog.Exception(SELDEREXLogCategory.Connection, ex, this);
                    }
                    break;

            }
        }

        /// <summary>
        /// Common start of a session for every transport. It resets per-session state, counts a new
        /// session id when coming from disconnected, and stops the watchdog and scanning. It then
        /// branches on deviceState before raising OnBLEConnected and scheduling the CSV upload.
        /// </summary>
        public void InitConnected()
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "InitConnected", this);
            // Captured before isConnected is set, so a repeated call on a live session keeps the
            // same session id while still resetting per-session state.
            bool wasDisconnected = !isConnected;
            LastDisconnectWasDeviceSleep = false;
            bIsDeviceSleeping = false;
            ResetNotificationSubscriptions();
            ClearDeferredDisconnectNotification();
            bIsSubbedToReadyState = false;
            bHasReceivedErrorStatusNotification = false;
            LatestErrorStatusBytes = Array.Empty<byte>();
            ErrorStatusVersion = 0;
            ClearBatteryPercentCache();
            ResetSerialLivenessTracking();

            if (wasDisconnected)
            {
                ConnectionSessionId++;
                if (ConnectionSessionId == 0)
                {
                    ConnectionSessionId = 1;
                }

                SELDEREXLog.Info(
                    SELDEREXLogCategory.Connection,
                    $"Started connection session {ConnectionSessionId}. deviceState={deviceState}, deviceId='{(GetActiveDeviceId() ?? string.Empty)}'",
                    this);
            }

            isConnected = true;
            _isConnecting = false;
            _connectingDeviceId = null;

            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            StopScan();
            switch (deviceState)
            {
                // Serial sessions skip the subscription hold. The queue resumes now, and the
                // inbound and update timers are set to the current time so the liveness and stall
                // checks start from this moment.
                case DeviceState.SERIAL_STATE:
                    SetActiveTransportMode(SELDEREXConnectionTransportMode.Serial);
                    MessageQueueManager.ResumeQueue();
                    _serialLastInboundRealtime = Time.realtimeSinceStartup;
                    _serialLastUpdateRealtime = _serialLastInboundRealtime;
                    if (connectionUI != null)
                    {
                        connectionUI.Connected("usb");
                    }
                    connectionType = "USB";
                    break;
                // Native BLE and Companion sessions both hold the queue until readiness is
                // confirmed; the mode stays CompanionWebSocket when the bridge has set it.
                case DeviceState.BLE_STATE:
                    if (activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
                    {
                        SetActiveTransportMode(SELDEREXConnectionTransportMode.NativeBle);
                    }

                    BeginSubscriptionHold();
                    SubEssentialNotifications();

                    if (connectionUI != null)
                    {
                        connectionUI.Connected("bluetooth");
                    }

                    connectionType = "BLE";
                    break;
            }

            // Read after the branch so the serial port or peripheral name is available.
            activeDeviceName = GetDeviceName();

            OnBLEConnected.Invoke();

            HandleConnected();

        }

        /// <summary>
        /// Uploads the configured assets through CSVMultiUploadStart when there are any.
        /// </summary>
        public void DeivceManagedMultiUploadCsv()
        {
            if (OdorAssetsToUpload.Length > 0)
            {
                CSVMultiUploadStart(OdorAssetsToUpload.ToList());
            }
        }

        IEnumerator AppleMultiCSVUploadSolution()
        {
            // Delay after connection so the device is ready before uploading.
            yield return new WaitForSeconds(3);

            DeivceManagedMultiUploadCsv();
        }

        private void HandleConnected()
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "HandleConnected", this);
            StartCoroutine(AppleMultiCSVUploadSolution());
        }

        public void CancelFirmwareErrorTimeout()
        {
            CancelInvoke("FirmwareErrorTimeout");
        }

        private void FirmwareErrorTimeout()
        {

        }


        /// <summary>
        /// Starts the availability probe if needed and answers true while the state is pending;
        /// otherwise it needs BLE to be both enabled and supported. Right after launch it therefore
        /// returns true before the first state callback arrives.
        /// </summary>
        public bool CheckForBle()
        {
            EnsureBleAvailabilityProbeStarted();
            if (IsBleAvailabilityPending())
            {
                return true;
            }

            return IsBLEEnabled() && IsBLESupported();
        }

        public void EnsureBleAvailabilityProbeStarted()
        {
            EnsureAppleCoreBluetoothStarted(startScanIfPoweredOn: false);
        }

        public bool IsBleAvailabilityPending()
        {
            return IsAppleBleAvailabilityPending();
        }

        /// <summary>
        /// Starts the probe if needed and returns the current state, which may still be Unknown.
        /// </summary>
        public SELDEREXBleAvailabilityState GetBleAvailabilityState()
        {
            EnsureBleAvailabilityProbeStarted();
            return _appleBleAvailabilityState;
        }

        /// <summary>
        /// Stops the idle Apple BLE transport so it can be restarted after a launch-time
        /// initialization race. Does nothing while connected or connecting.
        /// </summary>
        public bool TryResetIdleAppleBleTransportForRecovery()
        {
            // A pending notification hold also counts as busy.
            if (isConnected || _isConnecting || _waitingForNotificationReady)
            {
                return false;
            }

            SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "Recreating the idle Apple BLE transport after a launch-time initialization race.", this);
            StopAppleCoreBluetoothForLifecycle();
            return true;
        }

        /// <summary>
        /// The SendData overloads build a packet with SELDEREXMessage.CreateMessage and hand it to
        /// MessageQueueManager.Add; none of them writes to a transport directly, and all need
        /// CanDispatchOutboundPacket.
        /// </summary>
        public void SendData(MessageTypes messageType)
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] message = null;
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, -1, message);
            MaybeLogSerialEnqueue(messageType, -1, Array.Empty<byte>(), packet);
            MessageQueueManager.Add(packet);
        }

        public void SendData(MessageTypes messageType, int tube = -1)
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] message = null;
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, message);
            MaybeLogSerialEnqueue(messageType, tube, Array.Empty<byte>(), packet);
            MessageQueueManager.Add(packet);
        }

        public void SendData(MessageTypes messageType, int tube = -1, byte[] data = null, bool isTestData = false)
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, data);
            MaybeLogSerialEnqueue(messageType, tube, data, packet);
            MessageQueueManager.Add(packet);

        }

        /// <summary>
        /// The UTF-8 bytes are computed only for the debug log; CreateMessage receives the string
        /// itself.
        /// </summary>
        public void SendData(MessageTypes messageType, int tube = -1, string str = "", bool isTestData = false)
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] payload = string.IsNullOrEmpty(str) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(str);
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, str);

            MaybeLogSerialEnqueue(messageType, tube, payload, packet, str);
            MessageQueueManager.Add(packet);
        }

        /// <summary>
        /// Writes a finished packet to the active transport. It wakes the device first if it is
        /// sleeping, then uses the Companion bridge, serial or the native write characteristic. The
        /// latency mark is recorded on each path past the dispatch check.
        /// </summary>
        public void Send(byte[] packet)
        {
            if (!CanDispatchOutboundPacket("Send"))
            {
                return;
            }

            // Attempt to wake the device if it is currently sleeping.
            TryWakeIfSleeping();

            if (IsUsingCompanionBridge())
            {
                // A failed bridge write ends the session at once.
                if (!CompanionBridgeClient.SendGattWrite(ION_Write_Characteristic, packet))
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Companion bridge send attempted without an active WebSocket connection.", this);
                    QueueDisconnectReason("CompanionBridgeWriteFailed");
                    Disconnected();
                }
                OdorLatencyMetrics.MarkPluginDispatchEnd(OdorLatencyMetrics.GetCurrentCommandId());
                return;
            }

            switch (deviceState)
            {
                case DeviceState.SERIAL_STATE:
                    if (_serialManager != null && _serialManager.IsConnected)
                    {
                        LogSerialDebug($"Dispatching packet ({packet?.Length ?? 0} bytes) via serial: {FormatBytesHex(packet)}");
                        // A write failure closes the port and ends the session through
                        // HandleSerialTransportFailure.
                        if (!_serialManager.SendRaw(packet))
                        {
                            LogSerialDebug("Serial manager reported a write failure.", force: true);
                            HandleSerialTransportFailure("Serial write failed.");
                        }
                    }
                    else
                    {
                        LogSerialDebug("Serial send attempted without an active connection.", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial send attempted without an active connection.", this);
                        HandleSerialTransportFailure("Serial send attempted without an active connection.");
                    }
                    break;
                case DeviceState.BLE_STATE:
                    if (CanWriteAppleBlePacket(packet, "BLE write"))
                    {
                        // Write results arrive later through OnWriteSuccess or OnWriteError, which
                        // only log them.
                        characteristicWrite.Write(packet);
                    }
                    break;
            }

            OdorLatencyMetrics.MarkPluginDispatchEnd(OdorLatencyMetrics.GetCurrentCommandId());
        }

        /// <summary>
        /// Does nothing outside a serial session. Otherwise it closes the port and ends the session
        /// with a SerialTransportFailure reason, which does not suppress auto-reconnect.
        /// </summary>
        private void HandleSerialTransportFailure(string reason)
        {
            if (deviceState != DeviceState.SERIAL_STATE)
            {
                return;
            }

            LogSerialDebug($"Transport failure detected: {reason}", force: true);

            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }

            QueueDisconnectReason($"SerialTransportFailure:{reason}");
            Disconnected();
        }

        /// <summary>
        /// Marks one odor command as in flight by clearing the local flag.
        /// OnDeviceReadyStateChanged is raised only if that changed the effective readiness; for
        /// example, if the device was ready before, the event fires with false.
        /// </summary>
        public void MarkOdorCommandDispatchStarted(string source)
        {
            bool wasReadyForSend = CanAcceptNextOdorCommand;
            bIsDeviceReadyLocal = false;
            bool isReadyForSend = CanAcceptNextOdorCommand;

            if (wasReadyForSend != isReadyForSend)
            {
                OnDeviceReadyStateChanged.Invoke(isReadyForSend);
            }

            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                $"{source} dispatched odor command. " +
                $"effectiveReady {wasReadyForSend}->{isReadyForSend}, " +
                $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}",
                this);
        }

        public bool PlayOdor(SELDEREX.Data.OdorAsset odorToPlay, float intensity)
        {
            return PlayOdorByteInternal(odorToPlay, OdorIntensityUtility.ByteScaleFloatToByte(intensity), "PlayOdor");
        }

        public bool PlayOdorByte(SELDEREX.Data.OdorAsset odorToPlay, byte intensity)
        {
            return PlayOdorByteInternal(odorToPlay, intensity, "PlayOdorByte");
        }

        public bool PlayOdorNormalized(SELDEREX.Data.OdorAsset odorToPlay, float intensity)
        {
            return PlayOdorByteInternal(odorToPlay, OdorIntensityUtility.NormalizedToByte(intensity), "PlayOdorNormalized");
        }

        /// <summary>
        /// Refuses a null asset, a missing session and a device that is not ready. Otherwise it
        /// adds one AVERAGE command, queues ODORANT_COMMANDS, marks the dispatch and clears the
        /// command list.
        /// </summary>
        private bool PlayOdorByteInternal(SELDEREX.Data.OdorAsset odorToPlay, byte intensity, string source)
        {
            if (odorToPlay == null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "PlayOdor called with null OdorAsset.", this);
                return false;
            }

            if (!isConnected)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "PlayOdor attempted while not connected.", this);
                return false;
            }

            if (!CanAcceptNextOdorCommand)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Connection,
                    "PlayOdor attempted when device is not yet ready to play an odor. " +
                    $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}, " +
                    $"effectiveReady={CanAcceptNextOdorCommand}",
                    this);
                return false;
            }

            OdorantCommand command = new OdorantCommand(odorToPlay, OdorantAlgorithm.AVERAGE, intensity);
            OdorantManager.instance.AddCommand(command);
            SendData(MessageTypes.ODORANT_COMMANDS);
            MarkOdorCommandDispatchStarted(source);
            OdorantManager.instance.ClearCommands();
            return true;
        }

        /// <summary>
        /// Writes to a named characteristic. A Companion failure ends the session, and native BLE
        /// looks the characteristic up by exact, normalised or equivalent UUID.
        /// </summary>
        public void Send(byte[] packet, string serviceUuid, string characteristicUuid)
        {
            if (!CanDispatchOutboundPacket("Send to characteristic"))
            {
                return;
            }

            TryWakeIfSleeping();

            if (IsUsingCompanionBridge())
            {
                if (!CompanionBridgeClient.SendGattWrite(characteristicUuid, packet))
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Companion bridge characteristic write failed to dispatch. characteristic=" + characteristicUuid, this);
                    QueueDisconnectReason("CompanionBridgeCharacteristicWriteFailed");
                    Disconnected();
                }
                return;
            }

            switch (deviceState)
            {
                case DeviceState.BLE_STATE:
                {
                    if (packet == null || packet.Length == 0)
                    {
                        SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE characteristic write skipped because packet is empty.", this);
                        return;
                    }

                    if (string.IsNullOrEmpty(characteristicUuid)
                        || !TryGetDiscoveredCharacteristicApple(characteristicUuid, out CoreBluetoothCharacteristic _bleChar)
                        || _bleChar == null)
                    {
                        SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "BLE characteristic write skipped because characteristic is not ready. uuid=" + characteristicUuid, this);
                        return;
                    }

                    _bleChar.Write(packet);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends one DEVICE_SET_STATE wake packet through Send. _injectingWake stops the nested
        /// TryWakeIfSleeping inside that Send from sending again, and the throttle allows at most
        /// one attempt per 0.15 s of game time.
        /// </summary>
        private void TryWakeIfSleeping()
        {
            if (!CanDispatchOutboundPacket("Wake write"))
            {
                return;
            }

            if (!bIsDeviceSleeping)
                return;

            // Avoid recursion or spamming the wake signal.
            if (_injectingWake)
                return;

            if ((Time.time - _lastWakeAttemptTime) < WAKE_THROTTLE_SECONDS)
                return;

            _injectingWake = true;
            _lastWakeAttemptTime = Time.time;

            // The state byte comes from GetDeviceSetStateValue, so a serial session sends
            // SERIAL_DEVICE_SET_STATE_VALUE.
            byte[] wakeStateBytes = new byte[] { GetDeviceSetStateValue(deviceState) };
            byte[] wakePacket = SELDEREXMessage.CreateMessage(MessageTypes.DEVICE_SET_STATE, -1, wakeStateBytes);

            Send(wakePacket);

            _injectingWake = false;
        }

        /// <summary>
        /// Serial returns its fixed byte; other states return the enum's numeric value.
        /// </summary>
        public byte GetDeviceSetStateValue(DeviceState state)
        {
            if (state == DeviceState.SERIAL_STATE)
            {
                return SERIAL_DEVICE_SET_STATE_VALUE;
            }

            return (byte)state;
        }


        /// <summary>
        /// Sets the sleeping flag when any byte equals SLEEP_ERROR_CODE and clears it on an error
        /// status without that byte. In a serial session the status also counts as inbound
        /// activity.
        /// </summary>
        private void OnErrorBytesReceived(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            if (deviceState == DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }

            if (data.Contains(SLEEP_ERROR_CODE))
            {
                bIsDeviceSleeping = true;
            }
            else if (bIsDeviceSleeping)
            {
                bIsDeviceSleeping = false;
            }
        }

        /// <summary>
        /// Any handled response shows the device is awake, and the response is also checked for a
        /// battery reply.
        /// </summary>
        private void OnAnyMessageHandled(byte[] packet)
        {
            bIsDeviceSleeping = false;

            TryHandleProtocolBatteryResponse(packet);

            if (deviceState == DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }
        }

        private void TryHandleProtocolBatteryResponse(byte[] packet)
        {
            // Ignore short responses so a malformed payload cannot corrupt the displayed value.
            if (packet == null || packet.Length < 5)
            {
                return;
            }

            // Byte 1 holds the message type and byte 4 the raw battery value, which is why at
            // least five bytes are required.
            MessageTypes messageType = (MessageTypes)packet[1];
            if (messageType != MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST)
            {
                return;
            }

            if (!ShouldUseProtocolBatteryFallback())
            {
                return;
            }

            // Firmware-v2 reports battery as an internal uint8, not a 0-100 percentage.
            int percent = Mathf.Clamp(Mathf.RoundToInt(packet[4] * 100f / 255f), 0, 100);
            // Example: a raw 128 gives round(50.2) = 50%, and 255 gives 100%.
            SetBatteryPercent(percent, "protocol");
        }

        private bool ShouldUseProtocolBatteryFallback()
        {
            // BLE prefers the standard Battery Service notifications. Message 13 remains a bounded
            // serial/Companion fallback.
            return !IsBleConnected;
        }

        /// <summary>
        /// Same path as OnDisable: the shutdown flag is set first, then a reason that suppresses
        /// auto-reconnect is queued.
        /// </summary>
        private void OnApplicationQuit()
        {
            _isLifecycleShuttingDown = true;
            QueueDisconnectReason("ApplicationQuit");
            Disconnect();
        }

        /// <summary>
        /// Upload flag: false while a CSV waits for acknowledgement; OnCSVCanUpload or Disconnected
        /// set it back to true.
        /// </summary>
        bool bcanUploadCSV = true;

        private void OnCSVCanUpload()
        {
            bcanUploadCSV = true;
        }

        /// <summary>
        /// Starts nothing while a previous file still waits for acknowledgement.
        /// </summary>
        public void CSVMultiUploadStart(List<OdorAsset> assets)
        {
            if (bcanUploadCSV)
            {
                StartCoroutine(CSVMultiUpload(assets));
            }
        }

        /// <summary>
        /// Uploads assets one at a time, checking each frame until the previous one is
        /// acknowledged. Each payload is the odor name and a comma followed by the formula CSV, and
        /// an asset without formulas is skipped.
        /// </summary>
        public IEnumerator CSVMultiUpload(List<OdorAsset> assets)
        {
            for (int i = 0; i < assets.Count; i++)
            {
                while (!bcanUploadCSV)
                {
                    // Wait a frame until the device accepts the next upload.
                    yield return null;
                }

                // A dropped link ends the upload; Disconnected has released the busy flag.
                if (!isConnected)
                {
                    yield break;
                }

                string formattedString = "";
                formattedString += assets[i].odorName;
                formattedString += ",";

                string formulaDataCSV;
                if ((formulaDataCSV = GetFormulaDataAsCSVFromOdorAsset(assets[i])).Length > 0)
                {
                    formattedString += formulaDataCSV;
                    
                    byte[] packet = System.Text.Encoding.ASCII.GetBytes(formattedString);
                    if (packet.Length > 1)
                    {
                        instance.SendData(MessageTypes.DEVICE_SAVE_CSV_FILE, -1, packet);
                        SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, System.Text.Encoding.ASCII.GetString(packet), this);   
                        // The next iteration waits until OnCSVCanUpload or Disconnected sets the
                        // flag back to true.
                        bcanUploadCSV = false;                     
                    }    

                }
            }
        }

        /// <summary>
        /// Joins each formula as "odor,intensity" with commas between entries, so two formulas give
        /// "a1,b1,a2,b2"; an empty list gives an empty string.
        /// </summary>
        public string GetFormulaDataAsCSVFromOdorAsset(OdorAsset asset)
        {
            string csv = "";

            for (int i = 0; i < asset.formulasData.Count; i++)
            {
                FormulaData formulaData = asset.formulasData[i];

                string formulaEntry = $"{formulaData.odor},{formulaData.intensity}";

                csv += formulaEntry;

                if (i < asset.formulasData.Count - 1)
                {
                    csv += ","; // Separate formulas with a comma
                }
            }
            return csv;
        }


        /// <summary>
        /// The public form never forces a resubscribe.
        /// </summary>
        public void SubscribeToCharacteristic(string service = "", string characteristicUuid = "")
        {
            SubscribeToCharacteristic(service, characteristicUuid, false);
        }

        /// <summary>
        /// Pauses the queue, clears both ready flags and starts an 8 s realtime guard. The event
        /// fires with false only if the device was ready before. If nothing else releases the hold,
        /// the guard releases it and marks the device ready.
        /// </summary>
        private void BeginSubscriptionHold()
        {
            MessageQueueManager.PauseQueue();
            _waitingForNotificationReady = true;

            bool wasReadyForSend = CanAcceptNextOdorCommand;
            bIsDeviceReady = false;
            bIsDeviceReadyLocal = false;

            if (wasReadyForSend != CanAcceptNextOdorCommand)
            {
                OnDeviceReadyStateChanged.Invoke(false);
            }

            // A new hold replaces any guard still running from an earlier hold.
            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
            }

            _subscriptionGuardCoroutine = StartCoroutine(DelayedExecutionRealtime(SUBSCRIPTION_READY_TIMEOUT, () =>
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.BLE,
                    "Apple BLE notification readiness timed out without an explicit CoreBluetooth error; keeping the connected transport and enabling the compatibility readiness fallback.",
                    this);
                ResumeQueueFromSubscription("apple-subscription-timeout", ensureReady: true, allowUnconfirmedAppleNotifications: true);
            }));
        }

        /// <summary>
        /// Releases the hold at most once. Until notifications are confirmed, only callers that
        /// pass allowUnconfirmedAppleNotifications, or a Companion session, can release it.
        /// ensureReady also marks the device ready and raises the event with true.
        /// </summary>
        private void ResumeQueueFromSubscription(
            string source,
            bool ensureReady = false,
            bool allowUnconfirmedAppleNotifications = false)
        {
            if (!_waitingForNotificationReady)
            {
                return;
            }

            if (!_appleEssentialNotificationsConfirmed && !allowUnconfirmedAppleNotifications && !IsUsingCompanionBridge())
            {
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Ignoring " + source + " readiness until required Apple notifications are confirmed.", this);
                return;
            }

            _waitingForNotificationReady = false;
            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }

            MessageQueueManager.ResumeQueue();
            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Subscription queue resumed via " + source, this);

            if (ensureReady)
            {
                bIsSubbedToReadyState = true;
                bIsDeviceReady = true;
                bIsDeviceReadyLocal = true;
                OnDeviceReadyStateChanged.Invoke(true);
            }
        }

        public void SubEssentialNotifications()
        {
            // Notification state is serialized by ConnectionManager and confirmed through
            // Apple's callback. 2A19 remains optional because some firmware does not provide it.
        }

        /// <summary>
        /// Handles the ready-state byte for every transport. 0x01 marks the device ready and awake
        /// and tries to release the hold. 0x00 marks it busy but restores the local flag, so
        /// CanAcceptNextOdorCommand stays false until a 0x01 arrives. Other values are ignored.
        /// </summary>
        public void OnDeviceReadyStateNotify(List<byte> data)
        {
            if (!data.Any())
            {
                return;
            }

            if (deviceState == DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }

            byte callbackValue = data[0];

            bool wasReadyForSend = CanAcceptNextOdorCommand;

            if (callbackValue == 0x01)
            {
                if (!bIsSubbedToReadyState)
                {
                    bIsSubbedToReadyState = true;
                }

                bIsDeviceReady = true;
                bIsDeviceReadyLocal = true;

                bIsDeviceSleeping = false;

                ResumeQueueFromSubscription("ready-state");
            }
            else if (callbackValue == 0x00)
            {
                bIsDeviceReady = false;
                bIsDeviceReadyLocal = true;
                OdorLatencyMetrics.MarkNotReadyReceived(OdorLatencyMetrics.GetCurrentCommandId());
            }
            else
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Ignoring unknown ready notify value={callbackValue}.", this);
                return;
            }

            bool isReadyForSend = CanAcceptNextOdorCommand;

            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                $"Ready notify value={callbackValue} " +
                $"effectiveReady {wasReadyForSend}->{isReadyForSend}, " +
                $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}",
                this);

            if (wasReadyForSend != isReadyForSend)
            {
                OnDeviceReadyStateChanged.Invoke(isReadyForSend);
            }
        }

        private IEnumerator DelayedExecution(float delay, Action action)
        {
            yield return new WaitForSeconds(delay);
            action?.Invoke();
        }

        /// <summary>
        /// Realtime delay used by the subscription guard and by the bridge reconnect.
        /// </summary>
        private IEnumerator DelayedExecutionRealtime(float delay, Action action)
        {
            yield return new WaitForSecondsRealtime(delay);
            action?.Invoke();
        }

        /// <summary>
        /// Watchdog for one native connect. After 15 s of realtime it does nothing if a session
        /// exists, no attempt is running or a different device is now connecting; otherwise it
        /// cancels the native connect and reports ConnectAttemptTimeout.
        /// </summary>
        private IEnumerator ConnectAttemptTimeout(string deviceId)
        {
            float attemptStartedAt = Time.realtimeSinceStartup;

            yield return new WaitForSecondsRealtime(CONNECT_ATTEMPT_TIMEOUT_SECONDS);

            if (isConnected || !_isConnecting || deviceId != _connectingDeviceId)
            {
                yield break;
            }

            float elapsed = Time.realtimeSinceStartup - attemptStartedAt;
            SELDEREXLog.Warning(
                SELDEREXLogCategory.Connection,
                $"Connect attempt timed out after {elapsed:0.##}s; allowing retry. deviceId={deviceId}",
                this);

            CancelPendingBleConnectionAttempt();
            _isConnecting = false;
            _connectingDeviceId = null;
            _connectAttemptTimeoutCoroutine = null;
            OnBLEConnectionAttemptFailed.Invoke("ConnectAttemptTimeout");
        }


        /// <summary>
        /// Keys are "service|characteristic" strings from BuildSubscriptionKey. Companion
        /// subscriptions are added on dispatch; native ones only after CoreBluetooth confirms them.
        /// </summary>
        private readonly HashSet<string> _activeNotificationSubscriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a normalised characteristic UUID to its key while CoreBluetooth's confirmation is
        /// still outstanding.
        /// </summary>
        private readonly Dictionary<string, string> _applePendingNotificationSubscriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Peripheral ids cancelled by this class. The connect callback removes an id and drops
        /// that callback, and ConnectToDevice removes the id for a fresh attempt.
        /// </summary>
        private readonly HashSet<string> _appleCanceledConnectionPeripheralIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private float _appleLastWeakSignalWarningRealtime = -999f;
        /// <summary>
        /// Weak-signal warnings fire at or below -80 dBm, at most once per 5 s of realtime across
        /// all peripherals.
        /// </summary>
        private const int AppleWeakSignalRssiThresholdDbm = -80;
        private const float AppleWeakSignalWarningIntervalSeconds = 5f;

        /// <summary>
        /// Subscribes once per key: an active or pending entry makes a repeat call do nothing
        /// unless forced. Companion subscriptions count as active on dispatch, while native ones
        /// stay pending until HandleAppleNotificationStateUpdated answers.
        /// </summary>
        private void SubscribeToCharacteristic(string service, string characteristicUuid, bool forceResubscribe)
        {
            // Always convert to lowercase for comparisons
            characteristicUuid = characteristicUuid.ToLower();
            service = service.ToLower();
            string subscriptionKey = BuildSubscriptionKey(service, characteristicUuid);

            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return;
            }

            string normalizedCharacteristicUuid = NormalizeSubscriptionUuid(characteristicUuid);
            if (!forceResubscribe && _applePendingNotificationSubscriptions.ContainsKey(normalizedCharacteristicUuid))
            {
                return;
            }

            // Subscriptions need a live session, which is why adoption calls InitConnected before
            // subscribing.
            if (!isConnected)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "Cannot subscribe to " + characteristicUuid + ": Not connected.", this);
                return;
            }

            if (IsUsingCompanionBridge())
            {
                if (CompanionBridgeClient.SendGattSubscribe(characteristicUuid, false))
                {
                    _activeNotificationSubscriptions.Add(subscriptionKey);
                }
                else
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Companion bridge subscribe failed to dispatch. characteristic=" + characteristicUuid, this);
                }
                return;
            }

            switch (deviceState)
            {
                case DeviceState.BLE_STATE:
                {
                    if (manager == null || connectedION == null)
                    {
                        SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "iOS/macOS: Manager or connectedION is null; cannot subscribe.", this);
                        return;
                    }

                    if (TryGetDiscoveredCharacteristicApple(characteristicUuid, out var appleChar))
                    {
                        SELDEREXLog.Info(SELDEREXLogCategory.BLE, "iOS/macOS: Subscribing to characteristic " + appleChar.Uuid, this);
                        _applePendingNotificationSubscriptions[NormalizeSubscriptionUuid(appleChar.Uuid)] = subscriptionKey;
                        appleChar.SetNotifyValue(enabled: true);
                    }
                    else
                    {
                        SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "iOS/macOS: Characteristic " + characteristicUuid + " not found in discoveredCharacteristics.", this);
                    }
                    break;
                }
                default:
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "SubscribeToCharacteristic: Not in BLE_STATE or not supported.", this);
                    break;
            }
        }

        /// <summary>
        /// Forgets all subscription state and the error-status attempt counters, so each session
        /// starts fresh.
        /// </summary>
        private void ResetNotificationSubscriptions()
        {
            _activeNotificationSubscriptions.Clear();
            _applePendingNotificationSubscriptions.Clear();
            _appleEssentialNotificationsConfirmed = false;
            bIsSubbedToReadyState = false;
            bHasReceivedErrorStatusNotification = false;
            _errorStatusSubscriptionAttempts = 0;
            _lastErrorStatusSubscriptionAttemptRealtime = -999f;
        }

        /// <summary>
        /// Subscribes to error status on native BLE at most twice per session, and not after a
        /// notification has arrived. Forced retries also need 0.75 s of unscaled time since the
        /// last attempt.
        /// </summary>
        private bool TrySubscribeToErrorStatusCharacteristic(bool forceResubscribe, string source)
        {
            if (deviceState != DeviceState.BLE_STATE || !isConnected || bHasReceivedErrorStatusNotification)
            {
                return false;
            }

            string subscriptionKey = BuildSubscriptionKey(ION_Primary_Service, ION_Sub_ErrorCharacteristic);
            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return false;
            }

            if (_errorStatusSubscriptionAttempts >= MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS)
            {
                return false;
            }

            if (forceResubscribe)
            {
                float now = Time.unscaledTime;
                if (_lastErrorStatusSubscriptionAttemptRealtime > -998f
                    && now - _lastErrorStatusSubscriptionAttemptRealtime < ERROR_STATUS_SUBSCRIPTION_RETRY_INTERVAL_SECONDS)
                {
                    return false;
                }
            }

            SubscribeToCharacteristic(ION_Primary_Service, ION_Sub_ErrorCharacteristic, forceResubscribe);
            _errorStatusSubscriptionAttempts++;
            _lastErrorStatusSubscriptionAttemptRealtime = Time.unscaledTime;
            SELDEREXLog.Info(
                SELDEREXLogCategory.BLE,
                $"Error-status subscribe attempt {_errorStatusSubscriptionAttempts}/{MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS} via {source}",
                this);
            return true;
        }

        /// <summary>
        /// Subscribes to the battery level once per key on native BLE; unlike error status, there
        /// is no attempt limit.
        /// </summary>
        private bool TrySubscribeToBatteryLevelCharacteristic(bool forceResubscribe, string source)
        {
            if (deviceState != DeviceState.BLE_STATE || !isConnected)
            {
                return false;
            }

            string subscriptionKey = BuildSubscriptionKey(Battery_Service, Battery_Level_Characteristic);
            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return false;
            }

            SubscribeToCharacteristic(Battery_Service, Battery_Level_Characteristic, forceResubscribe);
            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Battery-level subscribe via " + source, this);
            return true;
        }

        /// <summary>
        /// Example: ("6E400001-...", "{6E400003-...}") gives "6e400001-...|6e400003-...".
        /// </summary>
        private static string BuildSubscriptionKey(string serviceUuid, string characteristicUuid)
        {
            string normalizedService = NormalizeSubscriptionUuid(serviceUuid);
            string normalizedCharacteristic = NormalizeSubscriptionUuid(characteristicUuid);
            return normalizedService + "|" + normalizedCharacteristic;
        }

        /// <summary>
        /// Trims whitespace and braces and lower-cases the UUID; null or blank input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeSubscriptionUuid(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return string.Empty;
            }

            return uuid.Trim().TrimStart('{').TrimEnd('}').ToLowerInvariant();
        }

        private static bool IsIonPrimaryServiceUuid(string uuid)
        {
            return IsUuidMatch(uuid, ION_Primary_Service, "6e400001");
        }

        private static bool IsBatteryServiceUuid(string uuid)
        {
            return IsUuidMatch(uuid, Battery_Service, Battery_Service_Short);
        }

        private static bool IsBatteryLevelCharacteristicUuid(string uuid)
        {
            return IsUuidMatch(uuid, Battery_Level_Characteristic, Battery_Level_Characteristic_Short);
        }

        /// <summary>
        /// Compares without dashes and matches the full UUID, the short form, or any UUID that
        /// contains the short form, so "00002a19-0000-1000-8000-00805f9b34fb" matches "2a19".
        /// </summary>
        private static bool IsUuidMatch(string uuid, string fullUuid, string shortUuid)
        {
            string normalizedUuid = NormalizeSubscriptionUuid(uuid).Replace("-", "");
            if (string.IsNullOrEmpty(normalizedUuid))
            {
                return false;
            }

            string normalizedFullUuid = NormalizeSubscriptionUuid(fullUuid).Replace("-", "");
            string normalizedShortUuid = NormalizeSubscriptionUuid(shortUuid).Replace("-", "");
            return String.Equals(normalizedUuid, normalizedFullUuid, StringComparison.OrdinalIgnoreCase)
                || String.Equals(normalizedUuid, normalizedShortUuid, StringComparison.OrdinalIgnoreCase)
                || normalizedUuid.Contains(normalizedShortUuid);
        }

        /// <summary>
        /// True when the UUIDs are equal after normalisation, or when both reduce to the same
        /// 16-bit short id; "2a19" equals its 128-bit base-UUID form.
        /// </summary>
        private static bool AreEquivalentBluetoothUuid(string left, string right)
        {
            string normalizedLeft = NormalizeSubscriptionUuid(left).Replace("-", "");
            string normalizedRight = NormalizeSubscriptionUuid(right).Replace("-", "");
            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string shortLeft = ExtractBluetoothShortUuid(normalizedLeft);
            string shortRight = ExtractBluetoothShortUuid(normalizedRight);
            return !string.IsNullOrEmpty(shortLeft)
                && string.Equals(shortLeft, shortRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the four hex digits for a 4-character id, or for a 32-character UUID in the
        /// "0000xxxx-0000-1000-8000-00805f9b34fb" pattern. Other 128-bit UUIDs give an empty
        /// string, so they match only exactly.
        /// </summary>
        private static string ExtractBluetoothShortUuid(string normalizedUuid)
        {
            if (string.IsNullOrEmpty(normalizedUuid))
            {
                return string.Empty;
            }

            if (normalizedUuid.Length == 4)
            {
                return normalizedUuid;
            }

            if (normalizedUuid.Length == 32
                && normalizedUuid.StartsWith("0000", StringComparison.OrdinalIgnoreCase)
                && normalizedUuid.EndsWith("00001000800000805f9b34fb", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedUuid.Substring(4, 4);
            }

            return string.Empty;
        }

        /// <summary>
        /// Lookup order: the raw key, then the normalised key, then a scan for any equivalent key.
        /// </summary>
        private bool TryGetDiscoveredCharacteristicApple(string uuid, out CoreBluetoothCharacteristic characteristic)
        {
            if (discoveredCharacteristics.TryGetValue(uuid, out characteristic))
            {
                return true;
            }

            string normalizedUuid = NormalizeSubscriptionUuid(uuid);
            if (discoveredCharacteristics.TryGetValue(normalizedUuid, out characteristic))
            {
                return true;
            }

            foreach (KeyValuePair<string, CoreBluetoothCharacteristic> pair in discoveredCharacteristics)
            {
                if (AreEquivalentBluetoothUuid(pair.Key, normalizedUuid))
                {
                    characteristic = pair.Value;
                    return true;
                }
            }

            characteristic = null;
            return false;
        }

        private string InsertDashesIntoUuid(string uuidNoDashes)
        {
            if (uuidNoDashes.Length != 32)
            {
                return uuidNoDashes;
            }

            return uuidNoDashes.Substring(0, 8) + "-" +
                   uuidNoDashes.Substring(8, 4) + "-" +
                   uuidNoDashes.Substring(12, 4) + "-" +
                   uuidNoDashes.Substring(16, 4) + "-" +
                   uuidNoDashes.Substring(20);
        }

        /// <summary>
        /// Logs the discovery with its RSSI, throttles weak-signal warnings and passes the
        /// peripheral on as the native device reference.
        /// </summary>
        private void OnAdvertisementReceived(CoreBluetoothPeripheral peripheral)
        {
            if (string.IsNullOrEmpty(peripheral.name))
            {
                return;
            }

            int? signalStrengthDbm = peripheral.HasDiscoveryRssi
                ? (int?)peripheral.LastDiscoveryRssi
                : null;

            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "iOS/macOS discovered peripheral name=" + peripheral.name + ", id=" + peripheral.identifier +
                ", rssi=" + (signalStrengthDbm.HasValue ? signalStrengthDbm.Value + " dBm" : "unknown"), this);
            if (signalStrengthDbm.HasValue
                && signalStrengthDbm.Value <= AppleWeakSignalRssiThresholdDbm
                && Time.realtimeSinceStartup - _appleLastWeakSignalWarningRealtime >= AppleWeakSignalWarningIntervalSeconds)
            {
                _appleLastWeakSignalWarningRealtime = Time.realtimeSinceStartup;
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.BLE,
                    $"Weak Apple BLE signal detected for {peripheral.name}: {signalStrengthDbm.Value} dBm. " +
                    "Move the device closer and reduce 2.4 GHz/USB 3 interference.",
                    this);
            }

            OnAdvertisementReceived(peripheral.name, peripheral.identifier, peripheral, signalStrengthDbm);
        }

        /// <summary>
        /// Resets all characteristic handles and adoption flags for a new native connection.
        /// </summary>
        private void PrepareAppleCharacteristicDiscovery()
        {
            discoveredCharacteristics.Clear();
            characteristicWrite = null;
            characteristicNotify = null;
            characteristicReadyStateNotify = null;
            characteristicErrorStatusNotify = null;
            characteristicBatteryLevelNotify = null;
            smpCharacteristic = null;
            _appleConnectionInitializationScheduled = false;
            _appleConnectionInitialized = false;
            _appleEssentialNotificationsConfirmed = false;
            _applePendingNotificationSubscriptions.Clear();
        }

        /// <summary>
        /// Stores each characteristic under both its raw and normalised UUID and picks out the
        /// known roles by UUID substring. Write needs any property containing "write", while the
        /// notify roles need "notify". Each discovery tries again to schedule adoption.
        /// </summary>
        private void OnDiscoverCharacteristicApple(CoreBluetoothCharacteristic characteristic)
        {
            string uuid = characteristic.Uuid;
            string[] props = characteristic.Propertis;

            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Discovered characteristic uuid: " + uuid + ", props: " + string.Join(",", props), this);

            // Dictionary: store by characteristic.uuid
            discoveredCharacteristics[uuid] = characteristic;
            discoveredCharacteristics[NormalizeSubscriptionUuid(uuid)] = characteristic;

            // If your firmware uses "6e400003" as notify characteristic, check notify property
            if (uuid.Contains("6E400003") && props.Contains("notify"))
            {
                characteristicNotify = characteristic;
            }

            // If your firmware uses "6e400002" as write characteristic, check write property
            if (uuid.Contains("6E400002") && props.Any(p => p.Contains("write")))
            {
                characteristicWrite = characteristic;
            }

            if (uuid.Contains("6E400005") && props.Contains("notify"))
            {
                characteristicReadyStateNotify = characteristic;
            }

            if (uuid.Contains("6E400006") && props.Contains("notify"))
            {
                characteristicErrorStatusNotify = characteristic;
            }

            if (IsBatteryLevelCharacteristicUuid(uuid) && props.Contains("notify"))
            {
                characteristicBatteryLevelNotify = characteristic;
            }

            if (uuid.Contains("DA2E7828"))
            {
                smpCharacteristic = characteristic;
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Found SMP DFU characteristic.", this);
            }

            TryScheduleAppleConnectionInitialization();
        }

        /// <summary>
        /// Schedules adoption once write, notify and ready-state are present; error status and
        /// battery are optional.
        /// </summary>
        private void TryScheduleAppleConnectionInitialization()
        {
            if (_appleConnectionInitialized
                || _appleConnectionInitializationScheduled
                || characteristicWrite == null
                || characteristicNotify == null
                || characteristicReadyStateNotify == null)
            {
                return;
            }

            _appleConnectionInitializationScheduled = true;
            StartCoroutine(InitializeAppleConnectionAfterDiscoveryFrame());
        }

        private IEnumerator InitializeAppleConnectionAfterDiscoveryFrame()
        {
            // CoreBluetooth callback bursts can arrive inside a Unity frame; do not invoke Unity
            // lifecycle/UI events until the frame has completed.
            yield return null;

            // Checked again after the frame, because a disconnect may have cleared the handles in
            // the meantime.
            _appleConnectionInitializationScheduled = false;
            if (_appleConnectionInitialized
                || connectedION == null
                || characteristicWrite == null
                || characteristicNotify == null
                || characteristicReadyStateNotify == null)
            {
                yield break;
            }

            _appleConnectionInitialized = true;
            _applePendingConnectionPeripheral = null;
            // InitConnected runs before subscribing because SubscribeToCharacteristic refuses
            // while isConnected is false.
            InitConnected();
            SubscribeToCharacteristic(ION_Primary_Service, ION_Sub_Characteristic);
            SubscribeToCharacteristic(ION_Primary_Service, ION_Sub_ReadyStateCharacteristic);
            TrySubscribeToErrorStatusCharacteristic(false, "apple-connect");
            TrySubscribeToBatteryLevelCharacteristic(false, "apple-connect");
        }

        /// <summary>
        /// True only for a characteristic of the current session, compared with
        /// RepresentsSameNativeCharacteristic.
        /// </summary>
        private bool IsCurrentAppleCharacteristic(CoreBluetoothCharacteristic characteristic)
        {
            return characteristic != null
                   && ((characteristicWrite != null && characteristicWrite.RepresentsSameNativeCharacteristic(characteristic))
                       || (characteristicNotify != null && characteristicNotify.RepresentsSameNativeCharacteristic(characteristic))
                       || (characteristicReadyStateNotify != null && characteristicReadyStateNotify.RepresentsSameNativeCharacteristic(characteristic))
                       || (characteristicErrorStatusNotify != null && characteristicErrorStatusNotify.RepresentsSameNativeCharacteristic(characteristic))
                       || (characteristicBatteryLevelNotify != null && characteristicBatteryLevelNotify.RepresentsSameNativeCharacteristic(characteristic))
                       || (smpCharacteristic != null && smpCharacteristic.RepresentsSameNativeCharacteristic(characteristic)));
        }

        /// <summary>
        /// Handles CoreBluetooth's answer to a notify request. The pending entry is consumed. On
        /// failure the key is dropped, and setup is aborted if the data or ready-state
        /// characteristic failed. On success the key is recorded, and once both essential keys are
        /// active the hold is released if a ready 0x01 has already been seen.
        /// </summary>
        private void HandleAppleNotificationStateUpdated(CoreBluetoothCharacteristic characteristic, bool isNotifying, string errorMessage)
        {
            if (!isConnected || !IsCurrentAppleCharacteristic(characteristic))
            {
                return; // Ignore callbacks from a previous native BLE object/session.
            }

            string normalizedChar = NormalizeSubscriptionUuid(characteristic.Uuid);
            _applePendingNotificationSubscriptions.TryGetValue(normalizedChar, out string subscriptionKey);
            _applePendingNotificationSubscriptions.Remove(normalizedChar);

            if (!string.IsNullOrEmpty(errorMessage) || !isNotifying)
            {
                if (!String.IsNullOrEmpty(subscriptionKey))
                {
                    _activeNotificationSubscriptions.Remove(subscriptionKey);
                }

                string failure = "Notification setup failed for " + characteristic.Uuid + ": "
                    + (string.IsNullOrEmpty(errorMessage) ? "CoreBluetooth did not enable notifications." : errorMessage);
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, failure, this);

                if (IsRequiredAppleNotificationUuid(normalizedChar))
                {
                    FailAppleConnectionSetup("AppleRequiredNotificationFailed");
                }

                return;
            }

            if (!String.IsNullOrEmpty(subscriptionKey))
            {
                _activeNotificationSubscriptions.Add(subscriptionKey);
            }

            bool essentialResponseConfirmed = _activeNotificationSubscriptions.Contains(
                BuildSubscriptionKey(ION_Primary_Service, ION_Sub_Characteristic));
            bool essentialReadyStateConfirmed = _activeNotificationSubscriptions.Contains(
                BuildSubscriptionKey(ION_Primary_Service, ION_Sub_ReadyStateCharacteristic));
            _appleEssentialNotificationsConfirmed = essentialResponseConfirmed && essentialReadyStateConfirmed;

            if (!_appleEssentialNotificationsConfirmed)
            {
                return;
            }

            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Required Apple BLE notifications are confirmed; waiting for device ready state.", this);
            // If the device has not reported ready yet, its later 0x01 releases the hold through
            // OnDeviceReadyStateNotify.
            if (bIsSubbedToReadyState && bIsDeviceReady)
            {
                ResumeQueueFromSubscription("notification-confirmation");
            }
        }

        private bool IsRequiredAppleNotificationUuid(string normalizedUuid)
        {
            return AreEquivalentBluetoothUuid(normalizedUuid, ION_Sub_Characteristic)
                || AreEquivalentBluetoothUuid(normalizedUuid, ION_Sub_ReadyStateCharacteristic);
        }

        /// <summary>
        /// Only setup failures during a connect that has not been adopted yet abort the attempt;
        /// other errors are just logged.
        /// </summary>
        private void HandleAppleCoreBluetoothError(string message)
        {
            string normalizedMessage = string.IsNullOrWhiteSpace(message) ? "Unknown CoreBluetooth error." : message;
            SELDEREXLog.Warning(SELDEREXLogCategory.BLE, normalizedMessage, this);

            if (_isConnecting && !_appleConnectionInitialized
                && (normalizedMessage.StartsWith("Connection failed", StringComparison.OrdinalIgnoreCase)
                    || normalizedMessage.StartsWith("Service discovery failed", StringComparison.OrdinalIgnoreCase)
                    || normalizedMessage.StartsWith("Characteristic discovery failed", StringComparison.OrdinalIgnoreCase)))
            {
                FailAppleConnectionSetup("AppleCoreBluetoothSetupFailed");
            }
        }

        /// <summary>
        /// Aborts native setup; does nothing when idle. Otherwise it stops the guard, cancels the
        /// native connection, reports the reason and tears down through Disconnected.
        /// </summary>
        private void FailAppleConnectionSetup(string reason)
        {
            if (!isConnected && !_isConnecting && !_waitingForNotificationReady)
            {
                return;
            }

            SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Apple BLE setup failed: " + reason, this);

            if (_subscriptionGuardCoroutine != null)
            {
                Coroutine guard = _subscriptionGuardCoroutine;
                _subscriptionGuardCoroutine = null;
                StopCoroutine(guard);
            }

            CancelApplePendingConnection();
            QueueDisconnectReason(reason);
            OnBLEConnectionAttemptFailed.Invoke(reason);
            Disconnected();
        }

        /// <summary>
        /// Closes the pending or adopted peripheral. Its id is marked both as locally handled, for
        /// the disconnect callback, and as cancelled, for a late connect callback.
        /// </summary>
        private void CancelApplePendingConnection()
        {
            CoreBluetoothPeripheral peripheral = _applePendingConnectionPeripheral ?? connectedION;
            _applePendingConnectionPeripheral = null;
            if (peripheral == null || manager == null)
            {
                return;
            }

            _locallyHandledAppleDisconnectPeripheralId = peripheral.identifier;
            if (!string.IsNullOrEmpty(peripheral.identifier))
            {
                _appleCanceledConnectionPeripheralIds.Add(peripheral.identifier);
            }
            connectedION = null;
            manager.DisconnectPeripheral(peripheral);
        }

        private static string FormatAppleDiscoveryRssi(CoreBluetoothPeripheral peripheral)
        {
            if (peripheral == null || !peripheral.HasDiscoveryRssi)
            {
                return "unknown";
            }

            return peripheral.LastDiscoveryRssi + " dBm";
        }

        private void CancelPendingBleConnectionAttempt()
        {
            CancelApplePendingConnection();
        }

        /// <summary>
        /// Public entry for discovered devices; unsupported names are dropped. Known ids, compared
        /// without case, are updated in place and offered to auto-connect again.
        /// </summary>
        public void OnAdvertisementReceived(string deviceName, string deviceId, object nativeRef, int? signalStrength = null)
        {
            if (!IsSupportedBleDeviceName(deviceName))
            {
                return;
            }

            var cpDevice = new CrossPlatformDevice
            {
                deviceName = deviceName,
                deviceId = deviceId,
                signalStrength = signalStrength,
                nativeDeviceRef = nativeRef
            };

            CrossPlatformDevice existing = discoveredDevices?.FirstOrDefault(d =>
                d != null && string.Equals(d.deviceId, cpDevice.deviceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.deviceName = cpDevice.deviceName;
                existing.nativeDeviceRef = cpDevice.nativeDeviceRef;
                existing.signalStrength = cpDevice.signalStrength;
                TryAutoConnectDiscoveredDevice(existing);
            }
            else
            {
                AddDiscoveredDevice(cpDevice);
            }
        }

        /// <summary>
        /// Starts one native connect at a time. The same id while it is connecting is ignored, and
        /// any request during a session or another attempt is refused. The watchdog starts before
        /// the type check and is stopped on each early failure.
        /// </summary>
        public void ConnectToDevice(object deviceRef)
        {
            if (deviceRef == null)
            {
                SELDEREXLog.Error(SELDEREXLogCategory.Connection, "ConnectToDevice deviceRef is null.", this);
                OnBLEConnectionAttemptFailed.Invoke("InvalidDeviceReference");
                return;
            }

            // Derive the target device ID so the timeout watchdog can detect user switches.
            string incomingDeviceId = null;
            var peripheralRef = deviceRef as CoreBluetoothPeripheral;
            if (peripheralRef != null) incomingDeviceId = peripheralRef.identifier;

            if (isConnected || _isConnecting)
            {
                // Dedup: same device still connecting — no-op.
                if (!string.IsNullOrEmpty(incomingDeviceId) && incomingDeviceId == _connectingDeviceId)
                {
                    return;
                }
                // Single-connection firmware: reject a *different* device while one is active.
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Ignoring connect attempt (single-device mode). isConnected={isConnected}, isConnecting={_isConnecting}, currentTarget={_connectingDeviceId}, incoming={incomingDeviceId}", this);
                return;
            }

            StopCompanionBridgeForNativePath("Native BLE connect requested.");
            ClearDeferredDisconnectNotification();
            _isConnecting = true;
            _connectingDeviceId = incomingDeviceId;
            OnConnectionAttemptStarted?.Invoke(DeviceState.BLE_STATE, bleStyle, "manual_ble_connect");

            StopScan();

            // Cancel any stale watchdog from a prior attempt before starting a new one.
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
            }
            _connectAttemptTimeoutCoroutine = StartCoroutine(ConnectAttemptTimeout(incomingDeviceId));

            // --- iOS / macOS path ---
            // On Mac, device references are CoreBluetoothPeripheral objects. 
            // We pass them back to the CoreBluetoothManager.
            var appleDevice = deviceRef as SELDEREXTechnology.CoreBluetooth.CoreBluetoothPeripheral;
            if (appleDevice == null)
            {
                SELDEREXLog.Error(SELDEREXLogCategory.Connection, "ConnectToDevice deviceRef is not a CoreBluetoothPeripheral on iOS/macOS.", this);
                _isConnecting = false;
                _connectingDeviceId = null;
                if (_connectAttemptTimeoutCoroutine != null)
                {
                    StopCoroutine(_connectAttemptTimeoutCoroutine);
                    _connectAttemptTimeoutCoroutine = null;
                }
                OnBLEConnectionAttemptFailed.Invoke("InvalidAppleDeviceReference");
                return;
            }

            if (manager != null)
            {
                if (!string.IsNullOrEmpty(appleDevice.identifier))
                {
                    // A cancel mark left from an earlier attempt is removed, so this attempt's
                    // connect callback is not dropped.
                    _appleCanceledConnectionPeripheralIds.Remove(appleDevice.identifier);
                }

                _applePendingConnectionPeripheral = appleDevice;
                manager.ConnectToPeripheral(appleDevice);
                SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Initiated BLE connect on iOS/macOS.", this);
            }
            else
            {
                SELDEREXLog.Error(SELDEREXLogCategory.Connection, "CoreBluetoothManager is null.", this);
                _isConnecting = false;
                _connectingDeviceId = null;
                if (_connectAttemptTimeoutCoroutine != null)
                {
                    StopCoroutine(_connectAttemptTimeoutCoroutine);
                    _connectAttemptTimeoutCoroutine = null;
                }
                OnBLEConnectionAttemptFailed.Invoke("AppleBleManagerUnavailable");
            }
        }


        #region Device Discovery Management

        /// <summary>
        /// Clears the list of discovered devices.
        /// </summary>
        public void ClearDiscoveredDevices()
        {
            discoveredDevices.Clear();
        }

        /// <summary>
        /// Returns the list of discovered devices.
        /// </summary>
        public List<CrossPlatformDevice> GetDiscoveredDevices()
        {
            // Returns the live list, not a copy, so later additions and ClearDiscoveredDevices
            // show through it.
            return discoveredDevices;
        }

        /// <summary>
        /// Check if device is already in the discovered list
        /// </summary>
        private bool IsDeviceAlreadyDiscovered(CrossPlatformDevice cpDev)
        {
            if (cpDev == null || string.IsNullOrEmpty(cpDev.deviceId))
                return false;


            if (discoveredDevices == null)
            {
                discoveredDevices = new List<CrossPlatformDevice>();
                return false;
            }

            return discoveredDevices.Exists(d => d != null && d.deviceId == cpDev.deviceId);
        }

        /// <summary>
        /// Only supported names with an id enter the list, once per id; repeats are still offered
        /// to auto-connect.
        /// </summary>
        public void AddDiscoveredDevice(CrossPlatformDevice cpDevice)
        {
            if (cpDevice == null)
            {
                return;
            }

            // Only show known ION/SELDEREX device names
            if (string.IsNullOrEmpty(cpDevice.deviceName) ||
                !IsSupportedBleDeviceName(cpDevice.deviceName))
            {
                return;
            }

            if (string.IsNullOrEmpty(cpDevice.deviceId))
            {
                return;
            }

            if (discoveredDevices == null)
            {
                discoveredDevices = new List<CrossPlatformDevice>();
            }

            if (!discoveredDevices.Exists(d => d != null && d.deviceId == cpDevice.deviceId))
            {
                discoveredDevices.Add(cpDevice);
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Added device to discovered list: " + cpDevice.deviceName, this);
                OnNewDeviceFound.Invoke(cpDevice);
            }

            TryAutoConnectDiscoveredDevice(cpDevice);
        }

        /// <summary>
        /// An id match connects immediately, while a name match only registers a candidate for the
        /// fallback window.
        /// </summary>
        private void TryAutoConnectDiscoveredDevice(CrossPlatformDevice cpDevice)
        {
            if (!_bleAutoConnectTargetActive || cpDevice == null || cpDevice.nativeDeviceRef == null)
            {
                return;
            }

            // Safety: if already connected/connecting, do not attempt.
            if (isConnected || _isConnecting)
            {
                return;
            }

            bool matchesId = IsBleAutoConnectTargetIdMatch(cpDevice);
            bool matchesName = IsBleAutoConnectTargetNameMatch(cpDevice);

            if (matchesId)
            {
                ConnectToBleAutoConnectTarget(cpDevice, "saved BLE device ID");
                return;
            }

            if (!matchesName)
            {
                return;
            }

            TrackBleAutoConnectNameFallbackCandidate(cpDevice);
        }

        private bool IsBleAutoConnectTargetIdMatch(CrossPlatformDevice cpDevice)
        {
            return cpDevice != null
                   && !string.IsNullOrWhiteSpace(_bleAutoConnectTargetDeviceId)
                   && string.Equals(cpDevice.deviceId, _bleAutoConnectTargetDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsBleAutoConnectTargetNameMatch(CrossPlatformDevice cpDevice)
        {
            return cpDevice != null
                   && !string.IsNullOrWhiteSpace(_bleAutoConnectTargetDeviceName)
                   && string.Equals(cpDevice.deviceName, _bleAutoConnectTargetDeviceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The window opens at the first candidate and is not extended. Example: device A seen at
        /// 2.0 s opens a window until 3.5 s; device B with the same name at 3.0 s makes two
        /// candidates, so nothing auto-connects.
        /// </summary>
        private void TrackBleAutoConnectNameFallbackCandidate(CrossPlatformDevice cpDevice)
        {
            if (!IsBleAutoConnectTargetNameMatch(cpDevice) || string.IsNullOrWhiteSpace(cpDevice.deviceId))
            {
                return;
            }

            _bleAutoConnectNameFallbackCandidates[cpDevice.deviceId.Trim()] = cpDevice;

            if (_bleAutoConnectNameFallbackReadyAt < 0f)
            {
                _bleAutoConnectNameFallbackReadyAt = Time.realtimeSinceStartup + BleAutoConnectNameFallbackDelaySeconds;
            }
        }

        /// <summary>
        /// Runs every Update. It closes the window once, then connects only when exactly one
        /// candidate was seen and no session or attempt exists.
        /// </summary>
        private void TryCompleteBleAutoConnectNameFallback()
        {
            if (!_bleAutoConnectTargetActive
                || _bleAutoConnectNameFallbackReadyAt < 0f
                || Time.realtimeSinceStartup < _bleAutoConnectNameFallbackReadyAt)
            {
                return;
            }

            _bleAutoConnectNameFallbackReadyAt = -1f;

            if (isConnected || _isConnecting)
            {
                return;
            }

            if (_bleAutoConnectNameFallbackCandidates.Count != 1)
            {
                SELDEREXLog.Info(
                    SELDEREXLogCategory.Connection,
                    $"Saved BLE name fallback remains manual because {_bleAutoConnectNameFallbackCandidates.Count} matching devices were discovered.",
                    this);
                return;
            }

            CrossPlatformDevice target = _bleAutoConnectNameFallbackCandidates.Values.FirstOrDefault();
            if (target == null || target.nativeDeviceRef == null)
            {
                return;
            }

            ConnectToBleAutoConnectTarget(target, "unique saved BLE device name");
        }

        /// <summary>
        /// The target is cleared before connecting, so further advertisements do not start another
        /// connect.
        /// </summary>
        private void ConnectToBleAutoConnectTarget(CrossPlatformDevice cpDevice, string matchReason)
        {
            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                "Auto-connecting by " + matchReason + ": " + cpDevice.deviceName + " (" + cpDevice.deviceId + ")",
                this);

            ClearBleAutoConnectTarget();
            ConnectToDevice(cpDevice.nativeDeviceRef);
        }

        private void ResetBleAutoConnectNameFallback()
        {
            _bleAutoConnectNameFallbackCandidates.Clear();
            _bleAutoConnectNameFallbackReadyAt = -1f;
        }

        #endregion
    }

}
