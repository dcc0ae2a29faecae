/*
 * Passes one length-bounded frame of login bytes from a launching process to a reader through a
 * named FIFO inside a fresh temp directory on 64-bit macOS. The writer side (CreateWriter) creates
 * the directory and FIFO, then calls WriteFrame repeatedly without blocking until the whole frame
 * is out. The reader side (OpenReader) opens the same path and calls ReadFrame until end-of-file,
 * then hands the bytes to SmokeLoginCredentials.Parse. Both sides check owner, file type,
 * permission bits, device and inode against identities captured at construction. Every public
 * operation first runs CheckLive, which disposes the instance and throws once it is finished,
 * disposed or past its deadline.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Veldetro.Core.Sitemap
{
    /// <summary>Private launch-only login input.</summary>
    public sealed class SmokeLoginPipe : IDisposable
    {
        /// <summary>
        /// Raw open flags, file-type bits and errno values handed straight to libc; they only hold
        /// together with the macOS-only check in RequirePlatform.
        /// </summary>
        private const int NonBlocking = 0x0004;
        private const int NoFollow = 0x0100;
        private const int DirectoryFlag = 0x0010_0000;
        private const int CloseOnExec = 0x0100_0000;
        private const ushort TypeMask = 0xF000;
        private const ushort FifoType = 0x1000;
        private const ushort DirectoryType = 0x4000;
        private const int Interrupted = 4;
        private const int NoReader = 6;
        private const int WouldBlock = 35;
        /// <summary>
        /// Frame size limit in bytes: WriteFrame refuses longer frames, and ReadFrame rejects input
        /// once more than this many bytes arrive.
        /// </summary>
        private const int MaxFrameLength = 4096;
        public enum ReadResult
        {
            /// <summary>No complete input yet; ordinary cancel remains usable.</summary>
            Waiting,
            /// <summary>A complete valid tuple was decoded; caller must clear and Dispose.</summary>
            Complete,
            /// <summary>Malformed or overlong input; caller must clear/dispose and present login-unavailable.</summary>
            Rejected
        }
        /// <summary>
        /// Started at construction, so the pre-lifetime limit in CheckLive counts from when the
        /// object was created.
        /// </summary>
        private readonly Stopwatch _deadline = Stopwatch.StartNew();
        /// <summary>
        /// Optional millisecond clock used instead of _deadline when non-null; only the internal
        /// CreateWriter overload supplies one.
        /// </summary>
        private readonly Func<long> _elapsed;
        /// <summary>
        /// One byte larger than MaxFrameLength so that overlong input can be seen. For example,
        /// 4097 bytes received pushes _count past 4096, and ReadFrame returns Rejected.
        /// </summary>
        private readonly byte[] _buffer = new byte[MaxFrameLength + 1];
        /// <summary>
        /// Elapsed reading taken when BeginLifetime first ran; meaningful only once _lifetimeBegun
        /// is 1.
        /// </summary>
        private long _lifetimeFrom;
        private int _lifetimeBegun;
        /// <summary>
        /// True for the writer that created the FIFO. It decides whether WriteFrame or ReadFrame
        /// may be called, and whether Dispose removes the FIFO and directory.
        /// </summary>
        private readonly bool _owner;
        /// <summary>
        /// Maps only the leading fields of the native stat record; Size reserves room for the rest
        /// so the native call has space to fill the whole record.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        private struct DarwinStat
        {
            [FieldOffset(0)] public int Device;
            [FieldOffset(4)] public ushort Mode;
            [FieldOffset(8)] public ulong Inode;
            [FieldOffset(16)] public uint User;
        }
        /// <summary>
        /// Captured in the constructor; descriptor checks and Dispose compare device and inode
        /// against them to tell whether the directory or FIFO was replaced.
        /// </summary>
        private readonly DarwinStat _directoryIdentity, _fifoIdentity;
        /// <summary>
        /// _count is the number of bytes moved so far in either direction; -1 marks a closed
        /// descriptor.
        /// </summary>
        private int _directory = -1, _fifo = -1, _count;
        /// <summary>
        /// Set once a frame has been fully written, read or rejected; CheckLive then refuses every
        /// further call.
        /// </summary>
        private bool _finished, _disposed;
        /// <summary>
        /// The array the first WriteFrame call bound to. Later calls must pass the same array, so
        /// partial writes resume on identical bytes.
        /// </summary>
        private byte[] _writeFrame;
        public string Path { get; }
        private string DirectoryPath => System.IO.Path.GetDirectoryName(Path);
        /// <summary>
        /// Checks the platform and path, then opens the parent directory without following
        /// symlinks. Both the directory and the FIFO must belong to the current user with exact
        /// permission bits. The reader opens the FIFO here; the writer defers that to
        /// ConnectWriter. Any failure disposes whatever was opened and throws the generic Invalid
        /// exception.
        /// </summary>
        private SmokeLoginPipe(string path, bool owner, Func<long> elapsed = null)
        {
            RequirePlatform();
            ValidatePath(path);
            Path = path;
            _owner = owner;
            _elapsed = elapsed;
            try
            {
                _directory = open(DirectoryPath, NoFollow | DirectoryFlag | CloseOnExec);
                if (_directory < 0 || StatDescriptor(_directory, out _directoryIdentity) != 0
                    || !Owned(_directoryIdentity, DirectoryType, 448)) throw Invalid();
                // lstat does not follow symlinks, so a link named input fails the FIFO type check.
                if (StatPath(path, out _fifoIdentity) != 0 || !Owned(_fifoIdentity, FifoType, 384)) throw Invalid();
                // Opening relative to the verified directory descriptor ties the lookup to that
                // directory. NonBlocking lets the read end open before any writer exists.
                if (!owner) { _fifo = openat(_directory, "input", NonBlocking | NoFollow | CloseOnExec); ValidateFifoDescriptor(); }
            }
            catch { Dispose(); throw Invalid(); }
        }
        public static SmokeLoginPipe CreateWriter()
        {
            return CreateWriter(null);
        }
        /// <summary>
        /// Creates a uniquely named directory under the temp path and a FIFO named input inside it,
        /// then wraps them as the owning writer. If FIFO creation or construction fails, both are
        /// removed before the exception is rethrown.
        /// </summary>
        internal static SmokeLoginPipe CreateWriter(Func<long> elapsed)
        {
            RequirePlatform();
            string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "chordzy-login-" + Guid.NewGuid().ToString("N"));
            if (mkdir(directory, 448) != 0) throw Invalid();
            string path = System.IO.Path.Combine(directory, "input");
            try
            {
                if (mkfifo(path, 384) != 0) throw Invalid();
                return new SmokeLoginPipe(path, true, elapsed);
            }
            catch { unlink(path); rmdir(directory); throw Invalid(); }
        }
        /// <summary>
        /// ValidatePath restricts launchPath to exactly the directory and file shape that
        /// CreateWriter produces.
        /// </summary>
        public static SmokeLoginPipe OpenReader(string launchPath) => new SmokeLoginPipe(launchPath, false);
        /// <summary>
        /// A non-blocking write step. It returns false while no reader is connected or while bytes
        /// remain, and true once the whole frame is written; _count carries the offset between
        /// calls. On success the FIFO is closed, the caller's array is zeroed and the instance
        /// becomes finished.
        /// </summary>
        public bool WriteFrame(byte[] frame)
        {
            CheckLive();
            if (!_owner || frame == null || frame.Length < 1
                || frame.Length > MaxFrameLength
                || _writeFrame != null && _writeFrame != frame) throw Invalid();
            _writeFrame = frame;
            if (!ConnectWriter()) return false;
            // Pinning stops the garbage collector from moving the array while native write reads
            // from its address.
            var gc = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                // Sends only the unsent tail. For example, a 100-byte frame with _count at 60
                // writes 40 bytes starting at offset 60.
                long written = write(_fifo, gc.AddrOfPinnedObject() + _count, (UIntPtr)(frame.Length - _count)).ToInt64();
                if (written < 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    // A full pipe or an interrupted call is retried on the next WriteFrame; any
                    // other error is fatal.
                    if (error == WouldBlock || error == Interrupted) return false;
                    throw Invalid();
                }
                _count += checked((int)written);
                if (_count < frame.Length) return false;
                _finished = true;
                // Closing the write end is what makes the reader's read return 0, which triggers
                // parsing.
                CloseFifo();
                Array.Clear(frame, 0, frame.Length);
                _writeFrame = null;
                return true;
            }
            finally { gc.Free(); }
        }
        /// <summary>
        /// Opens the write end on first use. With NonBlocking, open fails with NoReader while
        /// nobody has the read end open, and that is reported as false so the caller can poll.
        /// After a successful open, the descriptor must match the recorded FIFO and SIGPIPE is
        /// turned off for it.
        /// </summary>
        internal bool ConnectWriter()
        {
            CheckLive();
            if (!_owner) throw Invalid();
            if (_fifo < 0)
            {
                // The trailing 1 is the write-only access mode; without it this would be a
                // read-only open.
                _fifo = openat(_directory, "input", NonBlocking | NoFollow | CloseOnExec | 1);
                if (_fifo < 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == NoReader || error == Interrupted) return false;
                    throw Invalid();
                }
                ValidateFifoDescriptor();
                if (FileControl(_fifo, 73 /*F_SETNOSIGPIPE*/, 1) != 0) throw Invalid();
                // A bound child owns its original pipe descriptor. Unlink immediately after
                // connecting so a stale replacement input cannot inherit this session.
                if (unlinkat(_directory, "input", 0) != 0) throw Invalid();
            }
            return true;
        }
        /// <summary>
        /// Performs one non-blocking read appended after the bytes already held. New data with a
        /// total within MaxFrameLength gives Waiting, and exceeding it gives Rejected. A zero-byte
        /// read means no writer holds the pipe: with nothing received it stays Waiting, otherwise
        /// the bytes are parsed. Every finishing path zeroes the buffer and closes the FIFO.
        /// </summary>
        public ReadResult ReadFrame(out SmokeLoginCredentials credentials)
        {
            credentials = null; CheckLive();
            if (_owner) throw Invalid();
            long received;
            var gc = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
            // Reads at most the remaining buffer space, so _count can reach MaxFrameLength + 1 but
            // never go past the buffer.
            try { received = read(_fifo, gc.AddrOfPinnedObject() + _count, (UIntPtr)(_buffer.Length - _count)).ToInt64(); }
            finally { gc.Free(); }
            if (received < 0)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == WouldBlock || error == Interrupted) return ReadResult.Waiting;
                throw Invalid();
            }
            if (received > 0)
            {
                _count += checked((int)received);
                if (_count <= MaxFrameLength) return ReadResult.Waiting;
                _finished = true; ClearAndClose(); return ReadResult.Rejected;
            }
            if (_count == 0) return ReadResult.Waiting;
            _finished = true;
            // Parse sees only the first _count bytes; a null result means malformed input and is
            // reported as Rejected.
            credentials = SmokeLoginCredentials.Parse(_buffer, _count);
            ClearAndClose();
            return credentials == null ? ReadResult.Rejected : ReadResult.Complete;
        }
        /// <summary>Starts the short lifetime deadline; later calls have no effect.</summary>
        public void BeginLifetime()
        {
            if (Volatile.Read(ref _lifetimeBegun) != 0) return;
            _lifetimeFrom = Elapsed;
            // Written after _lifetimeFrom, so a volatile read of the flag in CheckLive sees the
            // matching start time.
            Volatile.Write(ref _lifetimeBegun, 1);
        }
        /// <summary>
        /// Milliseconds from the override clock when one was given, otherwise from the stopwatch
        /// started at construction.
        /// </summary>
        private long Elapsed => _elapsed != null ? _elapsed() : _deadline.ElapsedMilliseconds;
        /// <summary>
        /// Before BeginLifetime the limit is 15 minutes from construction; after it, 30 seconds
        /// from BeginLifetime. For example, BeginLifetime at 100000 ms and a call at 131000 ms
        /// gives 31000 ≥ 30000, so the instance is disposed and the call throws. A negative elapsed
        /// value also fails.
        /// </summary>
        private void CheckLive()
        {
            int limit = Volatile.Read(ref _lifetimeBegun) == 1 ? 30000 : 15 * 60000;
            long elapsed = Elapsed - (Volatile.Read(ref _lifetimeBegun) == 1 ? _lifetimeFrom : 0);
            if (_disposed || _finished || elapsed < 0 || elapsed >= limit) { Dispose(); throw Invalid(); }
        }
        /// <summary>
        /// Requires the open descriptor to still be the FIFO recorded at construction: same owner,
        /// type, permission bits, device and inode.
        /// </summary>
        private void ValidateFifoDescriptor()
        {
            DarwinStat stat;
            if (_fifo < 0 || StatDescriptor(_fifo, out stat) != 0
                || !Owned(stat, FifoType, 384) || stat.Device != _fifoIdentity.Device
                || stat.Inode != _fifoIdentity.Inode) throw Invalid();
        }
        /// <summary>
        /// Matches the owner against the current user, the type bits under TypeMask, and the low 12
        /// permission bits (4095) exactly against mode.
        /// </summary>
        private static bool Owned(DarwinStat stat, ushort type, ushort mode) =>
            stat.User == getuid() && (stat.Mode & TypeMask) == type && (stat.Mode & 4095) == mode;
        /// <summary>
        /// Accepts only an absolute, already-normalized path to a file named input. Its parent must
        /// be the fixed prefix followed by a Guid in N format, which is 32 hex digits. The 14
        /// prefix characters plus 32 give the required length of 46.
        /// </summary>
        private static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 1024 || !System.IO.Path.IsPathRooted(path)
                || System.IO.Path.GetFullPath(path) != path || System.IO.Path.GetFileName(path) != "input") throw Invalid();
            string directory = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)) ?? "";
            if (!directory.StartsWith("chordzy-login-", StringComparison.Ordinal) || directory.Length != 46
                || !Guid.TryParseExact(directory.Substring(14), "N", out _)) throw Invalid();
        }
        private static void RequirePlatform()
        {
            // 64-bit Apple Silicon and Intel Mac Standalone only.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || IntPtr.Size != 8 || (
                RuntimeInformation.ProcessArchitecture != Architecture.Arm64 &&
                RuntimeInformation.ProcessArchitecture != Architecture.X64))
                throw new PlatformNotSupportedException("launch login input requires macOS standalone");
        }
        /// <summary>
        /// Every rejection uses the same message, so callers cannot tell which check failed.
        /// </summary>
        private static Exception Invalid() => new InvalidOperationException("launch login input rejected");
        private void CloseFifo() { if (_fifo >= 0) { close(_fifo); _fifo = -1; } }
        /// <summary>
        /// Zeroes the whole read buffer, not just the first _count bytes.
        /// </summary>
        private void ClearAndClose() { Array.Clear(_buffer, 0, _buffer.Length); CloseFifo(); }
        /// <summary>
        /// Repeat calls do nothing. Zeroes the read buffer and any pending write frame and closes
        /// the FIFO. For the owner it also unlinks the FIFO and removes the directory; return codes
        /// from these calls are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true; ClearAndClose();
            if (_writeFrame != null) { Array.Clear(_writeFrame, 0, _writeFrame.Length); _writeFrame = null; }
            if (_owner && _directory >= 0)
            {
                unlinkat(_directory, "input", 0);
                DarwinStat stat;
                // The directory is removed only if the path still resolves to the device and inode
                // recorded at construction, not to a different directory now at that path.
                if (StatPath(DirectoryPath, out stat) == 0
                    && stat.Device == _directoryIdentity.Device && stat.Inode == _directoryIdentity.Inode)
                    rmdir(DirectoryPath);
            }
            if (_directory >= 0) { close(_directory); _directory = -1; }
        }
        // Selects the stat ABI by process architecture.
        private static int StatPath(string path, out DarwinStat stat)
        {
            // X64 binds the INODE64 entry points and Arm64 the plain names, so both fill the
            // layout DarwinStat maps.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return lstat(path, out stat);
            return lstat64(path, out stat);
        }
        private static int StatDescriptor(int fd, out DarwinStat stat)
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return fstat(fd, out stat);
            return fstat64(fd, out stat);
        }
        // fcntl is variadic: Apple Silicon reads its third argument from the stack, so six unused
        // register arguments put it there; Intel Mac reads it from the register.
        private static int FileControl(int fd, int command, int value)
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return fcntlVariadic(fd, command, 0, 0, 0, 0, 0, 0, value);
            return fcntl(fd, command, value);
        }
        [DllImport("libc", SetLastError=true)] private static extern int mkdir(string path, ushort mode);
        [DllImport("libc", SetLastError=true)] private static extern int mkfifo(string path, ushort mode);
        [DllImport("libc", SetLastError=true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError=true)] private static extern int openat(int directory, string path, int flags);
        [DllImport("libc", SetLastError=true)] private static extern IntPtr read(int fd, IntPtr bytes, UIntPtr count);
        [DllImport("libc", SetLastError=true)] private static extern IntPtr write(int fd, IntPtr bytes, UIntPtr count);
        [DllImport("libc", SetLastError=true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError=true)] private static extern int unlink(string path);
        [DllImport("libc", SetLastError=true)] private static extern int unlinkat(int directory, string path, int flags);
        [DllImport("libc", SetLastError=true)] private static extern int rmdir(string path);
        [DllImport("libc", SetLastError=true)] private static extern int fcntl(int fd, int command, int value);
        [DllImport("libc", EntryPoint="fcntl", SetLastError=true)] private static extern int fcntlVariadic(int fd, int command, long x2, long x3, long x4, long x5, long x6, long x7, long value);
        [DllImport("libc")] private static extern uint getuid();
        [DllImport("libc", EntryPoint="lstat$INODE64", SetLastError=true)] private static extern int lstat64(string path, out DarwinStat stat);
        [DllImport("libc", EntryPoint="fstat$INODE64", SetLastError=true)] private static extern int fstat64(int fd, out DarwinStat stat);
        [DllImport("libc", EntryPoint="lstat", SetLastError=true)] private static extern int lstat(string path, out DarwinStat stat);
        [DllImport("libc", EntryPoint="fstat", SetLastError=true)] private static extern int fstat(int fd, out DarwinStat stat);
    }
}
