using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Declarations of the native bzip2 entry points; each is bound as an unmanaged method with its
/// signature preserved.
/// </summary>
internal class Module
{
	/// <summary>
	/// The two sbyte pointers are C strings, so callers must pass null-terminated bytes.
	/// </summary>
	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* BZ2_bzopen(sbyte *p0, sbyte *p1);

	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzread(void *p0, void *p1, int p2);

	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzwrite(void *p0, void *p1, int p2);

	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void BZ2_bzclose(void *p0);

	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzflush(void *p0);

	/// <summary>
	/// The UInt32 pointer is in and out: it gives the destination capacity and receives the bytes
	/// written.
	/// </summary>
	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzBuffToBuffCompress(sbyte *p0, UInt32 *p1,
		sbyte *p2, UInt32 p3, int p4, int p5, int p6);

	[DllImport("libbz2.so.1.0")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int BZ2_bzBuffToBuffDecompress(sbyte *p0, UInt32 *p1,
		sbyte *p2, UInt32 p3, int p4, int p5);
}
