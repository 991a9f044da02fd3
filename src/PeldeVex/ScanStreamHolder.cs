using System;
using System.IO;

using Microsoft.Exchange.Data.Mime;

namespace PeldeVex
{
	/// <summary>
	/// Wraps a stream and exposes it as an IMidalinStream for scanning.
	/// </summary>
	public partial class ScanStreamHolder : IDisposable
	{
		#region INTERFACE_FUNCTIONS
		#region CONSTRUCTION_AND_CLEANUP
		/// <summary>
		/// All native pointers start null so Destroy can tell which layers were never created.
		/// </summary>
		unsafe public ScanStreamHolder() : base()
		{
			m_originalStream = null;
			m_pIMidalinStreamOnSeekableStream = null;
			m_pMidalinBasSeekableStreamOnIStream = null;
			m_pIStreamOnDotNetStream = null;
			m_pMemoryStream = null;
		}

		~ScanStreamHolder()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		/// <summary>
		/// Destroy runs from both Dispose and the finalizer, so it is called in either case.
		/// </summary>
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			if(bCalledFromDispose)
			{
				this.Destroy();
			}
			else
			{
				this.Destroy();
			}
		}

		/// <summary>
		/// Builds the chain over the stream: an IStream holding it, the core's seekable stream over
		/// that, and the core's IMidalinStream over the seekable stream.
		/// </summary>
		unsafe public void Initialize(Stream stream)
		{
			m_originalStream = stream;
			m_pIStreamOnDotNetStream = Module1.CreateIStreamOnDotNETStream(stream);
			m_pMidalinBasSeekableStreamOnIStream = MidalinBasSeekableStreamOnIStream.Create((IStream *)m_pIStreamOnDotNetStream);
			m_pIMidalinStreamOnSeekableStream = IMidalinStreamOnSeekableStream.Create(m_pMidalinBasSeekableStreamOnIStream);
		}

		/// <summary>
		/// Takes the chain down from the outermost wrapper, nulling each pointer, so a second call
		/// does nothing.
		/// </summary>
		unsafe private void Destroy()
		{
			if (m_pIMidalinStreamOnSeekableStream != null)
			{
				Module1.delete(m_pIMidalinStreamOnSeekableStream);
				m_pIMidalinStreamOnSeekableStream = null;
			}
			if (m_pMidalinBasSeekableStreamOnIStream != null)
			{
				Module1.delete(m_pMidalinBasSeekableStreamOnIStream);
				m_pMidalinBasSeekableStreamOnIStream = null;
			}
			if (m_pIStreamOnDotNetStream != null)
			{
				Module1.FreeGCHandle(&m_pIStreamOnDotNetStream->m_streamHandle);
				Module1.delete(m_pIStreamOnDotNetStream);
				m_pIStreamOnDotNetStream = null;
			}
			m_originalStream = null;
		}
		#endregion

		#region GET_FUNCTIONS

		/// <summary>
		/// Returns the outermost wrapper, which stays valid only until this holder is destroyed; it
		/// is null until the stream chain has been built.
		/// </summary>
		unsafe public IMidalinStream * GetIMidalinStream()
		{
			return (IMidalinStream *)m_pIMidalinStreamOnSeekableStream;
		}
		#endregion
		#endregion

		#region MEMBER_DATA
		/// <summary>
		/// The managed stream at the bottom of the chain; the native wrappers below refer to it.
		/// </summary>
		private Stream		m_originalStream;

		unsafe private IMidalinStreamOnSeekableStream *		m_pIMidalinStreamOnSeekableStream;
		unsafe private MidalinBasSeekableStreamOnIStream *	m_pMidalinBasSeekableStreamOnIStream;
		unsafe private IStreamOnDotNETStream *			m_pIStreamOnDotNetStream;
		unsafe private MidalinBasMemoryStream *				m_pMemoryStream;
		#endregion
	}
}
