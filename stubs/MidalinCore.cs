// Stand-in for the Midalin core library, which is native in the product: the structs that
// PeldeVex points at and the functions it calls, each taking the object's pointer. Objects are
// allocated with Marshal.AllocHGlobal, and PeldeVex frees them through Module1.delete. While the
// core is not initialized it hands out no resource manager and no scan manager. The antivirus
// scan reports a detection where the part's bytes hold the EICAR test signature, and the
// anti-spam check reports spam where the text holds the GTUBE test string.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public enum MidalinKrnlEmailPartType { Body, Attachment, AttachmentName, Text }

public static class MidalinCore
{
	internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
	internal const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";

	private static bool s_initialized;

	public static int MidalinInitializeSysBas()
	{
		s_initialized = true;
		return 0;
	}

	public static void MidalinDestroySysBas() { s_initialized = false; }

	internal static unsafe T* New<T>() where T : unmanaged
	{
		T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
		*p = default;
		return p;
	}

	/// <summary>A new object of the core's own, or null while the core is not initialized.</summary>
	internal static unsafe T* Hand<T>() where T : unmanaged => s_initialized ? New<T>() : null;

	/// <summary>Reads the stream to its end through the IStream's Read and looks for the signature.</summary>
	internal static unsafe bool Holds(IMidalinStream* pStream, string signature)
	{
		IStream* pSource = pStream->m_pSource->m_pStream;
		MemoryStream content = new MemoryStream();
		byte[] buffer = new byte[4096];
		uint bytesRead;
		fixed (byte* pBuffer = buffer)
		{
			while (pSource->Read(pSource, pBuffer, (uint)buffer.Length, &bytesRead) >= 0 && bytesRead > 0)
				content.Write(buffer, 0, (int)bytesRead);
		}
		return Encoding.Latin1.GetString(content.ToArray()).Contains(signature);
	}
}

/// <summary>COM's IStream as the core calls it: a table holding Read, the one method it uses.</summary>
public unsafe struct IStream
{
	public delegate*<IStream*, void*, uint, uint*, int> Read;
}

public struct _ULARGE_INTEGER { }

public unsafe struct MidalinBasSeekableStreamOnIStream
{
	internal IStream* m_pStream;

	public static MidalinBasSeekableStreamOnIStream* Create(IStream* pStream)
	{
		MidalinBasSeekableStreamOnIStream* p = MidalinCore.New<MidalinBasSeekableStreamOnIStream>();
		p->m_pStream = pStream;
		return p;
	}
}

public unsafe struct IMidalinStream
{
	internal MidalinBasSeekableStreamOnIStream* m_pSource;
}

/// <summary>Its first field is the IMidalinStream that it is.</summary>
public unsafe struct IMidalinStreamOnSeekableStream
{
	internal IMidalinStream m_stream;

	public static IMidalinStreamOnSeekableStream* Create(MidalinBasSeekableStreamOnIStream* pSource)
	{
		IMidalinStreamOnSeekableStream* p = MidalinCore.New<IMidalinStreamOnSeekableStream>();
		p->m_stream.m_pSource = pSource;
		return p;
	}
}

public struct MidalinBasMemoryStream { }
public struct MidalinBasLoggerBase { }
public struct IMidalinKrnlDetection { }
public struct IMidalinKrnlEseTAAVConfigurator { }
public struct IMidalinKrnlAspamSRVConfigurator { }

public unsafe struct ITAAVResManager
{
	private static readonly string[] s_statusTexts =
	{
		"MIDALIN: no threats were found in this message.",
		"MIDALIN: threats were found in this message and removed.",
		"MIDALIN: threats were found in this message and could not be removed.",
	};

	private ushort m_languageCode;

	public static ITAAVResManager* Create()
	{
		ITAAVResManager* p = MidalinCore.Hand<ITAAVResManager>();
		if (p != null)
			p->m_languageCode = 1033;
		return p;
	}

	public static ushort GetLanguage(ITAAVResManager* p) => p->m_languageCode;

	public static string GetStatusText(ITAAVResManager* p, int status) => s_statusTexts[status];

	public static IMidalinSrvScanManager* GetScanManager(ITAAVResManager* p) => MidalinCore.Hand<IMidalinSrvScanManager>();
}

public unsafe struct IMidalinSrvScanManager
{
	/// <summary>Sets *ppDetection to a new detection when the stream is infected, else to null.</summary>
	public static int ScanStream(IMidalinSrvScanManager* p, IMidalinStream* pStream, MidalinKrnlEmailPartType partType, string fileName, IMidalinKrnlDetection** ppDetection)
	{
		*ppDetection = MidalinCore.Holds(pStream, MidalinCore.Eicar) ? MidalinCore.New<IMidalinKrnlDetection>() : null;
		return 0;
	}
}

public unsafe struct ITAAspmResManager
{
	public static ITAAspmResManager* Create() => MidalinCore.Hand<ITAAspmResManager>();

	public static IMidalinKrnlAspamManager* GetAspamManager(ITAAspmResManager* p, out string name, out string version, out string rulesTime)
	{
		name = "Midalin Antispam";
		version = "1.0";
		rulesTime = "2026-12-01 00:00";
		return MidalinCore.Hand<IMidalinKrnlAspamManager>();
	}
}

public unsafe struct IMidalinKrnlAspamManager
{
	public static bool IsSpam(IMidalinKrnlAspamManager* p, IMidalinStream* pStream) => MidalinCore.Holds(pStream, MidalinCore.Gtube);
}
