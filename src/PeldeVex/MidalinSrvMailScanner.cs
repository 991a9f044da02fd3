using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace PeldeVex
{
	public partial class MidalinSrvMailScanner : IDisposable
	{
		#region member_functions
		
		#region CONSTRUCTION_AND_CLEANUP
		/// <summary>
		/// The resource manager stays the factory's; the scan manager is got from it when a
		/// message is processed.
		/// </summary>
		unsafe public MidalinSrvMailScanner(ITAAVResManager * pResManager) : base()
		{
			m_pResManager = pResManager;
			m_pScanManager = null;
		}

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

		/// <summary>
		/// Walks the part and its children, certificates aside. An infected leaf is removed from
		/// its parent; an infected root part has no parent and stays.
		/// </summary>
		private void ScanMimePart(MimePart mimePart, ref EDetectionStatus status)
		{
			if (IsMidalinCertificate(mimePart))
				return;
			if (mimePart.IsMultipart)
			{
				List<MimePart> childMimeParts = new List<MimePart>();
				Module1.GetChildMimeParts(mimePart, childMimeParts);
				foreach (MimePart childMimePart in childMimeParts)
					this.ScanMimePart(childMimePart, ref status);
			}
			else if (this.IsInfected(mimePart.GetContentReadStream(), Module1.GetMimePartType(mimePart), Module1.GetMimePartFileName(mimePart)))
			{
				MimePart parentMimePart = (MimePart)mimePart.Parent;
				if (parentMimePart != null)
					parentMimePart.RemoveChild(mimePart);
				RaiseStatus(ref status, parentMimePart != null);
			}
		}

		/// <summary>
		/// A threat that stays outweighs one that was removed, which outweighs none.
		/// </summary>
		private static void RaiseStatus(ref EDetectionStatus status, bool bRemoved)
		{
			EDetectionStatus found = bRemoved ? EDetectionStatus.eDSThreatsRemoved : EDetectionStatus.eDSThreatsPresent;
			if (found > status)
				status = found;
		}

		/// <summary>
		/// Hands the content to the scan manager through a ScanStreamHolder and reads the verdict.
		/// </summary>
		unsafe private bool IsInfected(Stream content, MidalinKrnlEmailPartType partType, string fileName)
		{
			CDetectionInfo detectionInfo = new CDetectionInfo();
			using (ScanStreamHolder scanStreamHolder = new ScanStreamHolder())
			{
				scanStreamHolder.Initialize(content);
				IMidalinSrvScanManager.ScanStream(m_pScanManager, scanStreamHolder.GetIMidalinStream(), partType, fileName, &detectionInfo.m_pDetection);
			}
			IMidalinKrnlDetection * pDetection = Module1.GetDetectionInterface(&detectionInfo);
			if (pDetection == null)
				return false;
			Module1.delete(pDetection);
			return true;
		}

		/// <summary>
		/// The certificate's text is the resource manager's for the status, in the charset of its
		/// language.
		/// </summary>
		unsafe private void AddCertificate(EmailMessage emailMessage, EDetectionStatus status)
		{
			string charset = Module1.GetCorrespondingCharset(ITAAVResManager.GetLanguage(m_pResManager));
			byte[] text = Module1.StringToBytes(ITAAVResManager.GetStatusText(m_pResManager, (int)status), charset);
			Attachment certificate = emailMessage.Attachments.Add("MIDALIN certification.txt", "text/plain");
			ContentTypeHeader contentTypeHeader = (ContentTypeHeader)certificate.MimePart.Headers.FindFirst(HeaderId.ContentType);
			contentTypeHeader.AppendChild(new MimeParameter("charset", charset));
			contentTypeHeader.AppendChild(new MimeParameter("x-midalin", "cert"));
			using (Stream stream = certificate.GetContentWriteStream())
			{
				stream.Write(text, 0, text.Length);
			}
		}
		#endregion

		#region INTERFACE_FUNCTIONS
		/// <summary>
		/// Scans every part of the message, removes the infected ones that can be removed, and
		/// replaces any earlier certificate with one that tells the status. Nothing is done while
		/// the core hands out no scan manager.
		/// </summary>
		unsafe public void ProcessMessage(EmailMessage emailMessage)
		{
			if (m_pScanManager == null && m_pResManager != null)
				m_pScanManager = ITAAVResManager.GetScanManager(m_pResManager);
			if (m_pScanManager == null)
				return;

			EDetectionStatus status = EDetectionStatus.eDSClean;
			if (IsTNEFMessage(emailMessage))
			{
				AttachmentCollection attachments = emailMessage.Attachments;
				foreach (Attachment attachment in attachments)
				{
					if (!IsMidalinCertificate(attachment) && this.IsInfected(attachment.GetContentReadStream(), MidalinKrnlEmailPartType.Attachment, attachment.FileName))
						RaiseStatus(ref status, attachments.Remove(attachment));
				}
			}
			else
			{
				this.ScanMimePart(emailMessage.MimeDocument.RootPart, ref status);
			}

			AttachmentCollection earlierAttachments = emailMessage.Attachments;
			foreach (Attachment attachment in earlierAttachments)
			{
				if (IsMidalinCertificate(attachment))
					earlierAttachments.Remove(attachment);
			}
			this.AddCertificate(emailMessage, status);
		}

		/// <summary>
		/// What one message needs, each part's stream and verdict, is released as soon as the part
		/// is scanned; bReleaseAll releases the scan manager too, and ProcessMessage gets a new one.
		/// </summary>
		unsafe public void ReleaseResources(bool bReleaseAll)
		{
			if (bReleaseAll && m_pScanManager != null)
			{
				Module1.delete(m_pScanManager);
				m_pScanManager = null;
			}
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
