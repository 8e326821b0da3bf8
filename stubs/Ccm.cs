/*
 * Stand-in for the host (not this project's code): the native stack's communication manager
 * (CCM), its target OS signal and its NMT. CcmInitCANopen puts a node on the virtual bus under a
 * free handle of 16; the node sends its bootup and is pre-operational, and a master then goes
 * operational, starts all nodes, and reports and starts each node whose bootup it hears later.
 * A slave follows the NMT commands addressed to its node-ID or to all nodes.
 */
using System;
using System.Runtime.InteropServices;
using CANopenDotNET;

partial class NativeMethods
{
    /// <summary>
    /// The CCM's instance info of each handle, allocated once and kept for the process.
    /// </summary>
    private static readonly IntPtr[] s_apInstanceInfo = new IntPtr[16];

    /// <summary>
    /// The version of this stand-in, 1.0.0: major in the low byte, minor in the next one,
    /// release in the upper 16 bits.
    /// </summary>
    internal static UInt32 CopGetStackVersion()
    {
        return 1U | (0U << 8) | (0U << 16);
    }

    internal unsafe static tCopKernel CcmInitCANopen(Byte* pInstanceHandle, tCcmInitParam* pInitParam_p, UInt32 FirstCall_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            if ((*pInstanceHandle < 16) && (VirtualCanBus.s_aNodes[*pInstanceHandle] != null))
            {
                return tCopKernel.kCopIllegalInstance;
            }
            if ((pInitParam_p->m_bNodeId < 1) || (pInitParam_p->m_bNodeId > 127))
            {
                return tCopKernel.kCopInvalidNodeId;
            }
            if (pInitParam_p->m_bBaudIndex > 8)
            {
                return tCopKernel.kCopCdrvIllegalBdi;
            }
            int iHandle = Array.IndexOf(VirtualCanBus.s_aNodes, null);
            if (iHandle < 0)
            {
                return tCopKernel.kCopNoFreeInstance;
            }
            if (s_apInstanceInfo[iHandle] == IntPtr.Zero)
            {
                s_apInstanceInfo[iHandle] = Marshal.AllocHGlobal(sizeof(_tag_tCcmInstanceInfo));
            }
            _tag_tCcmInstanceInfo* pInfo = (_tag_tCcmInstanceInfo*)s_apInstanceInfo[iHandle];
            *pInfo = new _tag_tCcmInstanceInfo();
            pInfo->m_bInstanceHandle = (byte)iHandle;
            // Every module instance of the node is the instance info itself, which leads back to it.
            pInfo->m_pObdInstance = pInfo->m_pNmtmInstance = pInfo->m_pHbcInstance = pInfo;
            pInfo->m_pSdocInstance = pInfo->m_pLssmInstance = pInfo->m_pCobInstance = pInfo;

            StackNode Node = new StackNode();
            Node.m_bHandle = (byte)iHandle;
            Node.m_bNodeId = pInitParam_p->m_bNodeId;
            Node.m_fMaster = (pInitParam_p->m_fMaster != 0);
            Node.m_pInfo = pInfo;
            Node.m_WinEventCallback = StackNode.Callback<tCcmWinEventCallback>(pInitParam_p->m_fpWinEventCallback);
            Node.m_NmtEventCallback = StackNode.Callback<tCcmNmtEventCallback>(pInitParam_p->m_fpNmtEventCallback);
            Node.m_NmtmEventCallback = StackNode.Callback<tCcmErrCtrlEventCallback>(pInitParam_p->m_fpNmtmEventCallback);
            Node.m_HbcEventCallback = StackNode.Callback<tCcmErrCtrlEventCallback>(pInitParam_p->m_fpHbcEventCallback);
            Node.InitOd(pInitParam_p);
            Node.m_fRunning = true;
            VirtualCanBus.s_aNodes[iHandle] = Node;
            *pInstanceHandle = (byte)iHandle;
            VirtualCanBus.Post(Node.Boot);
            return tCopKernel.kCopSuccessful;
        }
    }

    internal unsafe static tCopKernel CcmShutDownCANopen(Byte InstanceHandle_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = (InstanceHandle_p < 16) ? VirtualCanBus.s_aNodes[InstanceHandle_p] : null;
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            Node.m_fRunning = false;
            VirtualCanBus.s_aNodes[InstanceHandle_p] = null;
            *Node.m_pInfo = new _tag_tCcmInstanceInfo();
            Node.m_pInfo->m_bInstanceHandle = InstanceHandle_p;
            return tCopKernel.kCopSuccessful;
        }
    }

    internal unsafe static _tag_tCcmInstanceInfo* CcmGetInstancePtr(Byte InstanceHandle_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            return ((InstanceHandle_p < 16) && (VirtualCanBus.s_aNodes[InstanceHandle_p] != null)) ? (_tag_tCcmInstanceInfo*)s_apInstanceInfo[InstanceHandle_p] : null;
        }
    }

    /// <summary>
    /// Wakes the stack thread.
    /// </summary>
    internal static Int32 TgtOsSignalEventEx(Byte InstanceHandle_p, UInt32 dwThreadNr_p, UInt32 dwEventNr_p, tTgtOsCallType CallType_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            VirtualCanBus.Post(delegate { });
        }
        return 1;
    }

    internal static unsafe Byte ObdGetNodeState(void* pObdInstance_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pObdInstance_p);
            return (Node != null) ? Node.m_bState : (byte)0;
        }
    }

    internal static unsafe tCopKernel NmtmGetSlaveInfo(void* pNmtmInstance_p, Byte bNodeId_p, tNmtmSlaveInfo* pSlaveInfo_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pNmtmInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            pSlaveInfo_p->m_bNodeState = Node.m_abSlaveState[bNodeId_p & 0x7F];
            return tCopKernel.kCopSuccessful;
        }
    }
}

internal sealed unsafe partial class StackNode
{
    /// <summary>
    /// A master's view of the state of each node it has heard booting.
    /// </summary>
    public byte[] m_abSlaveState = new byte[128];

    /// <summary>
    /// The delegate of a function pointer the wrapper handed in; null for none.
    /// </summary>
    public static T Callback<T>(IntPtr fpCallback_p) where T : class
    {
        if (fpCallback_p == IntPtr.Zero)
        {
            return null;
        }
        // Mono hands back the wrapper's own delegate for a pointer that it made of one.
        Delegate Callback = Marshal.GetDelegateForFunctionPointer(fpCallback_p, typeof(T));
        return (Callback as T) ?? (T)(object)Delegate.CreateDelegate(typeof(T), Callback.Target, Callback.Method);
    }

    /// <summary>
    /// Boots the node: a node-ID configured over LSS takes effect, the bootup is sent and the node
    /// is pre-operational; a master then goes operational and starts all nodes.
    /// </summary>
    public void Boot()
    {
        if (!m_fRunning)
        {
            return;
        }
        if (m_bLssNodeId != 0)
        {
            m_bNodeId = m_bLssNodeId;
            m_bLssNodeId = 0;
        }
        m_bState = (byte)enumNMTState.kPreOperational;
        Send(0x700 + m_bNodeId, 0);
        NmtEvent(enumNMTEvent.kEnterPreOperational);
        if (m_fMaster)
        {
            VirtualCanBus.Post(delegate
            {
                if (m_fRunning)
                {
                    SetState(enumNMTState.kOperational, enumNMTEvent.kEnterOperational);
                    Send(0x000, (byte)enumNMTCommand.kStartRemoteNode, 0);
                }
            });
        }
    }

    private void SetState(enumNMTState NmtState_p, enumNMTEvent NmtEvent_p)
    {
        m_bState = (byte)NmtState_p;
        NmtEvent(NmtEvent_p);
    }

    private void NmtEvent(enumNMTEvent NmtEvent_p)
    {
        VirtualCanBus.Call(this, delegate { m_NmtEventCallback(m_bHandle, (uint)NmtEvent_p); });
    }

    /// <summary>
    /// An NMT frame [command, node-ID]: a slave addressed by it reports the command through
    /// WinEvent, then changes its state.
    /// </summary>
    private void ReceiveNmt(byte[] abData_p)
    {
        if (m_fMaster || (abData_p.Length < 2) || ((abData_p[1] != 0) && (abData_p[1] != m_bNodeId)))
        {
            return;
        }
        byte bCommand = abData_p[0];
        VirtualCanBus.Call(this, delegate { m_WinEventCallback(m_bHandle, (uint)tCcmWinEvent.kCcmWinEventNmtCommand, bCommand, 0, 0, 0); });
        switch ((enumNMTCommand)bCommand)
        {
            case enumNMTCommand.kStartRemoteNode:
                SetState(enumNMTState.kOperational, enumNMTEvent.kEnterOperational);
                break;
            case enumNMTCommand.kStopRemoteNode:
                SetState(enumNMTState.kStopped, enumNMTEvent.kEnterStopped);
                break;
            case enumNMTCommand.kEnterPreOperational:
                SetState(enumNMTState.kPreOperational, enumNMTEvent.kEnterPreOperational);
                break;
            case enumNMTCommand.kResetNode:
                SetState(enumNMTState.kInitialisation, enumNMTEvent.kResetNode);
                VirtualCanBus.Post(Boot);
                break;
            case enumNMTCommand.kResetCommunication:
                SetState(enumNMTState.kInitialisation, enumNMTEvent.kResetCommunication);
                VirtualCanBus.Post(Boot);
                break;
        }
    }

    /// <summary>
    /// A master reports the bootup of a node, then starts it.
    /// </summary>
    private void ReceiveBootup(byte bNodeId_p)
    {
        m_abSlaveState[bNodeId_p] = (byte)enumNMTState.kPreOperational;
        VirtualCanBus.Call(this, delegate { m_NmtmEventCallback(m_bHandle, bNodeId_p, (uint)enumNMTErrorControlEvent.kBootupReceived); });
        VirtualCanBus.Post(delegate
        {
            if (m_fRunning)
            {
                m_abSlaveState[bNodeId_p] = (byte)enumNMTState.kOperational;
                Send(0x000, (byte)enumNMTCommand.kStartRemoteNode, bNodeId_p);
            }
        });
    }
}
