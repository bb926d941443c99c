/*
 * Checks that Module1's release members give back every heap block they own, by building owned
 * blocks and chains with malloc and comparing blocksInUse before and after. Some tests also check
 * that the released fields are set to 0. Chain links each new block to the previous head, so the
 * last block made is the head and the first ends the chain with 0.
 */
using Xunit;

public unsafe class MemoryTests
{
	// A chain of blocks linked through the int at the given offset.
	static int Chain(int count, int offset)
	{
		int head = 0;
		for (int index = 0; index < count; index++)
		{
			byte* block = (byte*)Module1.malloc(32);
			*(int*)(block + offset) = head;
			head = (int)block;
		}
		return head;
	}

	[Fact]
	public void AlignedBlockIsTaggedAndFreedOnlyWithATagOfOneTo16()
	{
		int before = Module1.blocksInUse;
		byte* block = (byte*)Module1.bdd(100);
		Assert.Equal(0, (nint)block & 15);
		Assert.Equal(before + 1, Module1.blocksInUse);
		byte tag = block[-1];
		foreach (int shift in new[] { 0, 17 })
		{
			// Tags 89 and 72 lie outside 1 to 16, so bde must leave the block allocated; only the
			// restored tag frees it.
			block[-1] = (byte)(shift ^ 89);
			Module1.bde(block);
			Assert.Equal(before + 1, Module1.blocksInUse);
		}
		block[-1] = tag;
		Module1.bde(block);
		Assert.Equal(before, Module1.blocksInUse);
	}

	[Fact]
	public void QuantiserPoolsAreFreed()
	{
		int before = Module1.blocksInUse;
		int* map = stackalloc int[259];
		// Int 258 is byte offset 1032, where bbv expects the head of a chain linked through offset
		// 16; bci takes an int holding such a head.
		map[258] = Chain(3, 16);
		Module1.bbv(null, (nearest_map*)map);
		int hash = Chain(2, 16);
		Module1.bci(null, (acolorhash_table_*)&hash);
		Assert.Equal(before, Module1.blocksInUse);
	}

	[Fact]
	public void PngImagesFreeTheirBuffersAndChunksAndNullTheFields()
	{
		int before = Module1.blocksInUse;
		int* image = stackalloc int[283];
		image[23] = (int)Module1.malloc(64);
		image[24] = Chain(2, 0);
		*(int*)((nint)image[24] + 4) = (int)Module1.malloc(8);
		Module1.bct(null, (png24_image_*)image);
		Assert.Equal(before, Module1.blocksInUse);
		Assert.Equal(0, image[23] | image[24]);
		image[22] = (int)Module1.malloc(64);
		image[23] = (int)Module1.malloc(64);
		image[282] = Chain(2, 0);
		Module1.bcu(null, (png8_image_*)image);
		Assert.Equal(before, Module1.blocksInUse);
		Assert.Equal(0, image[22] | image[23] | image[282]);
	}

	[Fact]
	public void QuantiserReleasesItsOwnedObjectsAndSkipsAZeroField()
	{
		int before = Module1.blocksInUse;
		int* quantiser = stackalloc int[5];
		quantiser[3] = (int)Module1.malloc(16);
		quantiser[4] = (int)Module1.malloc(16);
		Module1.bcp((pngQuant*)quantiser);
		Assert.Equal(before, Module1.blocksInUse);
		quantiser[3] = (int)Module1.malloc(16);
		// A zero field must be skipped, not freed.
		quantiser[4] = 0;
		Module1.bcp((pngQuant*)quantiser);
		Assert.Equal(before, Module1.blocksInUse);
	}
}
