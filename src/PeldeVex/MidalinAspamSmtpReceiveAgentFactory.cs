/*
 * Lets the anti-spam receive agent reach the Midalin core. The constructor takes the process-wide
 * core initializer and loads the anti-spam resource manager through a loader it owns. It then
 * keeps the manager pointer that the loader holds. Every agent from CreateAgent shares that
 * pointer and the initializer rather than loading its own. Dispose, the finalizer and Close all
 * end in ReleaseResManagerLoader, which destroys the loader's manager and then frees the loader
 * itself.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace PeldeVex
{
    /// <summary>
    /// Factory for MidalinAspamSmtpReceiveAgent.
    /// </summary>
    public class MidalinAspamSmtpReceiveAgentFactory : SmtpReceiveAgentFactory, IDisposable
    {
        #region methods

        /// <summary>
        /// Initializes the core and loads the anti-spam resource manager, which is null when the
        /// core could not be initialized.
        /// </summary>
        public unsafe MidalinAspamSmtpReceiveAgentFactory()
        {
            m_sysInitializer = MidalinSysInitializer.GetInitializer();
            m_pResManagerLoader = Module1.CreateResManagerLoader(ITAAspmResManager.Create());
            // The manager pointer is read out of the loader once here, so m_pResManagerLoader must
            // be non-null at this point.
            m_pResManager = (ITAAspmResManager*)m_pResManagerLoader->m_pResManager;
        }

        ~MidalinAspamSmtpReceiveAgentFactory()
        {
            Dispose(false);
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false and Dispose passes true, but the flag is not read, so
        /// finalization releases the native loader exactly as an explicit Dispose does.
        /// </summary>
        protected virtual void Dispose(bool bCalledFromDispose)
        {
            Close();
        }

        public override unsafe SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new MidalinAspamSmtpReceiveAgent(m_pResManager, m_sysInitializer);
        }

        public override void Close()
        {
            ReleaseResManagerLoader();
        }

        private unsafe void ReleaseResManagerLoader()
        {
            CMidalinResManagerLoader* pResManagerLoader = m_pResManagerLoader;
            // The null check together with the reset below makes a repeated Close or Dispose do
            // nothing. For example, a test's Close followed later by the finalizer frees the
            // loader only once.
            if (pResManagerLoader != null)
            {
                // The loader's manager is destroyed first, while the loader is still allocated;
                // only then is the loader's own memory released.
                Module1.DestroyResManagerLoader(pResManagerLoader);
                Module1.delete(pResManagerLoader);

                m_pResManagerLoader = null;
            }
        }
        #endregion

        #region members

        private unsafe CMidalinResManagerLoader* m_pResManagerLoader;
        private unsafe ITAAspmResManager* m_pResManager;
        private MidalinSysInitializer m_sysInitializer;
        #endregion
    }
}
