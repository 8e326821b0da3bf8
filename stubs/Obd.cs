/*
 * Stand-in for the host (not this project's code): the native stack's object dictionary and its
 * heartbeat producer and consumer. Each node has 0x1000, 0x1008, 0x1009, 0x100A and 0x1018 from
 * its identity (read-only), 0x1016:1...8 and 0x1017 (read-write), and 0x2000...0x5FFF, where a
 * write creates the entry. 0x1017 not 0 sends the heartbeat every that many ms; each 0x1016 entry
 * (node-ID << 16 | ms) watches that node's heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CANopenDotNET;

partial class NativeMethods
{
    internal static unsafe tCopKernel ObdReadEntry(void* pObdInstance_p, UInt16 wIndex_p, Byte bSubIndex_p, void* pData_p, UInt32* pdwSize_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pObdInstance_p);
            byte[] abData;
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            tCopKernel Ret = StackNode.ToKernel(Node.OdRead(wIndex_p, bSubIndex_p, out abData));
            if ((Ret == tCopKernel.kCopSuccessful) && (abData.Length > *pdwSize_p))
            {
                Ret = tCopKernel.kCopObdValueLengthError;
            }
            if (Ret == tCopKernel.kCopSuccessful)
            {
                Marshal.Copy(abData, 0, (IntPtr)pData_p, abData.Length);
                *pdwSize_p = (uint)abData.Length;
            }
            return Ret;
        }
    }

    internal static unsafe tCopKernel ObdWriteEntry(void* pObdInstance_p, UInt16 wIndex_p, Byte bSubIndex_p, void* pData_p, UInt32 dwSize_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pObdInstance_p);
            byte[] abData = new byte[dwSize_p];
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            Marshal.Copy((IntPtr)pData_p, abData, 0, abData.Length);
            return StackNode.ToKernel(Node.OdWrite(wIndex_p, bSubIndex_p, abData));
        }
    }

    internal static unsafe tCopKernel HbcGetNextFreeConsumer(void* pHbcInstance_p, Byte* pbSubIndex_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pHbcInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            for (byte bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
            {
                if ((Node.OdValue(0x1016, bSubIndex) & 0xFFFF) == 0)
                {
                    *pbSubIndex_p = bSubIndex;
                    return tCopKernel.kCopSuccessful;
                }
            }
            return tCopKernel.kCopHbcNoFreeEntry;
        }
    }

    internal static unsafe tCopKernel HbcGetNodeState(void* pHbcInstance_p, Byte bNodeId_p, Byte* pbNodeState_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pHbcInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            for (byte bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
            {
                if (((Node.OdValue(0x1016, bSubIndex) >> 16) & 0xFF) == bNodeId_p)
                {
                    *pbNodeState_p = Node.m_aHeartbeatWatch[bSubIndex].m_bState;
                }
            }
            return tCopKernel.kCopSuccessful;
        }
    }
}

internal sealed unsafe partial class StackNode
{
    public const uint kAbortObjectNotExisting = 0x06020000;
    public const uint kAbortSubIndexNotExisting = 0x06090011;
    public const uint kAbortWriteToReadOnly = 0x06010002;

    /// <summary>
    /// What a heartbeat consumer entry has heard of its node.
    /// </summary>
    public sealed class HeartbeatWatch
    {
        public bool m_fHeard;
        public bool m_fLost;
        public long m_lLastHeard;
        public byte m_bState;
    }

    /// <summary>
    /// The entries by index << 8 | subindex.
    /// </summary>
    private readonly Dictionary<int, byte[]> m_Od = new Dictionary<int, byte[]>();
    private readonly HashSet<int> m_OdReadOnly = new HashSet<int>();
    public readonly HeartbeatWatch[] m_aHeartbeatWatch = new HeartbeatWatch[9];
    private long m_lNextHeartbeat;

    public void InitOd(tCcmInitParam* pInitParam_p)
    {
        OdAdd(0x1000, 0, BitConverter.GetBytes(pInitParam_p->m_dwDeviceType), true);
        OdAdd(0x1008, 0, Ascii(pInitParam_p->m_pszDevName), true);
        OdAdd(0x1009, 0, Ascii(pInitParam_p->m_pszHwVersion), true);
        OdAdd(0x100A, 0, Ascii(pInitParam_p->m_pszSwVersion), true);
        OdAdd(0x1016, 0, new byte[] { 8 }, true);
        for (byte bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
        {
            OdAdd(0x1016, bSubIndex, new byte[4], false);
            m_aHeartbeatWatch[bSubIndex] = new HeartbeatWatch();
        }
        OdAdd(0x1017, 0, new byte[2], false);
        OdAdd(0x1018, 0, new byte[] { 4 }, true);
        OdAdd(0x1018, 1, BitConverter.GetBytes(pInitParam_p->m_dwVendorId), true);
        OdAdd(0x1018, 2, BitConverter.GetBytes(pInitParam_p->m_dwProductCode), true);
        OdAdd(0x1018, 3, BitConverter.GetBytes(pInitParam_p->m_dwRevision), true);
        OdAdd(0x1018, 4, BitConverter.GetBytes(pInitParam_p->m_dwSerNum), true);
    }

    private static byte[] Ascii(char* pszText_p)
    {
        return (pszText_p == null) ? new byte[0] : Encoding.ASCII.GetBytes(new string(pszText_p));
    }

    private void OdAdd(int wIndex_p, byte bSubIndex_p, byte[] abData_p, bool fReadOnly_p)
    {
        m_Od[(wIndex_p << 8) | bSubIndex_p] = abData_p;
        if (fReadOnly_p)
        {
            m_OdReadOnly.Add((wIndex_p << 8) | bSubIndex_p);
        }
    }

    /// <summary>
    /// 0 when the entry exists, else the SDO abort code that says what is missing.
    /// </summary>
    private uint OdFind(int wIndex_p, byte bSubIndex_p)
    {
        if (m_Od.ContainsKey((wIndex_p << 8) | bSubIndex_p))
        {
            return 0;
        }
        foreach (int iKey in m_Od.Keys)
        {
            if ((iKey >> 8) == wIndex_p)
            {
                return kAbortSubIndexNotExisting;
            }
        }
        return kAbortObjectNotExisting;
    }

    /// <summary>
    /// Reads an entry; returns 0 or the SDO abort code.
    /// </summary>
    public uint OdRead(int wIndex_p, byte bSubIndex_p, out byte[] abData_p)
    {
        uint dwAbortCode = OdFind(wIndex_p, bSubIndex_p);
        abData_p = (dwAbortCode == 0) ? (byte[])m_Od[(wIndex_p << 8) | bSubIndex_p].Clone() : null;
        return dwAbortCode;
    }

    /// <summary>
    /// Writes an entry; returns 0 or the SDO abort code. The heartbeat times take effect at once.
    /// </summary>
    public uint OdWrite(int wIndex_p, byte bSubIndex_p, byte[] abData_p)
    {
        uint dwAbortCode = OdFind(wIndex_p, bSubIndex_p);
        if ((dwAbortCode != 0) && (wIndex_p >= 0x2000) && (wIndex_p <= 0x5FFF))
        {
            dwAbortCode = 0;
        }
        else if ((dwAbortCode == 0) && m_OdReadOnly.Contains((wIndex_p << 8) | bSubIndex_p))
        {
            dwAbortCode = kAbortWriteToReadOnly;
        }
        if (dwAbortCode == 0)
        {
            m_Od[(wIndex_p << 8) | bSubIndex_p] = (byte[])abData_p.Clone();
            if (wIndex_p == 0x1016)
            {
                m_aHeartbeatWatch[bSubIndex_p] = new HeartbeatWatch();
            }
            else if (wIndex_p == 0x1017)
            {
                m_lNextHeartbeat = VirtualCanBus.Now;
            }
        }
        return dwAbortCode;
    }

    /// <summary>
    /// The value of an entry as an unsigned number, least significant byte first.
    /// </summary>
    public uint OdValue(int wIndex_p, byte bSubIndex_p)
    {
        byte[] abData = m_Od[(wIndex_p << 8) | bSubIndex_p];
        uint dwValue = 0;
        for (int i = Math.Min(abData.Length, 4) - 1; i >= 0; i--)
        {
            dwValue = (dwValue << 8) | abData[i];
        }
        return dwValue;
    }

    /// <summary>
    /// The kernel's result for a local access that ended with an SDO abort code.
    /// </summary>
    public static tCopKernel ToKernel(uint dwAbortCode_p)
    {
        switch (dwAbortCode_p)
        {
            case 0: return tCopKernel.kCopSuccessful;
            case kAbortObjectNotExisting: return tCopKernel.kCopObdIndexNotExist;
            case kAbortSubIndexNotExisting: return tCopKernel.kCopObdSubindexNotExist;
            default: return tCopKernel.kCopObdWriteViolation;
        }
    }

    /// <summary>
    /// Sends the heartbeat when it is due, and reports each watched node silent past its time.
    /// </summary>
    public void TickHeartbeat(long lNow_p)
    {
        uint dwProducerTime = OdValue(0x1017, 0);
        if ((dwProducerTime != 0) && (lNow_p >= m_lNextHeartbeat))
        {
            m_lNextHeartbeat = lNow_p + dwProducerTime;
            Send(0x700 + m_bNodeId, m_bState);
        }
        for (byte bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
        {
            uint dwEntry = OdValue(0x1016, bSubIndex);
            HeartbeatWatch Watch = m_aHeartbeatWatch[bSubIndex];
            if (((dwEntry & 0xFFFF) != 0) && Watch.m_fHeard && !Watch.m_fLost && (lNow_p - Watch.m_lLastHeard > (dwEntry & 0xFFFF)))
            {
                Watch.m_fLost = true;
                HeartbeatEvent((byte)(dwEntry >> 16), enumNMTErrorControlEvent.kHbcConnectionLost);
            }
        }
    }

    /// <summary>
    /// A frame 0x700 + node-ID: a bootup for a master, a heartbeat for the entries watching the node.
    /// </summary>
    private void ReceiveHeartbeat(byte bNodeId_p, byte bState_p)
    {
        if (m_fMaster && (bState_p == 0))
        {
            ReceiveBootup(bNodeId_p);
        }
        for (byte bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
        {
            uint dwEntry = OdValue(0x1016, bSubIndex);
            HeartbeatWatch Watch = m_aHeartbeatWatch[bSubIndex];
            if ((((dwEntry >> 16) & 0xFF) != bNodeId_p) || ((dwEntry & 0xFFFF) == 0))
            {
                continue;
            }
            if (!Watch.m_fHeard || Watch.m_fLost)
            {
                HeartbeatEvent(bNodeId_p, enumNMTErrorControlEvent.kHbcConnected);
            }
            else if (Watch.m_bState != bState_p)
            {
                HeartbeatEvent(bNodeId_p, enumNMTErrorControlEvent.kHbcNodeStateChanged);
            }
            Watch.m_fHeard = true;
            Watch.m_fLost = false;
            Watch.m_lLastHeard = VirtualCanBus.Now;
            Watch.m_bState = bState_p;
        }
    }

    private void HeartbeatEvent(byte bNodeId_p, enumNMTErrorControlEvent Event_p)
    {
        VirtualCanBus.Call(this, delegate { m_HbcEventCallback(m_bHandle, bNodeId_p, (uint)Event_p); });
    }
}
