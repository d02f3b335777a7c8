/*
 * P/Invoke declarations for libbz2: the file API, where the handle from BZ2_bzopen is passed to
 * read, write, flush and close, and the one-shot buffer calls. SuppressUnmanagedCodeSecurity skips
 * the runtime's permission stack walk on each call, and every pointer must stay pinned by the
 * caller for the length of the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Declarations of the native bzip2 entry points.
/// </summary>
internal class NativeMethods
{
	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* BZ2_bzopen(sbyte *path, sbyte *mode);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzread(void *handle, void *buffer, int length);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzwrite(void *handle, void *buffer, int length);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void BZ2_bzclose(void *handle);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzflush(void *handle);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzBuffToBuffCompress(sbyte *dest, UInt32 *destLength,
		sbyte *source, UInt32 sourceLength, int blockSize100k, int verbosity, int workFactor);

	[DllImport("libbz2.so.1.0")]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzBuffToBuffDecompress(sbyte *dest, UInt32 *destLength,
		sbyte *source, UInt32 sourceLength, int small, int verbosity);
}
