/*
 * xUnit tests that run the three agent factories against MIME messages built as text. Each test
 * either raises transport events in SMTP order or calls TestMessageProcessing directly. It then
 * reads the rewritten message back and checks for the certificate part, removed attachments or the
 * anti-spam header. The tests share the process-wide core initializer, and one of them tears the
 * core down, which is why they must not run in parallel.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using PeldeVex;
using Xunit;

// The core initializer is one process-wide instance without locking.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests
{
	/// <summary>
	/// These are the EICAR and GTUBE test strings, the two signatures the core looks for in a
	/// part's bytes.
	/// </summary>
	const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
	const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
	/// <summary>
	/// These are fragments of the three status texts a certificate can carry: nothing found, found
	/// and removed, and found but still present.
	/// </summary>
	const string Clean = "no threats were found";
	const string Removed = "threats were found in this message and removed";
	const string Present = "could not be removed";

	static string SinglePart(string body) =>
		"From: a@example.com\r\nSubject: t\r\nMIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\n" + body + "\r\n";

	/// <summary>
	/// Builds a two-part multipart/mixed message: a text body that must survive and an attachment
	/// f.bin of the given type. The content is base64 encoded, so a signature can only be found in
	/// the decoded content.
	/// </summary>
	static string WithAttachment(string contentType, string content) =>
		"From: a@example.com\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
		"--b\r\nContent-Type: text/plain\r\n\r\nkeep this body\r\n" +
		"--b\r\nContent-Type: " + contentType + "\r\nContent-Disposition: attachment; filename=\"f.bin\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
		System.Convert.ToBase64String(Encoding.ASCII.GetBytes(content)) + "\r\n--b--\r\n";

	static MimeDocument Document(string text)
	{
		MimeDocument mimeDocument = new MimeDocument();
		mimeDocument.Load(new MemoryStream(Encoding.ASCII.GetBytes(text)));
		return mimeDocument;
	}

	static MailItem Mail(string text) => new MailItem(EmailMessage.Create(Document(text)));

	static string Text(MailItem mailItem) => new StreamReader(mailItem.GetMimeReadStream()).ReadToEnd();

	static string Text(MimeDocument mimeDocument) => Text(new MailItem(EmailMessage.Create(mimeDocument)));

	/// <summary>
	/// Exactly one certificate part must be present, marked by the x-midalin=cert parameter. It
	/// must declare the windows-1252 charset and contain the expected status text.
	/// </summary>
	static void AssertOneCertificate(string text, string status)
	{
		Assert.Single(Regex.Matches(text, "x-midalin=cert"));
		Assert.Contains("charset=windows-1252", text);
		Assert.Contains(status, text);
	}

	[Fact]
	public void RoutingAgentRemovesInfectedAttachmentOfSubmittedMessage()
	{
		MidalinAntivirusRoutingAgentFactory factory = new MidalinAntivirusRoutingAgentFactory();
		RoutingAgent agent = factory.CreateAgent(null);
		MailItem mailItem = Mail(WithAttachment("application/octet-stream", Eicar));
		agent.RaiseSubmittedMessage(new QueuedMessageEventArgs(mailItem));
		agent.Dispose();
		factory.Dispose();

		string text = Text(mailItem);
		Assert.DoesNotContain("f.bin", text);
		Assert.Contains("keep this body", text);
		AssertOneCertificate(text, Removed);
	}

	[Fact]
	public void SmtpReceiveAgentScansAtEndOfDataAndReplacesEarlierCertificate()
	{
		MidalinAntivirusSmtpReceiveAgentFactory factory = new MidalinAntivirusSmtpReceiveAgentFactory();
		SmtpReceiveAgent agent = factory.CreateAgent(null);
		MailItem mailItem = Mail(WithAttachment("application/octet-stream", Eicar));
		// End of data is raised twice on the same message. The second scan sees the already
		// cleaned message, so its clean certificate replaces the first one rather than adding a
		// second.
		agent.RaiseEndOfData(new EndOfDataEventArgs { MailItem = mailItem });
		agent.RaiseEndOfData(new EndOfDataEventArgs { MailItem = mailItem });
		agent.RaiseDisconnect(new DisconnectEventArgs());
		// Only Close is called here, not Dispose, so Close alone must release the factory's core
		// resources.
		factory.Close();

		string text = Text(mailItem);
		Assert.DoesNotContain("f.bin", text);
		AssertOneCertificate(text, Clean);
	}

	[Fact]
	public void TestMessageProcessingKeepsInfectedRootPartAndCertifiesCleanOne()
	{
		MidalinAntivirusRoutingAgentFactory routingFactory = new MidalinAntivirusRoutingAgentFactory();
		// In a single-part message the infected part is the root, which cannot be removed. So the
		// signature stays in the text and the certificate reports the threat as still present.
		MimeDocument infected = Document(SinglePart(Eicar));
		((MidalinAntivirusRoutingAgent)routingFactory.CreateAgent(null)).TestMessageProcessing(infected);
		string text = Text(infected);
		Assert.Contains(Eicar, text);
		AssertOneCertificate(text, Present);

		MidalinAntivirusSmtpReceiveAgentFactory receiveFactory = new MidalinAntivirusSmtpReceiveAgentFactory();
		// A clean message from the receive agent's TestMessageProcessing must still be certified,
		// with the "no threats" text.
		MimeDocument clean = Document(SinglePart("hello"));
		((MidalinAntivirusSmtpReceiveAgent)receiveFactory.CreateAgent(null)).TestMessageProcessing(clean);
		AssertOneCertificate(Text(clean), Clean);
	}

	[Fact]
	public void TnefMessageHasItsAttachmentsScanned()
	{
		// The signature sits inside an application/ms-tnef attachment. The test expects the whole
		// TNEF part to be removed and the message certified as cleaned.
		MimeDocument mimeDocument = Document(WithAttachment("application/ms-tnef", Eicar));
		((MidalinAntivirusRoutingAgent)new MidalinAntivirusRoutingAgentFactory().CreateAgent(null)).TestMessageProcessing(mimeDocument);
		string text = Text(mimeDocument);
		Assert.DoesNotContain("ms-tnef", text);
		AssertOneCertificate(text, Removed);
	}

	[Fact]
	public void CoreTeardownStopsScanningUntilInitializedAgain()
	{
		MidalinAntivirusRoutingAgent agent = (MidalinAntivirusRoutingAgent)new MidalinAntivirusRoutingAgentFactory().CreateAgent(null);
		MimeDocument mimeDocument = Document(SinglePart(Eicar));
		// Disposing the shared initializer tears the core down, so the next scan gets no scan
		// manager and leaves the message with no x-midalin marking at all.
		MidalinSysInitializer.GetInitializer().Dispose();
		agent.TestMessageProcessing(mimeDocument);
		Assert.DoesNotContain("x-midalin", Text(mimeDocument));

		// Asking for the initializer again must bring the core back, because the following scan is
		// expected to certify the infected root part.
		Assert.NotNull(MidalinSysInitializer.GetInitializer());
		agent.TestMessageProcessing(mimeDocument);
		AssertOneCertificate(Text(mimeDocument), Present);
	}

	[Fact]
	public unsafe void ScanStreamHolderTakesItsChainDownOnce()
	{
		ScanStreamHolder scanStreamHolder = new ScanStreamHolder();
		// A one-byte stream is enough to build the chain. After the first Dispose the stream
		// pointer reads null, and the second Dispose must not throw.
		scanStreamHolder.Initialize(new MemoryStream(new byte[] { 1 }));
		Assert.True(scanStreamHolder.GetIMidalinStream() != null);
		scanStreamHolder.Dispose();
		Assert.True(scanStreamHolder.GetIMidalinStream() == null);
		scanStreamHolder.Dispose();
	}

	[Fact]
	public void PartTypesFollowTheNearestDisposition()
	{
		// Expected part types, in order: no disposition gives Body, attachment gives Attachment,
		// and inline gives Body. An unknown disposition with a file name gives AttachmentName.
		// Without a file name, an unknown disposition gives Text for a text part and
		// AttachmentName for an image.
		MimePart root = Document(
			"MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
			"--b\r\nContent-Type: text/plain\r\n\r\nbody\r\n" +
			"--b\r\nContent-Type: image/png\r\nContent-Disposition: attachment\r\n\r\nx\r\n" +
			"--b\r\nContent-Type: image/png\r\nContent-Disposition: inline\r\n\r\nx\r\n" +
			"--b\r\nContent-Type: text/plain\r\nContent-Disposition: other; filename=a.txt\r\n\r\nx\r\n" +
			"--b\r\nContent-Type: text/plain\r\nContent-Disposition: other\r\n\r\nx\r\n" +
			"--b\r\nContent-Type: image/png\r\nContent-Disposition: other\r\n\r\nx\r\n" +
			"--b--\r\n").RootPart;
		var parts = new System.Collections.Generic.List<MimePart>();
		Module1.GetChildMimeParts(root, parts);
		Assert.Equal(
			new[] { MidalinKrnlEmailPartType.Body, MidalinKrnlEmailPartType.Attachment, MidalinKrnlEmailPartType.Body,
				MidalinKrnlEmailPartType.AttachmentName, MidalinKrnlEmailPartType.Text, MidalinKrnlEmailPartType.AttachmentName },
			parts.ConvertAll(Module1.GetMimePartType));
	}

	/// <summary>
	/// Runs one anti-spam session through EHLO, MAIL, RCPT, an optional RSET and end of data. It
	/// returns the verdict word from the X-Midalin-Antispam header, or null when no header was
	/// added.
	/// </summary>
	static string CheckForSpam(SmtpSession session, string recipient, string body, bool reset = false)
	{
		MidalinAspamSmtpReceiveAgentFactory factory = new MidalinAspamSmtpReceiveAgentFactory();
		SmtpReceiveAgent agent = factory.CreateAgent(null);
		MailItem mailItem = Mail(SinglePart(body));
		agent.RaiseEhloCommand(new EhloCommandEventArgs { SmtpSession = session, Domain = "client.example.com" });
		agent.RaiseMailCommand(new MailCommandEventArgs { SmtpSession = session, FromAddress = new RoutingAddress("a@example.com") });
		agent.RaiseRcptCommand(new RcptCommandEventArgs { SmtpSession = session, RecipientAddress = new RoutingAddress(recipient) });
		if (reset)
			agent.RaiseRsetCommand(new RsetCommandEventArgs { SmtpSession = session });
		agent.RaiseEndOfData(new EndOfDataEventArgs { SmtpSession = session, MailItem = mailItem });
		agent.Dispose();
		factory.Dispose();
		Match header = Regex.Match(Text(mailItem), "X-Midalin-Antispam: (\\w+); Midalin Antispam 1.0; rules ");
		return header.Success ? header.Groups[1].Value : null;
	}

	[Fact]
	public void AntispamAgentAddsVerdictHeaderAtEndOfData()
	{
		Assert.Equal("spam", CheckForSpam(new SmtpSession(), "b@example.com", Gtube));
		Assert.Equal("clean", CheckForSpam(new SmtpSession(), "b@example.com", "hello"));
	}

	[Fact]
	public void AntispamCheckSeesTheEnvelopeUntilResetAndSkipsBypassedSessions()
	{
		// Here GTUBE is the recipient address and the body is clean. The spam verdict therefore
		// shows that the envelope is checked too, and the RSET case shows the envelope is
		// forgotten after a reset. A session with AntispamBypass set gets no header at all.
		Assert.Equal("spam", CheckForSpam(new SmtpSession(), Gtube, "hello"));
		Assert.Equal("clean", CheckForSpam(new SmtpSession(), Gtube, "hello", reset: true));
		Assert.Null(CheckForSpam(new SmtpSession { AntispamBypass = true }, "b@example.com", Gtube));
	}
}
