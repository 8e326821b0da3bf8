/*
 * Defines the CAN driver setup record tCdrvWinParam and the enums used by it and by driver status
 * reports. The record types its driver kind and thread priority with enumVxDType and
 * enumThreadPriority, while protocol, channel, device number and IRQ stay raw bytes.
 */
using System;

namespace CANopenDotNET
{
	public struct tCdrvWinParam
	{
		public enumVxDType m_VxDType;
		public enumThreadPriority m_ThreadPriority;
		public byte m_bDeviceNr;
		public Int16 m_wIOBase;
		public byte m_bIRQ;
		public System.Net.IPAddress m_IpAddress;
		public Int32 m_wIPPort;
		public Int32 m_dwReconnectTimeout;
		public Int32 m_dwConnectTimeout;
		public Int32 m_dwDisconnectTimeout;
		/// <summary>
		/// Raw byte, not enumIpProtocol, so selecting kUdpProtocol means casting it to byte, which
		/// gives 1.
		/// </summary>
		public byte m_bIpProtocol;
		public byte m_bChannel;
		public Int32 m_dwUserBaudrate;
	}

	public enum enumIpProtocol
	{
		kTcpProtocol		= 0,
		kUdpProtocol		= 1
	}
	
	public enum enumCdrvBaudIndex
	{
		k1MBaud				= 0,
		k800kBaud			= 1,
		k500kBaud			= 2,
		k250kBaud			= 3,
		k125kBaud			= 4,
		k100kBaud			= 5,
		k50kBaud			= 6,
		k20kBaud			= 7,
		k10kBaud			= 8
	}

	public enum enumThreadPriority
	{
		kNormal				= 0,
		kHighest			= 1,
		kTimeCritical		= 2
	}

	public enum enumVxDType 
	{
		kAutoDetect			= 0,
		kPhyCAN				= 1,
		kPCAN_V1_ISA		= 2,
		kPCAN_V1_Dongle		= 3,
		kUSBCAN				= 4,
		kPCAN_PCI			= 5,
		kVxDReserved1		= 6,
		kPCAN_V2_ISA		= 7,
		kPCAN_V2_Dongle		= 8,
		kPCAN_V2_PCI		= 9,
		kPCAN_Dongle		= 10,
		kPCAN_USB			= 11,
		kSCANCONN_USB		= 12,
		kSCANCONN_ETH		= 13,
		kETHCAN				= 14,
		kPCAN_V2_USB		= 15,
		kVirtCAN_RS232		= 16,
		kPCAN_BASIC_PCI		= 17,
		kPCAN_BASIC_Dongle	= 18,
		kPCAN_BASIC_USB		= 19,
		kPCAN_BASIC_ISA		= 20,
		kVCAN_CASE_XL		= 21,
		kASCII2CAN			= 22,
		kKCANLIB			= 23,
		kVector_VXLAPI		= 24,
		kIniDetect			= 255
	}

	/// <summary>
	/// Each status value except kNoError is a single bit, so several can be set at once and tested
	/// with a bitwise AND; for example, kBusOff | kOverrun gives 0x0030. kNoError is zero and only
	/// means that no bit is set.
	/// </summary>
	[Flags] public enum enumCdrvStatus
	{
		kNoError			= 0x0000,
		kWarningLimitSet	= 0x0001,
		kWarningLimitReset	= 0x0002,
		kErrorPassiveSet	= 0x0004,
		kErrorPassiveReset	= 0x0008,
		kBusOff				= 0x0010,
		kOverrun			= 0x0020,
		kStuffError			= 0x0040,
		kFormError			= 0x0080,
		kAckError			= 0x0100,
		kCrcError			= 0x0200,
		kRxBuffHighOverrun	= 0x0400,
		kRxBuffLowOverrun	= 0x1000,
		kBusOffReset		= 0x4000,
		kFirstBusContact	= 0x8000
	}

}
