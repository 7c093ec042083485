// Stand-in for the Vortice.MediaFoundation binding (see MediaFactory.cs): COM wrappers over a
// native pointer, as the real binding's are, so construction, NativePointer and Dispose work; every
// call into Media Foundation throws PlatformNotSupportedException, since there is none to call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFAttributes(IntPtr nativePtr) : ComObject(nativePtr)
{
    public Guid GetGUID(Guid key) => throw Unsupported.Error();

    public uint GetUInt32(Guid key) => throw Unsupported.Error();

    public ulong GetUInt64(Guid key) => throw Unsupported.Error();

    public void Set(Guid key, Guid value) => throw Unsupported.Error();

    public void Set(Guid key, uint value) => throw Unsupported.Error();

    public void Set(Guid key, ulong value) => throw Unsupported.Error();
}

public class IMFActivate(IntPtr nativePtr) : IMFAttributes(nativePtr)
{
    public void ActivateObject<T>(Guid riid, out T? activated) where T : ComObject => throw Unsupported.Error();

    public void ShutdownObject() => throw Unsupported.Error();
}

public class IMFMediaType(IntPtr nativePtr) : IMFAttributes(nativePtr);

public class IMFSample(IntPtr nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime
    {
        get => throw Unsupported.Error();
        set => throw Unsupported.Error();
    }

    public long SampleDuration
    {
        get => throw Unsupported.Error();
        set => throw Unsupported.Error();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw Unsupported.Error();

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw Unsupported.Error();
}

public class IMFMediaBuffer(IntPtr nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength
    {
        get => throw Unsupported.Error();
        set => throw Unsupported.Error();
    }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw Unsupported.Error();

    public void Unlock() => throw Unsupported.Error();
}

public class IMFTransform(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw Unsupported.Error();

    public void ProcessMessage(TMessageType message, UIntPtr parameter) => throw Unsupported.Error();

    public void SetInputType(int streamId, IMFMediaType? type, int flags) => throw Unsupported.Error();

    public void SetOutputType(int streamId, IMFMediaType? type, int flags) => throw Unsupported.Error();

    public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw Unsupported.Error();

    public IMFMediaType GetOutputCurrentType(int streamId) => throw Unsupported.Error();

    public OutputStreamInfo GetOutputStreamInfo(int streamId) => throw Unsupported.Error();

    public void ProcessInput(int streamId, IMFSample sample, int flags) => throw Unsupported.Error();

    public void ProcessOutput(ProcessOutputFlags flags, int bufferCount, ref OutputDataBuffer outputSamples, out ProcessOutputStatus status) =>
        throw Unsupported.Error();
}

public class IMFDXGIDeviceManager(IntPtr nativePtr) : ComObject(nativePtr)
{
    public void ResetDevice(ComObject device) => throw Unsupported.Error();
}

public class IMFMediaEventGenerator(IntPtr nativePtr) : ComObject(nativePtr)
{
    public void BeginGetEvent(IMFAsyncCallback callback, object? state) => throw Unsupported.Error();

    public IMFMediaEvent EndGetEvent(IMFAsyncResult result) => throw Unsupported.Error();
}

public class IMFMediaEvent(IntPtr nativePtr) : ComObject(nativePtr)
{
    public MediaEventTypes EventType => throw Unsupported.Error();
}

public class IMFAsyncResult(IntPtr nativePtr) : ComObject(nativePtr);

/// <summary>
/// Implemented by managed callbacks that Media Foundation calls back on its own threads.
/// </summary>
public interface IMFAsyncCallback : ICallbackable
{
    Result GetParameters(out AsyncCallbackFlags flags, out int queue);

    Result Invoke(IMFAsyncResult result);
}
