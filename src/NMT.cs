using System;

namespace CANopenDotNET
{
	public enum enumNMTState
	{
		kInitialisation = 0x00,
		kStopped = 0x04,
		kOperational = 0x05,
		kPreOperational = 0x7F
	}

	/// <summary>
	/// Enumeration contains possible NMT events
	/// </summary>
	public enum enumNMTEvent
	{
		kEnterInitialising = 0x01,
		kResetNode = 0x02,
		kPreResetCommunication = 0x03,
		kResetCommunication = 0x04,
		kPostResetCommunication = 0x05,
		kEnterPreOperational = 0x10,
		kEnterOperational = 0x20,
		kEnterStopped = 0x30
	}

	public enum enumNMTCommand
	{
		kStartRemoteNode = 0x01,
		kStopRemoteNode = 0x02,
		kEnterPreOperational = 0x80,
		kResetNode = 0x81,
		kResetCommunication = 0x82
	}

	public struct tLifeGuardParam
	{
		public Int16 m_wTime;
		public Byte m_bFactor;
	}

	public enum enumNMTErrorControlEvent
	{
		kIdle = 0x00,
		kLgConnected = 0x10,			//< \brief Lifeguarding connected
		kLgMsgLost = 0x11,				//< \brief Guarding dialog lost under toggle bit control
		kLgLostConnection = 0x12,		//< \brief Nodeguarding connection lost
		kBootupReceived = 0x20,			//< \brief called in NMT-Slave or NMT-Master Mode
		kLgNodeStateChanged = 0x31,
		kLgToggleError = 0x32,
		kLgSuspended = 0x33,
		kLgNoAnswer = 0x34,
		kHbcConnected = 0x40,			//< \brief Heartbeat connection to remote Node started
		kHbcConnectionLost = 0x41,		//< \brief Heartbeat connection lost
		kHbcNodeStateChanged = 0x42,	//< \brief Heartbeat connection has changed the state
		kUnknown = 0xFF
	};
}
