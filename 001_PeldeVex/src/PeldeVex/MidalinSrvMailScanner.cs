using System;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace PeldeVex
{
	public partial class MidalinSrvMailScanner : IDisposable
	{
		#region member_functions
		
		#region CONSTRUCTION_AND_CLEANUP

		~MidalinSrvMailScanner()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		/// <summary>
		/// Either path calls ReleaseResources(true), including when run from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			if(bCalledFromDispose)
			{
				this.ReleaseResources(true);
			}
			else
			{
				this.ReleaseResources(true);
			}
		}
		#endregion
		#region HELPER_FUNCTIONS

		private static bool IsMidalinCertificate(Attachment attachment)
		{
			// Case-sensitive exact match on the attachment file name; any other spelling or case
			// is not treated as a certificate.
			return (string.Compare(attachment.FileName, "MIDALIN certification.txt", false) == 0);
		}
		
		/// <summary>
		/// A part counts as a certificate only when its Content-Type header carries an x-midalin
		/// parameter equal to "cert", compared ignoring case.
		/// </summary>
		private static bool IsMidalinCertificate(MimePart mimePart)
		{
			if (mimePart != null && mimePart.Headers != null)
			{
				MimeParameter mimeParameter;
				ContentTypeHeader contentTypeHeader = (ContentTypeHeader)mimePart.Headers.FindFirst(HeaderId.ContentType);
				// A part with no Content-Type header cannot carry the marker parameter.
				if (contentTypeHeader == null)
					return false;
				
				mimeParameter = Module1.FindMimeParameter(contentTypeHeader, "x-midalin");
				if (mimeParameter != null && string.Compare(mimeParameter.Value, "cert", true) == 0)
					return true;

				return false;
			}
			else
				return false;
		}

		/// <summary>
		/// True only when the message has a TNEF part; a null message gives false.
		/// </summary>
		private static bool IsTNEFMessage(EmailMessage emailMessage)
		{
			if (emailMessage != null && emailMessage.TnefPart != null)
			{
				return true;
			}
			return false;
		}
		#endregion
		#endregion

		#region NESTED_TYPES
		/// <summary>
		/// Values start at zero for eDSClean and rise by one, so eDSThreatsRemoved is 1 and
		/// eDSThreatsPresent is 2.
		/// </summary>
		private enum EDetectionStatus
		{
			eDSClean = 0,
			eDSThreatsRemoved,
			eDSThreatsPresent
		}
		#endregion

		#region MEMBER_DATA
		unsafe private ITAAVResManager *			m_pResManager;
		unsafe private IMidalinSrvScanManager *			m_pScanManager;
		unsafe private IMidalinKrnlEseTAAVConfigurator *m_pConfigurator;
		unsafe private MidalinBasLoggerBase * m_pPrivateLogger;
		#endregion
	}
}
