/*
 * Plugs the antivirus scanner into Exchange transport in two places: routing agents on submitted
 * messages and SMTP receive agents at end of data. Each factory initializes the core through the
 * shared MidalinSysInitializer, loads one resource manager, and gives a new MidalinSrvMailScanner
 * holding that resource manager to each agent it creates. An agent hands each message to its
 * scanner's ProcessMessage and then calls ReleaseResources. Routing agents release the scan
 * manager after every message, while receive agents keep it for the whole session and release it
 * on disconnect. Closing or disposing a factory destroys its resource manager loader.
 */
using System;
using System.IO;

using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;

namespace PeldeVex
{
	/// <summary>
	/// This is a factory for Antivirus RoutingAgent.
	/// </summary>
	public partial class MidalinAntivirusRoutingAgentFactory : RoutingAgentFactory, IDisposable
	{
		#region member_functions
		#region CONSTRUCTION_AND_CLEANUP
		/// <summary>
		/// Initializes the core and loads the antivirus resource manager, which is null when the
		/// core could not be initialized.
		/// </summary>
		unsafe public MidalinAntivirusRoutingAgentFactory() : base()
		{
			// GetInitializer returns the one process-wide instance and initializes the core on the
			// first call. Holding the reference keeps the core up for the factory's lifetime. The
			// field is null if initialization failed.
			this.m_sysInitializer = MidalinSysInitializer.GetInitializer();
			this.m_pResManagerLoader = Module1.CreateResManagerLoader(ITAAVResManager.Create());
			this.m_pResManager = (ITAAVResManager *)this.m_pResManagerLoader->m_pResManager;
		}

		/// <summary>
		/// The finalizer runs the same cleanup as Dispose, so the loader is still destroyed when
		/// Dispose is never called.
		/// </summary>
		~MidalinAntivirusRoutingAgentFactory()
		{
			this.Dispose(false);
		}

		public sealed override void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			// Both branches do the same cleanup, so the flag only records which path called.
			if(bCalledFromDispose)
			{
				this.MakeCleanup();
			}
			else
			{
				this.MakeCleanup();
			}
		}
		#endregion

		#region HELPER_FUNCTIONS
		private void MakeCleanup()
		{
			this.Close();
		}

		unsafe private void ReleaseResManagerLoader()
		{
			// The pointer is cleared after the loader is destroyed and freed. A repeated Close or
			// Dispose then finds null and does nothing.
			CMidalinResManagerLoader * pResManagerLoader = m_pResManagerLoader;
			if(pResManagerLoader != null)
			{
				Module1.DestroyResManagerLoader(pResManagerLoader);
				Module1.delete(pResManagerLoader);

				m_pResManagerLoader = null;
			}
		}
		#endregion
		#endregion // end of member_functions

		#region INTERFACE_FUNCTIONS
		unsafe public override RoutingAgent CreateAgent(SmtpServer server)
		{
			// Each agent gets its own scanner, but every scanner built here points at the same
			// resource manager, which stays owned by this factory's loader.
			return new MidalinAntivirusRoutingAgent(new MidalinSrvMailScanner(this.m_pResManager));
		}

		public override void Close()
		{
			this.ReleaseResManagerLoader();
		}
		#endregion

		#region CONSTANTS
		#endregion

		#region MEMBER DATA
		unsafe private CMidalinResManagerLoader * m_pResManagerLoader;
		unsafe private ITAAVResManager * m_pResManager;
		private MidalinSysInitializer m_sysInitializer; 
		#endregion
	}


	/// <summary>
	/// The Agent to do anti-virus scanning of submitted messages.
	/// </summary>
	public class MidalinAntivirusRoutingAgent : RoutingAgent, IDisposable
	{
		#region member_functions
		#region CONSTRUCTION_AND_CLEANUP
		public MidalinAntivirusRoutingAgent(MidalinSrvMailScanner virusScanner) : base()
		{
			this.m_virusScanner = virusScanner;
			// The agent takes its own reference to the same shared initializer that the factory
			// holds.
			this.m_sysInitializer = MidalinSysInitializer.GetInitializer();
			this.OnSubmittedMessage += new SubmittedMessageEventHandler(MidalinAntivirusSubmittedMessageEventHandler);
		}
		
		~MidalinAntivirusRoutingAgent()
		{
			this.Dispose(false);
		}

		public sealed override void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			if(bCalledFromDispose)
			{
				this.MakeCleanup();
			}
			else
			{
				this.MakeCleanup();
			}
		}
		#endregion

		#region HELPER_FUNCTIONS
		private void MakeCleanup()
		{
			// Only the scanner's scan manager is deleted. The resource manager belongs to the
			// factory and is left alone.
			this.m_virusScanner.ReleaseResources(true);
		}
		#endregion
		#endregion // end of member_functions

		#region INTERFACE_FUNCTIONS

		/// <summary>
		/// Scans a MimeDocument directly, without a transport event. The scan manager is released
		/// afterwards, as in the submitted-message handler.
		/// </summary>
		public void TestMessageProcessing(MimeDocument mimeDocument)
		{
			EmailMessage emailMessage;

			if (this.m_virusScanner != null)
			{
				emailMessage = EmailMessage.Create(mimeDocument);

				if (emailMessage == null)
				{
					// A null message still releases the scan manager, so the next call starts with
					// a fresh one.
					this.m_virusScanner.ReleaseResources(true);
					return;
				}

				this.m_virusScanner.ProcessMessage(emailMessage);
				this.m_virusScanner.ReleaseResources(true);
			}
		}

		public void MidalinAntivirusSubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs args)
		{
			if (this.m_virusScanner != null)
			{
				// A missing message skips the scan but still drops the scan manager.
				if (args == null || args.MailItem == null)
				{
					this.m_virusScanner.ReleaseResources(true);
					return;
				}

				// The finally block makes sure the scan manager is released even if ProcessMessage
				// throws. Each submitted message therefore gets a new scan manager from the
				// resource manager.
				try
				{
					this.m_virusScanner.ProcessMessage(args.MailItem.Message);
				}
				finally
				{
					this.m_virusScanner.ReleaseResources(true);
				}
			}
		}
		#endregion

		#region MEMBER DATA
		private MidalinSrvMailScanner m_virusScanner;
		private MidalinSysInitializer m_sysInitializer;
		#endregion
	}


	/// <summary>
	/// Factory for MidalinAntivirusSmtpReceiveAgent.
	/// </summary>
	public partial class MidalinAntivirusSmtpReceiveAgentFactory : SmtpReceiveAgentFactory, IDisposable
	{
		#region member_functions
		#region CONSTRUCTION_AND_CLEANUP
		/// <summary>
		/// Initializes the core and loads the antivirus resource manager, which is null when the
		/// core could not be initialized.
		/// </summary>
		unsafe public MidalinAntivirusSmtpReceiveAgentFactory() : base()
		{
			this.m_sysInitializer = MidalinSysInitializer.GetInitializer();
			this.m_pResManagerLoader = Module1.CreateResManagerLoader(ITAAVResManager.Create());
			this.m_pResManager = (ITAAVResManager *)this.m_pResManagerLoader->m_pResManager;
		}

		~MidalinAntivirusSmtpReceiveAgentFactory()
		{
			this.Dispose(false);
		}

		public sealed override void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			if(bCalledFromDispose)
			{
				this.MakeCleanup();
			}
			else
			{
				this.MakeCleanup();
			}
		}
		#endregion

		#region HELPER_FUNCTIONS
		private void MakeCleanup()
		{
			this.Close();
		}

		unsafe private void ReleaseResManagerLoader()
		{
			CMidalinResManagerLoader * pResManagerLoader = m_pResManagerLoader;
			if(pResManagerLoader != null)
			{
				Module1.DestroyResManagerLoader(pResManagerLoader);
				Module1.delete(pResManagerLoader);

				m_pResManagerLoader = null;
			}
		}
		#endregion
		#endregion // end of member_functions

		#region INTERFACE_FUNCTIONS
		unsafe public override SmtpReceiveAgent CreateAgent(SmtpServer server)
		{
			return new MidalinAntivirusSmtpReceiveAgent(new MidalinSrvMailScanner(this.m_pResManager));
		}

		public override void Close()
		{
			this.ReleaseResManagerLoader();
		}
		#endregion

		#region CONSTANTS
		#endregion

		#region MEMBER DATA
		unsafe private CMidalinResManagerLoader * m_pResManagerLoader;
		unsafe private ITAAVResManager * m_pResManager;
		private MidalinSysInitializer m_sysInitializer; 
		#endregion
	}

	/// <summary>
	/// The Agent to do anti-virus scanning. EndOfData callback, which is the main
	/// entry point, passes the received message to the scanner.
	/// </summary>
	public class MidalinAntivirusSmtpReceiveAgent : SmtpReceiveAgent, IDisposable
	{
		#region member_functions
		#region CONSTRUCTION_AND_CLEANUP
		public MidalinAntivirusSmtpReceiveAgent(MidalinSrvMailScanner virusScanner) : base()
		{
			this.m_virusScanner = virusScanner;
			this.m_sysInitializer = MidalinSysInitializer.GetInitializer();
			// EndOfData scans each received message. Disconnect frees the scan manager that those
			// scans share for the session.
			OnEndOfData += new EndOfDataEventHandler(MidalinAntivirusEndOfDataEventHandler);
			OnDisconnect += new DisconnectEventHandler(MidalinAntivirusDisconnectEventHandler);
		}
		
		~MidalinAntivirusSmtpReceiveAgent()
		{
			this.Dispose(false);
		}

		public sealed override void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		protected virtual void Dispose(bool bCalledFromDispose)
		{
			if(bCalledFromDispose)
			{
				this.MakeCleanup();
			}
			else
			{
				this.MakeCleanup();
			}
		}
		#endregion

		#region HELPER_FUNCTIONS
		private void MakeCleanup()
		{
			this.m_virusScanner.ReleaseResources(true);
		}
		#endregion
		#endregion // end of member_function

		#region INTERFACE_FUNCTIONS
		public void TestMessageProcessing(MimeDocument mimeDocument)
		{
			EmailMessage emailMessage;

			if (this.m_virusScanner != null)
			{
				emailMessage = EmailMessage.Create(mimeDocument);

				if (emailMessage == null)
				{
					this.m_virusScanner.ReleaseResources(true);
					return;
				}

				this.m_virusScanner.ProcessMessage(emailMessage);
				this.m_virusScanner.ReleaseResources(true);
			}
		}

		public void MidalinAntivirusEndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs args)
		{
			if (this.m_virusScanner != null)
			{
				if (args == null || args.MailItem == null)
				{
					// Passing false keeps the scan manager, because ReleaseResources deletes it
					// only when bReleaseAll is true. One scan manager therefore serves every
					// message in the session until disconnect.
					this.m_virusScanner.ReleaseResources(false);
					return;
				}

				this.m_virusScanner.ProcessMessage(args.MailItem.Message);
				// After this call the scan manager is kept, so the next message in the same
				// session reuses it.
				this.m_virusScanner.ReleaseResources(false);
			}
		}

		public void MidalinAntivirusDisconnectEventHandler(DisconnectEventSource source, DisconnectEventArgs args)
		{
			// The field is copied to a local first, so the null check and the call use the same
			// scanner.
			MidalinSrvMailScanner virusScanner = this.m_virusScanner;
			if (virusScanner != null)
			{
				// Passing true deletes the session's scan manager. If the agent is used again,
				// ProcessMessage obtains a new one.
				virusScanner.ReleaseResources(true);
			}
		}

		#endregion

		#region MEMBER DATA
		private MidalinSrvMailScanner m_virusScanner;
		private MidalinSysInitializer m_sysInitializer;
		#endregion
	}
}
