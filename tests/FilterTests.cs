/*
 * Runs baw, bax and bay through Run on small byte planes and compares whole outputs. Run pre-fills
 * result with 7, so any pixel that a filter leaves unwritten shows up.
 */
using Xunit;

// The stand-ins' heap count and records are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class FilterTests
{
	static byte[] Run(byte[] plane, uint width, uint height, int filter, uint size = 1)
	{
		byte[] result = new byte[plane.Length];
		byte[] temporary = new byte[plane.Length];
		System.Array.Fill(result, (byte)7);
		fixed (byte* src = plane, tmp = temporary, dst = result)
		{
			if (filter == 0)
			{
				Module1.baw(null, src, dst, width, height);
			}
			else if (filter == 1)
			{
				Module1.bax(null, src, dst, width, height);
			}
			else
			{
				Module1.bay(null, src, tmp, dst, width, height, size);
			}
		}
		return result;
	}

	[Fact]
	public void DilateTakesTheMaxOfThePixelAndItsNeighboursWithEdgesClamped()
	{
		// The corners beside the centre 9 stay 0, so only the four side neighbours count; pixel 0
		// keeps its own 5 because its neighbours are 0.
		Assert.Equal(new byte[] { 5, 9, 0, 9, 9, 9, 0, 9, 0 }, Run(new byte[] { 5, 0, 0, 0, 9, 0, 0, 0, 0 }, 3, 3, 0));
	}

	[Fact]
	public void ErodeTakesTheMin()
	{
		// The corners keep 9 and the last pixel keeps its own 4, the mirror of the dilate case.
		Assert.Equal(new byte[] { 9, 0, 9, 0, 0, 0, 9, 0, 4 }, Run(new byte[] { 9, 9, 9, 9, 0, 9, 9, 9, 4 }, 3, 3, 1));
	}

	[Fact]
	public void BlurAveragesTwoPassesOverAWindowOfTwiceSize()
	{
		// Each pass averages pixels i and i + 1 (size 1): 90 / 2 = 45, then 45 / 2 = 22.
		Assert.Equal(new byte[] { 22, 22, 0, 22, 22, 0, 0, 0, 0 }, Run(new byte[] { 0, 0, 0, 0, 90, 0, 0, 0, 0 }, 3, 3, 2));
		// A row 0 0 90 0 0 on a 5 x 3 plane gives 0 45 45 0 0, the second pass keeping it.
		byte[] wide = new byte[15];
		wide[2] = wide[7] = wide[12] = 90;
		Assert.Equal(new byte[] { 0, 45, 45, 0, 0 }, Run(wide, 5, 3, 2)[5..10]);
	}

	[Fact]
	public void BlurLeavesDstUntouchedForSizeZeroOrASmallPlane()
	{
		// Size 0, or size 2 on a 5 x 3 or a 3 x 5 plane, leaves every byte at 7.
		byte[] untouched = { 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7 };
		Assert.Equal(untouched[..9], Run(new byte[9], 3, 3, 2, 0));
		Assert.Equal(untouched, Run(new byte[15], 5, 3, 2, 2));
		Assert.Equal(untouched, Run(new byte[15], 3, 5, 2, 2));
	}
}
