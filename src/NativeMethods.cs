/*
 * Declares the kernel32 named-pipe entry points and Win32 constants that the pipe streams call
 * through raw pointers. CreateNamedPipe or CreateFile opens a handle. ReadFile, WriteFile and
 * ConnectNamedPipe start overlapped operations, and GetOverlappedResultEx with CancelIo finishes
 * or abandons them. Callers must pin every buffer and keep each NativeOverlapped alive until its
 * operation completes.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace WCF_NamedPipeEnhLib
{
    // kernel32's named-pipe calls; BOOL results are int, zero meaning failure.
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Passed to GetOverlappedResultEx to wait without limit; WaitForConnection also maps a
        /// negative timeout to it.
        /// </summary>
        internal const uint INFINITE = 0xffffffff;
        /// <summary>
        /// Win32 error codes compared with GetLastError after a failed call. Read treats a broken
        /// or unconnected pipe as end of stream and MORE_DATA as part of a message.
        /// </summary>
        internal const uint ERROR_BROKEN_PIPE = 109;
        internal const uint ERROR_PIPE_NOT_CONNECTED = 233;
        internal const uint ERROR_MORE_DATA = 234;
        /// <summary>
        /// The value GetOverlappedResultEx leaves in GetLastError when its wait expires, which lets
        /// WaitForIo tell a timeout from a failure.
        /// </summary>
        internal const uint WAIT_TIMEOUT = 258;
        internal const uint ERROR_PIPE_CONNECTED = 535;
        internal const uint ERROR_OPERATION_ABORTED = 995;
        internal const uint ERROR_IO_PENDING = 997;

        /// <summary>
        /// Sequential layout matches the native struct; nLength must be set to its size before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public void* lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode)]
        internal static extern void* CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufSize, uint inBufSize, uint defaultTimeoutMs, SECURITY_ATTRIBUTES* security);

        [DllImport("kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
        internal static extern void* CreateFile(string name, uint access, uint share, SECURITY_ATTRIBUTES* security, uint creation, uint flags, void* template);

        [DllImport("kernel32")]
        internal static extern int SetNamedPipeHandleState(void* h, uint* mode, uint* maxCollectionCount, uint* collectDataTimeout);

        [DllImport("kernel32")]
        internal static extern int ConnectNamedPipe(void* h, NativeOverlapped* overlapped);

        [DllImport("kernel32")]
        internal static extern int DisconnectNamedPipe(void* h);

        [DllImport("kernel32")]
        internal static extern int ReadFile(void* h, byte* buffer, uint count, uint* read, NativeOverlapped* overlapped);

        [DllImport("kernel32")]
        internal static extern int WriteFile(void* h, byte* buffer, uint count, uint* written, NativeOverlapped* overlapped);

        /// <summary>
        /// Alertable is passed as 0 by the callers, so queued APCs do not end the wait early.
        /// </summary>
        [DllImport("kernel32")]
        internal static extern int GetOverlappedResultEx(void* h, NativeOverlapped* overlapped, uint* count, uint milliseconds, int alertable);

        [DllImport("kernel32")]
        internal static extern int CancelIo(void* h);

        [DllImport("kernel32")]
        internal static extern int FlushFileBuffers(void* h);

        [DllImport("kernel32")]
        internal static extern int ImpersonateNamedPipeClient(void* h);

        [DllImport("kernel32")]
        internal static extern int RevertToSelf();

        [DllImport("kernel32")]
        internal static extern int CloseHandle(void* h);

        [DllImport("kernel32")]
        internal static extern uint GetLastError();
    }
}
