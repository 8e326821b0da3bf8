/*
 * Declares the LSS modes, configuration states and inquiry flags, plus three structs for bit
 * timing, node address and identify ranges. The structs use sequential layout with Pack = 1, so
 * their fields keep declaration order with no padding between them.
 */
using System;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
	/// <summary>
	/// Enum contains possible LMT states.
	/// </summary>
	public enum enumLSSMode
	{
		kOperation = 0x00,
		kConfiguration = 0x01
	}

	/// <summary>
	/// Enum contains possible configuration states.
	/// </summary>
	public enum enumLSSConfigureState
	{
		kIdle = 0x00,
		kNodeId = 0x01,
		kConfigureBitTiming = 0x02,
		kActivateBitTiming = 0x03,
		kStore = 0x04
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct tLSSBitTiming
	{
		public byte m_bTableSelector;
		public byte m_bTableIndex;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct tLSSAddress 
	{
		public UInt32 m_dwVendorId;
		public UInt32 m_dwProductCode;
		public UInt32 m_dwRevision;
		public UInt32 m_dwSerNum;
	}

	[Flags] public enum enumLSSInquiryService 
	{
		kNone = 0,
		kVendorId = 1,
		kProductCode = 2,
		kRevision = 4,
		kSerNum = 8,
		kNodeId = 16,
		/// <summary>
		/// kAll is 31, the OR of the five single-bit services 1, 2, 4, 8 and 16.
		/// </summary>
		kAll = 31
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct tLSSIdentifyParam 
	{
		public UInt32 m_dwVendorId;
		public UInt32 m_dwProductCode;
		public UInt32 m_dwRevisionLow;
		public UInt32 m_dwRevisionHigh;
		public UInt32 m_dwSerNumLow;
		public UInt32 m_dwSerNumHigh;
	}
}
