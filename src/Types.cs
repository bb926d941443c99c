// The module's types. Each is reached only through raw offsets, so each is empty but two.
internal struct pngQuant { }
/// <summary>
/// Like the other empty structs, it serves only as a pointer type: callers cast raw buffers to it
/// and reach fields by byte offset.
/// </summary>
internal struct hist_item_ { }
internal struct box_ { }
internal struct histogram_ { }

/// <summary>
/// Four floats in sequential layout make each value 16 bytes, with a at offset 0 and b at offset
/// 12.
/// </summary>
internal struct f_pixel
{
	internal float a;
	internal float r;
	internal float g;
	internal float b;
}

internal struct nearest_map { }
internal struct vp_sort_tmp { }
internal struct colormap_item { }
internal struct vp_node { }
internal struct vp_search_tmp { }
internal struct acolorhash_table_ { }
internal struct png24_image_ { }
internal struct png8_image_ { }
internal struct rwpng_chunk_ { }
internal struct ice_stun { }
internal struct sockaddr_storage { }
internal struct collaboration { }
internal struct HWND__ { }
internal struct _GUID { }

/// <summary>
/// The tests use it as an int holding a block address, and that block keeps the text pointer at
/// offset 0.
/// </summary>
internal struct _bstr_t
{
	internal struct Data_t { }
}

internal struct collaborationReader { }
internal struct collabCallbackInterface { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct applications_queue_ { }
internal struct inno_old_pkt_ { }
internal struct send_queue_ { }
internal struct bitmap_queue_ { }
