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
/// Both paths call MidalinDestroySysBas, so the core library is torn down on explicit Dispose and
/// again from the finalizer unless SuppressFinalize ran.
/// </summary>
protected virtual void Dispose(bool bCalledFromDispose)
{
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
		// instance is dropped so the next call retries initialization.
		if( instance != null && Module1.MidalinInitializeSysBas() < 0 )
		{
			instance = null;
		}
	}
	return instance;
}

/// <summary>
/// Shared by every caller; GetInitializer does no locking around it.
/// </summary>
private static MidalinSysInitializer instance = null;
}
