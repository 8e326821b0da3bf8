using System;

namespace CANopenDotNET
{
	public enum enumSDOType
	{
		kAuto										= 0,
		kSegment,
		kBlock,
	}

	public enum enumSDOState
	{
		kNotActive									= 0,
		kRunning,
		kTxAborted,
		kRxAborted,
		kFinished
	}

	[Flags] public enum enumCobType
	{
		kSend										= 0x00,	///< \brief Server transmit COB (asynchronous dataflow)
		kRecv										= 0x01, ///< \brief Server receive COB (asynchronous dataflow)
		kRmtSend									= 0x02,	///< \brief Server COB Remote Transmission Request (asynchronous dataflow)
		kRmtRecv									= 0x03,	///< \brief Server COB Remote Request (asynchronous dataflow)
		kForceSend									= 0x04, ///< \brief Forced sending even in NMT state PREOP (cyclic dataflow). Useful for testing
		kForceRmtRecv								= 0x07,	///< \brief Forced receiving even in NMT state PREOP (acyclic dataflow). Usefull for testing
		kCyclicSend									= 0x08,	///< \brief Periodic cyclic sending (cyclic dataflow)
		kCyclicRmtSend								= 0x0A,	///< \brief also Periodic cyclic sending, but only if remote frame request arrive (cyclic dataflow)

		kFilter										= 0x0F,	///< \brief Only filter CAN-ID, no frame administration.

		kExtended									= 0x80	///< \brief Extended identifier
	}
}
