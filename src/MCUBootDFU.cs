using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using SELDEREX;
using PeterO.Cbor;
using UnityEngine.Events;

public class MCUBootDFU : MonoBehaviour
{
    public static MCUBootDFU Instance;

    private const string SMPServiceUuid = "8D53DC1D-1DB7-4CD3-868B-8A527460AA84";
    private const string SMPCharacteristicUuid = "DA2E7828-FBCE-4E01-AE9E-261174997C48";

    private byte[] _fullImageSha256 = null;
    private byte[] _currentFirmwareHash = null;

    [Header("Chunk Size (Bytes)")]
    public int chunkSize = 180; // Old compatibility setting. Kept as a fallback floor.

    [SerializeField] private bool logDfuMetrics = true;
    [SerializeField] private int windowsChunkSize = 180;
    [SerializeField] private int androidChunkSize = 180;
    [SerializeField] private int appleChunkSize = 180;
    [SerializeField] private bool usePlatformChunkSizeOverrides = false;
    [SerializeField] private int otherPlatformChunkSize = 180;

    // Quest/Meta BLE can fail when one SMP upload packet is larger than the platform GATT write limit.
    // Keep this enabled so the protocol adapts to the actual connected device.
    [Header("DFU Adaptive BLE Payload")]
    [SerializeField] private bool useBleWritePayloadLimitForChunkSize = true;
    [SerializeField] private int maxAutomaticChunkSize = 240;
    [SerializeField] private int bleWritePayloadSafetyMarginBytes = 8;
    [SerializeField] private int minimumTrustedBleWritePayloadBytes = 128;
    [SerializeField] private int fallbackChunkSize = 180;

    [Header("Subscription")]
    [SerializeField] private bool autoSubscribeOnEnable = false;

    // DFU lifecycle events
    public static event Action<float> OnDfuProgress;
    public static event Action<bool> OnDfuFinished;
    public static event Action<string> OnDfuFailed;
    public static event Action OnDfuRestartRequested;

    private bool _awaitingResponse = false;
    private bool _responseReady = false;
    private byte[] _lastCompleteResponse = null;
    private bool _registeredBleCallbacks = false;

    // List to store partial response data
    private List<byte> _partialResponseBuffer = new List<byte>();

    [Header("DFU Performance")]
    [SerializeField] private bool verboseDfuLogging = false;
    private float _currentCommandWaitSeconds = 0f;
    private int _dfuCommandTimeouts = 0;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnEnable()
    {
        RegisterBleCallbacks();

        if (autoSubscribeOnEnable)
        {
            StartCoroutine(TrySubscribe());
        }
    }

    private void OnDisable()
    {
        UnregisterBleCallbacks();
    }

    public void SubscribeForFirmwareUpdate()
    {
        // Start the coroutine if needed
        StartCoroutine(TrySubscribe());
    }

    public IEnumerator TrySubscribe()
    {
        if (ConnectionManager.instance != null &&
            ConnectionManager.instance.isConnected)
        {
            ConnectionManager.instance.SubscribeToCharacteristic(
                SMPServiceUuid,
                SMPCharacteristicUuid
            );
        }
        else
        {
            Debug.Log("Can't Subscribe for Firmware Update");
        }
        yield return null;
    }
    /// <summary>
    /// Runs the whole update as one coroutine: wait for SMP notifications, hash the image, read the
    /// slot 0 hash, upload in chunks, revert a pending slot 1 image if one is listed, then reset.
    /// Every exit raises OnDfuFinished exactly once, and failures also raise OnDfuFailed before it.
    /// </summary>
    public IEnumerator PerformDFU(byte[] firmwareData)
    {
        // 0) Ensure notifications are active before sending any SMP command.
        yield return StartCoroutine(EnsureSmpSubscriptionReady());

        // EnsureSmpSubscriptionReady gives up quietly, so this check is what turns "never
        // connected" into a reported failure.
        if (!CheckBLEReady())
        {
            Debug.LogError("BLE not connected or SMP characteristic not ready!");
            NotifyDfuFailed("BLE not connected or SMP characteristic not ready.");
            yield break;
        }

        // 1) Compute the new firmware hash
        try
        {
            _fullImageSha256 = ComputeMCUBootImageHash(firmwareData);
        }
        catch (Exception ex)
        {
            NotifyDfuFailed(ex.Message);
            yield break;
        }

        // 2) Read the hash of the firmware currently running on the device.
        yield return StartCoroutine(GetCurrentFirmwareHash());

        // 3) Compare _fullImageSha256 with the hash from the device
        _fullImageSha256 = ComputeMCUBootImageHash(firmwareData);

        // Print for debugging
        Debug.Log("[PerformDFU] New firmware SHA256: " + BitConverter.ToString(_fullImageSha256));

        // If we have the current firmware hash and it's the same => skip
        if (_currentFirmwareHash != null && _currentFirmwareHash.SequenceEqual(_fullImageSha256))
        {
            Debug.Log("[PerformDFU] The uploaded firmware is identical to the existing firmware. No update needed.");
            // A skipped update reports success without any progress event and without a reset.
            NotifyDfuFinished(true);
            yield break; // Exit coroutine
        }

        NotifyDfuProgress(0f, "Starting DFU...");
        Debug.Log("[MCUBootDFU] Starting DFU...");
        yield return null;    // tiny delay for UI update

        int totalSize = firmwareData.Length;
        int offset = 0;
        bool done = false;
        int chunkCount = 0;

        // 4) Feed chunked, handle partial responses, wait for complete packets
        Debug.Log("[MCUBootDFU] Resolving DFU upload chunk size...");
        // Chunk size is fixed here and only ever lowered afterwards, by TryReduceUploadChunkSize.
        int uploadChunkSize = ResolveUploadChunkSize(totalSize);
        // Only an estimate for the log. The first chunk is shorter and retries add chunks. For
        // example, 1000 bytes at 180 per chunk gives ceil(5.56) = 6.
        int expectedChunks = Mathf.CeilToInt((float)Mathf.Max(0, totalSize) / Mathf.Max(1, uploadChunkSize));
        float uploadStartedAt = Time.realtimeSinceStartup;
        float totalResponseWaitSeconds = 0f;
        float slowestResponseWaitSeconds = 0f;
        _dfuCommandTimeouts = 0;

        if (logDfuMetrics)
        {
            Debug.Log($"[MCUBootDFU] Upload metrics start: firmwareBytes={totalSize}, chunkSize={uploadChunkSize}, expectedChunks~={expectedChunks}, platform={Application.platform}.");
        }

        int bleMTU = 128;                // From MCUManager `toSend`
        int smpHeaderSize = 8;           // 8-byte PacketHeader
        int cborImageHeaderOverhead = 50; // Estimate for first chunk CBOR header bytes
        // 128 - 8 - 50 = 70 firmware bytes in the first packet. This stays the same whatever
        // uploadChunkSize becomes, because the first request carries extra CBOR fields that the
        // later chunks do not.
        int firstFirmwareChunkSize = bleMTU - smpHeaderSize - cborImageHeaderOverhead; // ~70 bytes

        while (!done)
        {
            int bytesToSend;
            // chunkCount only advances after an accepted response, so a retried first chunk is
            // again sent with the 70-byte limit.
            if (chunkCount == 0)
                bytesToSend = Mathf.Min(firstFirmwareChunkSize, totalSize - offset);
            else
                bytesToSend = Mathf.Min(uploadChunkSize, totalSize - offset);

            // Copy the chunk from the file
            byte[] sliceData = new byte[bytesToSend];
            Array.Copy(firmwareData, offset, sliceData, 0, bytesToSend);

            // Decided before the response arrives, for the progress log only. The loop ends below
            // once the device-reported offset reaches the end, so a device that took less of this
            // chunk gets the rest in the next one.
            bool finalChunk = (offset + bytesToSend) >= totalSize;

            // Build ImageUploadRequest
            byte[] payload = CBORWriter.BuildImageUploadRequest(
                offset,
                sliceData,
                totalSize,
                _fullImageSha256,
                imageNum: 1,
                isFirstChunk: chunkCount == 0
            );


            // SMP packet: groupId=1 (image management), commandId=1 => Image Upload
            byte[] smpPacket = BuildSMPPacket(payload,
                                              op: 2, seq: 0, groupId: 1,
                                              flags: 0, commandId: ID_UPLOAD, version: 1);
                                              
            if(chunkCount == 0 && verboseDfuLogging) Debug.Log("[MCUBootDFU] Sending first Packet: " + BitConverter.ToString(smpPacket));
            if(chunkCount == 1 && verboseDfuLogging){
                Debug.Log("<color=green>[MCUBootDFU] Sending Second Packet PROGRESS !!!: " + BitConverter.ToString(smpPacket) + "</color>");
            }

            // Send command, but WAIT until we actually get a complete response before reading
            yield return SendSMPCommandAndAwait(smpPacket);
            totalResponseWaitSeconds += _currentCommandWaitSeconds;
            slowestResponseWaitSeconds = Mathf.Max(slowestResponseWaitSeconds, _currentCommandWaitSeconds);

            // Now we have a complete response in _lastCompleteResponse
            var smpResponse = _lastCompleteResponse;
            // A timeout leaves _lastCompleteResponse null, and any reply shorter than the 8-byte
            // header is treated the same way.
            if (smpResponse == null || smpResponse.Length < 8)
            {
                // Offset is unchanged, so the same bytes are sent again in a smaller chunk. The
                // loop keeps retrying for as long as the size can still shrink.
                if (TryReduceUploadChunkSize(ref uploadChunkSize, $"No SMP response for packet length {smpPacket.Length}"))
                {
                    // Retry the same offset with a smaller chunk. MCUboot's next write resumes by uploaded bytes.
                    continue;
                }

                SetProgressUI(0f, "Image Upload failed");
                Debug.LogError("[MCUBootDFU] Image Upload failed: Empty or invalid SMP response.");
                NotifyDfuFailed("Empty or invalid SMP response.");
                yield break;
            }

            // Parse CBOR response (rc, off)
            var parsed = CBORReader.ParseImageUploadResponse(smpResponse);
            int respRc = parsed.returnCode;
            int respOff = parsed.receivedBytes;
            string errorStr = parsed.errorMsg;

            if (respRc != 0)
            {
                // A non-zero rc is retried with a smaller chunk while the size is above the
                // fallback. The failure is reported once the size cannot shrink further.
                if (TryReduceUploadChunkSize(ref uploadChunkSize, errorStr))
                {
                    // Retry the same offset with a smaller chunk.
                    continue;
                }

                SetProgressUI(0f, "Image Upload failed");
                Debug.LogError("[MCUBootDFU] Image Upload failed: " + errorStr);
                NotifyDfuFailed(errorStr);
                yield break;
            }

            // 4) Use device-reported offset to STAY IN SYNC
            //    If 'response_off' is zero, the device might not have consumed the chunk properly.
            offset = (respOff != 0) ? respOff : (offset + bytesToSend);

            // totalSize is non-zero here because the image hash above needs at least 16 bytes.
            float uploadProgress = (float)offset / totalSize;
            chunkCount++;
            // Logs the first chunk, every 25th chunk and the last one, so a long upload gives only
            // a few lines.
            if (logDfuMetrics && (chunkCount == 1 || chunkCount % 25 == 0 || finalChunk))
            {
                Debug.Log($"[MCUBootDFU] Upload progress: chunk={chunkCount}, offset={offset}/{totalSize}, progress={uploadProgress * 100f:F1}%, lastWait={_currentCommandWaitSeconds:F3}s.");
            }

            NotifyDfuProgress(uploadProgress, $"Uploading Firmware: {uploadProgress * 100f:F1}%");

            if (offset >= totalSize)
                done = true;
        }

        // Runs after the last chunk and before the reset. It inspects slot 1 as the device lists
        // it right after the upload.
        yield return StartCoroutine(RevertPendingSlot1IfNeeded());

        // 6) Reset to boot into new firmware
        yield return ResetDevice();
        NotifyDfuProgress(1.0f, "Firmware Update Complete");

        if (logDfuMetrics)
        {
            float uploadSeconds = Time.realtimeSinceStartup - uploadStartedAt;
            // Guarded because chunkCount is 0 when the image was a single first chunk that was
            // retried away, avoiding division by zero.
            float averageResponseWait = chunkCount > 0 ? totalResponseWaitSeconds / chunkCount : 0f;
            Debug.Log($"[MCUBootDFU] Upload metrics complete: firmwareBytes={totalSize}, chunks={chunkCount}, chunkSize={uploadChunkSize}, uploadSeconds={uploadSeconds:F1}, avgResponseWait={averageResponseWait:F3}s, slowestResponseWait={slowestResponseWaitSeconds:F3}s, timeouts={_dfuCommandTimeouts}.");
        }

        Debug.Log("[MCUBootDFU] DFU sequence finished!");
        NotifyDfuFinished(true);
    }

    /// <summary>
    /// Picks the upload chunk size. Start from chunkSize or a platform override, then raise it
    /// toward what the BLE write limit allows without exceeding what fits. The result is always at
    /// least 1.
    /// </summary>
    private int ResolveUploadChunkSize(int totalFirmwareSize)
    {
        // Keep the old per-platform settings as compatibility controls. Hidden low overrides are opt-in.
        int selectedChunkSize = chunkSize;
        if (usePlatformChunkSizeOverrides)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    selectedChunkSize = windowsChunkSize;
                    break;

                case RuntimePlatform.Android:
                    selectedChunkSize = androidChunkSize;
                    break;

                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.IPhonePlayer:
                    selectedChunkSize = appleChunkSize;
                    break;

                default:
                    selectedChunkSize = otherPlatformChunkSize;
                    break;
            }
        }

        if (useBleWritePayloadLimitForChunkSize && TryGetBleWritePayloadLimit(out int maxWritePayloadBytes))
        {
            // Ignore implausible/default limits while keeping the normal fallback path alive. On several
            // platforms UnityBLE cannot expose a real value until Unity/Android negotiates a larger MTU,
            // so a low or unknown value is not enough evidence to disable the 240+ byte fast path.
            if (maxWritePayloadBytes >= minimumTrustedBleWritePayloadBytes)
            {
                // Keep a small margin for vendor ID/policy arguments and CBOR length differences.
                // Example: MTU/payload 253 gives ~245 SMP bytes and can now stay above the old 180 floor.
                int safePayloadBudget = maxWritePayloadBytes - Mathf.Max(0, bleWritePayloadSafetyMarginBytes);
                // Must run after _fullImageSha256 is set, since the sha field is part of the
                // measured packet. Without it the result is 0 and the configured size stays.
                int fittedChunkSize = CalculateMaxFirmwareChunkForPayloadBudget(safePayloadBudget, totalFirmwareSize);
                if (fittedChunkSize > 0)
                {
                    int preferredCeiling = Mathf.Max(1, maxAutomaticChunkSize);
                    int automaticChunkSize = Mathf.Min(fittedChunkSize, preferredCeiling);
                    // The configured size acts as a floor and the fitted size as a hard cap. For
                    // example, configured 180, fitted 230 and ceiling 240 give min(max(180, 230),
                    // 230) = 230. Fitted 150 caps it at 150 even though 180 was configured.
                    selectedChunkSize = Mathf.Min(Mathf.Max(selectedChunkSize, automaticChunkSize), fittedChunkSize);

                    if (logDfuMetrics)
                    {
                        Debug.Log($"[MCUBootDFU] BLE payload limit: maxWritePayload={maxWritePayloadBytes}, budget={safePayloadBudget}, fittedChunk={fittedChunkSize}, selectedChunk={selectedChunkSize}.");
                    }
                }
            }
            else if (logDfuMetrics)
            {
                Debug.Log($"[MCUBootDFU] Ignoring small/unknown BLE payload limit {maxWritePayloadBytes}; keeping configured chunk size.");
            }
        }

        // Reached only through a zero or negative inspector value with no usable BLE limit.
        if (selectedChunkSize <= 0)
        {
            Debug.LogWarning($"[MCUBootDFU] Invalid chunk size {selectedChunkSize}; falling back to 180 bytes.");
            selectedChunkSize = 180;
        }

        return selectedChunkSize;
    }

    /// <summary>
    /// Returns false, with 0 in the out value, when there is no manager or the query throws. This
    /// lets a missing or broken query fall back to the configured size.
    /// </summary>
    private bool TryGetBleWritePayloadLimit(out int maxWritePayloadBytes)
    {
        maxWritePayloadBytes = 0;
        if (ConnectionManager.instance == null)
        {
            return false;
        }

        try
        {
            return ConnectionManager.instance.TryGetMaxBleWritePayloadBytes(
                SMPServiceUuid,
                SMPCharacteristicUuid,
                out maxWritePayloadBytes);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MCUBootDFU] Unable to query BLE write payload limit: " + ex.Message);
            maxWritePayloadBytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Binary search for the largest firmware chunk whose full SMP packet, header included, is no
    /// larger than payloadBudget. Returns 0 when even a 1-byte chunk does not fit.
    /// </summary>
    private int CalculateMaxFirmwareChunkForPayloadBudget(int payloadBudget, int totalFirmwareSize)
    {
        if (payloadBudget <= 0 || _fullImageSha256 == null)
        {
            return 0;
        }

        int low = 1;
        int high = payloadBudget;
        int bestChunkSize = 0;
        // The largest offset that can appear, so the CBOR integer for "off" is measured at its
        // widest encoding and no real chunk comes out bigger than measured.
        int safeOffset = Mathf.Max(1, totalFirmwareSize);

        while (low <= high)
        {
            // Written as low + (high - low) / 2 so the midpoint cannot overflow.
            int candidateSize = low + ((high - low) / 2);
            byte[] candidatePayload = new byte[candidateSize];
            byte[] candidateRequest = CBORWriter.BuildImageUploadRequest(
                safeOffset,
                candidatePayload,
                totalFirmwareSize,
                _fullImageSha256,
                imageNum: 1,
                isFirstChunk: false);

            // Packet length depends only on payload size, not on the header field values, so the
            // command and sequence values passed here do not change the result.
            byte[] candidatePacket = BuildSMPPacket(candidateRequest, 2, 1, 1, 0, 0, 1);
            if (candidatePacket.Length <= payloadBudget)
            {
                bestChunkSize = candidateSize;
                low = candidateSize + 1;
            }
            else
            {
                high = candidateSize - 1;
            }
        }

        return bestChunkSize;
    }

    /// <summary>
    /// Returns true and lowers the size when it is above fallbackChunkSize, dropping straight to
    /// the fallback. At or below the fallback it returns false, so a silent or rejecting device is
    /// retried at most once. For example, 240 goes to 180, then 180 gives false.
    /// </summary>
    private bool TryReduceUploadChunkSize(ref int uploadChunkSize, string reason)
    {
        int reducedSize = Mathf.Max(1, fallbackChunkSize);
        if (uploadChunkSize <= reducedSize)
        {
            return false;
        }

        Debug.LogWarning($"[MCUBootDFU] Reducing DFU chunk size from {uploadChunkSize} to {reducedSize}. reason={reason}");
        uploadChunkSize = reducedSize;
        return true;
    }

    private void RegisterBleCallbacks()
    {
        // The flag prevents double subscription across repeated OnEnable calls. If the manager
        // does not exist yet, nothing is registered and no retry follows.
        if (_registeredBleCallbacks || ConnectionManager.instance == null)
        {
            return;
        }

        ConnectionManager.instance.OnFirmwareUpdateResponse += OnSMPNotificationReceived;
        ConnectionManager.instance.OnBLEConnected.AddListener(HandleBleConnected);
        ConnectionManager.instance.OnBLEDisconnected.AddListener(HandleBleDisconnected);
        _registeredBleCallbacks = true;
    }

    private void UnregisterBleCallbacks()
    {
        if (!_registeredBleCallbacks || ConnectionManager.instance == null)
        {
            return;
        }

        ConnectionManager.instance.OnFirmwareUpdateResponse -= OnSMPNotificationReceived;
        ConnectionManager.instance.OnBLEConnected.RemoveListener(HandleBleConnected);
        ConnectionManager.instance.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        _registeredBleCallbacks = false;
    }

    private void HandleBleConnected()
    {
        if (autoSubscribeOnEnable)
        {
            SubscribeForFirmwareUpdate();
        }
    }

    private void HandleBleDisconnected()
    {
        // Drops any half-received reply so that bytes from a new connection are not joined onto
        // it. It also ends a pending wait early, and that wait then sees a null response.
        _partialResponseBuffer.Clear();
        _lastCompleteResponse = null;
        _awaitingResponse = false;
        _responseReady = false;
    }

    /// <summary>
    /// Waits up to 3 seconds for a connection, then subscribes and gives the subscription 0.5
    /// seconds to take effect. It ends quietly when not connected and leaves the error to the
    /// caller.
    /// </summary>
    private IEnumerator EnsureSmpSubscriptionReady()
    {
        // Give the connection manager a short chance to finish connection callbacks
        // before we ask it to subscribe. This avoids DFU starting while notify is still off.
        if (ConnectionManager.instance == null)
        {
            yield break;
        }

        // Time.time follows Time.timeScale, so with the game paused or slowed this wait lasts
        // longer in real time.
        float timeout = Time.time + 3f;
        while (!ConnectionManager.instance.isConnected && Time.time < timeout)
        {
            yield return null;
        }

        if (!ConnectionManager.instance.isConnected)
        {
            yield break;
        }

        SubscribeForFirmwareUpdate();
        yield return new WaitForSeconds(0.5f);
    }

    private void NotifyDfuProgress(float progress, string statusText)
    {
        SetProgressUI(progress, statusText);
        // The event value is clamped to 0..1, while the UI applies its own clamp.
        OnDfuProgress?.Invoke(Mathf.Clamp01(progress));
    }

    /// <summary>
    /// Every part of the UI is optional. A missing manager, bar or text is skipped, and an empty
    /// status keeps the previous text.
    /// </summary>
    private void SetProgressUI(float progress, string statusText)
    {
        if (Singleton<IONUploadManager>.Instance == null)
        {
            return;
        }

        if (Singleton<IONUploadManager>.Instance.ProgressBar != null)
        {
            Singleton<IONUploadManager>.Instance.ProgressBar.value = Mathf.Clamp01(progress);
        }

        if (Singleton<IONUploadManager>.Instance.TMPProgressText != null && !string.IsNullOrEmpty(statusText))
        {
            Singleton<IONUploadManager>.Instance.TMPProgressText.text = statusText;
        }
    }

    private void NotifyDfuFailed(string error)
    {
        OnDfuFailed?.Invoke(error);
        // Failure always raises both events, OnDfuFailed first.
        OnDfuFinished?.Invoke(false);
    }

    private void NotifyDfuFinished(bool success)
    {
        OnDfuFinished?.Invoke(success);
    }

    // ----------------------------------------------------------------
    // Full Image: confirm new image
    // ----------------------------------------------------------------
    private IEnumerator ConfirmNewImage(byte[] newHash)
    {
        // Build CBOR with {"hash":..., "confirm":true}
        byte[] confirmCbor = CBORWriter.BuildImageConfirmRequest(newHash);
        byte[] confirmPacket = BuildSMPPacket(confirmCbor,
                                              op: 2, seq: 0, groupId: 1,
                                              flags: 0, commandId: 2, version: 1);
                                              
        yield return SendSMPCommandAndAwait(confirmPacket);

        // Now parse the response
        var confirmResp = CBORReader.ParseSimpleResponse(_lastCompleteResponse);
        int confirmRc = confirmResp.returnCode;
        string confirmErr = confirmResp.errorMsg;

        if (confirmRc != 0)
        {
            Debug.LogError("[MCUBootDFU] Image confirm failed: " + confirmErr);
            yield break;
        }

        Debug.Log("[MCUBootDFU] Image confirmed successfully.");
    }

    // ----------------------------------------------------------------
    // Full Image: reset device
    // ----------------------------------------------------------------
    private IEnumerator ResetDevice()
    {
        byte[] resetCbor = CBORWriter.BuildResetRequest();
        byte[] resetPacket = BuildSMPPacket(resetCbor,
                                            op: 2, seq: 0, groupId: 0,
                                            flags: 0, commandId: 5, version: 1);
        // Raised before sending, so listeners can prepare for the link drop even if the reply
        // never comes.
        OnDfuRestartRequested?.Invoke();
        Debug.Log("[MCUBootDFU] Device reset requested; a BLE restart is now expected.");

        // Await a response, although the device often reboots instantly.
        yield return SendSMPCommandAndAwait(resetPacket);

        var resetResp = CBORReader.ParseSimpleResponse(_lastCompleteResponse);
        int resetRc = resetResp.returnCode;
        if (resetRc != 0)
        {
            Debug.LogWarning("[MCUBootDFU] Device reset request returned error, but device may still reboot.");
        }
        else
        {
            Debug.Log("[MCUBootDFU] Reset command accepted, device should reboot.");
        }
    }

    private static int ID_STATE = 0;
    private static int ID_UPLOAD = 1;
    private static int ID_FILE = 2;

    // ----------------------------------------------------------------
    // Revert unconfirmed image in slot=1 if it exists
    // ----------------------------------------------------------------
    public IEnumerator RevertPendingSlot1IfNeeded()
    {
        // 1) Retrieve the image list so we know each image's slot, pending/confirmed state, hash, etc.
        yield return StartCoroutine(ReadImageList());

        // Now we assume that `_lastCompleteResponse` contains the final reassembled response
        // from the ReadImageList() command. Let's parse out the CBOR "images" array
        // the same way we do in GetCurrentFirmwareHash, but we look for slotinding with 
        // "pending" == True and "confirmed" == False,  then revert if needed.

        if (_lastCompleteResponse == null)
        {
            // Reached on timeout or a failed read. The revert step is then skipped and the update
            // continues to the reset.
            Debug.LogWarning("[RevertPendingSlot1IfNeeded] No response from ReadImageList.");
            yield break;
        }

        // CBOR decode - same snippet we used in GetCurrentFirmwareHash but extended
        byte[] cborBytes = new byte[_lastCompleteResponse.Length - 8];
        Array.Copy(_lastCompleteResponse, 8, cborBytes, 0, cborBytes.Length);

        CBORObject fullResponse;
        try
        {
            fullResponse = CBORObject.DecodeFromBytes(cborBytes);
        }
        catch (Exception ex)
        {
            Debug.LogError("[RevertPendingSlot1IfNeeded] CBOR decode error: " + ex.Message);
            yield break;
        }

        // Typically the top-level "images" array is here:
        if (!fullResponse.ContainsKey("images"))
        {
            Debug.Log("[RevertPendingSlot1IfNeeded] No 'images' in the response.");
            yield break;
        }

        CBORObject images = fullResponse["images"];
        if (images.Type != CBORType.Array)
        {
            Debug.LogWarning("[RevertPendingSlot1IfNeeded] 'images' is not an array?");
            yield break;
        }

        // 2) looking for any image with slot=1 that's pending or not confirmed
        for (int i = 0; i < images.Count; i++)
        {
            CBORObject im = images[i];
            bool hasSlot = im.ContainsKey("slot");
            if (!hasSlot)
                continue;

            int slotVal = im["slot"].AsInt32();
            if (slotVal != 1)
                continue;  // not slot 1

            // Check "pending" / "confirmed"
            bool pending = im.ContainsKey("pending") && im["pending"].IsTrue;
            // True when the device reports "confirmed" as false, and false when the key is absent
            // or true.
            bool unconfirmed = im.ContainsKey("confirmed") && im["confirmed"].IsFalse;

            // If it is unconfirmed or pending => we want to revert
            if (pending || unconfirmed)
            {
                // We found an unconfirmed image in slot=1
                Debug.Log("[RevertPendingSlot1IfNeeded] Found unconfirmed image in slot=1. Reverting...");

                // 3) The image's "hash" is needed for the revert
                //    If it's truly the old image, we send CBOR with {"confirm": false, "hash": <the.based_hash>}
                if (im.ContainsKey("hash"))
                {
                    // GetByteString throws if "hash" is not a byte string, and nothing catches
                    // that here.
                    byte[] extractedHash = im["hash"].GetByteString();
                    // 4) Build revert CBOR with hash => { "confirm": false, "hash": extractedHash }
                    yield return StartCoroutine(SendConfirmFalseRequest(extractedHash));
                }
                else
                {
                    // If there's no "hash" for a bootable? 
                    // Some MCUboot versions don't show "hash" if it's unbootable or partially uploaded.
                    // Then you might do EraseSlot(1) first, or at least revert is not recommended with invalid hash.
                    Debug.LogWarning("[RevertPendingSlot1IfNeeded] Image has no 'hash' but is unconfirmed!");
                }
            }
        }
    }

    /// <summary>
    /// Builds the CBOR with { "confirm": false, "hash": <byte[]> } and sends it to revert the pending image.
    /// </summary>
    private IEnumerator SendConfirmFalseRequest(byte[] oldHash)
    {
        // Build CBOR => { "confirm": false, "hash": h'xx..' }
        byte[] revertCbor = CBORWriter.BuildImageConfirmFalseRequest(oldHash);
        // Sent as image group command 0 with a map of confirm:false and the hash.
        byte[] confirmPacket = BuildSMPPacket(revertCbor,
                                              op: 2, seq: 0, groupId: 1,
                                              flags: 0, commandId: ID_STATE, version: 1);

        yield return SendSMPCommandAndAwait(confirmPacket);

        var revertResp = CBORReader.ParseSimpleResponse(_lastCompleteResponse);
        int revertRc = revertResp.returnCode;
        string revertErr = revertResp.errorMsg;

        if (revertRc != 0)
        {
            Debug.LogError("[SendConfirmFalseRequest] Revert request failed: " + revertErr);
            yield break;
        }

        Debug.Log("[SendConfirmFalseRequest] Reverted old pending image successfully.");
    }

    // ----------------------------------------------------------------
    // Helper to send an SMP packet and wait for a parsed response
    // ----------------------------------------------------------------
    private IEnumerator SendSMPCommandAndAwait(byte[] smpPacket)
    {
        if (!CheckBLEReady()) yield break;

        // Clear partial buffer & completed response
        _partialResponseBuffer.Clear();
        _lastCompleteResponse = null;
        _responseReady = false;

        // Mark that we're waiting for a response
        _awaitingResponse = true;

        // Measured in real time so the metrics ignore timeScale. The timeout below uses Time.time
        // instead.
        float commandStartedAt = Time.realtimeSinceStartup;
        _currentCommandWaitSeconds = 0f;

        // Send the packet
        ConnectionManager.instance.Send(smpPacket, SMPServiceUuid, SMPCharacteristicUuid);

        // Wait until we actually get the complete SMP packet -> wait for OnSMPNotificationReceived
        float timeout = Time.time + 10f; // Waits a maximum of 10 seconds before timeout
        while (_awaitingResponse && Time.time < timeout)
        {
            yield return null;
        }

        // If still waiting after the timeout => no response or incomplete
        if (_awaitingResponse)
        {
            Debug.LogWarning("[MCUBootDFU] Timed out waiting for SMP response!");
            // A late reply that arrives after this point can still set _lastCompleteResponse. The
            // next send clears it.
            _awaitingResponse = false;
            _dfuCommandTimeouts++;
            // Proceed anyway, or handle error as needed
        }

        // Records the full wait, including timeouts, for the per-chunk metrics.
        _currentCommandWaitSeconds = Time.realtimeSinceStartup - commandStartedAt;
    }

    // ----------------------------------------------------------------
    // Notification 
    // ----------------------------------------------------------------
    public void OnSMPNotificationReceived(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            Debug.LogWarning("OnSMPNotificationReceived got null or zero-length data; ignoring.");
            return;
        }

        if (verboseDfuLogging) Debug.Log($"Received partial data (hex): " + BitConverter.ToString(data));

        _partialResponseBuffer.AddRange(data);

        if (_partialResponseBuffer.Count >= 8)
        {
            byte[] bufferArray = _partialResponseBuffer.ToArray();

            try
            {
                // Throws when the declared length exceeds 2500. The catch below then logs it, and
                // the wait continues until the timeout.
                int expectedLength = GetExpectedLength(bufferArray);

                // Do we have enough data yet?
                if (_partialResponseBuffer.Count >= expectedLength)
                {
                    // Extracting exactly that length
                    _lastCompleteResponse = new byte[expectedLength];
                    Array.Copy(bufferArray, 0, _lastCompleteResponse, 0, expectedLength);

                    // remove them from the buffer
                    _partialResponseBuffer.RemoveRange(0, expectedLength);

                    _responseReady = true;
                    _awaitingResponse = false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("SMP header parse error: " + ex.Message);
            }
        }

        if (verboseDfuLogging)
        {
            if (_lastCompleteResponse != null)
            {
                Debug.Log("[OnSMPNotificationReceived] final response: " + BitConverter.ToString(_lastCompleteResponse));
            }
            else
            {
                Debug.Log("[OnSMPNotificationReceived] not enough bytes yet, still waiting…");
            }                                
        }
    }

    /// <summary>
    /// Parses the 8-byte MCUManager header and returns the total expected length:
    /// 8 + length (the payload).
    /// The header fields:
    ///   Op (1 byte)
    ///   Flags (1 byte)
    ///   Length (2 bytes)
    ///   Group (2 bytes)
    ///   SequenceNumber (1 byte)
    ///   CommandId (1 byte)
    /// </summary>
    public static int GetExpectedLength(byte[] bytes)
    {
        if (bytes.Length < 8)
            throw new System.Exception("Invalid McuMgrHeader: less than 8 bytes.");

        // Length (bytes[2 and 3]) = payload length
        int payloadLength = ((bytes[2] & 0xFF) << 8) | (bytes[3] & 0xFF);
        if (payloadLength > 2500)
            throw new System.Exception("Invalid McuMgrHeader: length too large.");

        return 8 + payloadLength; 
    }

    // --------------------------------------------------------
    // BLE helpers
    // --------------------------------------------------------
    private bool CheckBLEReady()
    {
        if (ConnectionManager.instance == null)
        {
            Debug.LogError("[MCUBootDFU] No ConnectionManager found in scene!");
            return false;
        }
        if (!ConnectionManager.instance.isConnected)
        {
            Debug.LogError("[MCUBootDFU] Not connected to any BLE device.");
            return false;
        }
        return true;
    }

    // ----------------------------------------------------------------
    // Build SMP Header + CBOR Payload
    // ----------------------------------------------------------------
    // SMP Header fields:
    //   0: Version (5 bits) + Op (3 bits)
    //   1: Flags
    //   2-3: Length (big-endian)
    //   4-5: Group (big-endian)
    //   6: SequenceNumber
    //   7: CommandId
    // Then CBOR payload
    private byte[] BuildSMPPacket(byte[] cborPayload,
                                  int op,
                                  int commandId,
                                  int groupId,
                                  int flags = 0,
                                  int seq = 0,
                                  int version = 1)
    {
        int payloadLength = cborPayload.Length;
        byte[] packet = new byte[8 + payloadLength];

        // Version sits in the top 5 bits and op in the low 3. Version 1 with op 2 gives 0x0A, and
        // with op 0 gives 0x08.
        byte opversion = (byte)((version & 0x1F) << 3 | (op & 0x07));

        packet[0] = opversion;
        packet[1] = (byte)flags;
        // Lengths above 65535 do not fit the two length bytes and would be cut to the low 16 bits.
        packet[2] = (byte)(payloadLength >> 8);
        packet[3] = (byte)(payloadLength & 0xFF);
        packet[4] = (byte)(groupId >> 8);
        packet[5] = (byte)(groupId & 0xFF);
        packet[6] = (byte)seq;
        packet[7] = (byte)commandId;

        Buffer.BlockCopy(cborPayload, 0, packet, 8, payloadLength);

        return packet;
    }

    // ----------------------------------------------------------------
    // Read Image List
    // ----------------------------------------------------------------
    public IEnumerator ReadImageList()
    {
        // 1) Get CBOR
        CBORObject requestCbor = CBORObject.NewMap();
        byte[] emptyCborPayload = requestCbor.EncodeToBytes();

        byte[] finalPacket = BuildSMPPacket(
            emptyCborPayload,
            op: 0,           // Read
            commandId: ID_STATE,
            groupId: 1,      // MGMT_GROUP_ID_IMAGE
            flags: 0,
            seq: 0,          // '0' 
            version: 1       // 1 => (1 << 3) | 0 => 8
        );

        // 2) Send & wait notification
        yield return SendSMPCommandAndAwait(finalPacket);

        // 3) Parse response
        byte[] smpResponse = _lastCompleteResponse;
        if (smpResponse == null)
        {
            Debug.LogError("[ReadImageList] No SMP response.");
            yield break;
        }

        // Header(8) + CBOR
        var parsedResp = CBORReader.ParseSimpleResponse(smpResponse);
        int rc = parsedResp.returnCode;
        string errStr = parsedResp.errorMsg;

        if (rc != 0)
        {
            Debug.LogError($"[ReadImageList] rc={rc} error={errStr}");
            yield break;
        }

        // CBOR parse, e.g. "images"
        byte[] cborBytes = new byte[smpResponse.Length - 8];
        Array.Copy(smpResponse, 8, cborBytes, 0, cborBytes.Length);

        // Unlike its callers, this method does not catch decode errors, so a malformed reply stops
        // the coroutine here.
        var respMap = CBORObject.DecodeFromBytes(cborBytes);

        if (respMap.ContainsKey("images"))
        {
            CBORObject imagesObj = respMap["images"];
            Debug.Log("[ReadImageList] images:\n" + imagesObj.ToString());
        }
        else
        {
            Debug.Log($"[ReadImageList] No 'images' in response: {respMap.ToString()}");
        }
    }

    // for test in Inspector
    public IEnumerator TestSMPCommands()
    {
        yield return StartCoroutine(ReadImageList());
    }
    
    public IEnumerator EraseSlot(int slot = 1)
    {
        var cbor = CBORObject.NewMap();
        cbor.Add("slot", slot);
        byte[] cborPayload = cbor.EncodeToBytes();

        byte[] finalPacket = BuildSMPPacket(
            cborPayload,
            op: 2,  // Write
            commandId: 5, // ID_ERASE = 5
            groupId: 1,   // MGMT_GROUP_ID_IMAGE
            flags: 0,
            seq: 0,
            version: 1
        );

        yield return SendSMPCommandAndAwait(finalPacket);

        // Parse
        var eraseResp = CBORReader.ParseSimpleResponse(_lastCompleteResponse);
        int rc = eraseResp.returnCode;
        string errStr = eraseResp.errorMsg;

        if (rc != 0)
        {
            Debug.LogError("Erase slot " + slot + " failed: " + errStr);
        }
        else
        {
            Debug.Log("Slot " + slot + " erased successfully.");
        }
    }

    // ----------------------------------------------------------------
    // Get Current Firmware Hash
    // ----------------------------------------------------------------
    // This coroutine reads the image list from the device and extracts
    // the SHA256 hash for slot 0 (the currently running firmware).
    public IEnumerator GetCurrentFirmwareHash()
    {
        _currentFirmwareHash = null;
        // ReadImageList() needs to be executed so that _lastCompleteResponse is filled with data from the device
        yield return StartCoroutine(ReadImageList());

        if (_lastCompleteResponse == null)
        {
            Debug.LogError("[GetCurrentFirmwareHash] No response from ReadImageList.");
            yield break;
        }

        // The response consists of the 8-byte SMP header and then CBOR.
        // Typically, _lastCompleteResponse is e.g. 8 + n bytes
        // The CBOR begins at index 8
        byte[] cborBytes = new byte[_lastCompleteResponse.Length - 8];
        Array.Copy(_lastCompleteResponse, 8, cborBytes, 0, cborBytes.Length);

        // Decode the CBOR map
        CBORObject fullResponse;
        try
        {
            fullResponse = CBORObject.DecodeFromBytes(cborBytes);
        }
        catch (Exception ex)
        {
            Debug.LogError("[GetCurrentFirmwareHash] CBOR decode error: " + ex.Message);
            yield break;
        }

        // The response is a CBOR map that contains "rc", "off", "images"
        if (!fullResponse.ContainsKey("images"))
        {
            Debug.Log("[GetCurrentFirmwareHash] No 'images' in the response.");
            yield break;
        }

        // Retrieve the 'images' array
        CBORObject images = fullResponse["images"];
        if (images.Type != CBORType.Array)
        {
            Debug.LogWarning("[GetCurrentFirmwareHash] 'images' is not an array?");
            yield break;
        }

        // Now iterate over each image map, looking for slot=0
        for (int i = 0; i < images.Count; i++)
        {
            CBORObject im = images[i];
            // Check slot = 0
            if (im.ContainsKey("slot"))
            {
                int slotVal = im["slot"].AsInt32();
                if (slotVal == 0)
                {
                    // This is the image for slot 0 = currently running
                    if (im.ContainsKey("hash"))
                    {
                        byte[] curHash = im["hash"].GetByteString();
                        Debug.Log("[GetCurrentFirmwareHash] Current firmware SHA256: " + BitConverter.ToString(curHash));
                        _currentFirmwareHash = curHash;
                    }
                    else
                    {
                        Debug.LogWarning("[GetCurrentFirmwareHash] No 'hash' key found for slot 0!");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the image size stored in the MCUboot header at offset 12.
    /// </summary>
    private int GetImageSize(byte[] fileBytes)
    {
        if (fileBytes.Length < 16)
        {
            throw new Exception("Invalid firmware file: too small.");
        }

        // The magic should already be checked, so directly extract the image size at offset 12-15
        int imageSize = BitConverter.ToInt32(fileBytes, 12);  // Little-endian 32-bit

        // Console output does not show up in the Unity log.
        Console.WriteLine($"[MCUBoot] Extracted image size: {imageSize} bytes");
        return imageSize;
    }

    /// <summary>
    /// Returns the SHA256 hash of the firmware image bytes.
    /// Only computes the hash up to the expected image size.
    /// </summary>
    private byte[] ComputeMCUBootImageHash(byte[] fileBytes)
    {
        int imageSize = GetImageSize(fileBytes) + BitConverter.ToUInt16(fileBytes, 8) + BitConverter.ToUInt16(fileBytes, 10);  // header + image + protected TLVs, the range MCUboot hashes

        // A size of zero or less, or one beyond the file, is rejected, so ComputeHash never reads
        // outside the array.
        if (imageSize > fileBytes.Length || imageSize <= 0)
        {
            throw new Exception("Invalid image size from header.");
        }

        using (var sha256 = SHA256.Create())
        {
            // Covers bytes 0 to imageSize-1 only. Anything after the image in the file does not
            // affect the hash.
            return sha256.ComputeHash(fileBytes, 0, imageSize);  // Now only hash the real image data, not signatures
        }
    }
}
