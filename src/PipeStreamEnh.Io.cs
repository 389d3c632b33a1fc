/*
 * Opens the Win32 pipe handle for the server or the client, then runs every blocking operation on
 * it as overlapped I/O with a timeout. Read, Write and WaitForConnection each start their kernel32
 * call with a NativeOverlapped on the stack and pass the returned BOOL to WaitForIo. WaitForIo
 * waits, cancels on timeout and returns a Win32 error code. Read treats a broken or unconnected
 * pipe as end of stream, and WaitForConnection accepts an already connected client. Other errors
 * become an IOException.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace WCF_NamedPipeEnhLib
{
    public partial class PipeStreamEnh
    {
        protected unsafe void InternalOpen(bool bServer, string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            string name = @"\\.\pipe\" + pipeName;
            // A null security gives a null descriptor, which fixed pins as a null pointer. No
            // SECURITY_ATTRIBUTES is then passed, so the pipe gets default security.
            byte[] descriptor = security?.GetSecurityDescriptorBinaryForm();
            void* h;

            fixed (byte* pDescriptor = descriptor)
            {
                NativeMethods.SECURITY_ATTRIBUTES sa = new NativeMethods.SECURITY_ATTRIBUTES();
                sa.nLength = sizeof(NativeMethods.SECURITY_ATTRIBUTES);
                sa.lpSecurityDescriptor = pDescriptor;
                NativeMethods.SECURITY_ATTRIBUTES* pSa = descriptor == null ? null : &sa;

                // PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED, PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE,
                // PIPE_UNLIMITED_INSTANCES; the client: GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING.
                if (bServer)
                    h = NativeMethods.CreateNamedPipe(name, 0x40000003, bMessageMode ? 6u : 0u, 255, (uint)outBufSize, (uint)inBufSize, 0, pSa);
                else
                    h = NativeMethods.CreateFile(name, 0xC0000000, 0, pSa, 3, 0x40000000, null);
            }
            // Both calls report failure as the handle value -1, and the handle is stored only
            // after this check.
            if ((IntPtr)h == new IntPtr(-1))
                throw new IOException("Unable to open pipe!", (int)NativeMethods.GetLastError());
            m_hPipe = h;

            // The server sets message read mode at creation, but a client handle starts in byte
            // read mode, so message-mode clients must switch it here or Reads will not keep
            // message boundaries.
            uint readMode = 2; // PIPE_READMODE_MESSAGE
            if (!bServer && bMessageMode && NativeMethods.SetNamedPipeHandleState(h, &readMode, null, null) == 0)
                throw new IOException("Unable to set message mode!", (int)NativeMethods.GetLastError());
        }

        // Finishes an overlapped call that 'started' began: waits at most timeoutMs, and on a
        // timeout cancels the call, waits for the cancel and throws. Returns the Win32 error, 0 on success.
        internal unsafe uint WaitForIo(int started, NativeOverlapped* overlapped, uint* count, uint timeoutMs)
        {
            // A nonzero BOOL means the call started without error. Otherwise the error is read at
            // once, before another call can overwrite it.
            uint error = started != 0 ? 0 : NativeMethods.GetLastError();

            if (error != 0 && error != NativeMethods.ERROR_IO_PENDING && error != NativeMethods.ERROR_MORE_DATA)
                return error;
            if (NativeMethods.GetOverlappedResultEx(m_hPipe, overlapped, count, timeoutMs, 0) != 0)
                return 0;
            error = NativeMethods.GetLastError();
            if (error != NativeMethods.WAIT_TIMEOUT)
                return error;

            // The NativeOverlapped lives on the caller's stack and the buffer is pinned only
            // inside its fixed block. So after cancelling, the method still waits until the kernel
            // is done with both.
            NativeMethods.CancelIo(m_hPipe);
            // If the operation completed before the cancel took effect, this wait succeeds and the
            // result is kept instead of a timeout.
            if (NativeMethods.GetOverlappedResultEx(m_hPipe, overlapped, count, NativeMethods.INFINITE, 0) != 0)
                return 0;
            error = NativeMethods.GetLastError();
            if (error == NativeMethods.ERROR_OPERATION_ABORTED)
                throw new TimeoutException();
            return error;
        }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            ThrowIfNotOpen();
            NativeOverlapped overlapped = new NativeOverlapped();
            uint read = 0;

            fixed (byte* p = buffer)
            {
                uint error = WaitForIo(NativeMethods.ReadFile(m_hPipe, p + offset, (uint)count, &read, &overlapped), &overlapped, &read, m_ReadTimeoutMs);
                // ERROR_MORE_DATA: the rest of the message comes with the next Read.
                if (error == 0 || error == NativeMethods.ERROR_MORE_DATA)
                    return (int)read;
                // The other end closed or disconnected. Returning 0 follows the Stream
                // end-of-stream rule, which the echo loop of the server relies on.
                if (error == NativeMethods.ERROR_BROKEN_PIPE || error == NativeMethods.ERROR_PIPE_NOT_CONNECTED)
                    return 0;
                throw new IOException("Error reading from pipe!", (int)error);
            }
        }

        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            ThrowIfNotOpen();
            NativeOverlapped overlapped = new NativeOverlapped();
            uint written = 0;

            fixed (byte* p = buffer)
            {
                uint error = WaitForIo(NativeMethods.WriteFile(m_hPipe, p + offset, (uint)count, &written, &overlapped), &overlapped, &written, m_WriteTimeoutMs);
                if (error != 0)
                    throw new IOException("Error writing to pipe!", (int)error);
            }
        }
    }

    public partial class NamedPipeServerStreamEnh
    {
        public unsafe void WaitForConnection(int timeoutMs)
        {
            ThrowIfNotOpen();
            NativeOverlapped overlapped = new NativeOverlapped();
            uint count = 0;

            // ERROR_PIPE_CONNECTED: the client connected before this call.
            uint error = WaitForIo(NativeMethods.ConnectNamedPipe(m_hPipe, &overlapped), &overlapped, &count, timeoutMs < 0 ? NativeMethods.INFINITE : (uint)timeoutMs);
            if (error != 0 && error != NativeMethods.ERROR_PIPE_CONNECTED)
                throw new IOException("Error waiting for a client!", (int)error);
        }
    }
}
