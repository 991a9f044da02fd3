using System;

/// <summary>
/// It takes care of destroying the system core library.
/// This class uses the classical singleton pattern to reuse one instance of it.
/// </summary>
public class MidalinSysInitializer : IDisposable
{

/// <summary>
/// Private so that instances come only from GetInitializer, which keeps at most one shared
/// instance.
/// </summary>
private MidalinSysInitializer() : base()
{
}

~MidalinSysInitializer()
{
	this.Dispose(false);
}

public void Dispose()
{
	this.Dispose(true);
	System.GC.SuppressFinalize(this);
}
	
/// <summary>
/// Both paths call MidalinDestroySysBas, so the core library is torn down once, on explicit
/// Dispose or else from the finalizer.
/// </summary>
protected virtual void Dispose(bool bCalledFromDispose)
{
	if(m_bDisposed)
	{
		return;
	}
	m_bDisposed = true;
	if(bCalledFromDispose)
	{
		Module1.MidalinDestroySysBas();
		// The core is down: the next GetInitializer initializes it again.
		instance = null;
	}
	else
	{
		Module1.MidalinDestroySysBas();	
	}
}

/// <summary>
/// Returns an instance of MidalinSysInitializer, which can be used to prepare the core functionality.
/// The user should maintain a reference to the returned object as long as the core functionality
/// is needed. After that point the cleanup method dispose should be called to release the system
/// resources held by the core functionality.
/// This method will cause a system initialization if it hasn't already been done.
/// It is guaranteed to return a non-null object unless the system initialization fails.
/// </summary>
/// <returns>An instance of the MidalinSysInitializer, or null if the system initialization fails</returns>
public static MidalinSysInitializer GetInitializer()
{
	if( instance == null )
	{
		instance = new MidalinSysInitializer();
		// A negative result from MidalinInitializeSysBas means initialization failed; the
		// instance is dropped so the next call retries initialization, and its finalizer must
		// not destroy the core that a later instance initializes.
		if( instance != null && Module1.MidalinInitializeSysBas() < 0 )
		{
			System.GC.SuppressFinalize(instance);
			instance = null;
		}
	}
	return instance;
}

/// <summary>
/// Shared by every caller; GetInitializer does no locking around it.
/// </summary>
private static MidalinSysInitializer instance = null;

private bool m_bDisposed = false;
}
