/*
 * Wraps a native bzip2 file handle as a forward-only Stream. Read and Write each move bytes
 * through a fresh unmanaged buffer that is passed to the BZ2_ calls, and the handle lives until
 * Close clears it. Seek, SetLength, Length and Position return fixed values or do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsControlLibrary.Bzip2
{
    public partial class BzipStream : System.IO.Stream
    {
        /// <summary>
        /// Read by GetLastError. Read and Write declare their own local res, so they leave this
        /// static field unchanged.
        /// </summary>
        static int res = 0;

        bool canread = false;
        bool canwrite = false;

        /// <summary>
        /// The native handle given to every BZ2_ call. Close sets it to null.
        /// </summary>
        unsafe void *file;

        public static BzipStream OpenRead(string filename)
        {
            return new BzipStream(filename, System.IO.FileAccess.Read);
        }

        public static BzipStream OpenWrite(string filename)
        {
            return new BzipStream(filename, System.IO.FileAccess.Write);
        }

        // Implementations only for read and write

        public unsafe override int Read(byte[] buffer, int start, int length)
        {
            // The unmanaged buffer is allocated per call and sized to the request. For example,
            // asking for 4096 bytes when the library returns 100 copies only 100 bytes into buffer
            // at start. A return of 0 is passed on unchanged, which Stream callers treat as end of
            // data.
            IntPtr ip = Marshal.AllocHGlobal(length);
            int res = NativeMethods.BZ2_bzread(file, ip.ToPointer(), length);
            // A negative result from BZ2_bzread is an error of the file.
            if (res < 0)
            {
                Marshal.FreeHGlobal(ip);
                throw new System.IO.IOException("BZ2_bzread");
            }
            // Only res bytes are copied, not length, so the rest of buffer keeps its earlier
            // contents.
            Marshal.Copy(ip, buffer, start, res);
            Marshal.FreeHGlobal(ip);
            return res;
        }

        public unsafe override void Write(byte[] buffer, int start, int length)
        {
            IntPtr ip = Marshal.AllocHGlobal(length);
            Marshal.Copy(buffer, start, ip, length);
            int res = NativeMethods.BZ2_bzwrite(file, ip.ToPointer(), length);
            // The buffer is freed before the result check, so throwing on a negative result does
            // not leak it.
            Marshal.FreeHGlobal(ip);
            if (res < 0)
                throw new System.IO.IOException("BZ2_bzwrite");
        }


        // Can't seek, position and length

        public override long Seek(long pos, System.IO.SeekOrigin origin)
        {
            // Does nothing and reports 0, matching CanSeek returning false.
            return 0;
        }

        public override void SetLength(long len)
        {
            return;
        }

        public unsafe override void Close()
        {
            // The handle is cleared, so a second Close does not pass it to the library again.
            if (file != null)
                NativeMethods.BZ2_bzclose(file);
            file = null;
        }

        public unsafe override void Flush()
        {
            NativeMethods.BZ2_bzflush(file);
        }

        // CanSeek, CanRead and CanWrite

        public override bool CanRead
        {
            get
            {
                return canread;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return canwrite;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override long Length
        {
            get
            {
                return -1;
            }
        }

        public override long Position
        {
            get
            {
                return -1;
            }
            set
            {
            }
        }


        // COMPRESSION 


        public static byte[] Compress(byte[] buffer)
        {
            // Forwards to the two-argument overload with a fixed second argument of 4.
            return Compress(buffer, 4);
        }

        public static int GetLastError()
        {
            return res;
        }
    }
}
