// Plain stand-in for the collaboration engine: the reader's members that the module calls but does
// not hold. Each records its name and arguments in engineCalls and does nothing else.
using System.Collections.Generic;

internal partial class Module1
{
	/// <summary>
	/// One line for each call into the engine: the member's name and its arguments.
	/// </summary>
	internal static readonly List<string> engineCalls = new List<string>();

	private static void record(string call)
	{
		lock (engineCalls)
		{
			engineCalls.Add(call);
		}
	}

	internal unsafe static bool bhu(int reader, HWND__* hwnd, int index, int type, float resize_x, float resize_y)
	{
		record($"bhu {reader} {(nint)hwnd} {index} {type} {resize_x} {resize_y}");
		return true;
	}

	internal unsafe static void bgh(int reader, HWND__* hwnd, int desktop_ind)
	{
		record($"bgh {reader} {(nint)hwnd} {desktop_ind}");
	}

	internal unsafe static void bge(int reader, HWND__* hwnd, int desktop_ind)
	{
		record($"bge {reader} {(nint)hwnd} {desktop_ind}");
	}

	internal static void bgf(int reader, int id, int conf)
	{
		record($"bgf {reader} {id} {conf}");
	}

	internal static void bgg(int reader, int id, int conf)
	{
		record($"bgg {reader} {id} {conf}");
	}

	internal static void bfk(int address, ushort port)
	{
		record($"bfk {address} {port}");
	}

	internal unsafe static void bgl(collaborationReader* b)
	{
		record($"bgl {(nint)b}");
	}

	internal unsafe static void bhe(collaborationReader* b)
	{
		record($"bhe {(nint)b}");
	}

	internal unsafe static void bhg(collaborationReader* b)
	{
		record($"bhg {(nint)b}");
	}

	internal unsafe static void bhk(collaborationReader* b)
	{
		record($"bhk {(nint)b}");
	}

	internal unsafe static void bhn(collaborationReader* b)
	{
		record($"bhn {(nint)b}");
	}
}
