// Stand-in for the Windows and C runtime calls that the module makes, on a Linux machine. The
// module keeps addresses in 32-bit int fields, so every heap block is mapped below 2 GB.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// The number of heap blocks allocated and not yet freed.
	/// </summary>
	internal static int blocksInUse;

	/// <summary>
	/// uiParam and pvParam of the last SystemParametersInfoW call for each action.
	/// </summary>
	internal static readonly Dictionary<uint, (uint uiParam, nint pvParam)> systemParameters = new Dictionary<uint, (uint, nint)>();

	/// <summary>
	/// The GDI objects that GetObjectW knows: handle to description bytes.
	/// </summary>
	internal static readonly Dictionary<nint, byte[]> gdiObjects = new Dictionary<nint, byte[]>();

	private static long heapCursor = 0x10000000;

	private static readonly object criticalSection = new object();

	[DllImport("libc", EntryPoint = "mmap")]
	private unsafe static extern void* mmap(void* address, nuint length, int protection, int flags, int descriptor, nint offset);

	[DllImport("libc", EntryPoint = "munmap")]
	private unsafe static extern int munmap(void* address, nuint length);

	internal unsafe static void* malloc(uint size)
	{
		long pageSize = Environment.SystemPageSize;
		long length = (size + 16L + pageSize - 1L) / pageSize * pageSize;
		while (true)
		{
			long address = Interlocked.Add(ref heapCursor, length) - length;
			if (address + length > 0x80000000L)
			{
				return null;
			}
			// PROT_READ | PROT_WRITE, and MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE.
			void* block = mmap((void*)address, (nuint)length, 3, 0x100022, -1, 0);
			if (block == (void*)address)
			{
				*(long*)block = length;
				Interlocked.Increment(ref blocksInUse);
				return (void*)((nint)block + 16);
			}
			if (block != (void*)(-1))
			{
				munmap(block, (nuint)length);
			}
		}
	}

	internal unsafe static void free(void* block)
	{
		if (block != null)
		{
			void* header = (void*)((nint)block - 16);
			munmap(header, (nuint)(*(long*)header));
			Interlocked.Decrement(ref blocksInUse);
		}
	}

	internal unsafe static void free(long block)
	{
		free((void*)block);
	}

	internal unsafe static void* @new(uint size)
	{
		return malloc(size);
	}

	internal unsafe static void delete(void* block)
	{
		free(block);
	}

	internal unsafe static void delete(long block)
	{
		free(block);
	}

	internal unsafe static void CoTaskMemFree(void* block)
	{
		free(block);
	}

	internal unsafe static void CoTaskMemFree(long block)
	{
		free(block);
	}

	internal unsafe static char* SysAllocString(char* text)
	{
		if (text == null)
		{
			return null;
		}
		int length = new string(text).Length;
		byte* block = (byte*)malloc((uint)(length * 2 + 6));
		if (block == null)
		{
			return null;
		}
		*(int*)block = length * 2;
		char* copy = (char*)((nint)block + 4);
		Buffer.MemoryCopy(text, copy, length * 2 + 2, length * 2 + 2);
		return copy;
	}

	internal unsafe static void SysFreeString(long text)
	{
		if (text != 0L)
		{
			free(text - 4L);
		}
	}

	internal unsafe static void EnterCriticalSection(_RTL_CRITICAL_SECTION* section)
	{
		Monitor.Enter(criticalSection);
	}

	internal unsafe static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* section)
	{
		Monitor.Exit(criticalSection);
	}

	internal unsafe static int SystemParametersInfoW(uint action, uint uiParam, void* pvParam, uint fWinIni)
	{
		lock (systemParameters)
		{
			systemParameters[action] = (uiParam, (nint)pvParam);
		}
		return 1;
	}

	internal unsafe static int GetObjectW(void* h, int c, void* pv)
	{
		if (!gdiObjects.TryGetValue((nint)h, out byte[] description))
		{
			return 0;
		}
		if (pv == null)
		{
			return description.Length;
		}
		int count = Math.Min(c, description.Length);
		Marshal.Copy(description, 0, (nint)pv, count);
		return count;
	}

	internal static void _com_issue_error(int hr)
	{
		Marshal.ThrowExceptionForHR(hr);
	}
}
