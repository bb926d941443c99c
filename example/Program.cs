// Dilates, erodes and blurs a 5 x 5 grey plane, then prints the target error of a few qualities.
using System;

unsafe
{
	const uint side = 5;
	byte* plane = stackalloc byte[25];
	// Indices 6 to 18 span rows 1 to 3, and the modulo test zeroes columns 0 and 4, so only the 3
	// x 3 centre, such as index 12 at row 2 column 2, becomes 200.
	for (int index = 6; index < 19; index++)
	{
		plane[index] = (byte)(index % 5 == 0 || index % 5 == 4 ? 0 : 200);
	}
	// A lone 90 in the top-right corner shows how each filter treats a pixel on the edge.
	plane[4] = 90;
	byte* result = stackalloc byte[25];
	byte* temporary = stackalloc byte[25];

	void print(string name, byte* pixels)
	{
		Console.WriteLine(name);
		for (int row = 0; row < side; row++)
		{
			Console.WriteLine(string.Join(" ", new ReadOnlySpan<byte>(pixels + row * side, (int)side).ToArray()));
		}
	}

	print("plane", plane);
	Module1.baw(null, plane, result, side, side);
	print("dilated", result);
	Module1.bax(null, plane, result, side, side);
	print("eroded", result);
	Module1.bay(null, plane, temporary, result, side, side, 1);
	print("blurred", result);
	foreach (int quality in new[] { 0, 1, 50, 90, 100 })
	{
		Console.WriteLine($"quality {quality}: target error {Module1.bcx(null, quality)}");
	}
}
