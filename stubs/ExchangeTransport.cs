// Stand-in for the Exchange transport agent API, the host that loads PeldeVex's agent factories.
// Only the members that PeldeVex and its example call are here. The MIME classes are a thin view
// over MimeKit, which does the MIME work; the agent events are plain C# events, each with one
// Raise method through which the host's part fires it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
	public enum HeaderId { ContentType, ContentDisposition }

	public abstract class MimeNode
	{
		public virtual MimeNode FirstChild => null;
		public virtual MimeNode NextSibling => null;
		public virtual MimeNode Parent => null;
	}

	public class MimeDocument
	{
		internal MimeMessage m_message;

		public void Load(Stream stream) { m_message = MimeMessage.Load(stream); }

		public MimePart RootPart => new MimePart(this, m_message.Body, null);
	}

	/// <summary>A view of one MimeKit entity; its children are the parts of a multipart.</summary>
	public class MimePart : MimeNode
	{
		internal readonly MimeDocument m_document;
		internal readonly MimeEntity m_entity;
		private readonly MimePart m_parent;

		internal MimePart(MimeDocument document, MimeEntity entity, MimePart parent)
		{
			m_document = document;
			m_entity = entity;
			m_parent = parent;
		}

		public bool IsMultipart => m_entity is Multipart;
		public HeaderList Headers => new HeaderList(this);
		public override MimeNode Parent => m_parent;

		public override MimeNode FirstChild =>
			m_entity is Multipart multipart && multipart.Count > 0 ? new MimePart(m_document, multipart[0], this) : null;

		public override MimeNode NextSibling
		{
			get
			{
				if (m_parent == null)
					return null;
				Multipart siblings = (Multipart)m_parent.m_entity;
				int next = siblings.IndexOf(m_entity) + 1;
				return next < siblings.Count ? new MimePart(m_document, siblings[next], m_parent) : null;
			}
		}

		public void RemoveChild(MimePart child) { ((Multipart)m_entity).Remove(child.m_entity); }

		/// <summary>The decoded content; a part that is not a leaf with content is read as written.</summary>
		public Stream GetContentReadStream()
		{
			if (m_entity is MimeKit.MimePart leaf && leaf.Content != null)
				return leaf.Content.Open();
			MemoryStream stream = new MemoryStream();
			m_entity.WriteTo(stream);
			stream.Position = 0;
			return stream;
		}
	}

	public class HeaderList : MimeNode
	{
		private readonly MimePart m_part;

		internal HeaderList(MimePart part) { m_part = part; }

		public Header FindFirst(HeaderId headerId)
		{
			MimeEntity entity = m_part.m_entity;
			if (headerId == HeaderId.ContentType)
				return entity.Headers.Contains(MimeKit.HeaderId.ContentType) ? new ContentTypeHeader(entity.ContentType) : null;
			// Any id other than ContentType is read as Content-Disposition, because this stub's
			// HeaderId has only these two members, whereas Exchange's HeaderId names many more
			// headers.
			return entity.ContentDisposition != null ? new ContentDispositionHeader(entity.ContentDisposition) : null;
		}

		/// <summary>On the root part the header goes with the message's own headers.</summary>
		public void AppendChild(Header header)
		{
			MimeKit.HeaderList headers = m_part.Parent == null ? m_part.m_document.m_message.Headers : m_part.m_entity.Headers;
			headers.Add(header.Name, header.Value);
		}
	}

	public class Header : MimeNode
	{
		protected Header(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; }
	}

	public class TextHeader : Header
	{
		public TextHeader(string name, string value) : base(name, value) { }
	}

	/// <summary>A header with parameters, which are its children.</summary>
	public class ComplexHeader : Header
	{
		private readonly ParameterList m_parameters;

		internal ComplexHeader(string name, string value, ParameterList parameters) : base(name, value) { m_parameters = parameters; }

		public override MimeNode FirstChild => m_parameters.Count > 0 ? new MimeParameter(m_parameters, 0) : null;

		public void AppendChild(MimeParameter parameter) { m_parameters[parameter.Name] = parameter.Value; }
	}

	public class ContentTypeHeader : ComplexHeader
	{
		internal ContentTypeHeader(ContentType contentType) : base("Content-Type", contentType.MimeType, contentType.Parameters) { MediaType = contentType.MediaType; }

		public string MediaType { get; }
	}

	public class ContentDispositionHeader : ComplexHeader
	{
		internal ContentDispositionHeader(ContentDisposition disposition) : base("Content-Disposition", disposition.Disposition, disposition.Parameters) { }
	}

	public class MimeParameter : MimeNode
	{
		private readonly ParameterList m_parameters;
		private readonly int m_index;

		public MimeParameter(string name, string value)
		{
			Name = name;
			Value = value;
		}

		internal MimeParameter(ParameterList parameters, int index) : this(parameters[index].Name, parameters[index].Value)
		{
			m_parameters = parameters;
			m_index = index;
		}

		public string Name { get; }
		public string Value { get; }

		public override MimeNode NextSibling =>
			m_parameters != null && m_index + 1 < m_parameters.Count ? new MimeParameter(m_parameters, m_index + 1) : null;
	}
}

namespace Microsoft.Exchange.Data.Transport
{
	public abstract class Agent
	{
		public virtual void Dispose() { }
	}

	public abstract class AgentFactory
	{
		public virtual void Close() { }
		public virtual void Dispose() { }
	}

	public class SmtpServer { }

	public struct RoutingAddress
	{
		private readonly string m_address;

		public RoutingAddress(string address) { m_address = address; }

		public override string ToString() => m_address;
	}

	public class MailItem
	{
		public MailItem(EmailMessage message) { Message = message; }

		public EmailMessage Message { get; }

		public Stream GetMimeReadStream()
		{
			MemoryStream stream = new MemoryStream();
			Message.MimeDocument.m_message.WriteTo(stream);
			stream.Position = 0;
			return stream;
		}
	}
}

namespace Microsoft.Exchange.Data.Transport.Email
{
	public class EmailMessage
	{
		private EmailMessage(Mime.MimeDocument mimeDocument) { MimeDocument = mimeDocument; }

		public static EmailMessage Create(Mime.MimeDocument mimeDocument) => new EmailMessage(mimeDocument);

		public Mime.MimeDocument MimeDocument { get; }

		public Mime.MimePart TnefPart => Leaves().Find(part => part.m_entity is MimeKit.Tnef.TnefPart);

		/// <summary>The attachment parts as MIME shows them, each time anew.</summary>
		public AttachmentCollection Attachments => new AttachmentCollection(MimeDocument, Leaves().FindAll(part => part.m_entity.IsAttachment));

		private List<Mime.MimePart> Leaves()
		{
			List<Mime.MimePart> leaves = new List<Mime.MimePart>();
			AddLeaves(MimeDocument.RootPart, leaves);
			return leaves;
		}

		private static void AddLeaves(Mime.MimePart part, List<Mime.MimePart> leaves)
		{
			if (!part.IsMultipart)
				leaves.Add(part);
			for (Mime.MimeNode child = part.FirstChild; child != null; child = child.NextSibling)
				AddLeaves((Mime.MimePart)child, leaves);
		}
	}

	public class Attachment
	{
		internal Attachment(Mime.MimePart mimePart) { MimePart = mimePart; }

		public Mime.MimePart MimePart { get; }

		public string FileName => MimePart.m_entity.ContentDisposition?.FileName ?? MimePart.m_entity.ContentType.Name;

		public Stream GetContentReadStream() => MimePart.GetContentReadStream();

		/// <summary>What is written becomes the part's content when the stream is closed.</summary>
		public Stream GetContentWriteStream() => new ContentWriteStream((MimeKit.MimePart)MimePart.m_entity);

		private sealed class ContentWriteStream : MemoryStream
		{
			private readonly MimeKit.MimePart m_part;

			internal ContentWriteStream(MimeKit.MimePart part) { m_part = part; }

			protected override void Dispose(bool disposing)
			{
				m_part.Content = new MimeContent(new MemoryStream(ToArray()));
				m_part.Prepare(EncodingConstraint.SevenBit);
				base.Dispose(disposing);
			}
		}
	}

	/// <summary>A list taken when it is asked for: removing a part leaves the list as it was.</summary>
	public class AttachmentCollection : IEnumerable<Attachment>
	{
		private readonly Mime.MimeDocument m_document;
		private readonly List<Attachment> m_attachments = new List<Attachment>();

		internal AttachmentCollection(Mime.MimeDocument document, List<Mime.MimePart> parts)
		{
			m_document = document;
			parts.ForEach(part => m_attachments.Add(new Attachment(part)));
		}

		/// <summary>A message that is not multipart/mixed is put into one first.</summary>
		public Attachment Add(string fileName, string contentType)
		{
			MimeMessage message = m_document.m_message;
			Multipart mixed = message.Body as Multipart;
			if (mixed == null || !mixed.ContentType.IsMimeType("multipart", "mixed"))
			{
				mixed = new Multipart("mixed") { message.Body };
				message.Body = mixed;
			}
			MimeKit.MimePart part = new MimeKit.MimePart(ContentType.Parse(contentType)) { FileName = fileName };
			mixed.Add(part);
			return new Attachment(new Mime.MimePart(m_document, part, m_document.RootPart));
		}

		/// <summary>The root part has no parent to be removed from, and stays.</summary>
		public bool Remove(Attachment attachment)
		{
			Mime.MimePart parent = (Mime.MimePart)attachment.MimePart.Parent;
			if (parent == null)
				return false;
			parent.RemoveChild(attachment.MimePart);
			return true;
		}

		public IEnumerator<Attachment> GetEnumerator() => m_attachments.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
	public abstract class RoutingAgentFactory : AgentFactory
	{
		public abstract RoutingAgent CreateAgent(SmtpServer server);
	}

	public abstract class SubmittedMessageEventSource { }

	public class QueuedMessageEventArgs
	{
		public QueuedMessageEventArgs(MailItem mailItem) { MailItem = mailItem; }

		public MailItem MailItem { get; }
	}

	public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

	public abstract class RoutingAgent : Agent
	{
		public event SubmittedMessageEventHandler OnSubmittedMessage;

		/// <summary>
		/// The event source passed to handlers is always null here, whereas Exchange's transport
		/// hands agents a real source object. A handler that calls a method on its source would
		/// therefore fail under this stub.
		/// </summary>
		public void RaiseSubmittedMessage(QueuedMessageEventArgs e) { OnSubmittedMessage?.Invoke(null, e); }
	}
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
	public abstract class SmtpReceiveAgentFactory : AgentFactory
	{
		public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
	}

	public class SmtpSession
	{
		public bool AntispamBypass { get; set; }
	}

	public abstract class ReceiveMessageEventSource { }
	public abstract class ReceiveCommandEventSource { }
	public abstract class DisconnectEventSource { }

	public class ReceiveEventArgs
	{
		public SmtpSession SmtpSession { get; set; }
	}

	public class EndOfDataEventArgs : ReceiveEventArgs
	{
		public MailItem MailItem { get; set; }
	}

	public class DisconnectEventArgs : ReceiveEventArgs { }

	public class HeloCommandEventArgs : ReceiveEventArgs
	{
		public string Domain { get; set; }
	}

	public class EhloCommandEventArgs : HeloCommandEventArgs { }

	public class MailCommandEventArgs : ReceiveEventArgs
	{
		public RoutingAddress FromAddress { get; set; }
	}

	public class RcptCommandEventArgs : ReceiveEventArgs
	{
		public RoutingAddress RecipientAddress { get; set; }
	}

	public class RsetCommandEventArgs : ReceiveEventArgs { }

	public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);
	public delegate void DisconnectEventHandler(DisconnectEventSource source, DisconnectEventArgs e);
	public delegate void HeloCommandEventHandler(ReceiveCommandEventSource source, HeloCommandEventArgs e);
	public delegate void EhloCommandEventHandler(ReceiveCommandEventSource source, EhloCommandEventArgs e);
	public delegate void MailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs e);
	public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);
	public delegate void RsetCommandEventHandler(ReceiveCommandEventSource source, RsetCommandEventArgs e);

	public abstract class SmtpReceiveAgent : Agent
	{
		public event EndOfDataEventHandler OnEndOfData;
		public event DisconnectEventHandler OnDisconnect;
		public event HeloCommandEventHandler OnHeloCommand;
		public event EhloCommandEventHandler OnEhloCommand;
		public event MailCommandEventHandler OnMailCommand;
		public event RcptCommandEventHandler OnRcptCommand;
		public event RsetCommandEventHandler OnRsetCommand;

		/// <summary>
		/// Like the routing agent's, every Raise method here invokes its handlers with a null
		/// source.
		/// </summary>
		public void RaiseEndOfData(EndOfDataEventArgs e) { OnEndOfData?.Invoke(null, e); }
		public void RaiseDisconnect(DisconnectEventArgs e) { OnDisconnect?.Invoke(null, e); }
		public void RaiseHeloCommand(HeloCommandEventArgs e) { OnHeloCommand?.Invoke(null, e); }
		public void RaiseEhloCommand(EhloCommandEventArgs e) { OnEhloCommand?.Invoke(null, e); }
		public void RaiseMailCommand(MailCommandEventArgs e) { OnMailCommand?.Invoke(null, e); }
		public void RaiseRcptCommand(RcptCommandEventArgs e) { OnRcptCommand?.Invoke(null, e); }
		public void RaiseRsetCommand(RsetCommandEventArgs e) { OnRsetCommand?.Invoke(null, e); }
	}
}
