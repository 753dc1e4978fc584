using System.Runtime.InteropServices;

using System.Runtime.CompilerServices;

namespace OpenNETCF.Net
{
	/// <summary>
	/// Defines properties for the ConnectionManager class
	/// </summary>
	public enum ConnectionPriority
	{
		/// <summary/>
		Voice				= 0x00020000,
		/// <summary/>
		UserInteractive		= 0x00008000,
		/// <summary/>
		UserBackground		= 0x00002000,
		/// <summary/>
		UserIdle			= 0x00000800,
		/// <summary/>
		HighPriorityBackground= 0x00000200,
		/// <summary/>
		IdleBackground		= 0x00000080,
		/// <summary/>
		ExternalInteractive	= 0x00000020,
		/// <summary/>
		LowBackground		= 0x00000008,
		/// <summary/>
		Cached				= 0x00000002
	}

	/// <summary>
	/// Defines connection statuses
	/// </summary>
	public enum ConnectionStatus
	{
		/// <summary/>
		Unknown = 0,
		/// <summary/>
		Connected = 0x10,
		/// <summary/>
		Disconnected = 0x20,
		/// <summary/>
		ConnectionFailed = 0x21,
		/// <summary/>
		ConnectionCancelled = 0x22,
		/// <summary/>
		ConnectionDisabled = 0x23,
		/// <summary/>
		NoPathToDestination = 0x24,
		/// <summary/>
		WaitingForPath = 0x25,
		/// <summary/>
		WaitingForPhone = 0x26,
		/// <summary/>
		WaitingConnection = 0x40,
		/// <summary/>
		WaitingForResource = 0x41,
		/// <summary/>
		WaitingForNetwork = 0x42,
		/// <summary/>
		WaitingDisconnection = 0x80,
		/// <summary/>
		WaitingConnectionAbort = 0x81
	}

	/// <summary>
	/// Defines properties for the ConnectionManager class
	/// </summary>
	public enum ConnectionMode
	{
		/// <summary/>
		Synchronous,	// Sychronous mode (blocking). In the Open() the function will block till connection is achieved.
		/// <summary/>
		Asynchronous,	// Asynchronous mode (non-blocking). In the Open() the function will return immediatly
						// after the indication of asynchronous establishment.
		/// <summary/>
		DESTINATION		// Connects to the destination network given by its guid (Dialer).
	}
}
