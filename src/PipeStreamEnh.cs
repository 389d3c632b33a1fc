/*
 * Wraps a native named-pipe handle in a non-seekable Stream. PipeStreamEnh holds the raw handle,
 * with -1 meaning nothing is open, plus the read and write timeouts. The client and server
 * subclasses open the handle through the InternalOpen overloads, which narrow down to a
 * six-argument form that also takes a security object. Each subclass constructor disposes the
 * stream if opening throws, and Flush and the server calls check ThrowIfNotOpen so they refuse to
 * work once Dispose has reset the handle. A second namespace keeps a process-wide stack of
 * shutdown handlers that run when the app domain unloads or the process exits.
 */
using System;
using System.Collections;
using System.Security.AccessControl;
using System.Runtime.ConstrainedExecution;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;

namespace WCF_NamedPipeEnhLib
{
    public partial class PipeStreamEnh : Stream
    {
        /// <summary>
        /// Raw pipe handle. The value -1 means no handle is open, and CloseHandleIfOpen and
        /// ThrowIfNotOpen test for exactly that value.
        /// </summary>
        protected unsafe void* m_hPipe;
        /// <summary>
        /// Timeouts are kept as unsigned millisecond counts, with NativeMethods.INFINITE standing
        /// for no limit; the properties map negative ints to and from it.
        /// </summary>
        protected uint m_ReadTimeoutMs;
        protected uint m_WriteTimeoutMs;

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override int ReadTimeout
        {
            get
            {
                // The cast to int turns the "infinite" marker back into -1.
                return (int)m_ReadTimeoutMs;
            }
            set
            {
                // Any negative value, not only -1, is stored as the "infinite" marker, so
                // reading the property back after setting -5 gives -1.
                if (value < 0)
                    m_ReadTimeoutMs = NativeMethods.INFINITE;
                else
                    m_ReadTimeoutMs = (uint)value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                // Same mapping as ReadTimeout: the "infinite" marker comes back as -1 after the int
                // cast, and any other stored count is returned as is.
                return (int)m_WriteTimeoutMs;
            }
            set
            {
                if (value < 0)
                    m_WriteTimeoutMs = NativeMethods.INFINITE;
                else
                    m_WriteTimeoutMs = (uint)value;
            }
        }

        /// <summary>
        /// Starts with no open handle; the subclass constructors open the pipe afterwards through
        /// InternalOpen. If the field setup throws, base.Dispose(true) runs in the finally and the
        /// exception still propagates, because the finally does not catch it.
        /// </summary>
        public unsafe PipeStreamEnh()
        {
            bool bSuccess = false;

            try
            {
                m_hPipe = (void*)-1;
                // Both timeouts start as the "infinite" marker, so the getters report -1 until a
                // caller sets a value.
                m_ReadTimeoutMs = NativeMethods.INFINITE;
                m_WriteTimeoutMs = NativeMethods.INFINITE;
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Closes the handle at most once. After closing, the field goes back to -1, so a second
        /// call, such as a repeated Dispose, skips the close. The result of CloseHandle is not
        /// checked.
        /// </summary>
        unsafe void CloseHandleIfOpen()
        {
            void* h = m_hPipe;

            if ((IntPtr)h != new IntPtr(-1))
            {
                NativeMethods.CloseHandle(h);
                m_hPipe = (void*)-1;
            }
        }

        public override unsafe void Flush()
        {
            ThrowIfNotOpen();
            // A zero return means the flush failed. The GetLastError code becomes the
            // IOException's HResult, so callers can read it from that property.
            if (NativeMethods.FlushFileBuffers(m_hPipe) == 0)
            {
                throw new IOException("Error flushing pipe!", (int)NativeMethods.GetLastError());
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The overloads chain down: the two-argument form picks byte mode (false), the
        /// three-argument form picks 8192-byte in and out buffers, and this form passes a null
        /// security object to the six-argument one.
        /// </summary>
        protected void InternalOpen(bool bServer, string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            InternalOpen(bServer, pipeName, bMessageMode, inBufSize, outBufSize, null);
        }

        protected void InternalOpen(bool bServer, string pipeName, bool bMessageMode)
        {
            InternalOpen(bServer, pipeName, bMessageMode, 8192, 8192);
        }

        protected void InternalOpen(bool bServer, string pipeName)
        {
            InternalOpen(bServer, pipeName, false);
        }

        protected unsafe void ThrowIfNotOpen()
        {
            if ((IntPtr)m_hPipe == new IntPtr(-1))
            {
                throw new ObjectDisposedException("PipeStreamEnh");
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // Only disposing with true closes the handle, and the finally makes sure the base
            // Stream cleanup still runs if closing throws. With false, the handle is left as is
            // and only the base cleanup runs.
            if (disposing)
            {
                try
                {
                    CloseHandleIfOpen();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
    /// <summary>
    /// Client end of the pipe: every constructor passes false as bServer. If InternalOpen throws,
    /// Dispose(true) closes any handle already stored before the exception leaves the constructor.
    /// </summary>
    public class NamedPipeClientStreamEnh : PipeStreamEnh
    {
        /// <summary>
        /// Only this overload forwards a caller's security object; the shorter ones end up passing
        /// null.
        /// </summary>
        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(false, pipeName, bMessageMode, inBufSize, outBufSize, security);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(false, pipeName, bMessageMode, inBufSize, outBufSize);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeClientStreamEnh(string pipeName, bool bMessageMode)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(false, pipeName, bMessageMode);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeClientStreamEnh(string pipeName)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(false, pipeName);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }
    }
    public partial class NamedPipeServerStreamEnh : PipeStreamEnh
    {
        /// <summary>
        /// Write-only switch. True makes the calling thread act as the connected client through
        /// ImpersonateNamedPipeClient, and false returns it to its own identity through
        /// RevertToSelf. Both branches require an open stream, though RevertToSelf does not use the
        /// handle. Failures throw a plain Exception without the error code.
        /// </summary>
        public unsafe bool ImpersonateClient
        {
            set
            {
                ThrowIfNotOpen();

                if (value)
                {
                    if (NativeMethods.ImpersonateNamedPipeClient(m_hPipe) == 0)
                        throw new Exception("Unable to impersonate!");
                }
                else
                {
                    if (NativeMethods.RevertToSelf() == 0)
                        throw new Exception("Unable to revert!");
                }
            }
        }

        /// <summary>
        /// Server counterparts of the client constructors, with the same overload chain and cleanup
        /// on failure, but with bServer set to true.
        /// </summary>
        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize, NativeObjectSecurity security)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(true, pipeName, bMessageMode, inBufSize, outBufSize, security);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode, int inBufSize, int outBufSize)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(true, pipeName, bMessageMode, inBufSize, outBufSize);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeServerStreamEnh(string pipeName, bool bMessageMode)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(true, pipeName, bMessageMode);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public NamedPipeServerStreamEnh(string pipeName)
        {
            bool bSuccess = false;

            try
            {
                InternalOpen(true, pipeName);
                bSuccess = true;
            }
            finally
            {
                if (!bSuccess)
                    Dispose(true);
            }
        }

        public void WaitForConnection()
        {
            // Passes -1, the same value the timeout properties report for no limit, to the
            // overload that takes a timeout.
            WaitForConnection(-1);
        }

        public unsafe void DisconnectClient()
        {
            ThrowIfNotOpen();
            // A zero return means the disconnect failed, and the message carries the GetLastError
            // code. The handle field is not reset, so the stream stays open for later calls.
            if (NativeMethods.DisconnectNamedPipe(m_hPipe) == 0)
            {
                throw new Exception(string.Format("Unable to get client process ID! ({0})", NativeMethods.GetLastError()));
            }
        }
    }
}
namespace ShutdownHooks
{
    /// <summary>
    /// Process-wide singleton stack of EventHandler callbacks. Stack enumerates from the top, so
    /// handlers run in reverse order of registration: if A then B are added, B runs first.
    /// </summary>
    class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Static lock shared by AddHandler and the unload callback, so a registration cannot
        /// interleave with the handler loop.
        /// </summary>
        private static Object @lock = new object();
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets lockTaken itself, so the finally releases the lock only if it was
            // really acquired.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can be called inside the constrained
                // region in SingletonDomainUnload.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(@lock);
            }
        }

        /// <summary>
        /// An explicit static constructor, even an empty one, keeps the type from being marked
        /// beforefieldinit. As a result, the static fields, including the singleton and its event
        /// subscriptions, are set up at the type's first use rather than at a time the runtime
        /// picks.
        /// </summary>
        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
        }

        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate serves both events. Each event that fires runs the whole handler list,
            // because handlers are never popped.
            EventHandler unloadHandler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += unloadHandler;
            AppDomain.CurrentDomain.ProcessExit += unloadHandler;
        }

        [System.Security.SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Handlers stay on the stack while this loop runs. A handler must not call
                // AddHandler, because the lock is reentrant on the same thread and a Push during
                // enumeration makes the enumerator throw. If a handler throws, the remaining
                // handlers are skipped, and the finally still releases the lock.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(@lock);
            }
        }
    }

    /// <summary>
    /// The protected constructor lets the serializer rebuild the exception from SerializationInfo.
    /// The parameterless one keeps the base Exception default message.
    /// </summary>
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info,
    System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public OpenMPWithMultipleAppdomainsException()
            : base() { }
    }
}
