/*
 * Screens messages received over SMTP for spam inside the Exchange transport pipeline and stamps
 * each checked message with a verdict header. The command handlers store the HELO or EHLO
 * greeting, the MAIL sender and each RCPT recipient as CRLF-ended text in instance fields, and
 * RSET empties them. At end of data those lines are placed ahead of the message's MIME text and
 * scanned by a native anti-spam manager. That manager is obtained lazily from the resource manager
 * and kept until the agent is disposed. Sessions flagged to bypass anti-spam neither record
 * envelope text nor get scanned.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace PeldeVex
{
    public partial class MidalinAspamSmtpReceiveAgent : SmtpReceiveAgent, IDisposable
    {
        #region members

        private unsafe ITAAspmResManager* m_pResourceManager;
        /// <summary>
        /// Null until the first scan obtains it; ReleaseResources(true) deletes and nulls it, after
        /// which the next scan fetches a fresh one.
        /// </summary>
        private unsafe IMidalinKrnlAspamManager* m_pMidalinKrnlAspamManager;
        private unsafe IMidalinKrnlAspamSRVConfigurator* m_pConfigurator;

        private unsafe MidalinBasLoggerBase* m_pPrivateLogger;
        private string m_asName;
        private string m_asVersion;
        /// <summary>
        /// Name, version and rules time reported together with the manager, quoted in every verdict
        /// header and cleared when the manager is released.
        /// </summary>
        private string m_asRulesTime;

        /// <summary>
        /// HELO/EHLO and MAIL overwrite their field, while RCPT appends, so the recipient text
        /// grows with each recipient until RSET empties it.
        /// </summary>
        private string m_heloContent;
        private string m_fromContent;
        private string m_toContent;

        private MidalinSysInitializer m_sysInitializer;
        #endregion

        #region methods

        /// <summary>
        /// The resource manager stays the factory's; the anti-spam manager is got from it at the
        /// first message that is checked.
        /// </summary>
        public unsafe MidalinAspamSmtpReceiveAgent(ITAAspmResManager* pResourceManager, MidalinSysInitializer sysInitializer)
        {
            m_pResourceManager = pResourceManager;
            m_sysInitializer = sysInitializer;

            // Each handler runs when the transport raises the matching SMTP event, so the envelope
            // fields fill in command order before EndOfData reads them.
            OnHeloCommand += new HeloCommandEventHandler(MidalinAspamHeloCommandEventHandler);
            OnEhloCommand += new EhloCommandEventHandler(MidalinAspamEhloCommandEventHandler);
            OnMailCommand += new MailCommandEventHandler(MidalinAspamMailCommandEventHandler);
            OnRcptCommand += new RcptCommandEventHandler(MidalinAspamRcptCommandEventHandler);
            OnRsetCommand += new RsetCommandEventHandler(MidalinAspamRsetCommandEventHandler);
            OnEndOfData += new EndOfDataEventHandler(MidalinAspamEndOfDataEventHandler);
        }

        public sealed override void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bCalledFromDispose)
        {
            // Both branches end in ReleaseResources(true), so the manager is deleted either way;
            // the managed branch only passes through one extra call.
            if (bCalledFromDispose)
            {
                DisposeManagedData();
            }
            else
            {
                DisposeInternalData();
            }
        }

        private void DisposeManagedData()
        {
            DisposeInternalData();
        }

        private void DisposeInternalData()
        {
            ReleaseResources(true);
        }

        private string AssembleSMTPEnvelope()
        {
            // Lines join in HELO, MAIL, RCPT order, and null or empty fields are skipped; after
            // EHLO, MAIL and two RCPT commands the result is four CRLF-ended lines, and after RSET
            // it is empty.
            String smtpEnvelope = String.Empty;

            if (!string.IsNullOrEmpty(m_heloContent))
            {
                smtpEnvelope += m_heloContent;
            }
            if (!string.IsNullOrEmpty(m_fromContent))
            {
                smtpEnvelope += m_fromContent;
            }
            if (!string.IsNullOrEmpty(m_toContent))
            {
                smtpEnvelope += m_toContent;
            }
            return smtpEnvelope;
        }


        /// <summary>
        /// The anti-spam manager is released with true; what one message needs, its stream, is
        /// released as soon as the message is checked.
        /// </summary>
        private unsafe void ReleaseResources(bool bReleaseAll)
        {
            // Only a full release deletes the manager; with false nothing is freed, so the manager
            // and its three strings carry over to the next message.
            if (bReleaseAll && m_pMidalinKrnlAspamManager != null)
            {
                Module1.delete(m_pMidalinKrnlAspamManager);
                m_pMidalinKrnlAspamManager = null;
                m_asName = null;
                m_asVersion = null;
                m_asRulesTime = null;
            }
        }

        /// <summary>
        /// Hands the SMTP envelope followed by the message's MIME text to the anti-spam manager and
        /// adds the verdict to the message as the X-Midalin-Antispam header.
        /// </summary>
        private unsafe void CheckMessage(MailItem mailItem)
        {
            // The manager is fetched once and reused; the out arguments fill the three strings the
            // verdict header quotes.
            if (m_pMidalinKrnlAspamManager == null && m_pResourceManager != null)
            {
                m_pMidalinKrnlAspamManager = ITAAspmResManager.GetAspamManager(m_pResourceManager, out m_asName, out m_asVersion, out m_asRulesTime);
            }
            // With no resource manager, or none returned from it, the message passes unscanned and
            // gets no header.
            if (m_pMidalinKrnlAspamManager == null)
            {
                return;
            }

            MemoryStream content = new MemoryStream();
            // ASCII encoding turns any non-ASCII character in the envelope into a question mark.
            byte[] envelope = Encoding.ASCII.GetBytes(AssembleSMTPEnvelope());
            content.Write(envelope, 0, envelope.Length);
            mailItem.GetMimeReadStream().CopyTo(content);
            // Both writes leave the position at the end, so rewinding makes the scan start at the
            // envelope's first byte.
            content.Position = 0;

            bool isSpam;
            // The holder is disposed right after IsSpam, so the wrapped stream lives only for this
            // one scan.
            using (ScanStreamHolder scanStreamHolder = new ScanStreamHolder())
            {
                scanStreamHolder.Initialize(content);
                isSpam = IMidalinKrnlAspamManager.IsSpam(m_pMidalinKrnlAspamManager, scanStreamHolder.GetIMidalinStream());
            }

            // With name N, version V and rules time T, a message judged clean gets "clean; N V;
            // rules T".
            string verdict = (isSpam ? "spam" : "clean") + "; " + m_asName + " " + m_asVersion + "; rules " + m_asRulesTime;
            // The header is appended to the root part, after any headers already there.
            mailItem.Message.MimeDocument.RootPart.Headers.AppendChild(new TextHeader("X-Midalin-Antispam", verdict));
        }

        private void MidalinAspamEndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs args)
        {
            // A missing session counts as not bypassed, so the message is still checked.
            if (args != null && args.MailItem != null &&
                (args.SmtpSession == null || !args.SmtpSession.AntispamBypass))
            {
                CheckMessage(args.MailItem);
            }
            // With false the manager stays loaded for the next message this agent checks.
            ReleaseResources(false);
        }

        private void MidalinAspamHeloCommandEventHandler(ReceiveCommandEventSource source, HeloCommandEventArgs args)
        {
            if (args == null ||
                args.SmtpSession == null ||
                !args.SmtpSession.AntispamBypass)
            {
                // EHLO and HELO share one field, so whichever greeting came last is the one
                // scanned.
                m_heloContent = "HELO " + args.Domain + "\r\n";
            }
        }


        private void MidalinAspamEhloCommandEventHandler(ReceiveCommandEventSource source, EhloCommandEventArgs args)
        {
            if (args == null ||
                args.SmtpSession == null ||
                !args.SmtpSession.AntispamBypass)
            {
                m_heloContent = "EHLO " + args.Domain + "\r\n";
            }
        }

        private void MidalinAspamMailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs args)
        {
            if (args == null ||
                args.SmtpSession == null || 
                !args.SmtpSession.AntispamBypass)
            {
                // Only the latest MAIL command is kept.
                m_fromContent = "MAIL FROM: " + args.FromAddress.ToString() + "\r\n";
            }
        }

        private void MidalinAspamRcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs args)
        {
            if (args == null ||
                args.SmtpSession == null ||
                !args.SmtpSession.AntispamBypass)
            {
                // Appending keeps every recipient, one line each.
                m_toContent += "RCPT TO: " + args.RecipientAddress.ToString() + "\r\n";
            }
        }

        private void MidalinAspamRsetCommandEventHandler(ReceiveCommandEventSource source, RsetCommandEventArgs args)
        {
            // Clearing all three keeps a reset transaction's envelope from being put ahead of the
            // next message.
            m_heloContent = string.Empty;
            m_fromContent = string.Empty;
            m_toContent = string.Empty;
        }
        #endregion
    }
}
