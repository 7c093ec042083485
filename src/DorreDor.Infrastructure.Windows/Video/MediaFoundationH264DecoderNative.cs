/*
 * Wraps one synchronous Media Foundation H.264 decoder transform. The constructor selects and
 * activates it, sets H.264 as its input type, picks a 32-bit RGB output type and starts streaming.
 * Decode then copies each payload into a native sample, feeds it in, and pulls decoded frames back
 * out as managed byte arrays. Frame width and height are shared state, taken from the caller's
 * hint, from a sequence parameter set parsed out of the payload, or from the transform's current
 * output type; they size both output buffers and the copied frame. Output type renegotiation
 * happens inside the drain step whenever the transform reports a stream or format change, and
 * Dispose ends streaming and releases the transform and its activation once.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DorreDor.Application.Video;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.TMessageType;
using static Vortice.MediaFoundation.VideoFormatGuids;
using static Vortice.MediaFoundation.ResultCode;
using static Vortice.MediaFoundation.MediaTypeAttributeKeys;
using static Vortice.MediaFoundation.MediaTypeGuids;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Decodes H.264 payloads through one Media Foundation decoder transform and returns 32-bit frames;
/// the default enumeration is preferred over the hardware one, because Decode drives the transform
/// synchronously and hardware transforms are asynchronous.
/// </summary>
public sealed class MediaFoundationH264DecoderNative : IMediaFoundationH264DecoderNative
{
    /// <summary>
    /// Every output frame is treated as 4 bytes per pixel, which matches the ARGB32 and RGB32
    /// output types accepted by ConfigureOutputTypeIfAvailable.
    /// </summary>
    private const int BytesPerPixel = 4;
    private const int ProvidesSamplesFlag = 0x100;
    private const int NewStreamsStatus = 0x100;
    private const int FormatChangeStatus = 0x100;
    private const int NoSampleStatus = 0x300;
    private const uint HardwareEnumerationFlags = 0x4;
    /// <summary>
    /// Zero flags ask MFTEnumEx for its default set, which SelectDecoderActivation tries before the
    /// hardware flags.
    /// </summary>
    private const uint DefaultEnumerationFlags = 0;

    private static readonly Guid H264Subtype = H264Es;
    private static readonly Guid Argb32Subtype = Argb32;
    private static readonly Guid Rgb32Subtype = Rgb32;

    /// <summary>
    /// Held only so Dispose can keep it reachable; this class never disposes it, so the caller owns
    /// the Media Foundation startup.
    /// </summary>
    private readonly MediaFoundationLifetime lifetime;
    private readonly IMFActivate activation;
    private readonly IMFTransform transform;
    /// <summary>
    /// Last known frame width and height, with 0 meaning unknown. Decode hints, parsed SPS values
    /// and the current output type overwrite them, and buffer sizing and frame copying read them.
    /// </summary>
    private int width;
    private int height;
    /// <summary>
    /// Timestamp of the most recent Decode call, used when an output sample carries no time of its
    /// own, so such a frame gets the time of the latest input.
    /// </summary>
    private long pendingTimestampTicks;
    /// <summary>
    /// Frames pulled while the decoder refused input, returned ahead of later output.
    /// </summary>
    private readonly Queue<DecodedVideoFrame> drainedFrames = new();
    /// <summary>
    /// 0 while live and 1 once Dispose has started; it is written with Interlocked so concurrent
    /// Dispose calls tear down only once.
    /// </summary>
    private int disposed;

    public MediaFoundationH264DecoderNative(MediaFoundationLifetime lifetime)
    {
        this.lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        // If selection throws, the constructor exits before the try block, so nothing needs
        // cleaning up yet.
        activation = SelectDecoderActivation();
        try
        {
            activation.ActivateObject<IMFTransform>(typeof(IMFTransform).GUID, out var createdTransform);
            transform = createdTransform ?? throw new InvalidOperationException("The selected H.264 decoder did not return an IMFTransform.");
            using (var input = MFCreateMediaType())
            {
                input.Set(MajorType, MediaTypeGuids.Video);
                input.Set(Subtype, H264Subtype);
                transform.SetInputType(0, input, 0);
                // At this point the transform may not yet offer an RGB output type. The search
                // then stops quietly and is repeated when a stream change is reported during
                // draining.
                ConfigureOutputTypeIfAvailable();
                transform.ProcessMessage(NotifyBeginStreaming, UIntPtr.Zero);
                transform.ProcessMessage(NotifyStartOfStream, UIntPtr.Zero);
            }
        }
        catch
        {
            // Dispose tolerates a partly built object: transform may still be null here and is
            // reached only through null-conditional calls.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Feeds one encoded payload and returns at most one frame, or null when nothing was ready yet.
    /// A frame held back from an earlier refusal of input comes first; otherwise up to eight output
    /// pulls are tried. Dimension hints win over SPS parsing, and when neither yields values the
    /// previous width and height stay in force.
    /// </summary>
    public DecodedVideoFrame? Decode(ReadOnlySpan<byte> payload, long timestampTicks, int expectedWidth, int expectedHeight)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        // An empty payload returns null before any queued frame is looked at.
        if (payload.IsEmpty) return null;
        if (expectedWidth > 0 && expectedHeight > 0)
        {
            width = expectedWidth;
            height = expectedHeight;
        }
        else if (TryReadH264Dimensions(payload, out var parsedWidth, out var parsedHeight))
        {
            width = parsedWidth;
            height = parsedHeight;
        }
        pendingTimestampTicks = timestampTicks;
        // The sample is released when Decode returns, whether or not the transform took it.
        using var sample = CreateInputSample(payload, timestampTicks);
        // While the decoder refuses input, one output is pulled to make room and kept, and the
        // input is retried; this loop ends only when ProcessInput accepts the sample.
        while (true)
        {
            try
            {
                transform.ProcessInput(0, sample, 0);
                break;
            }
            catch (SharpGenException ex) when (ex.HResult == (int)Notaccepting)
            {
                // A drain that yields nothing, for example because the output type just changed,
                // still loops back to retry the input.
                if (DrainOneOutput() is { } drained) drainedFrames.Enqueue(drained);
            }
        }

        // Frames held back by the loop above are handed out one per call, oldest first, before any
        // new output is pulled, so frame order is kept.
        if (drainedFrames.TryDequeue(out var earlier)) return earlier;

        // Eight pulls leave room for output-type renegotiation, which returns null without a
        // frame, before this call gives up.
        for (var attempts = 0; attempts < 8; attempts++)
        {
            var frame = DrainOneOutput();
            if (frame is not null)
                return frame;
        }

        return null;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Each message may fail on a transform that never started or is already broken;
        // TryProcessMessage swallows those failures so that release still runs.
        TryProcessMessage(TMessageType.CommandFlush);
        TryProcessMessage(TMessageType.NotifyEndOfStream);
        TryProcessMessage(TMessageType.NotifyEndStreaming);
        try
        {
            // The nested finally blocks make shutdown and release of the activation happen even if
            // releasing the transform throws.
            transform?.Dispose();
        }
        finally
        {
            try { activation?.ShutdownObject(); }
            finally
            {
                activation?.Dispose();
                // Keeps the lifetime object referenced until the COM objects above have been
                // released.
                GC.KeepAlive(lifetime);
            }
        }
    }

    /// <summary>
    /// Pulls at most one frame from output stream 0. Null covers a request for more input, a stream
    /// or format change (after which the output type is renegotiated) and a result with no sample.
    /// </summary>
    private DecodedVideoFrame? DrainOneOutput()
    {
        var streamInfo = transform.GetOutputStreamInfo(0);
        // When this flag is set the transform supplies its own output samples; otherwise one is
        // allocated here on each call.
        var providesSamples = (streamInfo.Flags & ProvidesSamplesFlag) != 0;
        IMFSample? providedSample = null;
        try
        {
            if (!providesSamples)
            {
                // The buffer is at least the size the transform asks for and at least one full
                // 4-byte-per-pixel frame, or 1 MiB while the dimensions are unknown. For 1920x1080
                // that is 1920*1080*4 = 8,294,400 bytes, and checked makes an oversized frame
                // throw OverflowException instead of wrapping the length.
                var bufferLength = checked((int)Math.Max(
                    (long)streamInfo.Size,
                    width > 0 && height > 0 ? checked(width * height * (long)BytesPerPixel) : 1024L * 1024L));
                providedSample = MFCreateSample();
                // The local wrapper is released when the block ends; the sample keeps the buffer
                // it was given.
                using var buffer = MFCreateMemoryBuffer(bufferLength);
                providedSample.AddBuffer(buffer);
            }

            var output = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = providedSample,
            };
            ProcessOutputStatus status;
            try
            {
                transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out status);
            }
            catch (SharpGenException ex) when (ex.HResult == (int)TransformNeedMoreInput)
            {
                return null;
            }
            catch (SharpGenException ex) when (ex.HResult == (int)TransformStreamChange)
            {
                ConfigureOutputTypeIfAvailable();
                return null;
            }
            if (((int)status & NewStreamsStatus) != 0 || (output.Status & FormatChangeStatus) != 0)
            {
                ConfigureOutputTypeIfAvailable();
                return null;
            }

            if ((output.Status & NoSampleStatus) != 0)
                return null;

            var outputSample = output.Sample ?? throw new InvalidDataException("The H.264 decoder did not return an output sample.");
            try
            {
                return CreateDecodedFrame(outputSample);
            }
            finally
            {
                // A sample supplied by the transform is released after the copy; an allocated one
                // is released by the outer finally through providedSample.
                if (providesSamples)
                {
                    outputSample.Dispose();
                }
            }
        }
        finally
        {
            providedSample?.Dispose();
        }
    }

    /// <summary>
    /// Copies a decoded sample into a new array of width*height*4 bytes, read from the start of a
    /// locked contiguous buffer as rows with no padding. Dimensions are reread from the output type
    /// when they are unknown or when the buffer is shorter than they imply.
    /// </summary>
    private DecodedVideoFrame CreateDecodedFrame(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var scanline0, out var maxLength, out var currentLength);
        try
        {
            if (width <= 0 || height <= 0 || currentLength < checked(width * height * BytesPerPixel))
                RefreshCurrentOutputDimensions();
            var expectedLength = width > 0 && height > 0
                ? checked(width * height * BytesPerPixel)
                : 0;
            // Some buffers report a current length of 0; the frame is then taken to fill the
            // buffer, provided its capacity covers the expected size.
            if (currentLength == 0 && maxLength >= expectedLength)
                currentLength = expectedLength;
            // Reaching here with zero dimensions means that neither hints, SPS parsing nor the
            // output type gave a size.
            if (width <= 0 || height <= 0 || currentLength < expectedLength)
                throw new InvalidDataException($"The H.264 decoder returned an output frame without valid dimensions or stride. Width={width}, Height={height}, CurrentLength={currentLength}, ExpectedLength={expectedLength}.");
            var bgra = new byte[expectedLength];
            Marshal.Copy(scanline0, bgra, 0, expectedLength);
            long timestamp;
            try
            {
                timestamp = sample.SampleTime;
            }
            catch (SharpGenException ex) when (ex.HResult == (int)NoSampleTimestamp)
            {
                // Falls back to the timestamp of the latest Decode call, which can belong to a
                // later input when the transform holds frames back.
                timestamp = pendingTimestampTicks;
            }
            return new DecodedVideoFrame(width, height, timestamp, bgra);
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Takes the first output type at indexes 0 to 63 whose subtype is ARGB32 or RGB32, sets it on
    /// stream 0 and rereads the frame size. NoMoreTypes ends the search, and other failures only
    /// skip that index. If nothing matches, the output type is left as it was.
    /// </summary>
    private void ConfigureOutputTypeIfAvailable()
    {
        for (var index = 0; index < 64; index++)
        {
            IMFMediaType? candidate = null;
            try
            {
                candidate = transform.GetOutputAvailableType(0, index);
                var subtype = candidate.GetGUID(Subtype);
                if (subtype != Argb32Subtype && subtype != Rgb32Subtype) continue;
                transform.SetOutputType(0, candidate, 0);
                RefreshCurrentOutputDimensions();
                return;
            }
            catch (SharpGenException ex) when (ex.HResult == (int)NoMoreTypes)
            {
                return;
            }
            catch (SharpGenException)
            {
                // Keep discovering candidates after a transient probe failure.
            }
            finally
            {
                candidate?.Dispose();
            }
        }
    }

    private void RefreshCurrentOutputDimensions()
    {
        try
        {
            using var current = transform.GetOutputCurrentType(0);
            // The frame size packs width into the high 32 bits and height into the low 32, so
            // 1920x1080 is 0x0000_0780_0000_0438.
            var packedSize = current.GetUInt64(FrameSize);
            var currentWidth = checked((int)(packedSize >> 32));
            var currentHeight = checked((int)(packedSize & 0xffff_ffffUL));
            // Zero values, and any failure above including a missing attribute, leave the previous
            // width and height unchanged.
            if (currentWidth > 0 && currentHeight > 0)
            {
                width = currentWidth;
                height = currentHeight;
            }
        }
        catch
        {
            // The frame size on the current output type is optional.
        }
    }

    /// <summary>
    /// Builds a sample holding one memory buffer of exactly the payload's length, stamped with
    /// timestampTicks. The caller owns and must release the returned sample; on any failure it is
    /// released here.
    /// </summary>
    private static IMFSample CreateInputSample(ReadOnlySpan<byte> payload, long timestampTicks)
    {
        var sample = MFCreateSample();
        try
        {
            using var buffer = MFCreateMemoryBuffer(payload.Length);
            buffer.Lock(out var data, out var maxLength, out _);
            try
            {
                if (payload.Length > maxLength)
                    throw new InvalidDataException("The decoder input buffer is too small.");
                var copied = payload.ToArray();
                try
                {
                    Marshal.Copy(copied, 0, data, copied.Length);
                }
                finally
                {
                    // Clear the managed copy once the payload is in the native buffer.
                    CryptographicOperations.ZeroMemory(copied);
                }
            }
            finally
            {
                buffer.Unlock();
            }
            // A new memory buffer reports a current length of 0 until this is set, so without this
            // step the copied bytes would not count as data.
            buffer.CurrentLength = payload.Length;
            sample.AddBuffer(buffer);
            sample.SampleTime = timestampTicks;
            return sample;
        }
        catch
        {
            sample.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scans the payload's NAL units for a sequence parameter set (type 7, the low five bits of the
    /// header byte) and decodes its size fields. The result comes from the first SPS that parses:
    /// one that throws is skipped, but one giving non-positive dimensions ends the search with
    /// false.
    /// </summary>
    private static bool TryReadH264Dimensions(ReadOnlySpan<byte> payload, out int width, out int height)
    {
        foreach (var nalMemory in EnumerateH264Nals(payload.ToArray()))
        {
            var nal = nalMemory.Span;
            if (nal.IsEmpty || (nal[0] & 0x1f) != 7) continue;

            // The one-byte NAL header is dropped and emulation-prevention bytes are removed, so
            // the reader sees the raw bit fields.
            var rbsp = RemoveEmulationPrevention(nal[1..]);
            try
            {
                var reader = new BitReader(rbsp);
                var profileIdc = reader.ReadBits(8);
                reader.SkipBits(8); // constraint flags + reserved zero bits
                reader.SkipBits(8); // level_idc
                reader.ReadExpGolomb(); // seq_parameter_set_id

                // Only these profile IDs carry the chroma, bit-depth and scaling-matrix fields,
                // and those must be read to stay aligned with the fields after them.
                if (IsHighProfile(profileIdc))
                {
                    var chromaFormatIdc = reader.ReadExpGolomb();
                    if (chromaFormatIdc == 3) reader.SkipBits(1);
                    reader.ReadExpGolomb(); // bit_depth_luma_minus8
                    reader.ReadExpGolomb(); // bit_depth_chroma_minus8
                    reader.SkipBits(1); // qpprime_y_zero_transform_bypass_flag
                    if (reader.ReadBit())
                    {
                        // Chroma format 3 adds four more 8x8 lists; lists 0 to 5 have 16
                        // coefficients and the rest have 64.
                        var listCount = chromaFormatIdc != 3 ? 8 : 12;
                        for (var list = 0; list < listCount; list++)
                        {
                            if (reader.ReadBit()) SkipScalingList(ref reader, list < 6 ? 16 : 64);
                        }
                    }
                }

                reader.ReadExpGolomb(); // log2_max_frame_num_minus4
                var picOrderCntType = reader.ReadExpGolomb();
                if (picOrderCntType == 0)
                {
                    reader.ReadExpGolomb(); // log2_max_pic_order_cnt_lsb_minus4
                }
                else if (picOrderCntType == 1)
                {
                    reader.SkipBits(1); // delta_pic_order_always_zero_flag
                    reader.ReadSignedExpGolomb(); // offset_for_non_ref_pic
                    reader.ReadSignedExpGolomb(); // offset_for_top_to_bottom_field
                    // This count sets how many signed offsets follow; each one is read and
                    // discarded.
                    var cycle = reader.ReadExpGolomb();
                    for (var item = 0U; item < cycle; item++) reader.ReadSignedExpGolomb();
                }

                reader.ReadExpGolomb(); // max_num_ref_frames
                reader.SkipBits(1); // gaps_in_frame_num_value_allowed_flag
                var widthInMacroblocksMinus1 = reader.ReadExpGolomb();
                var heightInMapUnitsMinus1 = reader.ReadExpGolomb();
                var frameMbsOnlyFlag = reader.ReadBit();
                if (!frameMbsOnlyFlag) reader.SkipBits(1); // mb_adaptive_frame_field_flag
                reader.SkipBits(1); // direct_8x8_inference_flag

                var cropLeft = 0U;
                var cropRight = 0U;
                var cropTop = 0U;
                var cropBottom = 0U;
                if (reader.ReadBit())
                {
                    cropLeft = reader.ReadExpGolomb();
                    cropRight = reader.ReadExpGolomb();
                    cropTop = reader.ReadExpGolomb();
                    cropBottom = reader.ReadExpGolomb();
                }

                // Worked width: a value of 119 gives (119+1)*16 = 1920 columns, and a right crop
                // of 4 would leave 1920 - 8 = 1912. Without frame_mbs_only the map units are field
                // rows, so the coded height doubles.
                var codedWidth = checked((int)((widthInMacroblocksMinus1 + 1) * 16));
                var codedHeight = checked((int)((2 - (frameMbsOnlyFlag ? 1 : 0)) * (heightInMapUnitsMinus1 + 1) * 16));
                // Crop offsets are applied in units of two pixels, and of four rows without
                // frame_mbs_only; for example, 1088 coded rows minus a bottom crop of 4 gives 1080.
                width = checked(codedWidth - (int)((cropLeft + cropRight) * 2));
                height = checked(codedHeight - (int)((cropTop + cropBottom) * 2 * (frameMbsOnlyFlag ? 1 : 2)));
                return width > 0 && height > 0;
            }
            catch
            {
                // A malformed parameter set is skipped; a later one may still supply the dimensions.
            }
        }

        width = 0;
        height = 0;
        return false;
    }

    /// <summary>
    /// Splits a payload into NAL units. If any 3- or 4-byte start code is found, the payload is
    /// read as an Annex B stream: bytes before the first code are ignored and empty units are
    /// skipped. Otherwise it is read as 4-byte big-endian length prefixes, stopping silently at a
    /// non-positive length or one that runs past the end. The returned memories are views into
    /// payload, not copies.
    /// </summary>
    private static List<ReadOnlyMemory<byte>> EnumerateH264Nals(byte[] payload)
    {
        var result = new List<ReadOnlyMemory<byte>>();
        ReadOnlySpan<byte> span = payload;
        var start = FindStartCode(span, 0, out var prefixLength);
        if (start >= 0)
        {
            var nalStart = start + prefixLength;
            while (nalStart < span.Length)
            {
                var next = FindStartCode(span, nalStart, out var nextPrefixLength);
                var end = next >= 0 ? next : span.Length;
                if (end > nalStart)
                    result.Add(payload.AsMemory(nalStart, end - nalStart));
                if (next < 0) break;
                nalStart = next + nextPrefixLength;
            }
            return result;
        }

        var offset = 0;
        while (offset + 4 <= span.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(span.Slice(offset, 4));
            offset += 4;
            if (length <= 0 || offset + length > span.Length) return result;
            result.Add(payload.AsMemory(offset, length));
            offset += length;
        }

        return result;
    }

    /// <summary>
    /// Returns the index of the first 00 00 01 or 00 00 00 01 at or after offset, with its prefix
    /// length, or else -1 and 0. For 00 00 00 01 the three-byte test fails on the third byte, so
    /// the match at that index reports length 4.
    /// </summary>
    private static int FindStartCode(ReadOnlySpan<byte> span, int offset, out int prefixLength)
    {
        for (var index = offset; index + 3 < span.Length; index++)
        {
            if (span[index] != 0 || span[index + 1] != 0) continue;
            if (span[index + 2] == 1)
            {
                prefixLength = 3;
                return index;
            }
            if (index + 4 <= span.Length && span[index + 2] == 0 && span[index + 3] == 1)
            {
                prefixLength = 4;
                return index;
            }
        }
        prefixLength = 0;
        return -1;
    }

    /// <summary>
    /// Drops each 0x03 that follows two zero bytes and resets the zero count, so 00 00 03 01
    /// becomes 00 00 01. The result is never longer than the input.
    /// </summary>
    private static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> input)
    {
        var output = new byte[input.Length];
        var length = 0;
        var zeros = 0;
        for (var index = 0; index < input.Length; index++)
        {
            var value = input[index];
            if (zeros >= 2 && value == 3)
            {
                zeros = 0;
                continue;
            }
            output[length++] = value;
            zeros = value == 0 ? zeros + 1 : 0;
        }
        Array.Resize(ref output, length);
        return output;
    }

    private static bool IsHighProfile(int profileIdc) =>
        profileIdc is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 134 or 135 or 138 or 139;

    /// <summary>
    /// Reads a scaling list only to move past it. Each delta updates nextScale modulo 256, and once
    /// nextScale reaches 0 no more deltas are read for the remaining entries.
    /// </summary>
    private static void SkipScalingList(ref BitReader reader, int count)
    {
        var lastScale = 8;
        var nextScale = 8;
        for (var index = 0; index < count; index++)
        {
            if (nextScale != 0)
            {
                var delta = reader.ReadSignedExpGolomb();
                nextScale = (lastScale + delta + 256) % 256;
            }
            lastScale = nextScale == 0 ? lastScale : nextScale;
        }
    }

    /// <summary>
    /// Returns the first decoder activation for H.264 input, trying the default enumeration and
    /// then the hardware one; it throws when both return nothing.
    /// </summary>
    private static IMFActivate SelectDecoderActivation()
    {
        var activates = IntPtr.Zero;
        try
        {
            var inputType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = H264Subtype };
            MFTEnumEx(
                TransformCategoryGuids.VideoDecoder,
                DefaultEnumerationFlags,
                inputType,
                null,
                out activates,
                out var count);
            if (count == 0)
            {
                // Fall back to the hardware enumeration when no synchronous decoder is registered.
                if (activates != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(activates);
                // Cleared so that the finally block cannot free the first array a second time if
                // the second call throws.
                activates = IntPtr.Zero;
                MFTEnumEx(
                    TransformCategoryGuids.VideoDecoder,
                    HardwareEnumerationFlags,
                    inputType,
                    null,
                    out activates,
                    out count);
            }
            if (count == 0)
                throw new InvalidOperationException("No Media Foundation H.264 decoder MFT is available.");
            // Only the first activation is taken and wrapped; the others are released here, and the
            // array itself is freed in the finally block.
            for (var index = 1; index < count; index++)
                Marshal.Release(Marshal.ReadIntPtr(activates, index * IntPtr.Size));
            // The wrapper takes over the reference held by the first array entry.
            return new IMFActivate(Marshal.ReadIntPtr(activates));
        }
        finally
        {
            if (activates != IntPtr.Zero)
                Marshal.FreeCoTaskMem(activates);
        }
    }

    /// <summary>
    /// Reads bits from a span, most significant first. Any read past the end throws
    /// InvalidDataException, which the SPS parser catches.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> bytes;
        private int bitOffset;

        public BitReader(ReadOnlySpan<byte> bytes)
        {
            bitOffset = 0;
            this.bytes = bytes;
        }

        public bool ReadBit() => ReadBits(1) != 0;

        public int ReadBits(int count)
        {
            // Counts above 31 are refused so that the result fits in a non-negative int.
            if (count is < 0 or > 31 || bitOffset + count > bytes.Length * 8)
                throw new InvalidDataException("The H.264 bitstream is malformed.");
            var value = 0;
            for (var index = 0; index < count; index++)
            {
                var byteIndex = bitOffset / 8;
                var bitIndex = 7 - (bitOffset % 8);
                value = (value << 1) | ((bytes[byteIndex] >> bitIndex) & 1);
                bitOffset++;
            }
            return value;
        }

        public void SkipBits(int count) => ReadBits(count);

        public uint ReadExpGolomb()
        {
            var leadingZeroBits = 0;
            while (!ReadBit())
            {
                leadingZeroBits++;
                if (leadingZeroBits > 31)
                    throw new InvalidDataException("The H.264 Exp-Golomb value is malformed.");
            }
            // Example: the bits 00111 give two leading zeros, then 11 = 3, so the value is (4 - 1)
            // + 3 = 6; a single 1 bit gives 0.
            return leadingZeroBits == 0
                ? 0U
                : ((1U << leadingZeroBits) - 1U) + (uint)ReadBits(leadingZeroBits);
        }

        public int ReadSignedExpGolomb()
        {
            var codeNumber = ReadExpGolomb();
            // Code numbers map 1 to 1, 2 to -1, 3 to 2 and 4 to -2, so odd codes are positive.
            var magnitude = (int)((codeNumber + 1U) / 2U);
            return (codeNumber & 1U) == 0U ? -magnitude : magnitude;
        }
    }

    /// <summary>
    /// Sends one message to the transform and ignores any failure, so that Dispose can continue.
    /// </summary>
    private void TryProcessMessage(TMessageType message)
    {
        try { transform?.ProcessMessage(message, UIntPtr.Zero); }
        catch { /* Best effort terminal transition. */ }
    }
}
