/*
 * Stand-in for the native CANopen stack's types (host code, not this project's): the structures,
 * codes and callback shapes that src/NativeMethods.cs and the wrapper classes name. A field exists only
 * where the wrapper or the stand-in uses it; the other types stay empty.
 */
using System;
using CANopenDotNET;

/// <summary>
/// Result codes of the native stack; each has the value of its enumCopKernel twin.
/// </summary>
public enum tCopKernel
{
    kCopSuccessful = enumCopKernel.kSuccessful,
    kErrOk = enumCopKernel.kSuccessful,
    kCopIllegalInstance = enumCopKernel.kIllegalInstance,
    kCopNoFreeInstance = enumCopKernel.kNoFreeInstance,
    kCopInvalidNodeId = enumCopKernel.kInvalidNodeId,
    kCopNoResource = enumCopKernel.kNoResource,
    kCopCdrvIllegalBdi = enumCopKernel.kCdrvIllegalBdi,
    kCopCobAlreadyExist = enumCopKernel.kCobAlreadyExist,
    kCopCobRestrictedCanId = enumCopKernel.kCobRestrictedCanId,
    kCopObdIndexNotExist = enumCopKernel.kObdIndexNotExist,
    kCopObdSubindexNotExist = enumCopKernel.kObdSubindexNotExist,
    kCopObdWriteViolation = enumCopKernel.kObdWriteViolation,
    kCopObdValueLengthError = enumCopKernel.kObdValueLengthError,
    kCopSdocClientNotExist = enumCopKernel.kSdocClientNotExist,
    kCopSdocBusy = enumCopKernel.kSdocBusy,
    kCopSdocEntryAlreadyDefined = enumCopKernel.kSdocEntryAlreadyDefined,
    kCopHbcNoFreeEntry = enumCopKernel.kHbcNoFreeEntry,
    kCopLssmTimeout = enumCopKernel.kLssmTimeout,
    kCopLssmErrorInConfirm = enumCopKernel.kLssmErrorInConfirm
}

/// <summary>
/// What a call of the WinEvent callback reports; dwParam1 carries the driver state, the NMT
/// command or the LSS command, dwParam2 and dwParam3 the LSS result and value.
/// </summary>
internal enum tCcmWinEvent : uint
{
    kCcmWinEventCdrvState = 1,
    kCcmWinEventNmtCommand = 2,
    kCcmWinEventLssConfirm = 3
}

/// <summary>
/// LSS command specifiers (CiA 305).
/// </summary>
internal enum tLssCommand : byte
{
    kLssSwitchModeGlobal = 0x04,
    kLssConfigureNodeId = 0x11,
    kLssConfigureBitTiming = 0x13,
    kLssActivateBitTiming = 0x15,
    kLssStoreConfiguration = 0x17,
    kLssInquireVendorId = 0x5A,
    kLssInquireNodeId = 0x5E
}

internal enum tTgtOsCallType
{
    kTgtOsCallFromTask = 0
}

internal unsafe struct tCcmInitParam
{
    public byte m_bNodeId;
    public byte m_bBaudIndex;
    public byte m_fMaster;
    public uint m_dwDeviceType;
    public uint m_dwVendorId;
    public uint m_dwProductCode;
    public uint m_dwRevision;
    public uint m_dwSerNum;
    public char* m_pszDevName;
    public char* m_pszHwVersion;
    public char* m_pszSwVersion;
    public IntPtr m_fpNmtEventCallback;
    public IntPtr m_fpNmtmEventCallback;
    public IntPtr m_fpWinEventCallback;
    public IntPtr m_fpHbcEventCallback;
}

/// <summary>
/// What the CCM keeps for one instance handle: the module instances that the kernel calls take.
/// </summary>
public unsafe struct _tag_tCcmInstanceInfo
{
    public byte m_bInstanceHandle;
    public void* m_pObdInstance;
    public void* m_pNmtmInstance;
    public void* m_pHbcInstance;
    public void* m_pSdocInstance;
    public void* m_pLssmInstance;
    public void* m_pCobInstance;
    public IntPtr m_fpEmccEventCallback;
}

internal struct tNmtmSlaveInfo
{
    public byte m_bNodeState;
}

internal struct _tagSdocParam
{
    public ushort m_wSdocIndex;
    public uint m_dwCobIdRx;
    public uint m_dwCobIdTx;
    public byte m_bServerNodeId;
    public uint m_dwTimeout;
    public ushort m_wNetworkId;
    public byte m_bRemoteNodeId;
}

public unsafe struct _tagSdocTransferParam
{
    public ushort m_wSdocIndex;
    public ushort m_wObjIndex;
    public byte m_bObjSubIndex;
    public byte m_fWrite;
    public byte m_bSdoType;
    public void* m_pData;
    public uint m_dwDataSize;
    public uint m_dwTimeout;
    public IntPtr m_fpCbFinished;
}

internal struct _tagSdocNetworkParam
{
    public ushort m_wSdocIndex;
    public ushort m_wNetworkId;
    public byte m_bRemoteNodeId;
    public uint m_dwTimeout;
    public IntPtr m_fpCbFinished;
}

internal struct _tagSdocCbFinishParam
{
    public byte m_bSdoState;
    public uint m_dwAbortCode;
    public uint m_dwTransferredBytes;
}

internal struct tLssmBitTiming
{
    public byte m_bTableSelector;
    public byte m_bTableIndex;
}

internal unsafe struct tEmcParam
{
    public ushort m_wErrorCode;
    public byte m_bErrorRegister;
    public fixed byte m_abManufacturer[5];
}

public unsafe struct tCobParam
{
    public uint m_dwCanId;
    public byte m_bCobType;
    public byte m_bSize;
    public fixed byte m_abData[8];
    public uint m_dwCycleTime;
    public uint m_dwTime;
    public IntPtr m_fpCobCallback;
}

// The wrapper hands these function pointers to the stack; the stand-in calls them back.
internal delegate tCopKernel tCcmWinEventCallback(byte InstanceHandle, uint dwEvent_p, long dwParam1_p, long dwParam2_p, long dwParam3_p, long dwParam4_p);
internal delegate tCopKernel tCcmNmtEventCallback(byte InstanceHandle, uint NmtEvent_p);
internal delegate tCopKernel tCcmErrCtrlEventCallback(byte InstanceHandle, byte bNodeId_p, uint ErrCtrlEvent_p);
internal unsafe delegate tCopKernel tCcmEmccEventCallback(byte InstanceHandle, byte bNodeId_p, tEmcParam* pEmcParam_p);
internal unsafe delegate tCopKernel tCobCallback(byte InstanceHandle, tCobParam* pCobParam, uint Event_p);
internal unsafe delegate void tSdocCbFinished(byte InstanceHandle, _tagSdocCbFinishParam* pParamList_p);

// Native types that NativeMethods names and nothing here reads.
internal struct HWND__ { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _EXCEPTION_POINTERS { }
internal struct tCdrvInitParam { }
internal struct tCdrvMsg { }
internal struct tCobInitParam { }
internal struct tEmccInitParam { }
internal struct tEmcpInitParam { }
internal struct tHbcInitParam { }
internal struct tHbpInitParam { }
internal struct tLssAddress { }
internal struct tLssmIdentifyParam { }
internal struct tLssmInitParam { }
internal struct tNmtInitParam { }
internal struct tNmtmInitParam { }
internal struct tNmtmSlaveParam { }
internal struct tNmtsInitParam { }
internal struct tObdEntry { }
internal struct tObdInitParam { }
internal struct tObdSubEntry { }
internal struct tSdocInitParam { }
internal struct tSdosInitParam { }
internal struct tTgtThrdParam { }
internal struct tTgtThrdReturn { }
internal struct tVarParam { }
