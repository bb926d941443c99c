/*
 * Drives the collaboration members of Module1 by laying out raw memory at fixed byte offsets,
 * casting it to the module's struct types and reading back fields, the engineCalls record or the
 * blocksInUse count. engineCalls is cleared just before each checked call sequence, and
 * blocksInUse is read first so that every heap check is relative. The List helper builds the
 * doubly linked lists that the purge test needs.
 */
using Xunit;

public unsafe class CollaborationTests
{
	[Fact]
	public void StunAddressMatchComparesAll128Bytes()
	{
		// The test expects beu to compare the 128 address bytes with the 128 bytes at stun offset
		// 400; both buffers start zeroed, so a change in byte 127 alone turns true into false.
		byte* stun = stackalloc byte[528];
		byte* address = stackalloc byte[128];
		stun[400] = address[0] = 2;
		Assert.True(Module1.beu((ice_stun*)stun, (sockaddr_storage*)address));
		address[127] = 1;
		Assert.False(Module1.beu((ice_stun*)stun, (sockaddr_storage*)address));
	}

	[Fact]
	public void ConnectionThreadHandsOnItsParametersAndFreesThem()
	{
		int before = Module1.blocksInUse;
		// The block holds an int address at offset 0 and a ushort port at offset 4, and bfj must
		// pass both to bfk, return 1 and free the block.
		byte* parameters = (byte*)Module1.malloc(8);
		*(int*)parameters = 1234;
		*(ushort*)(parameters + 4) = 3478;
		Module1.engineCalls.Clear();
		Assert.Equal(1U, Module1.bfj(parameters));
		Assert.Equal(new[] { "bfk 1234 3478" }, Module1.engineCalls);
		Assert.Equal(before, Module1.blocksInUse);
	}

	[Fact]
	public void CollaborationCallsGoToTheReader()
	{
		// Int 12 is byte offset 48, where bfc to bfg each find the 77 that they pass first.
		int* collaboration = stackalloc int[13];
		collaboration[12] = 77;
		Module1.engineCalls.Clear();
		Assert.True(Module1.bfc((collaboration*)collaboration, (HWND__*)5, 1, 2, 0.5f, 2f));
		Module1.bfd((collaboration*)collaboration, (HWND__*)5, 3);
		Module1.bfe((collaboration*)collaboration, (HWND__*)5, 4);
		Module1.bff((collaboration*)collaboration, 6, 7);
		Module1.bfg((collaboration*)collaboration, 8, 9);
		Assert.Equal(new[] { "bhu 77 5 1 2 0.5 2", "bgh 77 5 3", "bge 77 5 4", "bgf 77 6 7", "bgg 77 8 9" }, Module1.engineCalls);
	}

	[Fact]
	public void ReaderStoresItsSendersAndChannel()
	{
		byte* reader = stackalloc byte[5384];
		Module1.bgc((collaborationReader*)reader, (collabCallbackInterface*)11);
		Module1.bgd((collaborationReader*)reader, (collabCallbackInterface*)12);
		Module1.bgn((collaborationReader*)reader, 3478);
		Assert.Equal(new[] { 11, 12, 3478 }, new[] { *(int*)(reader + 5376), *(int*)(reader + 5380), *(int*)(reader + 804) });
	}

	[Fact]
	public void MarkingAnApplicationMarksOnlyItsFirstEntry()
	{
		byte* reader = stackalloc byte[772];
		int next = 0;
		byte*[] entries = new byte*[3];
		// Building from the last entry back links each next field at offset 228 to the following
		// entry and leaves entries[0] as the head; with ids 4, 5, 5, entries[1] is the first with
		// id 5.
		for (int index = 2; index >= 0; index--)
		{
			entries[index] = (byte*)Module1.malloc(232);
			entries[index][212] = (byte)(index == 0 ? 4 : 5);
			*(int*)(entries[index] + 228) = next;
			next = (int)entries[index];
		}
		*(int*)(reader + 768) = next;
		Module1.bgq((collaborationReader*)reader, 5);
		Assert.Equal(new[] { 0, 1, 0 }, new[] { *(int*)(entries[0] + 216), *(int*)(entries[1] + 216), *(int*)(entries[2] + 216) });
	}

	// Links blocks into a list with head and tail fields in the reader; returns the blocks.
	static byte*[] List(byte* reader, int head, int tail, int nextOffset, int previousOffset, int idOffset, byte[] ids)
	{
		byte*[] blocks = new byte*[ids.Length];
		for (int index = 0; index < ids.Length; index++)
		{
			blocks[index] = (byte*)Module1.malloc(96);
			blocks[index][idOffset] = ids[index];
			// malloc maps fresh anonymous pages, so the first block's previous link and the last
			// block's next link stay 0.
			if (index > 0)
			{
				*(int*)(blocks[index] + previousOffset) = (int)blocks[index - 1];
				*(int*)(blocks[index - 1] + nextOffset) = (int)blocks[index];
			}
		}
		*(int*)(reader + head) = (int)blocks[0];
		*(int*)(reader + tail) = (int)blocks[^1];
		return blocks;
	}

	[Fact]
	public void PurgingAnApplicationUnlinksAndFreesItsPackets()
	{
		int before = Module1.blocksInUse;
		// The blocks here are the reader, 5 packets, 3 queue entries and queue[0]'s own block, 10
		// in all; purging the three id 7 packets leaves before + 7.
		byte* reader = (byte*)Module1.malloc(5320);
		byte*[] packets = List(reader, 1000, 996, 84, 88, 67, new byte[] { 7, 3, 7, 3, 7 });
		*(int*)(packets[0] + 32) = *(int*)(packets[1] + 32) = *(int*)(packets[4] + 32) = 1;
		*(int*)(reader + 1008) = 3;
		*(int*)(reader + 1012) = 5;
		byte*[] queue = List(reader, 800, 796, 76, 72, 56, new byte[] { 7, 3, 7 });
		*(int*)queue[0] = (int)Module1.malloc(8);
		reader[5312] = 1;

		// With false the queue and byte 5312 are left alone. Offset 1012 falls from 5 to 2. Offset
		// 1008, which counts packets with 1 at offset 32 (packets 0, 1 and 4), falls from 3 to 1.
		Module1.bgx((collaborationReader*)reader, 7, false);
		Assert.Equal(new[] { (int)packets[1], (int)packets[3], 1, 2 }, new[] { *(int*)(reader + 1000), *(int*)(reader + 996), *(int*)(reader + 1008), *(int*)(reader + 1012) });
		Assert.Equal(new[] { 0, (int)packets[3], (int)packets[1], 0 }, new[] { *(int*)(packets[1] + 88), *(int*)(packets[1] + 84), *(int*)(packets[3] + 88), *(int*)(packets[3] + 84) });
		Assert.Equal(new[] { (int)queue[0], (int)queue[2], 1 }, new[] { *(int*)(reader + 800), *(int*)(reader + 796), (int)reader[5312] });
		Assert.Equal(before + 7, Module1.blocksInUse);

		// With true the queue is purged too: entries 0 and 2 go with queue[0]'s block, and
		// queue[1] is left as an unlinked head and tail.
		Module1.bgx((collaborationReader*)reader, 7, true);
		Assert.Equal(new[] { (int)queue[1], (int)queue[1], 0, 0, 0 }, new[] { *(int*)(reader + 800), *(int*)(reader + 796), *(int*)(queue[1] + 72), *(int*)(queue[1] + 76), (int)reader[5312] });
		Assert.Equal(before + 4, Module1.blocksInUse);

		Module1.bgx((collaborationReader*)reader, 3, true);
		Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new[] { *(int*)(reader + 1000), *(int*)(reader + 996), *(int*)(reader + 1012), *(int*)(reader + 800), *(int*)(reader + 796) });
		Module1.free(reader);
		Assert.Equal(before, Module1.blocksInUse);
	}

	[Fact]
	public void VisualEffectsAreWrittenBack()
	{
		// Ints 260 to 262 sit at byte offsets 1040 to 1048; action 73 must get 8 and a pointer to
		// offset 1032.
		int* reader = stackalloc int[263];
		reader[260] = 1;
		reader[261] = 21;
		reader[262] = 31;
		Module1.bgi(reader);
		Assert.Equal((8U, (nint)(reader + 258)), Module1.systemParameters[73]);
		Assert.Equal((1U, (nint)0), Module1.systemParameters[37]);
		Assert.Equal((0U, (nint)21), Module1.systemParameters[4161]);
		Assert.Equal((0U, (nint)31), Module1.systemParameters[4163]);
	}

	[Fact]
	public void WorkerThreadsRunTheReader()
	{
		Module1.engineCalls.Clear();
		Module1.bgk((void*)9);
		Module1.bhc((void*)9);
		Module1.bhf((void*)9);
		Module1.bhj((void*)9);
		// The 1 passed to bhm appears in no record.
		Module1.bhm((void*)9, 1);
		Assert.Equal(new[] { "bgl 9", "bhe 9", "bhg 9", "bhk 9", "bhn 9" }, Module1.engineCalls);
	}

	[Fact]
	public void RepeatedScreenBlocksMergeWhenTheirLow24BitsMatch()
	{
		// Two 2 x 2 blocks side by side on a 4 x 2 image; a row holds divwb + 1 = 3 blocks.
		uint* pixels = (uint*)Module1.malloc(32);
		uint* blocks = (uint*)Module1.malloc(3 * 56);
		int* node = stackalloc int[23];
		node[18] = 4;
		node[22] = (int)pixels;
		int blocksAddress = (int)blocks;
		// 0x11102030 differs from 0x00102030 only in the top byte, so the blocks merge. 0x00102031
		// differs in bit 0, so nothing changes. The 14-uint stride makes blocks[7] field 7 of
		// block 0 and blocks[20] field 6 of block 1.
		foreach ((uint pixel, uint merged) in new[] { (0x11102030U, 1U), (0x00102031U, 0U) })
		{
			for (int index = 0; index < 8; index++)
			{
				pixels[index] = index % 4 == 3 ? pixel : 0x00102030U;
			}
			for (uint index = 0; index < 2; index++)
			{
				uint* block = blocks + index * 14;
				block[0] = index * 2;
				block[4] = block[5] = 2;
				block[6] = 1;
				block[7] = 0;
			}
			Module1.bho(null, (bitmap_queue_*)node, (uint**)&blocksAddress, 2, 0);
			Assert.Equal(new[] { 1 - merged, merged }, new[] { blocks[20], blocks[7] });
		}
	}
}
