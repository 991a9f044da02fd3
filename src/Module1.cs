/*
 * Connects managed code to a native core through unmanaged memory, and classifies the parts of a
 * MIME message. Native structs come from Marshal.AllocHGlobal, and delete releases them.
 * CreateIStreamOnDotNETStream pins a .NET Stream in a GCHandle, which ReadStream later looks up.
 * FreeGCHandle must release that handle before delete frees the struct. The MIME helpers build on
 * FindMimeParameter to find a part's children, file name and kind. GetCorrespondingCharset maps a
 * numeric code to a charset name that StringToBytes can encode into.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Exchange.Data.Mime;

internal static class Module1
{
	/// <summary>
	/// Makes the code pages that GetCorrespondingCharset names known to StringToBytes.
	/// </summary>
	static Module1() {
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	/// <summary>
	/// Negative when the core library could not be initialized.
	/// </summary>
	internal static int MidalinInitializeSysBas() {
		return MidalinCore.MidalinInitializeSysBas();
	}

	internal static void MidalinDestroySysBas() {
		MidalinCore.MidalinDestroySysBas();
	}

	/// <summary>
	/// Frees a native object, whether the core or this module allocated it.
	/// </summary>
	internal static unsafe void delete(void* p) {
		Marshal.FreeHGlobal((IntPtr)p);
	}

	/// <summary>
	/// The loader takes ownership of the resource manager, which may be null when the core is not
	/// initialized.
	/// </summary>
	internal static unsafe CMidalinResManagerLoader* CreateResManagerLoader(void* pResManager) {
		// AllocHGlobal throws on failure rather than returning zero, so the loader returned here
		// is never null.
		CMidalinResManagerLoader* loader = (CMidalinResManagerLoader*)Marshal.AllocHGlobal(sizeof(CMidalinResManagerLoader));
		loader->m_pResManager = pResManager;
		return loader;
	}

	/// <summary>
	/// Releases what the loader loaded; the loader itself is freed with delete.
	/// </summary>
	internal static unsafe void DestroyResManagerLoader(CMidalinResManagerLoader* loader) {
		if (loader->m_pResManager != null) {
			delete(loader->m_pResManager);
			// Clearing the pointer makes a second call a no-op instead of freeing the same block
			// twice.
			loader->m_pResManager = null;
		}
	}

	internal static int MidalinBasLogCheckErrorCodeParam(int value) {
		return value;
	}

	internal static unsafe void SwapVectorPointers(VectorPointers* vector, char** myFirst, char** myLast, char** myEnd, char** thatFirst, char** thatLast, char** thatEnd, VectorPointers* other) {
		// Swaps the pointer triple in place, one pair at a time; each temporary keeps the first
		// side's value until the second side has been written.
		char* first = *myFirst;
		*myFirst = *thatFirst;
		*thatFirst = first;
		char* last = *myLast;
		*myLast = *thatLast;
		*thatLast = last;
		char* end = *myEnd;
		*myEnd = *thatEnd;
		*thatEnd = end;
	}

	internal static bool GetChildMimeParts(MimePart mimePart, IList<MimePart> childMimeParts) {
		// The list is cleared even for a non-multipart part, so the caller gets an empty list and
		// true in that case.
		childMimeParts.Clear();
		if (!mimePart.IsMultipart) {
			return true;
		}
		MimeNode mimeNode = mimePart.FirstChild;
		if (mimeNode != null) {
			do {
				// The type test is exact, so nodes of a type derived from MimePart are skipped.
				if (mimeNode.GetType() == typeof(MimePart))
					childMimeParts.Add((MimePart)mimeNode);
				mimeNode = mimeNode.NextSibling;
			} while (mimeNode != null);
		}
		return true;
	}

	/// <summary>
	/// The parameter name is matched without regard to case, and the first match is returned. The
	/// loop leaves mimeNode null when nothing matches, so the cast yields null.
	/// </summary>
	internal static MimeParameter FindMimeParameter(Header mimeHeader, string parameterName) {
		MimeNode mimeNode = mimeHeader.FirstChild;
		if (mimeNode != null) {
			do {
				// Only nodes whose runtime type is exactly MimeParameter are compared; any other
				// child of the header is passed over.
				if (mimeNode.GetType() == typeof(MimeParameter)) {
					if (string.Compare(((MimeParameter)mimeNode).Name, parameterName, true) == 0) {
						break;
					}
				}
				mimeNode = mimeNode.NextSibling;
			} while (mimeNode != null);
			return (MimeParameter)mimeNode;
		}
		return null;
	}

	internal static string GetCorrespondingCharset(ushort languageCode) {
		// Codes not listed fall to the default. For example, 1041 gives "shift_jis" and 9999 gives
		// "windows-1252", so the method never returns null.
		switch (languageCode) {
			case 1028: {
				return "big5";
			}
			case 1029: {
				return "windows-1250";
			}
			case 1030: {
				return "windows-1252";
			}
			case 1031: {
				return "windows-1252";
			}
			case 1033: {
				return "windows-1252";
			}
			case 1034: {
				return "windows-1252";
			}
			case 1036: {
				return "windows-1252";
			}
			case 1038: {
				return "windows-1250";
			}
			case 1040: {
				return "windows-1252";
			}
			case 1041: {
				return "shift_jis";
			}
			case 1042: {
				return "ks_c_5601-1987";
			}
			case 1043: {
				return "windows-1252";
			}
			case 1045: {
				return "windows-1250";
			}
			case 1046: {
				return "windows-1252";
			}
			case 1049: {
				return "windows-1251";
			}
			case 1051: {
				return "windows-1250";
			}
			case 1055: {
				return "windows-1254";
			}
			case 1057: {
				return "windows-1252";
			}
			case 1081: {
				return "windows-1252";
			}
			case 1086: {
				return "windows-1252";
			}
			case 2052: {
				return "gb2312";
			}
			case 2057: {
				return "windows-1252";
			}
			case 2070: {
				return "windows-1252";
			}
			case 2074: {
				return "windows-1250";
			}
			case 16393: {
				return "windows-1252";
			}
			default: {
				return "windows-1252";
			}
		}
	}

	internal static byte[] StringToBytes(string sourceText, string destCharset) {
		// The text is first encoded as UTF-16 and then converted. GetEncoding throws if
		// destCharset is not a name that .NET or the registered provider knows.
		Encoding fromEncoding = Encoding.Unicode;
		Encoding encoding = Encoding.GetEncoding(destCharset);
		byte[] bytes = fromEncoding.GetBytes(sourceText);
		return Encoding.Convert(fromEncoding, encoding, bytes);
	}

	internal static string CheckAndNormalizeFileNameParameter(string fileNameParameterValue) {
		char[] separators = { '\\', '/' };
		// Both slash kinds count as separators and the last one wins. For example, "C:\dir/a.txt"
		// gives "a.txt" and "dir\" gives an empty string. A null argument throws here.
		int separatorIndex = fileNameParameterValue.LastIndexOfAny(separators);
		if (separatorIndex != -1) {
			return fileNameParameterValue.Substring(separatorIndex + 1);
		}
		return fileNameParameterValue;
	}

	internal static string GetMimePartFileName(MimePart mimePart) {
		if (mimePart == null) {
			return string.Empty;
		}
		// Only the "name" parameter of Content-Type is consulted. A part with no such parameter,
		// or an empty one, yields an empty string.
		ContentTypeHeader contentTypeHeader = (ContentTypeHeader)mimePart.Headers.FindFirst(HeaderId.ContentType);
		if (contentTypeHeader != null) {
			MimeParameter p = FindMimeParameter(contentTypeHeader, "name");
			if (p != null && !string.IsNullOrEmpty(p.Value)) {
				return CheckAndNormalizeFileNameParameter(p.Value);
			}
		}
		return string.Empty;
	}

	internal static MidalinKrnlEmailPartType GetMimePartType(MimePart mimePart) {
		if (mimePart == null) {
			return MidalinKrnlEmailPartType.Body;
		}
		MidalinKrnlEmailPartType midalinKrnlEmailPartType = MidalinKrnlEmailPartType.Body;
		MimePart currentPart = mimePart;
		bool found = false;
		ContentDispositionHeader contentDispositionHeader;
		// The loop walks from the part up through its parents until one carries a
		// Content-Disposition header. If none does, it stops when the parent is null and the
		// result stays Body.
		while (!found) {
			contentDispositionHeader = (ContentDispositionHeader)currentPart.Headers.FindFirst(HeaderId.ContentDisposition);
			if (contentDispositionHeader != null) {
				string disposition = contentDispositionHeader.Value;
				found = true;
				// The value is compared whole and without regard to case, so "ATTACHMENT" gives
				// Attachment and "Inline" gives Body.
				if (string.Compare(disposition, "attachment", true) == 0) {
					midalinKrnlEmailPartType = MidalinKrnlEmailPartType.Attachment;
				} else if (string.Compare(disposition, "inline", true) != 0) {
					// A disposition that is neither attachment nor inline is decided by its
					// filename parameter first, and then by the media type.
					MimeParameter p = FindMimeParameter(contentDispositionHeader, "filename");
					if (p != null && !string.IsNullOrEmpty(p.Value)) {
						midalinKrnlEmailPartType = MidalinKrnlEmailPartType.AttachmentName;
					} else {
						// The Content-Type is read from the part that was passed in, not from the
						// ancestor whose disposition was found. When the part has no Content-Type,
						// the result stays Body.
						ContentTypeHeader contentTypeHeader = (ContentTypeHeader)mimePart.Headers.FindFirst(HeaderId.ContentType);
						if (contentTypeHeader != null) {
							if (string.Compare(contentTypeHeader.MediaType, "text", true) != 0) {
								midalinKrnlEmailPartType = MidalinKrnlEmailPartType.AttachmentName;
							} else {
								midalinKrnlEmailPartType = MidalinKrnlEmailPartType.Text;
							}
						}
					}
				} else {
					midalinKrnlEmailPartType = MidalinKrnlEmailPartType.Body;
				}
			} else {
				currentPart = (MimePart)currentPart.Parent;
			}
			if (currentPart == null) {
				break;
			}
		}
		return midalinKrnlEmailPartType;
	}

	internal static unsafe IMidalinKrnlDetection* GetDetectionInterface(CDetectionInfo* detectionInfo) {
		return detectionInfo->m_pDetection;
	}

	internal static unsafe bool IsStreamWrapperAttached(MidalinBasSeekableStreamOnIStream* stream) {
		return false;
	}

	/// <summary>
	/// The IStream's Read: reads from the .NET stream that the handle holds. Returns S_OK.
	/// </summary>
	internal static unsafe int ReadStream(IStreamOnDotNETStream* stream, void* buffer, uint byteCount, uint* bytesRead) {
		// byteCount is cast to int, so a count above int.MaxValue becomes negative and the Span
		// constructor throws. The number read may be smaller than requested, and it is 0 at the
		// end of the stream.
		int read = GetStreamFromHandle(&stream->m_streamHandle).Read(new Span<byte>(buffer, (int)byteCount));
		if (bytesRead != null) {
			*bytesRead = (uint)read;
		}
		return 0;
	}

	internal static unsafe int CopyStreamTo(IStreamOnDotNETStream* stream, IStream* target, _ULARGE_INTEGER byteCount, _ULARGE_INTEGER* bytesRead, _ULARGE_INTEGER* bytesWritten) {
		return -2147467263;
	}

	internal static unsafe int SetStreamSize(IStreamOnDotNETStream* stream, uint newSize) {
		return -2147467263;
	}

	internal static unsafe int CommitStream(IStreamOnDotNETStream* stream) {
		return -2147467263;
	}

	internal static unsafe int LockStreamRegion(IStreamOnDotNETStream* stream, _ULARGE_INTEGER offset, _ULARGE_INTEGER length, uint lockType) {
		return -2147467263;
	}

	internal static unsafe int UnlockStreamRegion(IStreamOnDotNETStream* stream, _ULARGE_INTEGER offset, _ULARGE_INTEGER length, uint lockType) {
		return -2147467263;
	}

	internal static unsafe int CloneStream(IStreamOnDotNETStream* stream, IStream** clone) {
		return -2147467263;
	}

	/// <summary>
	/// Holds the stream in a new handle until FreeGCHandle; the result is freed with delete.
	/// </summary>
	internal static unsafe IStreamOnDotNETStream* CreateIStreamOnDotNETStream(Stream dotNetStream) {
		IStreamOnDotNETStream* stream = (IStreamOnDotNETStream*)Marshal.AllocHGlobal(sizeof(IStreamOnDotNETStream));
		// Only the Read slot of the struct is filled here; the rest of the block comes from
		// AllocHGlobal as it is.
		stream->m_stream.Read = (delegate*<IStream*, void*, uint, uint*, int>)(delegate*<IStreamOnDotNETStream*, void*, uint, uint*, int>)&ReadStream;
		// The handle is kept as a 64-bit integer in the slot. GetStreamFromHandle and FreeGCHandle
		// turn it back into a GCHandle, and until FreeGCHandle runs it keeps the stream alive.
		stream->m_streamHandle.m_handle = ((IntPtr)GCHandle.Alloc(dotNetStream)).ToInt64();
		return stream;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeGCHandle(GCHandleSlot* slot) {
		GCHandle handle = (GCHandle)new IntPtr(slot->m_handle);
		handle.Free();
		// Zeroing marks the slot as empty. A later FreeGCHandle or GetStreamFromHandle on this
		// slot then throws when it converts the zero value back into a handle.
		slot->m_handle = 0L;
	}

	internal static unsafe Stream GetStreamFromHandle(GCHandleSlot* slot) {
		GCHandle handle = (GCHandle)new IntPtr(slot->m_handle);
		// The cast assumes that the slot was filled by CreateIStreamOnDotNETStream and so holds a
		// Stream.
		return (Stream)handle.Target;
	}
}
