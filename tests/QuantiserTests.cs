/*
 * Tests the quantiser's helpers by building their inputs as raw memory: blocks from
 * Module1.malloc, whose addresses fit the int pointer fields, or stackalloc buffers. Fields are
 * written at fixed byte offsets, and results are checked as return values or as fields the helper
 * writes back. Tests that use malloc free their blocks at the end.
 */
using Xunit;

public unsafe class QuantiserTests
{
	static f_pixel Pixel(float a, float r, float g, float b) => new f_pixel { a = a, r = r, g = g, b = b };

	// A 64-byte box: colour, variance a r g b, sum, total error, max error, ind, colors.
	static void Box(byte* box, float[] variance, double sum, double totalError, double maxError, uint ind, uint colors)
	{
		// Only the variances and the fields after them are written; the colour in bytes 0 to 15 is
		// left to the caller.
		for (int channel = 0; channel < 4; channel++)
		{
			*(float*)(box + 16 + channel * 4) = variance[channel];
		}
		*(double*)(box + 32) = sum;
		*(double*)(box + 40) = totalError;
		*(double*)(box + 48) = maxError;
		*(uint*)(box + 56) = ind;
		*(uint*)(box + 60) = colors;
	}

	[Fact]
	public void PivotIsTheMiddleUnder32ItemsElseTheMedianWeightOfItems8MiddleAndLast()
	{
		byte* items = (byte*)Module1.malloc(40 * 32);
		// With 31 items the answer is 15, the middle index, and no weights have been written yet.
		Assert.Equal(15U, Module1.bbc(null, (hist_item_*)items, 31));
		// For 40 items these are 40 / 5, 40 / 2 and the last index; each item is 32 bytes with its
		// weight at byte 28.
		uint[] positions = { 8, 20, 39 };
		int[][] orders = { new[] { 1, 2, 3 }, new[] { 1, 3, 2 }, new[] { 2, 1, 3 }, new[] { 2, 3, 1 }, new[] { 3, 1, 2 }, new[] { 3, 2, 1 } };
		foreach (int[] weights in orders)
		{
			for (int index = 0; index < 3; index++)
			{
				*(uint*)(items + positions[index] * 32 + 28) = (uint)weights[index];
			}
			// For weights {3, 1, 2} the 2 sits at index 2, so position 39 is expected.
			Assert.Equal(positions[System.Array.IndexOf(weights, 2)], Module1.bbc(null, (hist_item_*)items, 40));
		}
		Module1.free(items);
	}

	[Fact]
	public void ComparatorsSortVarianceAndPopularityDescendingAndDistanceAscending()
	{
		// One array serves all three comparators, so each must read a different float within an
		// item. On equal items bbf gives 0, bbw gives -1 and bdq gives 1.
		float* values = stackalloc float[] { 0f, 1f, 0f, 2f, 3f, 0f, 0f, 0f, 4f };
		Assert.Equal(1, Module1.bbf(values, values + 2));
		Assert.Equal(-1, Module1.bbf(values + 2, values));
		Assert.Equal(0, Module1.bbf(values, values));
		Assert.Equal(-1, Module1.bbw(values + 1, values + 3));
		Assert.Equal(1, Module1.bbw(values + 3, values + 1));
		Assert.Equal(-1, Module1.bbw(values + 1, values + 1));
		Assert.Equal(1, Module1.bdq(values, values + 4));
		Assert.Equal(-1, Module1.bdq(values + 4, values));
		Assert.Equal(1, Module1.bdq(values, values));
	}

	[Fact]
	public void BoxToSplitSkipsSingleColoursAndScalesBoxesOverMaxMse()
	{
		byte* boxes = (byte*)Module1.malloc(3 * 64);
		Box(boxes, new[] { 0f, 9f, 9f, 9f }, 99, 0, 0, 0, 1);
		Box(boxes + 64, new[] { 0f, 1f, 0f, 0f }, 10, 0, 0, 0, 2);
		Box(boxes + 128, new[] { 0f, 0f, 0f, 2f }, 10, 0, 0, 0, 3);
		// Box 0 has one colour, so its large variances are skipped. Box 2 scores 20 against box
		// 1's 10.
		Assert.Equal(2, Module1.bbi(null, (box_*)boxes, 3, 1.0));
		// Three times max_mse triples box 1's score to 30, over box 2's 20.
		*(double*)(boxes + 64 + 48) = 3.0;
		Assert.Equal(1, Module1.bbi(null, (box_*)boxes, 3, 1.0));
		// The alpha variance counts when it is the largest.
		*(float*)(boxes + 128 + 16) = 4f;
		Assert.Equal(2, Module1.bbi(null, (box_*)boxes, 3, 1.0));
		// With one box, only the single-colour box is left, so there is nothing to split.
		Assert.Equal(-1, Module1.bbi(null, (box_*)boxes, 1, 1.0));
		Module1.free(boxes);
	}

	[Fact]
	public void PaletteIsGoodEnoughOnceTheMissingBoxErrorsAreComputedAndCached()
	{
		byte* boxes = (byte*)Module1.malloc(2 * 64);
		byte* items = (byte*)Module1.malloc(2 * 32);
		// The first double's low four bytes hold the items pointer, and the second double holds
		// the total weight.
		double* histogram = stackalloc double[2];
		*(int*)histogram = (int)items;
		histogram[1] = 2.0;
		// Box 1 holds item 1 only: colour difference 0.25 on blue, times weight 2.
		*(f_pixel*)(boxes + 64) = Pixel(1f, 0.5f, 0.5f, 0.5f);
		*(f_pixel*)(items + 32) = Pixel(1f, 0.5f, 0.5f, 0f);
		*(float*)(items + 32 + 20) = 2f;
		*(f_pixel*)items = Pixel(1f, 0f, 0f, 0f);
		Box(boxes, new float[4], 0, 9.0, 0, 0, 1);
		// An error of -1 marks box 1's error as not yet computed.
		Box(boxes + 64, new float[4], 0, -1.0, 0, 1, 1);
		// An error of 9 already fails, and the check stops before box 1's error is computed, which
		// is why it is still -1.
		Assert.False(Module1.bbl(null, 4.0, (box_*)boxes, 2, (histogram_*)histogram));
		Assert.Equal(-1.0, *(double*)(boxes + 64 + 40));
		*(double*)(boxes + 40) = 7.0;
		// The asserts fit a limit of 4.0 times the total weight 2.0, which is 8. So 7 + 0.5
		// passes, and 7.6 + 0.5 fails.
		Assert.True(Module1.bbl(null, 4.0, (box_*)boxes, 2, (histogram_*)histogram));
		Assert.Equal(0.5, *(double*)(boxes + 64 + 40));
		*(double*)(boxes + 40) = 7.6;
		Assert.False(Module1.bbl(null, 4.0, (box_*)boxes, 2, (histogram_*)histogram));
		Module1.free(boxes);
		Module1.free(items);
	}

	[Fact]
	public void ColourDifferenceTakesTheLargerOfBlackAndWhiteBlends()
	{
		// Red differs by 1 on black, blue by 1 on white, and green by 0.5 on both.
		Assert.Equal(2.25f, Module1.bbu(null, Pixel(1f, 1f, 0.5f, 0f), Pixel(0f, 0f, 0f, 0f)));
	}

	[Fact]
	public void HistogramWeightIsScaledByTheRootOfOnePlusDiff()
	{
		float* item = stackalloc float[8];
		item[4] = 1f;
		item[5] = 2f;
		Module1.bdn((hist_item_*)item, 3f);
		// The item is a 32-byte hist_item_; floats 4 and 5 are bytes 16 and 20.
		Assert.Equal(6f, item[4]);
	}

	[Fact]
	public void QualityMapsToAFallingTargetError()
	{
		Assert.Equal(1e20, Module1.bcx(null, 0));
		Assert.Equal(0.0, Module1.bcx(null, 100));
		// Each InRange asks that the lower quality's target lie between the higher quality's
		// target and 1.0.
		Assert.InRange(Module1.bcx(null, 1), Module1.bcx(null, 50), 1.0);
		Assert.InRange(Module1.bcx(null, 50), Module1.bcx(null, 99), 1.0);
	}

	[Fact]
	public void GammaTableRaisesEachLevelToTheGivenPower()
	{
		float* table = stackalloc float[256];
		Module1.bcn(null, table, 0.5499);
		Assert.Equal(0f, table[0]);
		Assert.Equal(0.2f, table[51], 5);
		Assert.Equal(1f, table[255]);
		Module1.bcn(null, table, 0.5499 / 2);
		// Halving the argument squares each level, so 0.2 becomes 0.04.
		Assert.Equal(0.04f, table[51], 5);
	}

	[Fact]
	public void WholePowerTakesTheReciprocalOfNegativeExponents()
	{
		Assert.Equal(81.0, Module1.bep(3.0, 4));
		Assert.Equal(0.125, Module1.bep(2.0, -3));
		Assert.Equal(1.0, Module1.bep(5.0, 0));
	}

	[Fact]
	public void VantagePointIsTheMostPopularEntryOfTheList()
	{
		float* items = stackalloc float[18];
		items[4] = 1f;
		items[10] = 5f;
		items[16] = 3f;
		// The pairs name items 0, 2 and 1, with popularities 1, 3 and 5. The answer is the
		// position in this list, not the item index.
		int* indexes = stackalloc int[] { 0, 0, 0, 2, 0, 1, 0, 0 };
		Assert.Equal(2, Module1.bby(null, (vp_sort_tmp*)indexes, 3, (colormap_item*)items));
		Assert.Equal(1, Module1.bby(null, (vp_sort_tmp*)indexes, 2, (colormap_item*)items));
	}

	[Fact]
	public void NearestColourSearchesTheTreeAndNeverAnswersTheExcludedIndex()
	{
		// A root with red 0 and radius 0.5, its near child red 0.2 and far child red 1.
		byte* nodes = (byte*)Module1.malloc(3 * 32);
		float[] reds = { 0f, 0.2f, 1f };
		for (int index = 0; index < 3; index++)
		{
			*(f_pixel*)(nodes + index * 32) = Pixel(1f, reds[index], 0f, 0f);
			*(int*)(nodes + index * 32 + 20) = index;
		}
		*(float*)(nodes + 16) = 0.5f;
		*(int*)(nodes + 24) = (int)(nodes + 32);
		*(int*)(nodes + 28) = (int)(nodes + 64);
		f_pixel needle = Pixel(1f, 0.9f, 0f, 0f);
		// The three ints hold the best distance, the best index and the excluded index.
		int* best = stackalloc int[3];
		// With index 2 excluded, red 0.2 at distance 0.7 beats the root at 0.9. The unset child
		// links of the leaves are zero because mapped blocks start zeroed.
		foreach ((int excluded, int nearest) in new[] { (-1, 2), (2, 1), (0, 2) })
		{
			*(float*)best = float.MaxValue;
			best[2] = excluded;
			Module1.bcb(null, (vp_node*)nodes, &needle, (vp_search_tmp*)best);
			Assert.Equal(nearest, best[1]);
		}
		Module1.free(nodes);
	}
}
