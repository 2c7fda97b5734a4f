/*
 * Declares the native entry points Module1 calls from kernel32, advapi32, the C runtime and zlib,
 * plus structs laid out to match their native counterparts. Raw pointers and ANSI strings (sbyte*)
 * cross the boundary unchanged, so callers pin or allocate the memory and keep it alive for the
 * call. @new/newArray and delete/deleteArray all bind to malloc and free, so every block from
 * either allocator goes back through one of the free bindings. zlib calls take a z_stream_s whose
 * layout and size must match the loaded zlib1.dll.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
	/// <summary>
	/// Same entry point as the void* overload further down; this one takes an IntPtr and returns
	/// bool.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
	public static extern bool CloseHandle(IntPtr handle);

	/// <summary>
	/// The duplicated token is written through hNewToken and must be closed by the caller.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, IntPtr* hNewToken);

	/// <summary>
	/// ANSI strings are marshalled; on success the logon token is written through phToken.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "LogonUserA")]
	public static extern int LogonUserA(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, IntPtr* phToken);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint dwMilliseconds);

	/// <summary>
	/// The directory is an ANSI string pointer, and the three 64-bit results are written into the
	/// caller's _ULARGE_INTEGER slots.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int GetDiskFreeSpaceExA(sbyte* lpDirectoryName, _ULARGE_INTEGER* lpFreeBytesAvailable, _ULARGE_INTEGER* lpTotalNumberOfBytes, _ULARGE_INTEGER* lpTotalNumberOfFreeBytes);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int GetFileSizeEx(void* hFile, _LARGE_INTEGER* lpFileSize);

	/// <summary>
	/// Returns nonzero on success; the count written through lpNumberOfBytesWritten can be below
	/// the count requested, so callers compare them.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

	/// <summary>
	/// The distance is passed by value as a 64-bit union; dwMoveMethod picks the origin (beginning,
	/// current or end).
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int SetFilePointerEx(void* hFile, _LARGE_INTEGER liDistanceToMove, _LARGE_INTEGER* lpNewFilePointer, uint dwMoveMethod);

	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void delete(void* memory);

	/// <summary>
	/// Binds to malloc, named with @ because new is a keyword; returns null when the block cannot
	/// be allocated.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* @new(uint size);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int CloseHandle(void* hObject);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int DeviceIoControl(void* hDevice, uint dwIoControlCode, void* lpInBuffer, uint nInBufferSize, void* lpOutBuffer, uint nOutBufferSize, uint* lpBytesReturned, _OVERLAPPED* lpOverlapped);

	/// <summary>
	/// On failure this returns INVALID_HANDLE_VALUE (all bits set), not null.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

	/// <summary>
	/// Frees memory allocated with LocalAlloc, such as a buffer FormatMessageA can allocate itself.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* LocalFree(void* hMem);

	/// <summary>
	/// Reads the thread's last error directly; the value saved by SetLastError = true on each
	/// import is read with Marshal.GetLastWin32Error.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError();

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int feof(_iobuf* stream);

	/// <summary>
	/// zlib checks version and streamSize against its own build, so sizeof(z_stream_s) must equal
	/// the native struct size.
	/// </summary>
	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int deflateInit_(z_stream_s* strm, int level, sbyte* version, int streamSize);

	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int deflateEnd(z_stream_s* strm);

	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int deflate(z_stream_s* strm, int flush);

	/// <summary>
	/// In zlib, windowBits of 16 plus 8..15 writes a gzip header and trailer instead of a zlib
	/// wrapper.
	/// </summary>
	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int deflateInit2_(z_stream_s* strm, int level, int method, int windowBits, int memLevel, int strategy, sbyte* version, int streamSize);

	/// <summary>
	/// Returns the number of whole items written, which is below count on error.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint fwrite(void* buffer, uint size, uint count, _iobuf* stream);

	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int inflate(z_stream_s* strm, int flush);

	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int inflateEnd(z_stream_s* strm);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int ferror(_iobuf* stream);

	/// <summary>
	/// In zlib, windowBits 16 plus 8..15 reads gzip only, and 32 plus 8..15 detects zlib or gzip
	/// automatically.
	/// </summary>
	[DllImport("zlib1.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int inflateInit2_(z_stream_s* strm, int windowBits, sbyte* version, int streamSize);

	/// <summary>
	/// Returns null when the file cannot be opened.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern _iobuf* fopen(sbyte* filename, sbyte* mode);

	/// <summary>
	/// Milliseconds since boot in 32 bits, wrapping after about 49.7 days; a uint difference of two
	/// readings stays right across one wrap.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetTickCount();

	/// <summary>
	/// Takes a root path such as E:\ and returns a numeric drive-type code.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetDriveTypeA(sbyte* lpRootPathName);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetWindowsDirectoryA(sbyte* lpBuffer, uint uSize);

	/// <summary>
	/// Bitmask of present drive letters: bit 0 is A:, bit 4 is E:, so 0x14 means C: and E:.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetLogicalDrives();

	/// <summary>
	/// Releases a SID created by AllocateAndInitializeSid.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* FreeSid(void* pSid);

	/// <summary>
	/// A null token checks the calling thread's token; the answer is written through isMember.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int CheckTokenMembership(void* tokenHandle, void* sidToCheck, int* isMember);

	/// <summary>
	/// nSubAuthorityCount says how many of the eight sub-authority values are used; the new SID is
	/// written through pSid.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int AllocateAndInitializeSid(_SID_IDENTIFIER_AUTHORITY* pIdentifierAuthority, byte nSubAuthorityCount, uint nSubAuthority0, uint nSubAuthority1, uint nSubAuthority2, uint nSubAuthority3, uint nSubAuthority4, uint nSubAuthority5, uint nSubAuthority6, uint nSubAuthority7, void** pSid);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int fclose(_iobuf* stream);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint fread(void* buffer, uint size, uint count, _iobuf* stream);

	/// <summary>
	/// Ends the process through the C runtime without the .NET shutdown.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void exit(int status);

	/// <summary>
	/// Returns zero on success and stores the stream through file.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int fopen_s(_iobuf** file, sbyte* filename, sbyte* mode);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint FormatMessageA(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, sbyte* lpBuffer, uint nSize, sbyte** Arguments);

	/// <summary>
	/// Also binds to free, so it is interchangeable with delete.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void deleteArray(void* memory);

	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void* newArray(uint size);
}

/// <summary>
/// Explicit offsets overlay the two 32-bit halves on QuadPart (little-endian): QuadPart 5368709120
/// (5 GiB) gives HighPart 1 and LowPart 1073741824.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct _LARGE_INTEGER
{
	[FieldOffset(0)] public uint LowPart;
	[FieldOffset(4)] public int HighPart;
	[FieldOffset(0)] public long QuadPart;
}

/// <summary>
/// Unsigned form of the same overlay, as GetDiskFreeSpaceExA writes it.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct _ULARGE_INTEGER
{
	[FieldOffset(0)] public uint LowPart;
	[FieldOffset(4)] public uint HighPart;
	[FieldOffset(0)] public ulong QuadPart;
}

/// <summary>
/// Field order matches Win32 OVERLAPPED; Offset and OffsetHigh together give a 64-bit file
/// position.
/// </summary>
public unsafe struct _OVERLAPPED
{
	public UIntPtr Internal;
	public UIntPtr InternalHigh;
	public uint Offset;
	public uint OffsetHigh;
	public void* hEvent;
}

public unsafe struct _SECURITY_ATTRIBUTES
{
	/// <summary>
	/// Must hold the struct's own size before the struct is passed to a call.
	/// </summary>
	public uint nLength;
	public void* lpSecurityDescriptor;
	public int bInheritHandle;
}

/// <summary>
/// Treated as an opaque FILE; only pointers from fopen or fopen_s are handed back to fread, fwrite,
/// feof, ferror and fclose.
/// </summary>
public unsafe struct _iobuf
{
	public sbyte* _ptr;
	public int _cnt;
	public sbyte* _base;
	public int _flag;
	public int _file;
	public int _charbuf;
	public int _bufsiz;
	public sbyte* _tmpfname;
}

// uLong is pointer-sized on the platforms the program runs on (32-bit Windows, 64-bit Linux).
public unsafe struct z_stream_s
{
	/// <summary>
	/// zlib advances next_in and decreases avail_in as it consumes input.
	/// </summary>
	public byte* next_in;
	public uint avail_in;
	public UIntPtr total_in;
	public byte* next_out;
	/// <summary>
	/// avail_out reaching zero means the output buffer is full and must be drained before the next
	/// call.
	/// </summary>
	public uint avail_out;
	public UIntPtr total_out;
	/// <summary>
	/// Points to zlib's error text, or null.
	/// </summary>
	public sbyte* msg;
	public void* state;
	/// <summary>
	/// Null zalloc and zfree make zlib use its default allocator, so they must be zeroed before an
	/// init call.
	/// </summary>
	public void* zalloc;
	public void* zfree;
	public void* opaque;
	public int data_type;
	/// <summary>
	/// Running checksum: Adler-32 for zlib streams, CRC-32 for gzip streams.
	/// </summary>
	public UIntPtr adler;
	public UIntPtr reserved;
}

public unsafe struct _SID_IDENTIFIER_AUTHORITY
{
	/// <summary>
	/// Six-byte authority, fixed in place so it can be passed by pointer.
	/// </summary>
	public fixed byte Value[6];
}
