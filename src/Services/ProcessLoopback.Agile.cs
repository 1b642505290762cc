using System.Runtime.InteropServices;

namespace FMBrowser.Services;

internal sealed partial class ProcessLoopback
{
    /// <summary>
    /// COM's marker that an object may be called from any thread. It has no members beyond IUnknown's: Windows
    /// only asks whether the object has it, and <see cref="Completion"/> answering yes lets the activation's
    /// callback arrive on Windows' own thread.
    /// </summary>
    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }
}
