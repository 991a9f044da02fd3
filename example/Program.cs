// Plays the transport host's part for one message: loads it, creates the three factories and
// their agents, raises the SMTP session's events and the submitted message's, and writes the
// processed message to standard output.
using System;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using PeldeVex;

if (args.Length < 3)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- message.eml sender@example.com rcpt1@example.com [more recipients]");
	return 2;
}

MimeDocument mimeDocument = new MimeDocument();
using (FileStream file = File.OpenRead(args[0]))
	mimeDocument.Load(file);
// The mail item wraps this same document, so every change the agents make to it shows in the
// stream written out at the end.
MailItem mailItem = new MailItem(EmailMessage.Create(mimeDocument));

MidalinAntivirusRoutingAgentFactory routingFactory = new MidalinAntivirusRoutingAgentFactory();
SmtpReceiveAgentFactory[] receiveFactories = { new MidalinAntivirusSmtpReceiveAgentFactory(), new MidalinAspamSmtpReceiveAgentFactory() };
// No server object is available here, so each factory is given null for CreateAgent's server
// argument.
RoutingAgent routingAgent = routingFactory.CreateAgent(null);
SmtpReceiveAgent[] receiveAgents = Array.ConvertAll(receiveFactories, factory => factory.CreateAgent(null));

SmtpSession session = new SmtpSession();
// Every SMTP event goes to each receive agent in array order: the antivirus agent first, then the
// anti-spam agent, both sharing one session object.
void Raise(Action<SmtpReceiveAgent> raise) => Array.ForEach(receiveAgents, raise);
Raise(agent => agent.RaiseEhloCommand(new EhloCommandEventArgs { SmtpSession = session, Domain = "localhost" }));
Raise(agent => agent.RaiseMailCommand(new MailCommandEventArgs { SmtpSession = session, FromAddress = new RoutingAddress(args[1]) }));
// Recipients start at args[2], and each one gets its own RCPT event, as a client sends one command
// per recipient.
for (int i = 2; i < args.Length; i++)
{
	RoutingAddress recipient = new RoutingAddress(args[i]);
	Raise(agent => agent.RaiseRcptCommand(new RcptCommandEventArgs { SmtpSession = session, RecipientAddress = recipient }));
}
// End of data carries the loaded message, after the envelope events and before disconnect. The
// routing agent's submitted-message event follows only once the receive side is done.
Raise(agent => agent.RaiseEndOfData(new EndOfDataEventArgs { SmtpSession = session, MailItem = mailItem }));
Raise(agent => agent.RaiseDisconnect(new DisconnectEventArgs { SmtpSession = session }));
routingAgent.RaiseSubmittedMessage(new QueuedMessageEventArgs(mailItem));

// Agents are disposed before the factories that created them.
routingAgent.Dispose();
Array.ForEach(receiveAgents, agent => agent.Dispose());
routingFactory.Dispose();
Array.ForEach(receiveFactories, factory => factory.Dispose());

// The whole rewritten MIME message, including any certificate or header the agents added, goes to
// standard output.
using (Stream output = Console.OpenStandardOutput())
	mailItem.GetMimeReadStream().CopyTo(output);
return 0;
