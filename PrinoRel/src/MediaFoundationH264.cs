/*
 * Wraps one Windows Media Foundation H.264 transform as either an encoder (BGRA bitmap to NV12 to
 * H.264 bytes) or a decoder (H.264 bytes to NV12 to BGRA bitmap). The static factories build an
 * instance and run Initialize, which starts Media Foundation, activates the first matching
 * transform, sets its media types and sends the streaming start messages; on failure the instance
 * disposes itself and the reason lands in LastFailureReason. Encode and Decode both go through
 * Process, which submits one sample and pulls at most one output through ReadOutput. For
 * asynchronous transforms, WaitForEvent paces the calls and keeps unused events in the pending
 * counters. ReadOutput and format renegotiation update the decoder's outputStride and
 * outputSurfaceHeight, and Nv12ToBitmap reads them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MediaFoundation;
using MediaFoundation.Transform;

namespace PrinoRel
{
    /// <summary>
    /// Hardware-beschleunigter H.264-Encoder und -Decoder über Windows Media Foundation.
    /// </summary>
    internal sealed class MediaFoundationH264 : IDisposable
    {
        /// <summary>
        /// ConfigureEncoderForLowLatency passes the first three GUIDs to ICodecApi.SetValue;
        /// ReadOutput reads SampleExtensionCleanPoint from encoder output samples to set
        /// LastOutputWasKeyFrame.
        /// </summary>
        private static readonly Guid CodecApiRateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
        private static readonly Guid CodecApiQualityVsSpeed = new Guid("98332df8-03cd-476b-89fa-3f9e442dec9f");
        private static readonly Guid CodecApiLowLatencyMode = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        private static readonly Guid SampleExtensionCleanPoint = new Guid("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

        /// <summary>
        /// With PreserveSig every method returns its HRESULT as an int instead of throwing; the
        /// members must stay in this order because COM calls them by vtable slot, so none can be
        /// removed or reordered even though only SetValue is called.
        /// </summary>
        [ComImport, Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICodecApi
        {
            [PreserveSig] int IsSupported(ref Guid api);
            [PreserveSig] int IsModifiable(ref Guid api);
            [PreserveSig]
            int GetParameterRange(ref Guid api,
                [MarshalAs(UnmanagedType.Struct)] out object min,
                [MarshalAs(UnmanagedType.Struct)] out object max,
                [MarshalAs(UnmanagedType.Struct)] out object step);
            [PreserveSig] int GetParameterValues(ref Guid api, out IntPtr values, out int valuesCount);
            [PreserveSig] int GetDefaultValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
            [PreserveSig] int GetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
            /// <summary>
            /// The ref object is marshalled as a VARIANT, so a boxed uint arrives as an unsigned
            /// 32-bit value and a boxed bool as a VARIANT boolean.
            /// </summary>
            [PreserveSig] int SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
            [PreserveSig] int RegisterForEvent(ref Guid api, IntPtr userData);
            [PreserveSig] int UnregisterForEvent(ref Guid api);
            [PreserveSig] int SetAllDefaults();
            [PreserveSig]
            int SetValueWithNotify(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value,
                out Guid changedParam, out int changedParamCount);
            [PreserveSig] int SetAllDefaultsWithNotify(out Guid changedParam, out int changedParamCount);
            [PreserveSig] int GetAllSettings(IntPtr stream);
            [PreserveSig] int SetAllSettings(IntPtr stream);
            [PreserveSig]
            int SetAllSettingsWithNotify(IntPtr stream, out Guid changedParam, out int changedParamCount);
        }

        /// <summary>
        /// These HRESULTs are compared directly with ProcessInput and ProcessOutput results;
        /// unchecked is needed because the hex literals exceed int.MaxValue.
        /// </summary>
        private const int MfTransformNeedMoreInput = unchecked((int)0xC00D6D72);
        private const int MfTransformStreamChange = unchecked((int)0xC00D6D61);
        private const int MfNotAccepting = unchecked((int)0xC00D36B5);
        private const int MfStartupVersion = 0x20070;
        /// <summary>
        /// When this bit is set in the output stream info flags, the transform supplies its own
        /// output samples and ReadOutput passes it no sample.
        /// </summary>
        private const int MftOutputStreamProvidesSamples = 0x100;
        /// <summary>
        /// Fixed at construction; it picks the direction of the media types and which of Encode or
        /// Decode is allowed.
        /// </summary>
        private readonly bool encoderMode;
        private IMFTransform? transform;
        private IMFMediaEventGenerator? eventGenerator;
        private int width;
        private int height;
        private int frameRate;
        /// <summary>
        /// Counts accepted input samples; Process uses it as the frame index for timestamps and
        /// advances it only after ProcessInput accepts a sample.
        /// </summary>
        private long sampleNumber;
        private bool started;
        private bool mediaFoundationStarted;
        /// <summary>
        /// Events drained from the generator but not yet claimed by a matching wait: a HaveOutput
        /// seen while waiting for NeedInput is counted here, and the later wait consumes it.
        /// </summary>
        private int pendingNeedInput;
        private int pendingHaveOutput;
        /// <summary>
        /// True when the transform exposes an event generator; Process then waits for NeedInput
        /// before submitting and for HaveOutput before reading.
        /// </summary>
        private bool asynchronous;
        /// <summary>
        /// Row pitch in bytes of decoder NV12 output; it starts at width and no assignment leaves
        /// it below width.
        /// </summary>
        private int outputStride;
        /// <summary>
        /// Number of luma rows before the interleaved chroma plane in decoder output; it starts at
        /// height and no assignment leaves it below height.
        /// </summary>
        private int outputSurfaceHeight;

        /// <summary>
        /// Set from the enumeration flags of the activated transform, so it is false when a
        /// software decoder was chosen.
        /// </summary>
        public bool HardwareActive { get; private set; }
        public string FailureReason { get; private set; } = "";
        public double LastColorConversionMilliseconds { get; private set; }
        public double LastTransformMilliseconds { get; private set; }
        public bool LastOutputWasKeyFrame { get; private set; }
        public string CodecName { get; private set; } = "Windows Media Foundation H.264";
        public string EncoderTuningDescription { get; private set; } = "Standard";

        /// <summary>
        /// Private, so instances come only from the factories, which always run Initialize.
        /// </summary>
        private MediaFoundationH264(bool encoder)
        {
            encoderMode = encoder;
        }

        /// <summary>
        /// Returns null on failure and records the reason in the static LastFailureReason; the
        /// failed instance has already released its resources in Initialize. hardwareOnly leaves
        /// synchronous MFTs out of the enumeration.
        /// </summary>
        public static MediaFoundationH264? TryCreateEncoder(int width, int height, int frameRate, int bitRate)
        {
            var encoder = new MediaFoundationH264(true);
            if (encoder.Initialize(width, height, frameRate, bitRate, true)) return encoder;
            LastFailureReason = encoder.FailureReason;
            return null;
        }

        /// <summary>
        /// Bit rate 0 is passed because only the encoder branch reads it; hardwareOnly false also
        /// admits synchronous transforms, for example a software decoder.
        /// </summary>
        public static MediaFoundationH264? TryCreateDecoder(int width, int height, int frameRate)
        {
            var decoder = new MediaFoundationH264(false);
            if (decoder.Initialize(width, height, frameRate, 0, false)) return decoder;
            LastFailureReason = decoder.FailureReason;
            return null;
        }

        // Letzte Fehlerbeschreibung beim Anlegen eines Encoders oder Decoders.
        public static string LastFailureReason { get; private set; } = "";

        /// <summary>
        /// Order matters: MFStartup, enumeration, activation, attributes, codec tuning, media
        /// types, then the streaming messages; any failure disposes partial state and returns
        /// false.
        /// </summary>
        private bool Initialize(int requestedWidth, int requestedHeight, int requestedRate, int bitRate,
            bool hardwareOnly)
        {
            try
            {
                // NV12 subsamples chroma in 2x2 blocks, so both sizes are rounded down to even and
                // floored at 16; for example 1919x1081 becomes 1918x1080 and 10x10 becomes 16x16.
                width = Math.Max(16, requestedWidth & ~1);
                height = Math.Max(16, requestedHeight & ~1);
                outputStride = width;
                outputSurfaceHeight = height;
                // Floored at 1 so the frame duration in Process never divides by zero.
                frameRate = Math.Max(1, requestedRate);
                // mediaFoundationStarted is set only after MFStartup succeeds, so Dispose calls
                // MFShutdown only for a started runtime.
                Check(MFExtern.MFStartup(MfStartupVersion, MFStartup.Full));
                mediaFoundationStarted = true;

                Guid category = encoderMode
                    ? MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER
                    : MFTransformCategory.MFT_CATEGORY_VIDEO_DECODER;
                var inputType = new MFTRegisterTypeInfo
                {
                    guidMajorType = MFMediaType.Video,
                    guidSubtype = encoderMode ? MFMediaType.NV12 : MFMediaType.H264
                };
                var outputType = new MFTRegisterTypeInfo
                {
                    guidMajorType = MFMediaType.Video,
                    guidSubtype = encoderMode ? MFMediaType.H264 : MFMediaType.NV12
                };

                // Both variants ask for hardware and asynchronous MFTs; only the non-hardwareOnly
                // variant adds synchronous ones. SortAndFilter orders the results, and the first
                // one is used.
                MFT_EnumFlag flags = hardwareOnly
                    ? MFT_EnumFlag.Hardware | MFT_EnumFlag.AsyncMFT | MFT_EnumFlag.SortAndFilter
                    : MFT_EnumFlag.Hardware | MFT_EnumFlag.AsyncMFT | MFT_EnumFlag.SyncMFT | MFT_EnumFlag.SortAndFilter;
                Check(MFExtern.MFTEnumEx(category, (int)flags, inputType, outputType,
                    out IMFActivate[] activates, out int activateCount));
                // No match is not an exception, so resources are released and the reason is set
                // here directly.
                if (activateCount < 1 || activates == null)
                {
                    FailureReason = encoderMode ? "Kein H.264-Hardwareencoder gefunden." : "Kein H.264-Decoder gefunden.";
                    Dispose();
                    return false;
                }

                object? activated = null;
                try
                {
                    // Only the first activate object is activated; the finally releases every
                    // activate object, and the transform keeps its own reference from
                    // ActivateObject.
                    Check(activates[0].ActivateObject(typeof(IMFTransform).GUID, out activated));
                    transform = (IMFTransform)activated;
                    // MFTEnumEx stores each MFT's enumeration flags on its activate object; a
                    // software decoder lacks the hardware flag.
                    HardwareActive = activates[0].GetUINT32(MFAttributesClsid.MF_TRANSFORM_FLAGS_Attribute, out int transformFlags) >= 0
                        && (transformFlags & (int)MFT_EnumFlag.Hardware) != 0;
                }
                finally
                {
                    foreach (var activate in activates)
                        if (activate != null) Marshal.ReleaseComObject(activate);
                }

                transform.GetAttributes(out IMFAttributes? attributes);
                if (attributes != null)
                {
                    // Asynchrone Hardware-MFTs werden über ihren Event-Generator getrieben.
                    // Niedrige Latenz verkürzt die Verzögerung bis zur Ausgabe.
                    attributes.SetUINT32(MFAttributesClsid.MF_TRANSFORM_ASYNC_UNLOCK, 1);
                    attributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 1);
                    Marshal.ReleaseComObject(attributes);
                }
                // Only asynchronous MFTs implement the event generator, so the cast decides
                // between event-driven and direct calls.
                eventGenerator = transform as IMFMediaEventGenerator;
                asynchronous = eventGenerator != null;
                // The encoder gets its H.264 output type before its NV12 input type, and the
                // decoder takes its H.264 input type first; Media Foundation expects encoders to
                // learn the output format before the input is set.
                if (encoderMode)
                {
                    ConfigureEncoderForLowLatency();
                    using (var outputTypeHandle = CreateVideoType(MFMediaType.H264))
                    {
                        // Bit rate is floored at 500,000 bits per second.
                        outputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, Math.Max(500_000, bitRate));
                        outputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_MPEG2_PROFILE, 77); // Main
                        // Key-frame spacing is two seconds of frames, at least 15: 30 fps gives 60
                        // and 5 fps gives 15.
                        outputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_MAX_KEYFRAME_SPACING,
                            Math.Max(15, frameRate * 2));
                        Check(transform.SetOutputType(0, outputTypeHandle.Value, 0));
                    }
                    using (var inputTypeHandle = CreateVideoType(MFMediaType.NV12))
                    {
                        inputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_FIXED_SIZE_SAMPLES, 1);
                        // NV12 size is a full luma plane plus half as many chroma bytes: 1920x1080
                        // gives 2,073,600 + 1,036,800 = 3,110,400.
                        inputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_SAMPLE_SIZE,
                            width * height * 3 / 2);
                        Check(transform.SetInputType(0, inputTypeHandle.Value, 0));
                    }
                }
                else
                {
                    using (var inputTypeHandle = CreateVideoType(MFMediaType.H264))
                        Check(transform.SetInputType(0, inputTypeHandle.Value, 0));
                    using (var outputTypeHandle = CreateVideoType(MFMediaType.NV12))
                    {
                        outputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_FIXED_SIZE_SAMPLES, 1);
                        outputTypeHandle.Value.SetUINT32(MFAttributesClsid.MF_MT_SAMPLE_SIZE,
                            width * height * 3 / 2);
                        Check(transform.SetOutputType(0, outputTypeHandle.Value, 0));
                    }
                }

                // started is set after both messages so that Dispose sends the matching end
                // messages only to a transform that began streaming.
                Check(transform.ProcessMessage(
                    MFTMessageType.NotifyBeginStreaming, IntPtr.Zero));
                Check(transform.ProcessMessage(
                    MFTMessageType.NotifyStartOfStream, IntPtr.Zero));
                started = true;
                LastFailureReason = "";
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes FailureReason, which the factories copy into
                // LastFailureReason.
                FailureReason = ex.Message;
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Shared by encoder and decoder types: the caller adds the subtype-specific attributes,
        /// and the returned wrapper releases the type when its using block ends.
        /// </summary>
        private ComReleaser<IMFMediaType> CreateVideoType(Guid subtype)
        {
            IMFMediaType mediaType;
            Check(MFExtern.MFCreateMediaType(out mediaType));
            mediaType.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            mediaType.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, subtype);
            // The frame size packs width into the high 32 bits and height into the low ones, and
            // the frame rate packs rate over 1, using Pack.
            mediaType.SetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, Pack(width, height));
            mediaType.SetUINT64(MFAttributesClsid.MF_MT_FRAME_RATE, Pack(frameRate, 1));
            mediaType.SetUINT64(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
            mediaType.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2);
            return new ComReleaser<IMFMediaType>(mediaType);
        }

        /// <summary>
        /// Returns what Process returns, which is null when an asynchronous transform did not ask
        /// for input or produce output in time, or still needs more input.
        /// </summary>
        public byte[] Encode(Bitmap bitmap)
        {
            if (!encoderMode || transform == null) throw new InvalidOperationException("H.264-Encoder ist nicht aktiv.");
            var conversion = Stopwatch.StartNew();
            byte[] nv12 = BitmapToNv12(bitmap, width, height);
            conversion.Stop();
            LastColorConversionMilliseconds = conversion.Elapsed.TotalMilliseconds;

            var transformTimer = Stopwatch.StartNew();
            // Reset before processing so that a call with no output does not report the previous
            // frame's key-frame flag.
            LastOutputWasKeyFrame = false;
            byte[]? encoded = Process(nv12);
            transformTimer.Stop();
            LastTransformMilliseconds = transformTimer.Elapsed.TotalMilliseconds;
            return encoded;
        }

        /// <summary>
        /// Returns null when no frame is ready yet or the buffer is too short; the NV12 layout
        /// comes from the last ReadOutput or renegotiation.
        /// </summary>
        public Bitmap? Decode(byte[] h264)
        {
            if (encoderMode || transform == null) throw new InvalidOperationException("H.264-Decoder ist nicht aktiv.");
            byte[]? nv12 = Process(h264);
            return nv12 == null
                ? null
                : Nv12ToBitmap(nv12, width, height, outputStride, outputSurfaceHeight);
        }

        /// <summary>
        /// Submits one sample and returns at most one output; with asynchronous transforms each
        /// step first claims its event through WaitForEvent.
        /// </summary>
        private byte[]? Process(byte[] inputBytes)
        {
            // If no NeedInput arrives within 250 ms, the input is not submitted and this frame is
            // dropped.
            if (asynchronous && !WaitForEvent(MediaEventType.METransformNeedInput, 250))
                return null;

            using (var input = CreateSample(inputBytes))
            {
                // Timestamps are in 100 ns units: at 30 fps the duration is 333,333, so the fourth
                // frame (sampleNumber 3) gets time 999,999.
                long frameDuration = 10_000_000L / frameRate;
                input.Value.SetSampleTime(sampleNumber * frameDuration);
                input.Value.SetSampleDuration(frameDuration);
                int hr = transform!.ProcessInput(0, input.Value, 0);
                // The transform still holds output, so that output is read first and returned, and
                // this sample is submitted again. sampleNumber advances only when it is accepted.
                if (hr == MfNotAccepting)
                {
                    // Der Encoder hat noch ein Ausgabebild bereit; dieses wird zuerst abgeholt.
                    byte[]? pending = ReadOutput();
                    if (transform!.ProcessInput(0, input.Value, 0) >= 0) sampleNumber++;
                    return pending;
                }
                Check(hr);
                sampleNumber++;
            }

            // If no HaveOutput arrives within 350 ms, the submitted frame stays inside the
            // transform, and a later ReadOutput can return it.
            if (asynchronous && !WaitForEvent(MediaEventType.METransformHaveOutput, 350))
                return null;
            return ReadOutput();
        }

        /// <summary>
        /// Reads one output sample and copies its bytes into a managed array; returns null when the
        /// transform needs more input or gives no sample.
        /// </summary>
        private byte[]? ReadOutput()
        {
            Check(transform!.GetOutputStreamInfo(0, out MFTOutputStreamInfo streamInfo));
            IMFSample? allocatedSample = null;
            IntPtr allocatedUnknown = IntPtr.Zero;

            try
            {
                // When the transform does not supply samples, a sample is allocated here with at
                // least the size it reports, or one luma plane for the encoder and a full NV12
                // frame for the decoder.
                if (((int)streamInfo.dwFlags & MftOutputStreamProvidesSamples) == 0)
                {
                    Check(MFExtern.MFCreateSample(out allocatedSample));
                    Check(MFExtern.MFCreateMemoryBuffer(
                        Math.Max(streamInfo.cbSize, encoderMode ? width * height : width * height * 3 / 2),
                        out IMFMediaBuffer buffer));
                    allocatedSample.AddBuffer(buffer);
                    Marshal.ReleaseComObject(buffer);
                    // GetIUnknownForObject adds a reference for the raw pointer put in the output
                    // buffer; the outer finally releases it.
                    allocatedUnknown = Marshal.GetIUnknownForObject(allocatedSample);
                }

                var outputs = new MFTOutputDataBuffer[1];
                outputs[0].dwStreamID = 0;
                outputs[0].pSample = allocatedUnknown;
                // One output stream is read; the status argument is discarded.
                int hr = transform!.ProcessOutput(MFTProcessOutputFlags.None, 1, outputs, out _);
                // Only the decoder renegotiates; for the encoder a stream change reaches Check and
                // throws. After renegotiation the recursive call allocates a new sample sized for
                // the new format.
                if (hr == MfTransformStreamChange && !encoderMode)
                {
                    // Der Decoder meldet ein geändertes Ausgabeformat; es wird neu ausgehandelt
                    // und die Ausgabe danach erneut abgeholt.
                    RenegotiateDecoderOutputType();
                    return ReadOutput();
                }
                // Need-more-input is a normal state while the transform buffers frames, so it
                // returns null instead of throwing.
                if (hr == MfTransformNeedMoreInput)
                    return null;
                Check(hr);

                // The allocated sample is used when one was passed; otherwise the transform's own
                // sample comes back through pSample.
                IMFSample? outputSample = allocatedSample;
                if (outputSample == null && outputs[0].pSample != IntPtr.Zero)
                {
                    // A sample the transform provides comes with a reference for the caller; the
                    // managed wrapper holds its own, so that one is released here.
                    outputSample = (IMFSample)Marshal.GetObjectForIUnknown(outputs[0].pSample);
                    Marshal.Release(outputs[0].pSample);
                }
                if (outputSample == null) return null;

                try
                {
                    if (encoderMode)
                    {
                        try
                        {
                            // A nonzero clean-point value marks a key frame; if reading throws,
                            // the first submitted frame (sampleNumber 1 after increment) is
                            // treated as a key frame.
                            outputSample.GetUINT32(SampleExtensionCleanPoint, out int cleanPoint);
                            LastOutputWasKeyFrame = cleanPoint != 0;
                        }
                        catch { LastOutputWasKeyFrame = sampleNumber <= 1; }
                    }

                    Check(outputSample.ConvertToContiguousBuffer(out IMFMediaBuffer mediaBuffer));
                    try
                    {
                        // For the decoder, a 2D buffer yields its real pitch and whole length, so
                        // padding rows and columns are copied and the layout fields are updated
                        // before returning.
                        if (!encoderMode
                            && mediaBuffer is IMF2DBuffer2 twoDimensionalBuffer
                            && twoDimensionalBuffer.Lock2DSize(MF2DBuffer_LockFlags.Read,
                                out IntPtr scan0, out int strideValue, out IntPtr bufferStart, out int bufferLength) >= 0)
                        {
                            try
                            {
                                // A negative pitch marks a bottom-up surface; its magnitude is the
                                // row pitch, floored at width.
                                outputStride = Math.Max(width, Math.Abs(strideValue));
                                // NV12 length is stride times rows times 3/2, so rows = length * 2
                                // / (stride * 3): stride 2048 and length 3,342,336 give 1088,
                                // which replaces a 1080 height.
                                int derivedHeight = (int)(((long)bufferLength * 2) / Math.Max(1, outputStride * 3L));
                                if (derivedHeight >= height) outputSurfaceHeight = derivedHeight;
                                byte[] surfaceCopy = new byte[bufferLength];
                                Marshal.Copy(bufferStart, surfaceCopy, 0, bufferLength);
                                return surfaceCopy;
                            }
                            finally
                            {
                                twoDimensionalBuffer.Unlock2D();
                            }
                        }

                        // Path for the encoder and for buffers without 2D access: only the current
                        // length is copied, with no layout change.
                        Check(mediaBuffer.Lock(out IntPtr source, out _, out int currentLength));
                        try
                        {
                            byte[] result = new byte[currentLength];
                            Marshal.Copy(source, result, 0, currentLength);
                            return result;
                        }
                        finally
                        {
                            mediaBuffer.Unlock();
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(mediaBuffer);
                    }
                }
                finally
                {
                    // A sample supplied by the transform is released here; the allocated one is
                    // released by the outer finally, which also covers early returns.
                    if (!ReferenceEquals(outputSample, allocatedSample))
                        Marshal.ReleaseComObject(outputSample);
                }
            }
            finally
            {
                // The raw pointer reference is dropped before the wrapper so both references from
                // the allocation are released.
                if (allocatedUnknown != IntPtr.Zero) Marshal.Release(allocatedUnknown);
                if (allocatedSample != null) Marshal.ReleaseComObject(allocatedSample);
            }
        }

        /// <summary>
        /// Walks up to 32 available output types and keeps the first NV12 one that SetOutputType
        /// accepts, then reads its layout; rejected candidates are skipped with the error kept.
        /// </summary>
        private void RenegotiateDecoderOutputType()
        {
            Exception? lastError = null;
            for (int typeIndex = 0; typeIndex < 32; typeIndex++)
            {
                IMFMediaType? candidate = null;
                int enumerationResult = transform!.GetOutputAvailableType(0, typeIndex, out candidate);
                // A failed enumeration marks the end of the list: the last SetOutputType error is
                // thrown if one exists, otherwise the enumeration error.
                if (enumerationResult < 0)
                {
                    if (lastError != null) throw lastError;
                    Check(enumerationResult);
                }

                try
                {
                    candidate.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out Guid subtype);
                    // continue inside the try still runs the finally, so each skipped candidate is
                    // released.
                    if (subtype != MFMediaType.NV12) continue;

                    int setResult = transform.SetOutputType(0, candidate, 0);
                    if (setResult < 0)
                    {
                        lastError = Marshal.GetExceptionForHR(setResult);
                        continue;
                    }
                    UpdateDecoderOutputLayout(candidate);
                }
                finally
                {
                    if (candidate != null) Marshal.ReleaseComObject(candidate);
                }
                return;
            }
            // Reached only after 32 candidates without success.
            throw lastError ?? new InvalidOperationException(
                "Media Foundation bot nach dem Datenstromwechsel kein nutzbares NV12-Ausgabeformat an.");
        }

        /// <summary>
        /// Updates outputStride and outputSurfaceHeight from a newly set decoder type so
        /// Nv12ToBitmap can find the chroma plane.
        /// </summary>
        private void UpdateDecoderOutputLayout(IMFMediaType mediaType)
        {
            // MF_MT_FRAME_SIZE kann bei Hardwareausgabe eine aufgefüllte Oberflächengröße melden.
            // Davon wird nur eine größere Breite für den NV12-Zeilenabstand übernommen.
            try
            {
                mediaType.GetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, out long packedFrameSize);
                // The mask clears the lowest bit to keep sizes even: a packed 1920x1089 gives 1920
                // and 1088.
                int surfaceWidth = (int)((packedFrameSize >> 32) & 0xfffffffe);
                int surfaceHeight = (int)(packedFrameSize & 0xfffffffe);
                if (surfaceWidth > 0) outputStride = Math.Max(outputStride, surfaceWidth);
                if (surfaceHeight > 0) outputSurfaceHeight = Math.Max(height, surfaceHeight);
            }
            catch { }

            if (outputStride < width) outputStride = width;

            // Ein vom Format gemeldeter Zeilenabstand hat Vorrang vor dem geschätzten Wert.
            try
            {
                mediaType.GetUINT32(MFAttributesClsid.MF_MT_DEFAULT_STRIDE, out int defaultStride);
                // A reported default stride replaces the estimate even when smaller, so the width
                // floor is applied again afterwards.
                if (defaultStride != 0) outputStride = Math.Abs(defaultStride);
            }
            catch { }
            if (outputStride < width) outputStride = width;
            if (outputSurfaceHeight < height) outputSurfaceHeight = height;
        }

        /// <summary>
        /// Copies the bytes into a new memory buffer; the current length must be set or the
        /// transform would see an empty buffer. The local buffer reference is released because the
        /// sample keeps its own.
        /// </summary>
        private static ComReleaser<IMFSample> CreateSample(byte[] bytes)
        {
            Check(MFExtern.MFCreateSample(out IMFSample sample));
            Check(MFExtern.MFCreateMemoryBuffer(bytes.Length, out IMFMediaBuffer buffer));
            try
            {
                Check(buffer.Lock(out IntPtr destination, out _, out _));
                try { Marshal.Copy(bytes, 0, destination, bytes.Length); }
                finally { buffer.Unlock(); }
                Check(buffer.SetCurrentLength(bytes.Length));
                Check(sample.AddBuffer(buffer));
            }
            finally
            {
                Marshal.ReleaseComObject(buffer);
            }
            return new ComReleaser<IMFSample>(sample);
        }

        /// <summary>
        /// Polls the generator without blocking, sleeping 1 ms when no event is queued, until the
        /// deadline; events of other types are dropped.
        /// </summary>
        private bool WaitForEvent(MediaEventType expected, int timeoutMs)
        {
            // Synchronous transforms have no events, so the wait is skipped.
            if (eventGenerator == null) return true;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (expected == MediaEventType.METransformNeedInput && pendingNeedInput > 0)
                {
                    pendingNeedInput--; return true;
                }
                if (expected == MediaEventType.METransformHaveOutput && pendingHaveOutput > 0)
                {
                    pendingHaveOutput--; return true;
                }

                // Each event is only counted and released; the expected one is claimed by the
                // checks at the top of the next loop pass.
                if (eventGenerator.GetEvent(MFEventFlag.NoWait, out IMFMediaEvent? mediaEvent) >= 0 && mediaEvent != null)
                {
                    try
                    {
                        mediaEvent.GetType(out MediaEventType eventType);
                        if (eventType == MediaEventType.METransformNeedInput) pendingNeedInput++;
                        if (eventType == MediaEventType.METransformHaveOutput) pendingHaveOutput++;
                    }
                    finally { Marshal.ReleaseComObject(mediaEvent); }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a tightly packed NV12 array: width*height luma bytes followed by width*height/2
        /// interleaved chroma bytes.
        /// </summary>
        private static unsafe byte[] BitmapToNv12(Bitmap source, int targetWidth, int targetHeight)
        {
            // Umrechnung von 32-Bit-BGRA nach NV12 (4:2:0) mit BT.601-Koeffizienten.
            Bitmap? temporary = null;
            Bitmap bitmap = source;
            // Frames of another size or a non-32-bit format are redrawn into a temporary 32-bit
            // bitmap so the loop can read 4 bytes per pixel in BGRA order.
            if (source.Width != targetWidth || source.Height != targetHeight
                || (source.PixelFormat != PixelFormat.Format32bppArgb
                    && source.PixelFormat != PixelFormat.Format32bppPArgb
                    && source.PixelFormat != PixelFormat.Format32bppRgb))
            {
                temporary = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(temporary))
                    g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight));
                bitmap = temporary;
            }

            Rectangle rect = new Rectangle(0, 0, targetWidth, targetHeight);
            // Locked in the bitmap's own format, which is one of the three 32-bit formats after
            // the check above.
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                byte[] output = new byte[targetWidth * targetHeight * 3 / 2];
                fixed (byte* destinationBase = output)
                {
                    IntPtr destinationAddress = (IntPtr)destinationBase;
                    IntPtr sourceAddress = data.Scan0;
                    int sourceStride = data.Stride;
                    // Rows run in parallel; each row writes only its own luma row, and only even
                    // rows write one chroma row, so no two iterations write the same bytes.
                    Parallel.For(0, targetHeight, y =>
                    {
                        byte* yPlane = (byte*)destinationAddress.ToPointer();
                        byte* uvPlane = yPlane + targetWidth * targetHeight;
                        byte* row = (byte*)sourceAddress.ToPointer() + y * sourceStride;
                        for (int x = 0; x < targetWidth; x++)
                        {
                            byte blue = row[x * 4], green = row[x * 4 + 1], red = row[x * 4 + 2];
                            // Limited-range luma: white (255,255,255) gives (56,100 + 128) >> 8 =
                            // 219, plus 16 = 235; black gives 16.
                            yPlane[y * targetWidth + x] = Clamp(((66 * red + 129 * green + 25 * blue + 128) >> 8) + 16);
                            // Chroma comes from the top-left pixel of each 2x2 block, without
                            // averaging.
                            if ((x & 1) == 0 && (y & 1) == 0)
                            {
                                // Chroma row y/2 holds width bytes of U,V pairs, so the pair for
                                // even x starts at x.
                                int uvIndex = (y / 2) * targetWidth + x;
                                // U is stored first and V second, as NV12 requires; a grey pixel
                                // gives 128 for both.
                                uvPlane[uvIndex] = Clamp(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                                uvPlane[uvIndex + 1] = Clamp(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
                            }
                        }
                    });
                }
                return output;
            }
            finally
            {
                bitmap.UnlockBits(data);
                temporary?.Dispose();
            }
        }

        /// <summary>
        /// Converts possibly padded NV12 with the given stride and luma row count back to an opaque
        /// 32-bit bitmap of width x height.
        /// </summary>
        private static unsafe Bitmap? Nv12ToBitmap(byte[] nv12, int width, int height, int stride, int surfaceHeight)
        {
            stride = Math.Max(width, Math.Abs(stride));
            surfaceHeight = Math.Max(height, surfaceHeight);

            // Die Höhe der Oberfläche wird aus der Puffergröße abgeleitet; ein zu kurzer
            // Puffer wird als leerer Frame behandelt.
            int derivedHeight = (int)(((long)nv12.Length * 2) / Math.Max(1, stride * 3L));
            // A buffer long enough for at least height rows sets the luma row count, overriding
            // the passed value.
            if (derivedHeight >= height) surfaceHeight = derivedHeight;

            // Luma plane plus chroma rows for the visible height: stride 1920, height and surface
            // 1080 give 2,073,600 + 1,036,800 = 3,110,400 bytes.
            long requiredBytes = (long)stride * surfaceHeight + (long)stride * ((height + 1) / 2);
            // A buffer shorter than this would be read out of bounds, so no frame is returned.
            if (nv12.Length < requiredBytes) return null;

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Rectangle lockRectangle = new Rectangle(0, 0, width, height);
            BitmapData bitmapData = bitmap.LockBits(lockRectangle, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                fixed (byte* nv12Ptr = nv12)
                {
                    byte* yBase = nv12Ptr;
                    byte* uvBase = nv12Ptr + stride * surfaceHeight;
                    for (int y = 0; y < height; y++)
                    {
                        byte* row = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                        for (int x = 0; x < width; x++)
                        {
                            // Inverse limited-range conversion: luma 16 maps to 0 and chroma 128
                            // to 0.
                            int c = yBase[y * stride + x] - 16;
                            int uvOrigin = (y / 2) * stride + (x & ~1);
                            int d = uvBase[uvOrigin] - 128;
                            int e = uvBase[uvOrigin + 1] - 128;
                            // Luma below 16 is treated as black; white luma 235 gives 219 * 298 =
                            // 65,262, and (65,262 + 128) >> 8 = 255.
                            int yPart = Math.Max(0, c) * 298;
                            // Blue depends only on U, red only on V, green on both; Clamp keeps
                            // each channel in 0..255.
                            row[x * 4] = Clamp((yPart + 516 * d + 128) >> 8);
                            row[x * 4 + 1] = Clamp((yPart - 100 * d - 208 * e + 128) >> 8);
                            row[x * 4 + 2] = Clamp((yPart + 409 * e + 128) >> 8);
                            // Alpha is always opaque.
                            row[x * 4 + 3] = 255;
                        }
                    }
                }
            }
            finally { bitmap.UnlockBits(bitmapData); }
            return bitmap;
        }

        /// <summary>
        /// Saturates to the byte range, so out-of-range color results become 0 or 255.
        /// </summary>
        private static byte Clamp(int value) => (byte)Math.Max(0, Math.Min(255, value));

        /// <summary>
        /// The uint casts stop a negative low part from sign-extending over the high half:
        /// Pack(1920, 1080) is 0x0000078000000438.
        /// </summary>
        private static long Pack(int high, int low) => ((long)(uint)high << 32) | (uint)low;

        /// <summary>
        /// Runs before the media types are set; each setting is tried on its own, and the result of
        /// each is recorded in EncoderTuningDescription.
        /// </summary>
        private void ConfigureEncoderForLowLatency()
        {
            if (!(transform is ICodecApi codecApi))
            {
                EncoderTuningDescription = "ICodecAPI nicht verfügbar";
                return;
            }

            // eAVEncCommonRateControlMode_LowDelayVBR = 4. Einige Hardware-MFTs melden die
            // Eigenschaft explizit als nicht modifizierbar; Standardwerte bleiben dann aktiv.
            bool rateControl = TrySetCodecValue(codecApi, CodecApiRateControlMode, 4u);
            // Niedrige Werte priorisieren Geschwindigkeit vor Qualität.
            bool qualityVsSpeed = TrySetCodecValue(codecApi, CodecApiQualityVsSpeed, 30u);
            // The boxed bool is passed as a VARIANT boolean.
            bool lowLatency = TrySetCodecValue(codecApi, CodecApiLowLatencyMode, true);
            EncoderTuningDescription =
                "LowDelayVBR=" + (rateControl ? "Ja" : "Nein") +
                ", QualityVsSpeed30=" + (qualityVsSpeed ? "Ja" : "Nein") +
                ", LowLatency=" + (lowLatency ? "Ja" : "Nein");
        }

        /// <summary>
        /// Returns true only for a non-negative HRESULT; marshalling exceptions also give false, so
        /// tuning failures never stop initialization.
        /// </summary>
        private static bool TrySetCodecValue(ICodecApi codecApi, Guid property, object value)
        {
            try
            {
                // Local copies are needed because the COM method takes both arguments by ref.
                Guid propertyCopy = property;
                object boxedValue = value;
                return codecApi.SetValue(ref propertyCopy, ref boxedValue) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a negative HRESULT into the matching .NET exception; non-negative results pass.
        /// </summary>
        private static void Check(int result)
        {
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }

        /// <summary>
        /// Called by Initialize on failure and by the owner; errors from the end messages and
        /// MFShutdown are swallowed so cleanup always finishes.
        /// </summary>
        public void Dispose()
        {
            if (transform != null)
            {
                try
                {
                    if (started)
                    {
                        transform.ProcessMessage(MFTMessageType.NotifyEndOfStream, IntPtr.Zero);
                        transform.ProcessMessage(MFTMessageType.NotifyEndStreaming, IntPtr.Zero);
                    }
                }
                catch { }
                // The transform is released once and set to null, so a second call skips this
                // block. MFShutdown runs once, and only after MFStartup succeeded.
                Marshal.ReleaseComObject(transform);
                transform = null;
            }
            // Dropped without its own release because it is the same COM object as the transform,
            // already released above.
            eventGenerator = null;
            if (!mediaFoundationStarted) return;
            mediaFoundationStarted = false;
            try { MFExtern.MFShutdown(); } catch { }
        }

        /// <summary>
        /// Lets a COM object live only within a using block; the IsComObject check skips values
        /// that are not runtime-callable wrappers.
        /// </summary>
        private sealed class ComReleaser<T> : IDisposable where T : class
        {
            public T Value { get; }
            public ComReleaser(T value) { Value = value; }
            public void Dispose()
            {
                if (Value != null && Marshal.IsComObject(Value)) Marshal.ReleaseComObject(Value);
            }
        }
    }
}
