/*
 * Wraps a Win32 file or device handle opened through CreateFile and exposes synchronous ReadFile
 * and DeviceIoControl calls on it. Callers get an instance from Create, which throws when the open
 * fails, or from TryCreate and TryOpenDriver, which return null instead. The private constructor
 * is the only place that calls CreateFile. Every DeviceIoControl overload ends in the six-argument
 * form, which turns the last Win32 error into an exception, and the HGlobal overloads pass each
 * buffer's Handle and Size, or zero for a null buffer. The instance owns the SafeFileHandle, and
 * Dispose or the finalizer closes it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class NativeFile : IDisposable
    {
        /// <summary>
        /// Set once by the constructor and never replaced. When the instance comes from Create or
        /// TryCreate and the open failed, this handle is invalid, but Create throws and TryCreate
        /// returns null in that case, so callers never see it.
        /// </summary>
        private SafeFileHandle _handle;

        #region kernel32.CreateFile

        /// <summary>
        /// Numeric values passed unchanged as CreateFile's creation disposition; code in these
        /// services passes only OpenExisting.
        /// </summary>
        public enum ECreationDisposition : uint
        {
            New                 = 1,
            CreateAlways        = 2,
            OpenExisting        = 3,
            OpenAlways          = 4,
            TruncateExisting    = 5,
        }

        /// <summary>
        /// Access mask bits for CreateFile. Several names share a bit because one right is named
        /// differently for files, directories and pipes: FILE_READ_DATA and FILE_LIST_DIRECTORY are
        /// both 0x0001.
        /// </summary>
        [Flags]
        public enum EFileAccess : uint
        {
            None                    = 0,

            AccessSystemSecurity    = 0x1000000,
            MaximumAllowed          = 0x2000000,
            Delete                  = 0x10000,
            ReadControl             = 0x20000,
            WriteDAC                = 0x40000,
            WriteOwner              = 0x80000,
            Synchronize             = 0x100000,

            StandardRightsRequired  = 0xF0000,
            StandardRightsRead      = ReadControl,
            StandardRightsWrite     = ReadControl,
            StandardRightsExecute   = ReadControl,
            StandardRightsAll       = 0x1F0000,
            SpecificRightsAll       = 0xFFFF,

            /*
             * AccessMask (bit 0) of direct_access_file
             */

            FILE_READ_DATA          = (0x0001),     // file & pipe
            FILE_LIST_DIRECTORY     = (0x0001),     // directory

            FILE_WRITE_DATA         = (0x0002),     // file & pipe
            FILE_ADD_FILE           = (0x0002),     // directory

            FILE_APPEND_DATA        = (0x0004),     // file
            FILE_ADD_SUBDIRECTORY   = (0x0004),     // directory
            FILE_CREATE_PIPE_INSTANCE = (0x0004),   // named pipe

            FILE_READ_EA            = (0x0008),     // file & directory
            FILE_WRITE_EA           = (0x0010),     // file & directory

            FILE_EXECUTE            = (0x0020),     // file
            FILE_TRAVERSE           = (0x0020),     // directory

            FILE_DELETE_CHILD       = (0x0040),     // directory

            FILE_READ_ATTRIBUTES    = (0x0080),     // all

            FILE_WRITE_ATTRIBUTES   = (0x0100),     // all

            /*
             * Others
             */

            GenericRead             = 0x80000000,
            GenericWrite            = 0x40000000,
            GenericExecute          = 0x20000000,
            GenericAll              = 0x10000000,

            SPECIFIC_RIGHTS_ALL     = 0x0000FFFF,
            /// <summary>
            /// Combines to 0xF0000 | 0x100000 | 0x1FF = 0x1F01FF, which covers all nine
            /// file-specific bits from 0x001 to 0x100.
            /// </summary>
            FILE_ALL_ACCESS         = (StandardRightsRequired | Synchronize | 0x1FF),
            /// <summary>
            /// Combines to 0x20000 | 0x1 | 0x80 | 0x8 | 0x100000 = 0x120089.
            /// </summary>
            FILE_GENERIC_READ       = (StandardRightsRead | FILE_READ_DATA | FILE_READ_ATTRIBUTES | FILE_READ_EA | Synchronize),
            /// <summary>
            /// Combines to 0x120116, since StandardRightsWrite is the same 0x20000 bit as
            /// ReadControl.
            /// </summary>
            FILE_GENERIC_WRITE      = (StandardRightsWrite | FILE_WRITE_DATA | FILE_WRITE_ATTRIBUTES | FILE_WRITE_EA | FILE_APPEND_DATA | Synchronize),
            /// <summary>
            /// Combines to 0x20000 | 0x80 | 0x20 | 0x100000 = 0x1200A0.
            /// </summary>
            FILE_GENERIC_EXECUTE    = (StandardRightsExecute | FILE_READ_ATTRIBUTES | FILE_EXECUTE | Synchronize),
        }

        /// <summary>
        /// CreateFile takes attributes in the low bits and open flags in the high bits of one
        /// value, so both kinds live in this one flags enum and can be ORed together.
        /// </summary>
        [Flags]
        public enum EFileAttributes : uint
        {
            Readonly            = 0x00000001,
            Hidden              = 0x00000002,
            System              = 0x00000004,
            Directory           = 0x00000010,
            Archive             = 0x00000020,
            Device              = 0x00000040,
            Normal              = 0x00000080,
            Temporary           = 0x00000100,
            SparseFile          = 0x00000200,
            ReparsePoint        = 0x00000400,
            Compressed          = 0x00000800,
            Offline             = 0x00001000,
            NotContentIndexed   = 0x00002000,
            Encrypted           = 0x00004000,
            Write_Through       = 0x80000000,
            Overlapped          = 0x40000000,
            NoBuffering         = 0x20000000,
            RandomAccess        = 0x10000000,
            SequentialScan      = 0x08000000,
            DeleteOnClose       = 0x04000000,
            BackupSemantics     = 0x02000000,
            PosixSemantics      = 0x01000000,
            OpenReparsePoint    = 0x00200000,
            OpenNoRecall        = 0x00100000,
            FirstPipeInstance   = 0x00080000,
        }

        /// <summary>
        /// A share mode of None denies every other open of the same file while this handle stays
        /// open; the device opens in these services pass Read | Write | Delete.
        /// </summary>
        [Flags]
        public enum EFileShare : uint
        {
            None         = 0x00000000,
            Read         = 0x00000001,
            Write        = 0x00000002,
            Delete       = 0x00000004,
        }

        /// <summary>
        /// Returns a SafeFileHandle even on failure, with IsInvalid set. SetLastError = true keeps
        /// the Win32 error code so that Marshal.GetHRForLastWin32Error can read it afterwards.
        /// </summary>
        [DllImport("kernel32.dll", 
            EntryPoint = "CreateFile", 
            CharSet    = CharSet.Auto, 
            SetLastError = true)]       
        private static extern SafeFileHandle CreateFile(
              string lpFileName,                          // file name
              EFileAccess dwDesiredAccess,                // access mode
              EFileShare dwShareMode,                     // share mode
              IntPtr lpSecurityAttributes,                // SD
              ECreationDisposition dwCreationDisposition, // how to create
              EFileAttributes dwFlagsAndAttributes,       // file attributes
              IntPtr hTemplateFile                        // handle to template file
              );

        #endregion

        #region kernel32.DeviceIoControl
        /// <summary>
        /// Raw IOCTL entry point. The public overloads below wrap it and turn a false return into
        /// an exception.
        /// </summary>
        [DllImport("kernel32.dll",
            SetLastError = true,
            CharSet = CharSet.Auto,
            ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);
        #endregion

        #region kernel32.ReadFile

        /// <summary>
        /// Synchronous read into a managed array; ReadStruct passes IntPtr.Zero for lpOverlapped.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            SafeFileHandle hFile, // handle to file
            [Out] byte[] lpBuffer, // data buffer
            int nNumberOfBytesToRead, // number of bytes to read
            out int lpNumberOfBytesRead, // number of bytes read
            IntPtr lpOverlapped // overlapped buffer
            );

        #endregion

        #region Constructors

        /// <summary>
        /// The security attributes and template handle are always passed as IntPtr.Zero. With
        /// throwOnFailure false, a failed open leaves an invalid handle in _handle for the caller
        /// to check.
        /// </summary>
        private NativeFile(
              string lpFileName,                          // file name
              EFileAccess dwDesiredAccess,                // access mode
              EFileShare dwShareMode,                     // share mode
              ECreationDisposition dwCreationDisposition, // how to create
              EFileAttributes dwFlagsAndAttributes,       // file attributes
              bool throwOnFailure                         // throw if open fails
              )
        {
            _handle = CreateFile(
                lpFileName,
                dwDesiredAccess,
                dwShareMode,
                IntPtr.Zero,
                dwCreationDisposition,
                dwFlagsAndAttributes,
                IntPtr.Zero);

            if (_handle.IsInvalid && throwOnFailure)
            {
                // The error is read right after CreateFile, before any other interop call that
                // could overwrite the saved last error.
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        public static NativeFile Create(
              string lpFileName,                          // file name
              EFileAccess dwDesiredAccess,                // access mode
              EFileShare dwShareMode,                     // share mode
              ECreationDisposition dwCreationDisposition, // how to create
              EFileAttributes dwFlagsAndAttributes        // file attributes
              )
        {
            return new NativeFile(lpFileName, dwDesiredAccess, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, true);
        }

        /// <summary>
        /// Returns null when the open fails, for example when OpenExisting names a device that is
        /// not present. No exception is raised.
        /// </summary>
        public static NativeFile TryCreate(
              string lpFileName,                          // file name
              EFileAccess dwDesiredAccess,                // access mode
              EFileShare dwShareMode,                     // share mode
              ECreationDisposition dwCreationDisposition, // how to create
              EFileAttributes dwFlagsAndAttributes        // file attributes
              )
        {
            var ret = new NativeFile(lpFileName, dwDesiredAccess, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, false);
            return ret._handle.IsInvalid ? null : ret;
        }

        /// <summary>
        /// Opens for read and write while sharing read, write and delete, so other openers of the
        /// device are not locked out. A handle opened with EFileAttributes.Overlapped needs a
        /// non-zero lpOverlapped on each DeviceIoControl call.
        /// </summary>
        internal static NativeFile TryOpenDriver(string lpDriverFileName, bool overlapped = false)
        {
            return TryCreate(
                lpDriverFileName, 
                EFileAccess.GenericRead | EFileAccess.GenericWrite, 
                EFileShare.Read | EFileShare.Write | EFileShare.Delete, 
                ECreationDisposition.OpenExisting, 
                overlapped ? EFileAttributes.Overlapped : EFileAttributes.Normal);
        }

        #endregion

        #region Dispose and Finalize

        /// <summary>
        /// Disposal here closes the handle whether or not disposing is true.
        /// </summary>
        ~NativeFile()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose can run from an explicit call and again from the finalizer. The IsClosed
            // check makes the second pass do nothing.
            if (!Handle.IsClosed)
            {
                Handle.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        public SafeFileHandle Handle { get { return _handle; } }

        /// <summary>
        /// An IOCTL that takes no input or output buffer, sent with null pointers and zero sizes.
        /// </summary>
        public int DeviceIoControl(
            uint dwIoControlCode)
        {
            return DeviceIoControl(dwIoControlCode, IntPtr.Zero, 0, IntPtr.Zero, 0);
        }

        public int DeviceIoControl(
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize)
        {
            return DeviceIoControl(dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the byte count the driver wrote to the output buffer. Every failure throws,
        /// except ERROR_IO_PENDING when an OVERLAPPED pointer was supplied; that case counts as an
        /// operation still in progress, and the caller must finish it.
        /// </summary>
        public int DeviceIoControl(
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            IntPtr lpOverlapped)
        {
            int lpBytesReturned;
            if (!DeviceIoControl(
                _handle,
                dwIoControlCode,
                lpInBuffer,
                nInBufferSize,
                lpOutBuffer,
                nOutBufferSize,
                out lpBytesReturned,
                lpOverlapped))
            {
                // 0x800703E5 is the HRESULT form of Win32 error 997, with 0x8007 as the Win32
                // facility prefix and 0x3E5 = 997.
                var hr = Marshal.GetHRForLastWin32Error();
                // Without an OVERLAPPED pointer a pending result cannot be completed, so it is
                // thrown like any other error.
                if (hr != unchecked((int) 0x800703E5/*ERROR_IO_PENDING*/) || lpOverlapped == IntPtr.Zero)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
            }
            return lpBytesReturned;
        }

        /// <summary>
        /// Sends only an input buffer; the output pointer and size become zero.
        /// </summary>
        public int DeviceIoControl(uint dwIoControlCode, HGlobal inputBuffer)
        {
            return DeviceIoControl(dwIoControlCode, inputBuffer, null);
        }

        public int DeviceIoControl(uint dwIoControlCode, HGlobal inputBuffer, HGlobal outputBuffer)
        {
            return DeviceIoControl(dwIoControlCode, inputBuffer, outputBuffer, IntPtr.Zero);
        }

        /// <summary>
        /// A null HGlobal becomes IntPtr.Zero with size 0, so the two buffers are each optional.
        /// </summary>
        public int DeviceIoControl(uint dwIoControlCode, HGlobal inputBuffer, HGlobal outputBuffer, IntPtr lpOverlapped)
        {
            return DeviceIoControl(
                dwIoControlCode,
                inputBuffer != null ? inputBuffer.Handle : IntPtr.Zero,
                inputBuffer != null ? inputBuffer.Size : 0,
                outputBuffer != null ? outputBuffer.Handle : IntPtr.Zero,
                outputBuffer != null ? outputBuffer.Size : 0,
                lpOverlapped);
        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf(T) bytes from the current file position and maps them onto
        /// T. For an 8-byte struct, reading 8 bytes succeeds and reading 5 throws.
        /// </summary>
        public T ReadStruct<T>()
        where T : struct        // to be able to pin the result in h-mem
        {
            var size = Marshal.SizeOf(typeof(T));
            var buffer = new byte[size];
            int countOfBytesRead;
            if (!ReadFile(_handle, buffer, size, out countOfBytesRead, IntPtr.Zero))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            // Fewer bytes than the struct holds means the file ended first.
            if (countOfBytesRead < size)
            {
                throw new EndOfStreamException();
            }

            // The array is pinned so the GC cannot move it while PtrToStructure copies from its
            // address. The finally block releases the pin even if the copy throws.
            var h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                h.Free();
            }
        }
    }
}
