/*
 * Checks three Module1 helpers on raw memory: GUID equality, GetObject's copy of a registered
 * description, and the allocation and reference-counted release of the text wrappers that bfs
 * makes and bft releases.
 */
using Xunit;

public unsafe class ComTests
{
	[Fact]
	public void GuidsAreEqualOnlyWhenAll16BytesAre()
	{
		System.Guid first = System.Guid.NewGuid();
		System.Guid same = first;
		byte[] bytes = first.ToByteArray();
		// Flipping one bit of the last byte is the smallest difference the comparison must catch.
		bytes[15] ^= 1;
		System.Guid other = new System.Guid(bytes);
		Assert.Equal(1, Module1.IsEqualGUID((_GUID*)&first, (_GUID*)&same));
		Assert.Equal(0, Module1.IsEqualGUID((_GUID*)&first, (_GUID*)&other));
	}

	[Fact]
	public void GdiObjectDescriptionIsCopiedUpToTheBufferSize()
	{
		Module1.gdiObjects[41] = new byte[] { 1, 2, 3, 4 };
		byte* buffer = stackalloc byte[4];
		// A null buffer asks for the full length, and a limit of 3 leaves buffer[3] at the zero
		// stackalloc gave it.
		Assert.Equal(4, Module1.GetObject((void*)41, 0, null));
		Assert.Equal(3, Module1.GetObject((void*)41, 3, buffer));
		Assert.Equal(new byte[] { 1, 2, 3, 0 }, new System.ReadOnlySpan<byte>(buffer, 4).ToArray());
		Assert.Equal(0, Module1.GetObject((void*)42, 4, buffer));
	}

	[Fact]
	public void BstrHoldsTheTextAndIsFreedWithItsLastReference()
	{
		int before = Module1.blocksInUse;
		int first, second;
		sbyte* narrow = stackalloc sbyte[] { (sbyte)'a', (sbyte)'b', 0 };
		Module1.bfs((_bstr_t*)&first, narrow);
		fixed (char* wide = "wide")
		{
			Module1.bfs((_bstr_t*)&second, wide);
		}
		Assert.Equal("ab", new string((char*)*(int*)first));
		Assert.Equal("wide", new string((char*)*(int*)second));
		Module1.bft((_bstr_t*)&second);
		Assert.Equal(0, second);
		// A copy shares the block and adds a reference.
		second = first;
		*(int*)(first + 8) = 2;
		Module1.bft((_bstr_t*)&first);
		Assert.Equal("ab", new string((char*)*(int*)second));
		// Each bfs made two blocks, the wrapper and its string, so first's pair remains until the
		// count at offset 8 runs out.
		Assert.Equal(before + 2, Module1.blocksInUse);
		Module1.bft((_bstr_t*)&second);
		Assert.Equal(before, Module1.blocksInUse);
	}
}
