/// <summary>
/// One GCHandle, held as a 64-bit value; zero when empty.
/// </summary>
internal struct GCHandleSlot
{
	internal long m_handle;
}

/// <summary>
/// An IStream over a .NET Stream. The IStream comes first, so a pointer to this is one to it.
/// </summary>
internal unsafe struct IStreamOnDotNETStream
{
	internal IStream m_stream;
	internal GCHandleSlot m_streamHandle;
}

/// <summary>
/// The verdict of one scan: the detection, or null when nothing was found.
/// </summary>
internal unsafe struct CDetectionInfo
{
	internal IMidalinKrnlDetection* m_pDetection;
}

internal unsafe struct VectorPointers
{
	internal char* m_first;
	internal char* m_last;
	internal char* m_end;
}

/// <summary>
/// Owns the resource manager that it loaded until Module1.DestroyResManagerLoader.
/// </summary>
internal unsafe struct CMidalinResManagerLoader
{
	internal void* m_pResManager;
}
