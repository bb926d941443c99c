/*
 * Raw-memory helpers: byte-plane blur, max and min filters, colour-box selection and error totals,
 * a colour distance, a vantage-point nearest search, a gamma table and aligned allocation, plus
 * release code for image buffers, chunk lists and ref-counted string blocks, and queue edits on a
 * reader object. Every structure is reached through fixed byte offsets on the pointers passed in,
 * with 32-bit ints used as addresses. Calls chain as follows: bay runs bav twice, bbl fills
 * missing box errors through bbk, which measures with bbt, as bcb and bbu do. bbv and bci free
 * pools through bbs, and the bfs constructors rely on bxn, while bft releases through bfu and bfv.
 * The reader methods guard their fields with the critical sections at +548 and +596.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// One pass of the box blur, written transposed: dst[i * height + j] is the sum of row j's
	/// pixels i - size + 1 to i + size, clamped to the row, divided by 2 * size.
	/// </summary>
	internal unsafe static void bav(pngQuant* b, byte* src, byte* dst, uint width, uint height, uint size)
	{
		// Each source row is read in order, so a second call on the output with width and height
		// swapped blurs the other axis.
		for (uint row = 0U; row < height; row++)
		{
			byte* line = (byte*)((int)(row * width) + (nint)src);
			// The running sum starts as the window before column 0 and each step drops its left
			// pixel and adds the next one on the right.
			uint sum = 0U;
			// Seeds the window with indices -size to size - 1 and clamps them, so the pixels
			// before column 0 repeat pixel 0; with size 2 the seed is p0 + p0 + p0 + p1.
			for (int index = -(int)size; index < (int)size; index++)
			{
				sum = sum + *(byte*)((nint)line + Math.Clamp(index, 0, (int)width - 1));
			}
			for (uint column = 0U; column < width; column++)
			{
				// Example with size 1: the seed is p0 + p0, and at column 0 the step drops
				// clamp(-1) = p0 and adds p1, giving (p0 + p1) / 2. Column c therefore covers c -
				// size + 1 to c + size.
				sum = sum - *(byte*)((nint)line + Math.Clamp((int)column - (int)size, 0, (int)width - 1));
				sum = sum + *(byte*)((nint)line + Math.Clamp((int)(column + size), 0, (int)width - 1));
				*(byte*)((nint)dst + (int)(column * height + row)) = (byte)(sum / (size * 2U));
			}
		}
	}

	/// <summary>
	/// Cross-shaped max filter: each output byte is the largest of the pixel and its left, right,
	/// upper and lower neighbours, with rows and columns clamped at the edges. dst keeps the same
	/// row-major layout as src and advances one byte per pixel.
	/// </summary>
	internal unsafe static void baw(pngQuant* b, byte* src, byte* dst, uint width, uint height)
	{
		if (0U < height)
		{
			// row runs one ahead of the current row index r = row - 1, so row itself is the index
			// of the row below.
			uint row = 1U;
			byte* currentRow = src;
			do
			{
				uint previousIndex;
				// Picks r - 1 clamped at 0: r 0 and r 1 both give row 0.
				if (row - 1U > 1U)
				{
					previousIndex = row - 2U;
				}
				else
				{
					previousIndex = 0U;
				}
				byte* previousRow = (byte*)((int)(previousIndex * width) + (nint)src);
				uint nextIndex;
				// Picks r + 1 clamped to the last row.
				if (height - 1U <= row)
				{
					nextIndex = height - 1U;
				}
				else
				{
					nextIndex = row;
				}
				byte* nextRow = (byte*)((int)(nextIndex * width) + (nint)src);
				// current and next both start at pixel 0, so the first step sees pixel 0 as its
				// own left neighbour.
				byte current = *currentRow;
				byte next = current;
				uint column = 0U;
				if (0U < width - 1U)
				{
					byte* above = previousRow;
					byte* ahead = (byte*)((nint)currentRow + 1);
					// The row below is reached as a fixed distance from the upper-row pointer, so
					// only one pointer advances.
					int belowOffset = (int)((nint)nextRow - (nint)previousRow);
					do
					{
						// Shifts the three-pixel window: previous, current and next become columns
						// c - 1, c and c + 1.
						byte previous = current;
						current = next;
						next = *(byte*)((nint)ahead + (int)column);
						byte horizontal = previous <= next ? next : previous;
						byte below = *(byte*)(belowOffset + (nint)above);
						byte up = *above;
						byte vertical = below <= up ? up : below;
						// The result is the largest of the five values.
						byte neighbours = horizontal <= vertical ? vertical : horizontal;
						*dst = current > neighbours ? current : neighbours;
						dst = (byte*)((nint)dst + 1);
						column = column + 1U;
						above = (byte*)((nint)above + 1);
					}
					while (column < width - 1U);
				}
				// After the loop current and next are the last two pixels, so for the last column
				// next stands in for its own right neighbour; a one-pixel row uses pixel 0
				// throughout.
				byte lastHorizontal = current <= next ? next : current;
				byte lastBelow = *(byte*)((int)(width - 1U) + (nint)nextRow);
				byte lastAbove = *(byte*)((int)(width - 1U) + (nint)previousRow);
				byte lastVertical = lastBelow <= lastAbove ? lastAbove : lastBelow;
				*dst = lastHorizontal <= lastVertical ? lastVertical : lastHorizontal;
				dst = (byte*)((nint)dst + 1);
				// src rows are width bytes apart with no padding.
				currentRow = (byte*)((int)width + (nint)currentRow);
				row = row + 1U;
			}
			while (row - 1U < height);
		}
	}

	/// <summary>
	/// Cross-shaped min filter: the same walk as baw, but each output byte is the smallest of the
	/// pixel and its four clamped neighbours.
	/// </summary>
	internal unsafe static void bax(pngQuant* b, byte* src, byte* dst, uint width, uint height)
	{
		if (0U < height)
		{
			uint row = 1U;
			byte* currentRow = src;
			do
			{
				uint previousIndex;
				if (row - 1U > 1U)
				{
					previousIndex = row - 2U;
				}
				else
				{
					previousIndex = 0U;
				}
				byte* previousRow = (byte*)((int)(previousIndex * width) + (nint)src);
				uint nextIndex;
				if (height - 1U <= row)
				{
					nextIndex = height - 1U;
				}
				else
				{
					nextIndex = row;
				}
				byte* nextRow = (byte*)((int)(nextIndex * width) + (nint)src);
				byte current = *currentRow;
				byte next = current;
				uint column = 0U;
				if (0U < width - 1U)
				{
					// Unlike baw, the row below is walked directly and the upper row is reached by
					// the offset.
					byte* below = nextRow;
					byte* ahead = (byte*)((nint)currentRow + 1);
					int aboveOffset = (int)((nint)previousRow - (nint)nextRow);
					do
					{
						byte previous = current;
						current = next;
						next = *(byte*)((nint)ahead + (int)column);
						byte horizontal = previous <= next ? previous : next;
						byte down = *below;
						byte up = *(byte*)(aboveOffset + (nint)below);
						byte vertical = down <= up ? down : up;
						// The result is the smallest of the five values.
						byte neighbours = horizontal <= vertical ? horizontal : vertical;
						*dst = current > neighbours ? neighbours : current;
						dst = (byte*)((nint)dst + 1);
						column = column + 1U;
						below = (byte*)((nint)below + 1);
					}
					while (column < width - 1U);
				}
				// For the last column the right neighbour is the pixel itself, as in baw.
				byte lastHorizontal = current <= next ? current : next;
				byte lastBelow = *(byte*)((int)(width - 1U) + (nint)nextRow);
				byte lastAbove = *(byte*)((int)(width - 1U) + (nint)previousRow);
				byte lastVertical = lastBelow <= lastAbove ? lastBelow : lastAbove;
				*dst = lastHorizontal <= lastVertical ? lastHorizontal : lastVertical;
				dst = (byte*)((nint)dst + 1);
				currentRow = (byte*)((int)width + (nint)currentRow);
				row = row + 1U;
			}
			while (row - 1U < height);
		}
	}

	/// <summary>
	/// Two-axis box blur of src into dst through tmp, which must hold width * height bytes.
	/// </summary>
	internal unsafe static void bay(pngQuant* b, byte* src, byte* tmp, byte* dst, uint width, uint height, uint size)
	{
		// When size is 0 or either side is under 2 * size + 1, nothing is written and dst keeps
		// its contents; the 0 check also prevents the division by zero in bav.
		if (size > 0U && width >= size * 2U + 1U && height >= size * 2U + 1U)
		{
			// The first pass writes tmp transposed; the second pass, with the sides swapped, blurs
			// the other axis and transposes back, so dst has src's orientation.
			Module1.bav(b, src, tmp, width, height, size);
			Module1.bav(b, tmp, dst, height, width, size);
		}
	}

	/// <summary>
	/// Chooses a pivot among 32-byte items by the int at +28, returning its index.
	/// </summary>
	internal unsafe static uint bbc(pngQuant* b, hist_item_* @base, uint len)
	{
		// Short ranges just take the middle, e.g. len 20 gives 10.
		if (len < 32U)
		{
			return len >> 1;
		}
		uint middle = len >> 1;
		uint last = len - 1U;
		// Offset 284 is 8 * 32 + 28, the weight of item 8, which is why the branches below return
		// 8.
		uint first = (uint)(*(int*)((nint)@base + 284));
		uint middleWeight = (uint)(*(int*)((nint)@base + (int)(middle * 32U) + 28));
		uint lastWeight = (uint)(*(int*)((nint)@base + (int)(last * 32U) + 28));
		uint result;
		// Returns the median of the weights of items 8, middle and last. Example: weights 5, 9 and
		// 7 take the first branch, fail 9 < 7 and pass 5 < 7, so last is chosen.
		if (first < middleWeight)
		{
			if (middleWeight < lastWeight)
			{
				result = middle;
			}
			else if (first >= lastWeight)
			{
				result = 8U;
			}
			else
			{
				result = last;
			}
		}
		else if (middleWeight > lastWeight)
		{
			result = middle;
		}
		else if (first >= lastWeight)
		{
			result = last;
		}
		else
		{
			result = 8U;
		}
		return result;
	}

	/// <summary>
	/// Comparator on the float at +4 that sorts larger values first; equal values, and any
	/// comparison involving NaN, give 0.
	/// </summary>
	internal unsafe static int bbf(void* ch1, void* ch2)
	{
		float first = *(float*)((nint)ch1 + 4);
		float second = *(float*)((nint)ch2 + 4);
		int result;
		if (first > second)
		{
			result = -1;
		}
		else if (first < second)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Returns the index of the 64-byte box with the highest split score, or -1 when none scores
	/// above zero.
	/// </summary>
	internal unsafe static int bbi(pngQuant* b, box_* bv, uint boxes, double max_mse)
	{
		int result = -1;
		double bestScore = 0.0;
		uint index = 0U;
		if (0U < boxes)
		{
			box_* box = bv;
			do
			{
				// Boxes whose count at +60 is below 2 are skipped.
				if ((uint)(*(int*)((nint)box + 60)) >= 2U)
				{
					float varianceG = *(float*)((nint)box + 24);
					float varianceB = *(float*)((nint)box + 28);
					float largest;
					if (varianceG > varianceB)
					{
						largest = varianceG;
					}
					else
					{
						largest = varianceB;
					}
					float varianceR = *(float*)((nint)box + 20);
					if (varianceR > largest)
					{
						largest = varianceR;
					}
					// The weight is the largest of the four floats at +16 to +28.
					double colorVariance = largest;
					float varianceA = *(float*)((nint)box + 16);
					double weight;
					if (varianceA > colorVariance)
					{
						weight = varianceA;
					}
					else
					{
						weight = colorVariance;
					}
					// Example: weight 0.02 times the double at +32 of 100 gives 2; with +48 at 0.5
					// and max_mse 0.25 it becomes 0.5 * 2 / 0.25 = 4.
					double score = *(double*)((nint)box + 32) * weight;
					double maxError = *(double*)((nint)box + 48);
					if (maxError > max_mse)
					{
						score = maxError * score / max_mse;
					}
					// The strict comparison keeps the earlier box on a tie.
					if (score > bestScore)
					{
						bestScore = score;
						result = (int)index;
					}
				}
				index = index + 1U;
				box = (box_*)((nint)box + 64);
			}
			while (index < boxes);
		}
		return result;
	}

	/// <summary>
	/// The box's error: over its colors histogram items from index ind, the colour difference to
	/// the box colour times the item's perceptual weight at +20.
	/// </summary>
	internal unsafe static double bbk(pngQuant* b, box_* box, int achv)
	{
		f_pixel average = *(f_pixel*)box;
		double error = 0.0;
		uint colors = (uint)(*(int*)((nint)box + 60));
		// achv is used as the address of the histogram item array; the box's first index at +56 is
		// scaled by the 32-byte item size.
		hist_item_* item = (hist_item_*)((int)((uint)(*(int*)((nint)box + 56)) * 32U) + (nint)achv);
		for (uint index = 0U; index < colors; index++)
		{
			error = error + (double)Module1.bbt(b, average, *(f_pixel*)item) * (double)(*(float*)((nint)item + 20));
			item = (hist_item_*)((nint)item + 32);
		}
		return error;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool bbl(pngQuant* b, double target_mse, box_* bv, uint boxes, histogram_* hist)
	{
		// The target is scaled by the double at +8 of the histogram.
		target_mse = *(double*)((nint)hist + 8) * target_mse;
		double totalError = 0.0;
		uint index = 0U;
		if (0U < boxes)
		{
			// Each box's error is cached at +40 of its 64-byte record; a negative value marks it
			// as not yet computed.
			double* error = (double*)((nint)bv + 40);
			while (true)
			{
				// The first pass adds only the known errors, so an exceeded target is detected
				// before any costly computation.
				double boxError = *error;
				if (boxError >= 0.0)
				{
					totalError = boxError + totalError;
				}
				if (totalError > target_mse)
				{
					return false;
				}
				index = index + 1U;
				if (index >= boxes)
				{
					break;
				}
				error = (double*)((nint)error + 64);
			}
		}
		// The second pass starts from the first pass's total and adds only the errors it computes,
		// so no box is counted twice.
		uint pending = 0U;
		if (pending < boxes)
		{
			double* error = (double*)((nint)bv + 40);
			while (true)
			{
				if (*error < 0.0)
				{
					// Results are written back into the box, so they stay cached even when this
					// call returns false.
					double boxError = Module1.bbk(b, (box_*)((nint)error - 40), *(int*)hist);
					*error = boxError;
					totalError = boxError + totalError;
				}
				// The check runs after every box, so the walk stops at the first box that pushes
				// the total over target.
				if (totalError > target_mse)
				{
					break;
				}
				pending = pending + 1U;
				if (pending >= boxes)
				{
					return true;
				}
				error = (double*)((nint)error + 64);
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Frees a pool: each block holds the next block's address at +16.
	/// </summary>
	internal unsafe static void bbs(pngQuant* b, int m)
	{
		// The walk ends at the first zero link.
		while (m != 0)
		{
			// The link is read before the block is freed, since the block is gone afterwards.
			int next = *(int*)((nint)m + 16);
			Module1.free(m);
			m = next;
		}
	}

	/// <summary>
	/// The squared colour difference. Colours are premultiplied, so each channel counts the larger
	/// of its difference blended on black and on white.
	/// </summary>
	internal unsafe static float bbt(pngQuant* b, f_pixel px, f_pixel py)
	{
		// alphas takes py minus px, the reverse order of the colour differences. Example: px r 0.5
		// a 1 and py r 0.3 a 0.8 give red 0.2 and alphas -0.2, so red counts max(0.04, 0) = 0.04.
		float alphas = py.a - px.a;
		float red = px.r - py.r;
		float green = px.g - py.g;
		float blue = px.b - py.b;
		return Math.Max(red * red, (red + alphas) * (red + alphas)) +
			Math.Max(green * green, (green + alphas) * (green + alphas)) +
			Math.Max(blue * blue, (blue + alphas) * (blue + alphas));
	}

	internal unsafe static float bbu(pngQuant* b, f_pixel px, f_pixel py)
	{
		return Module1.bbt(b, px, py);
	}

	/// <summary>
	/// Frees the pool whose head is stored at +1032.
	/// </summary>
	internal unsafe static void bbv(pngQuant* b, nearest_map* centroids)
	{
		Module1.bbs(b, *(int*)((nint)centroids + 1032));
	}

	/// <summary>
	/// Comparator that sorts ascending and never returns 0; equal values give -1.
	/// </summary>
	internal unsafe static int bbw(void* ap, void* bp)
	{
		float first = *(float*)ap;
		float second = *(float*)bp;
		int result;
		if (first > second)
		{
			result = 1;
		}
		else
		{
			result = -1;
		}
		return result;
	}

	/// <summary>
	/// Returns the position, not the item index, of the entry whose item has the largest float at
	/// +16; one or fewer entries give 0.
	/// </summary>
	internal unsafe static int bby(pngQuant* b, vp_sort_tmp* indexes, int num_indexes, colormap_item* items)
	{
		int result = 0;
		// Entries are 8 bytes with the item index at +4, and items are 24 bytes, so the first
		// entry reads +4 and the loop starts at +12.
		float best = *(float*)((nint)items + *(int*)((nint)indexes + 4) * 24 + 16);
		int index = 1;
		if (1 < num_indexes)
		{
			vp_sort_tmp* entry = (vp_sort_tmp*)((nint)indexes + 12);
			do
			{
				float value = *(float*)((nint)items + *(int*)entry * 24 + 16);
				// The strict comparison keeps the earliest maximum.
				if (value > best)
				{
					best = value;
					result = index;
				}
				index++;
				entry = (vp_sort_tmp*)((nint)entry + 8);
			}
			while (index < num_indexes);
		}
		return result;
	}

	/// <summary>
	/// Vantage-point tree search: each node holds a colour at +0, a radius at +16, an index at +20
	/// and near and far children at +24 and +28. best_candidate holds the best distance at +0, its
	/// index at +4 and an index to exclude at +8.
	/// </summary>
	internal unsafe static void bcb(pngQuant* b, vp_node* node, f_pixel* needle, vp_search_tmp* best_candidate)
	{
		while (true)
		{
			float squaredDistance = Module1.bbt(b, *(f_pixel*)node, *needle);
			float distance = (float)Math.Sqrt(squaredDistance);
			// A node whose index equals the excluded one is never recorded, so a colour is not
			// returned as its own nearest match.
			if (distance < *(float*)best_candidate &&
				*(int*)((nint)best_candidate + 8) != *(int*)((nint)node + 20))
			{
				*(float*)best_candidate = distance;
				*(int*)((nint)best_candidate + 4) = *(int*)((nint)node + 20);
			}

			float* radius = (float*)((nint)node + 16);
			// Inside the radius the near side is searched first; the far side is then visited only
			// when the current best could reach past the radius boundary.
			if (distance < *radius)
			{
				uint nearChild = (uint)(*(int*)((nint)node + 24));
				if (nearChild != 0U)
				{
					Module1.bcb(b, (vp_node*)nearChild, needle, best_candidate);
				}
				uint farChild = (uint)(*(int*)((nint)node + 28));
				// The best distance is reread after the recursive call, since that call may have
				// shrunk it and pruned more.
				if (farChild == 0U || !(distance >= (double)*radius - (double)*(float*)best_candidate))
				{
					break;
				}
				// The second child is handled by looping rather than by a further recursive call.
				node = (vp_node*)farChild;
			}
			else
			{
				// Outside the radius the order is reversed: far first, then near only while
				// distance <= radius + best.
				uint farChild = (uint)(*(int*)((nint)node + 28));
				if (farChild != 0U)
				{
					Module1.bcb(b, (vp_node*)farChild, needle, best_candidate);
				}
				uint nearChild = (uint)(*(int*)((nint)node + 24));
				if (nearChild == 0U || !(distance <= (double)*radius + (double)*(float*)best_candidate))
				{
					break;
				}
				node = (vp_node*)nearChild;
			}
		}
	}

	/// <summary>
	/// Frees the pool whose head is the first field of the table.
	/// </summary>
	internal unsafe static void bci(pngQuant* b, acolorhash_table_* acht)
	{
		Module1.bbs(b, *(int*)acht);
	}

	/// <summary>
	/// Fills 256 floats with (i / 255) raised to 0.5499 / gamma; gamma 0.5499 gives exponent 1, so
	/// entry i is i / 255, and entry 0 is 0 and entry 255 is 1 for any positive exponent.
	/// </summary>
	internal unsafe static void bcn(pngQuant* b, float* gamma_lut, double gamma)
	{
		int index = 0;
		double exponent = 0.5499 / gamma;
		do
		{
			*(float*)((nint)(4 * index) + (nint)gamma_lut) = (float)Math.Pow(index / 255.0, exponent);
			index = index + 1;
		}
		while (index < 256);
	}

	/// <summary>
	/// Frees the pointers at +16 and +12, skipping zero ones.
	/// </summary>
	internal unsafe static void bcp(pngQuant* b)
	{
		uint first = (uint)(*(int*)((nint)b + 16));
		if (first != 0U)
		{
			Module1.bcs(b, first);
		}
		uint second = (uint)(*(int*)((nint)b + 12));
		if (second != 0U)
		{
			Module1.bee(b, second);
		}
	}

	internal unsafe static void bcs(pngQuant* b, uint x)
	{
		Module1.free(x);
	}

	internal unsafe static void bct(pngQuant* b, png24_image_* image)
	{
		// Frees the buffer at +92 and zeroes it, then frees the chunk list at +96; each chunk
		// holds the next chunk at +0 and its data at +4.
		Module1.free(*(int*)((nint)image + 92));
		*(int*)((nint)image + 92) = 0;
		rwpng_chunk_* chunk = (rwpng_chunk_*)(*(int*)((nint)image + 96));
		if (chunk != null)
		{
			rwpng_chunk_* next;
			do
			{
				// The next link is read before the chunk is freed.
				next = (rwpng_chunk_*)(*(int*)chunk);
				uint data = (uint)(*(int*)((nint)chunk + 4));
				if (data != 0U)
				{
					Module1.free(data);
				}
				Module1.free(chunk);
				chunk = next;
			}
			while (next != null);
		}
		*(int*)((nint)image + 96) = 0;
	}

	/// <summary>
	/// Same release as bct for the other image layout: buffers at +92 and +88 and the chunk list at
	/// +1128, each zeroed so a later call finds nothing to free.
	/// </summary>
	internal unsafe static void bcu(pngQuant* b, png8_image_* image)
	{
		uint buffer = (uint)(*(int*)((nint)image + 92));
		if (buffer != 0U)
		{
			Module1.free(buffer);
		}
		*(int*)((nint)image + 92) = 0;
		buffer = (uint)(*(int*)((nint)image + 88));
		if (buffer != 0U)
		{
			Module1.free(buffer);
		}
		*(int*)((nint)image + 88) = 0;
		rwpng_chunk_* chunk = (rwpng_chunk_*)(*(int*)((nint)image + 1128));
		if (chunk != null)
		{
			rwpng_chunk_* next;
			do
			{
				next = (rwpng_chunk_*)(*(int*)chunk);
				uint data = (uint)(*(int*)((nint)chunk + 4));
				if (data != 0U)
				{
					Module1.free(data);
				}
				Module1.free(chunk);
				chunk = next;
			}
			while (next != null);
		}
		*(int*)((nint)image + 1128) = 0;
	}

	/// <summary>
	/// Maps a quality of 0 to 100 to an error target that shrinks as quality rises: 0 gives 1e20
	/// and 100 gives 0.
	/// </summary>
	internal unsafe static double bcx(pngQuant* b, int quality)
	{
		double result;
		if (quality == 0)
		{
			result = 1e+20;
		}
		else if (quality == 100)
		{
			result = 0.0;
		}
		else
		{
			double value = quality;
			// The extra term is positive only for qualities up to 15: 15 gives 0.016 / 15.001 -
			// 0.001, about 0.000067, and 16 gives slightly below zero, which clamps to 0.
			double extra = 0.016 / (value + 0.001) - 0.001;
			double offset;
			if (0.0 > extra)
			{
				offset = 0.0;
			}
			else
			{
				offset = extra;
			}
			// Example for quality 50: 260 to the power 1.2 is about 790, so 2.5 / 790 * 50.1 / 100
			// comes to about 0.0016.
			result = 2.5 / Math.Pow(value + 210.0, 1.2) * (100.1 - value) / 100.0 + offset;
		}
		return result;
	}

	/// <summary>
	/// Returns a 16-byte-aligned block, or null when malloc fails; it must be released with bde.
	/// </summary>
	internal unsafe static void* bdd(uint size)
	{
		byte* block = (byte*)Module1.malloc(size + 16U);
		if (block == null)
		{
			return null;
		}
		// The step is 1 to 16 bytes, a full 16 when malloc's result is already aligned, so there
		// is always a byte before the block to store it in.
		uint offset = (uint)(16 - ((nint)block & 15));
		block = (byte*)((int)offset + (nint)block);
		if (0 != ((nint)block & 15))
		{
			return null;
		}
		*(byte*)((nint)block - 1) = (byte)(offset ^ 89U);
		return block;
	}

	internal unsafe static void bde(void* inptr)
	{
		// Reverses the xor from bdd to recover the step back to malloc's address.
		uint offset = *(byte*)((nint)inptr - 1) ^ 89U;
		// Unsigned wraparound makes this accept only 1 to 16; any other stored value frees
		// nothing.
		if (offset - 1U <= 15U)
		{
			Module1.free((void*)((nint)inptr - (int)offset));
		}
	}

	/// <summary>
	/// Sets the float at +16 to sqrt(diff + 1) times the sum of the floats at +20 and +16; diff 3
	/// doubles that sum.
	/// </summary>
	internal unsafe static void bdn(hist_item_* item, float diff)
	{
		*(float*)((nint)item + 16) = (float)((float)Math.Sqrt(diff + 1f) *
			((double)(*(float*)((nint)item + 20)) + (double)(*(float*)((nint)item + 16))));
	}

	/// <summary>
	/// Comparator on the float at +16 that sorts larger values first; ties return 1, never 0.
	/// </summary>
	internal unsafe static int bdq(void* ch1, void* ch2)
	{
		float first = *(float*)((nint)ch1 + 16);
		float second = *(float*)((nint)ch2 + 16);
		int result;
		if (first > second)
		{
			result = -1;
		}
		else
		{
			result = 1;
		}
		return result;
	}

	internal unsafe static void bee(pngQuant* b, uint x)
	{
		Module1.free(x);
	}

	/// <summary>
	/// Integer power by repeated squaring. Example: 3 to the 5, exponent 101 in binary, multiplies
	/// 3 and then 81 to give 243; an exponent of 0 gives 1.
	/// </summary>
	internal static double bep(double _X, int _Y)
	{
		uint exponent;
		if (_Y >= 0)
		{
			exponent = (uint)_Y;
		}
		else
		{
			exponent = (uint)(-_Y);
		}
		double power = 1.0;
		while (true)
		{
			if ((exponent & 1U) != 0U)
			{
				power = power * _X;
			}
			exponent = exponent >> 1;
			// Stopping before the last squaring avoids one multiply whose result would never be
			// used.
			if (exponent == 0U)
			{
				break;
			}
			_X = _X * _X;
		}
		double result;
		// A negative exponent takes the reciprocal of the positive power.
		if (_Y < 0)
		{
			result = 1.0 / power;
		}
		else
		{
			result = power;
		}
		return result;
	}

	/// <summary>
	/// True when the 128 bytes at +400 match n byte for byte, padding included.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool beu(ice_stun* b, sockaddr_storage* n)
	{
		byte* stored = (byte*)((nint)b + 400);
		byte* other = (byte*)n;
		for (uint index = 0U; index < 128U; index++)
		{
			if (stored[index] != other[index])
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// These methods pass the pointer stored at +48 on to their callee with the remaining arguments
	/// unchanged.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool bfc(collaboration* b, HWND__* hwnd, int index, int type, float resize_x, float resize_y)
	{
		return bhu(*(int*)((nint)b + 48), hwnd, index, type, resize_x, resize_y);
	}

	internal unsafe static void bfd(collaboration* b, HWND__* hwnd, int desktop_ind)
	{
		bgh(*(int*)((nint)b + 48), hwnd, desktop_ind);
	}

	internal unsafe static void bfe(collaboration* b, HWND__* hwnd, int desktop_ind)
	{
		bge(*(int*)((nint)b + 48), hwnd, desktop_ind);
	}

	internal unsafe static void bff(collaboration* b, int id, int conf)
	{
		bgf(*(int*)((nint)b + 48), id, conf);
	}

	internal unsafe static void bfg(collaboration* b, int id, int conf)
	{
		bgg(*(int*)((nint)b + 48), id, conf);
	}

	/// <summary>
	/// Thread entry: the parameter block holds an int at +0 and a ushort at +4, and it is freed
	/// with CoTaskMemFree after use, so the starter must allocate it that way and give it up.
	/// </summary>
	internal unsafe static uint bfj(void* lpdwThreadParam)
	{
		bfk(*(int*)lpdwThreadParam, *(ushort*)((nint)lpdwThreadParam + 4));
		CoTaskMemFree(lpdwThreadParam);
		return 1U;
	}

	/// <summary>
	/// Returns 1 when all 16 bytes match and 0 at the first difference.
	/// </summary>
	internal unsafe static int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
	{
		byte* first = (byte*)rguid1;
		byte* second = (byte*)rguid2;
		for (uint index = 0U; index < 16U; index++)
		{
			if (first[index] != second[index])
			{
				return 0;
			}
		}
		return 1;
	}

	internal unsafe static int GetObject(void* h, int c, void* pv)
	{
		return GetObjectW(h, c, pv);
	}

	/// <summary>
	/// Builds a 12-byte block with the wide string at +0, a narrow copy at +4 left zero, and a
	/// reference count of 1 at +8.
	/// </summary>
	internal unsafe static _bstr_t* bfs(_bstr_t* b, sbyte* s)
	{
		_bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12U);
		bool constructed = false;
		_bstr_t.Data_t* result;
		try
		{
			if (data != null)
			{
				*(int*)((nint)data + 4) = 0;
				*(int*)((nint)data + 8) = 1;
				*(int*)data = (int)bxn(s);
			}
			result = data;
			// constructed is set only after every step succeeds, so an exception thrown by bxn
			// frees the block in finally.
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				delete(data);
			}
		}
		*(int*)b = (int)result;
		if (result == null)
		{
			_com_issue_error(-2147024882);
		}
		return b;
	}

	internal unsafe static _bstr_t* bfs(_bstr_t* b, char* s)
	{
		_bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12U);
		bool constructed = false;
		_bstr_t.Data_t* result;
		try
		{
			if (data != null)
			{
				*(int*)((nint)data + 4) = 0;
				*(int*)((nint)data + 8) = 1;
				char* text = SysAllocString(s);
				*(int*)data = (int)text;
				// A null source leaves the string null without error; only a failed copy of real
				// text raises.
				if (text == null && s != null)
				{
					_com_issue_error(-2147024882);
				}
			}
			result = data;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				delete(data);
			}
		}
		*(int*)b = (int)result;
		if (result == null)
		{
			_com_issue_error(-2147024882);
		}
		return b;
	}

	/// <summary>
	/// Releases b's reference, if any, and zeroes the slot so a second call does nothing.
	/// </summary>
	internal unsafe static void bft(_bstr_t* b)
	{
		uint data = (uint)(*(int*)b);
		if (data != 0U)
		{
			bfu(data);
			*(int*)b = 0;
		}
	}

	/// <summary>
	/// Drops a reference to Data_t and frees the strings and the block with the last one.
	/// </summary>
	internal unsafe static uint bfu(uint data)
	{
		// The atomic decrement lets copies on several threads release the same block; only the
		// thread that reaches 0 frees it.
		uint count = (uint)System.Threading.Interlocked.Decrement(ref *(int*)((nint)data + 8));
		if (count == 0U)
		{
			bfv((_bstr_t.Data_t*)data);
			delete((void*)data);
		}
		return count;
	}

	/// <summary>
	/// Frees the wide string with SysFreeString and the narrow copy with delete, zeroing each field
	/// so neither is freed twice.
	/// </summary>
	internal unsafe static void bfv(_bstr_t.Data_t* b)
	{
		uint text = (uint)(*(int*)b);
		if (text != 0U)
		{
			SysFreeString(text);
			*(int*)b = 0;
		}
		uint narrowText = (uint)(*(int*)((nint)b + 4));
		if (narrowText != 0U)
		{
			delete(narrowText);
			*(int*)((nint)b + 4) = 0;
		}
	}

	/// <summary>
	/// Stores the callback pointer as a 32-bit value at +5376; bgd uses +5380.
	/// </summary>
	internal unsafe static void bgc(collaborationReader* b, collabCallbackInterface* pSender)
	{
		*(int*)((nint)b + 5376) = (int)pSender;
	}

	internal unsafe static void bgd(collaborationReader* b, collabCallbackInterface* pConfSender)
	{
		*(int*)((nint)b + 5380) = (int)pConfSender;
	}

	internal unsafe static void bgi(void* lpdwThreadParam)
	{
		bgj((collaborationReader*)lpdwThreadParam);
	}

	/// <summary>
	/// Applies four system settings from values saved in the reader, passing the same flags on
	/// every call: the 8 bytes at +1032 as a structure, the int at +1040 as a value and the ints at
	/// +1044 and +1048 as pointers.
	/// </summary>
	internal unsafe static void bgj(collaborationReader* b)
	{
		SystemParametersInfoW(73U, 8U, (void*)((nint)b + 1032), 3U);
		SystemParametersInfoW(37U, (uint)(*(int*)((nint)b + 1040)), null, 3U);
		SystemParametersInfoW(4161U, 0U, (void*)(*(int*)((nint)b + 1044)), 3U);
		SystemParametersInfoW(4163U, 0U, (void*)(*(int*)((nint)b + 1048)), 3U);
	}

	internal unsafe static void bgk(void* lpdwThreadParam)
	{
		bgl((collaborationReader*)lpdwThreadParam);
	}

	/// <summary>
	/// The channel is written under the critical section at +548, the same lock bgq uses.
	/// </summary>
	internal unsafe static void bgn(collaborationReader* b, ushort channel)
	{
		_RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((nint)b + 548);
		EnterCriticalSection(section);
		*(int*)((nint)b + 804) = (int)channel;
		LeaveCriticalSection(section);
	}

	/// <summary>
	/// Walks the application list from +768 (next at +228) and sets the flag at +216 on the first
	/// entry whose id byte at +212 matches; later matches are left alone.
	/// </summary>
	internal unsafe static void bgq(collaborationReader* b, byte app_id)
	{
		_RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((nint)b + 548);
		EnterCriticalSection(section);
		applications_queue_* application = (applications_queue_*)(*(int*)((nint)b + 768));
		while (application != null)
		{
			if (*(byte*)((nint)application + 212) == app_id)
			{
				*(int*)((nint)application + 216) = 1;
				break;
			}
			application = (applications_queue_*)(*(int*)((nint)application + 228));
		}
		LeaveCriticalSection(section);
	}

	/// <summary>
	/// Removes every packet and, when send_q is set, every send-queue item that belongs to app_id,
	/// all while holding the critical section at +596.
	/// </summary>
	internal unsafe static void bgx(collaborationReader* b, byte app_id, [MarshalAs(UnmanagedType.U1)] bool send_q)
	{
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)b + 596));
		inno_old_pkt_* packet = (inno_old_pkt_*)(*(int*)((nint)b + 1000));
		if (packet != null)
		{
			inno_old_pkt_* nextPacket;
			do
			{
				// The next link is read before any unlinking or freeing, so the walk can continue
				// after the packet is gone.
				nextPacket = (inno_old_pkt_*)(*(int*)((nint)packet + 84));
				if (*(byte*)((nint)packet + 67) == app_id)
				{
					inno_old_pkt_* previousPacket = (inno_old_pkt_*)(*(int*)((nint)packet + 88));
					// The counter at +1008 counts only packets whose field at +32 is nonzero; the
					// one at +1012 drops for every packet removed.
					if (*(int*)((nint)packet + 32) != 0)
					{
						*(int*)((nint)b + 1008) = *(int*)((nint)b + 1008) - 1;
					}
					// Removing the head moves the head to the next packet; an emptied list also
					// clears the tail at +996.
					if ((nint)packet == (nint)(uint)(*(int*)((nint)b + 1000)))
					{
						*(int*)((nint)b + 1000) = (int)nextPacket;
						if (nextPacket != null)
						{
							*(int*)((nint)nextPacket + 88) = 0;
						}
						else
						{
							*(int*)((nint)b + 996) = 0;
						}
					}
					else
					{
						// A middle packet is spliced out: for A, B, C, removing B sets C's prev to
						// A and A's next to C.
						if (nextPacket != null)
						{
							*(int*)((nint)nextPacket + 88) = (int)previousPacket;
						}
						if (previousPacket != null)
						{
							*(int*)((nint)previousPacket + 84) = (int)nextPacket;
						}
					}
					// Removing the tail moves the tail back to the previous packet and clears that
					// packet's next link.
					if ((nint)packet == (nint)(uint)(*(int*)((nint)b + 996)))
					{
						*(int*)((nint)b + 996) = (int)previousPacket;
						if (previousPacket != null)
						{
							*(int*)((nint)previousPacket + 84) = 0;
						}
					}
					CoTaskMemFree(packet);
					*(int*)((nint)b + 1012) = *(int*)((nint)b + 1012) - 1;
				}
				packet = nextPacket;
			}
			while (nextPacket != null);
		}
		if (send_q)
		{
			// The send queue uses the same unlinking with head +800, tail +796, next +76, prev +72
			// and id byte +56; each item's data at +0 is freed before the item.
			send_queue_* item = (send_queue_*)(*(int*)((nint)b + 800));
			if (item != null)
			{
				send_queue_* nextItem;
				do
				{
					nextItem = (send_queue_*)(*(int*)((nint)item + 76));
					if (*(byte*)((nint)item + 56) == app_id)
					{
						send_queue_* previousItem = (send_queue_*)(*(int*)((nint)item + 72));
						if ((nint)item == (nint)(uint)(*(int*)((nint)b + 800)))
						{
							*(int*)((nint)b + 800) = (int)nextItem;
							if (nextItem != null)
							{
								*(int*)((nint)nextItem + 72) = 0;
							}
							else
							{
								*(int*)((nint)b + 796) = 0;
							}
						}
						else
						{
							if (nextItem != null)
							{
								*(int*)((nint)nextItem + 72) = (int)previousItem;
							}
							if (previousItem != null)
							{
								*(int*)((nint)previousItem + 76) = (int)nextItem;
							}
						}
						if ((nint)item == (nint)(uint)(*(int*)((nint)b + 796)))
						{
							*(int*)((nint)b + 796) = (int)previousItem;
							if (previousItem != null)
							{
								*(int*)((nint)previousItem + 76) = 0;
							}
						}
						uint data = (uint)(*(int*)item);
						if (data != 0U)
						{
							CoTaskMemFree(data);
						}
						CoTaskMemFree(item);
					}
					item = nextItem;
				}
				while (nextItem != null);
			}
			*(sbyte*)((nint)b + 5312) = 0;
		}
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)b + 596));
	}

	internal unsafe static void bhc(void* lpdwThreadParam)
	{
		bhe((collaborationReader*)lpdwThreadParam);
	}

	internal unsafe static void bhf(void* lpdwThreadParam)
	{
		bhg((collaborationReader*)lpdwThreadParam);
	}

	internal unsafe static void bhj(void* lpdwThreadParam)
	{
		bhk((collaborationReader*)lpdwThreadParam);
	}

	/// <summary>
	/// Timer callback; the fired flag is not used.
	/// </summary>
	internal unsafe static void bhm(void* lpParam, byte TimerOrWaitFired)
	{
		bhn((collaborationReader*)lpParam);
	}

	/// <summary>
	/// Merges identical, horizontally adjacent blocks in a grid of 14-uint records laid out divwb +
	/// 1 per row over divhb + 1 rows. Each record holds x at [0], y at [1], width at [4], height at
	/// [5], an active flag at [6] and a merge count at [7].
	/// </summary>
	internal unsafe static void bho(collaborationReader* b, bitmap_queue_* pNode, uint** pBlocks, int divwb, int divhb)
	{
		uint* blocks = (uint*)(*(int*)pBlocks);
		int row = 0;
		if (0 < divhb + 1)
		{
			do
			{
				int column = 0;
				if (0 < divwb)
				{
					int rowStart = (divwb + 1) * row;
					do
					{
						// Only the first divwb records of each row are scanned.
						uint* current = blocks + (rowStart + column) * 14;
						if ((int)current[6] == 1)
						{
							int other = column + 1;
							if (other < divwb)
							{
								uint* candidate = blocks + (rowStart + other) * 14;
								do
								{
									// A candidate qualifies only if it is active, on the same
									// line, the same size and starts exactly where the current
									// block ends.
									if ((int)candidate[6] == 1 &&
										current[1] == candidate[1] &&
										current[5] == candidate[5] &&
										current[0] + current[4] == candidate[0] &&
										current[4] == candidate[4])
									{
										int stride = *(int*)((nint)pNode + 72);
										int pixels = *(int*)((nint)pNode + 88);
										// Pixel addresses come from the buffer at +88 and the
										// stride in pixels at +72, at 4 bytes per pixel.
										uint* source = (uint*)((stride * (int)current[1] + (int)current[0]) * 4 + pixels);
										uint* target = (uint*)(((int)candidate[1] * stride + (int)candidate[0]) * 4 + pixels);
										uint blockWidth = current[4];
										uint blockHeight = current[5];
										bool same = true;
										uint line = 0U;
										if (0U < blockHeight)
										{
											int distance = (int)((nint)target - (nint)source);
											uint* sourceLine = source;
											do
											{
												if (!same)
												{
													break;
												}
												uint* pixel = sourceLine;
												uint pixelIndex = 0U;
												if (0U < blockWidth)
												{
													while (same)
													{
														// Only the low 24 bits are compared, so 0xFF102030
														// and 0x00102030 count as equal.
														same = ((*(int*)(distance + (nint)pixel) ^ *(int*)pixel) & 16777215) == 0;
														pixel = (uint*)((nint)pixel + 4);
														pixelIndex = pixelIndex + 1U;
														if (pixelIndex >= blockWidth)
														{
															break;
														}
													}
												}
												line = line + 1U;
												sourceLine = (uint*)((nint)sourceLine + stride * 4);
											}
											while (line < blockHeight);
											if (!same)
											{
												// The first differing candidate ends the scan;
												// blocks with no height or width always compare
												// equal.
												break;
											}
										}
										// The matched candidate is switched off and counted into
										// the current block, which stays active and keeps trying
										// later candidates.
										candidate[6] = 0U;
										current[7] = current[7] + 1U;
									}
									other = other + 1;
									candidate = candidate + 14;
								}
								while (other < divwb);
							}
							// Resumes the row at the candidate that broke the scan, or ends the
							// row when every candidate was examined.
							column = other - 1;
						}
						column = column + 1;
					}
					while (column < divwb);
				}
				row = row + 1;
			}
			while (row < divhb + 1);
		}
	}

	internal unsafe static char* bxn(sbyte* s)
	{
		// A null input gives null without raising an error.
		if (s == null)
		{
			return null;
		}
		char* text;
		fixed (char* wide = new string(s))
		{
			// SysAllocString copies the text into a new string owned by the caller; a null copy
			// raises the COM error.
			text = SysAllocString(wide);
		}
		if (text == null)
		{
			_com_issue_error(-2147024882);
		}
		return text;
	}
}
