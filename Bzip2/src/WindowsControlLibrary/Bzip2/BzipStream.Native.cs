/*
 * The native half of the partial BzipStream. A private constructor opens a bzip2 file through
 * BZ2_bzopen and keeps the handle in file. Two static helpers compress or decompress a whole byte
 * array in one library call, pinning the arrays with fixed only for that call. Both store the
 * library's return code in res and return null on a failure code.
 */
using System;
using System.Text;

namespace WindowsControlLibrary.Bzip2
{
    public partial class BzipStream
    {
        const int BZ_OK = 0;
        const int BZ_OUTBUFF_FULL = -8;

        private unsafe BzipStream(string filename, System.IO.FileAccess access)
        {
            canread = access == System.IO.FileAccess.Read;
            canwrite = access == System.IO.FileAccess.Write;
            // Both strings go to the library as null-terminated C strings.
            byte[] name = Encoding.Default.GetBytes(filename + "\0");
            // Read opens with "rb"; every other access value opens with "wb".
            byte[] mode = Encoding.ASCII.GetBytes((canread ? "rb" : "wb") + "\0");
            fixed (byte* pName = name, pMode = mode)
            {
                file = NativeMethods.BZ2_bzopen((sbyte*)pName, (sbyte*)pMode);
            }
            if (file == null)
            {
                throw new System.IO.IOException("BZ2_bzopen: " + filename);
            }
        }

        public unsafe static byte[] Compress(byte[] buffer, int blockSize)
        {
            // bzip2 needs at most 1% plus 600 bytes more than the input.
            UInt32 len = (UInt32)(buffer.Length + buffer.Length / 100 + 601);
            byte[] dest = new byte[len];
            fixed (byte* pDest = dest, pSource = buffer)
            {
                // Verbosity 0 and workFactor 0 select bzip2's quiet output and default work
                // factor; blockSize is passed unchanged.
                res = NativeMethods.BZ2_bzBuffToBuffCompress((sbyte*)pDest, &len, (sbyte*)pSource, (UInt32)buffer.Length, blockSize, 0, 0);
            }
            if (res != BZ_OK)
            {
                return null;
            }
            // len now holds the compressed size. For example, 1000 input bytes allocate 1000 + 10
            // + 601 = 1611 bytes, and dest then shrinks to len.
            Array.Resize(ref dest, (int)len);
            return dest;
        }

        public unsafe static byte[] Decompress(byte[] buffer)
        {
            // The output size is unknown: grow the buffer while the library reports it full.
            int size = Math.Max(buffer.Length * 4, 1024);
            while (true)
            {
                UInt32 len = (UInt32)size;
                byte[] dest = new byte[size];
                fixed (byte* pDest = dest, pSource = buffer)
                {
                    res = NativeMethods.BZ2_bzBuffToBuffDecompress((sbyte*)pDest, &len, (sbyte*)pSource, (UInt32)buffer.Length, 0, 0);
                }
                if (res == BZ_OUTBUFF_FULL)
                {
                    // Each retry starts over with a fresh buffer twice as large: 100 input bytes
                    // try 1024, then 2048, 4096 and so on.
                    size *= 2;
                    continue;
                }
                if (res != BZ_OK)
                {
                    return null;
                }
                Array.Resize(ref dest, (int)len);
                return dest;
            }
        }
    }
}
