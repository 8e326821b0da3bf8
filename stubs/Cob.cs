/*
 * Stand-in for the host (not this project's code): the native stack's COB manager and its
 * emergency consumer. CobDefine refuses the CAN-IDs that CiA 301 restricts and an id already
 * defined on the node; a frame with a receive COB's id goes into its tCobParam with its length and
 * receive time, then its callback runs. EMCY frames 0x081...0x0FF of 8 bytes reach each node that
 * has an EMCY consumer callback in its instance info.
 */
using System;
using System.Collections.Generic;
using CANopenDotNET;

partial class NativeMethods
{
    internal static unsafe tCopKernel CobDefine(void* pCobInstance_p, tCobParam* pCobParam_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pCobInstance_p);
            int wCanId = (int)(pCobParam_p->m_dwCanId & 0x7FF);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            // CiA 301: NMT, SYNC/EMCY, TIME, the default SDO, heartbeat and LSS identifiers.
            if ((wCanId <= 0x07F) || ((wCanId >= 0x101) && (wCanId <= 0x180)) || ((wCanId >= 0x581) && (wCanId <= 0x5FF))
                || ((wCanId >= 0x601) && (wCanId <= 0x67F)) || ((wCanId >= 0x6E0) && (wCanId <= 0x6FF)) || (wCanId >= 0x701))
            {
                return tCopKernel.kCopCobRestrictedCanId;
            }
            if (Node.m_Cobs.ContainsKey(wCanId))
            {
                return tCopKernel.kCopCobAlreadyExist;
            }
            Node.m_Cobs[wCanId] = (IntPtr)pCobParam_p;
            return tCopKernel.kCopSuccessful;
        }
    }

    internal static unsafe tCopKernel CobUndefine(void* pCobInstance_p, UInt16 wCanId_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pCobInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            Node.m_Cobs.Remove(wCanId_p & 0x7FF);
            return tCopKernel.kCopSuccessful;
        }
    }
}

internal sealed unsafe partial class StackNode
{
    /// <summary>
    /// The CAN-IDs defined on the node: a COB's tCobParam, or IntPtr.Zero for an SDO client's.
    /// </summary>
    public readonly Dictionary<int, IntPtr> m_Cobs = new Dictionary<int, IntPtr>();

    private void ReceiveCob(int wCanId_p, byte[] abData_p)
    {
        IntPtr pParam;
        if (!m_Cobs.TryGetValue(wCanId_p, out pParam) || (pParam == IntPtr.Zero) || ((((tCobParam*)pParam)->m_bCobType & (byte)enumCobType.kRecv) == 0))
        {
            return;
        }
        tCobParam* pCobParam = (tCobParam*)pParam;
        pCobParam->m_bSize = (byte)abData_p.Length;
        for (int i = 0; i < 8; i++)
        {
            pCobParam->m_abData[i] = (i < abData_p.Length) ? abData_p[i] : (byte)0;
        }
        pCobParam->m_dwTime = (uint)VirtualCanBus.Now;
        tCobCallback CobCallback = Callback<tCobCallback>(pCobParam->m_fpCobCallback);
        VirtualCanBus.Call(this, delegate
        {
            IntPtr pDefined;
            lock (VirtualCanBus.s_Lock)
            {
                // Undefined meanwhile: the parameters may be freed.
                if (!m_Cobs.TryGetValue(wCanId_p, out pDefined) || (pDefined != pParam))
                {
                    return;
                }
            }
            CobCallback(m_bHandle, (tCobParam*)pParam, 0);
        });
    }

    private void ReceiveEmergency(byte bNodeId_p, byte[] abData_p)
    {
        if (m_pInfo->m_fpEmccEventCallback == IntPtr.Zero)
        {
            return;
        }
        VirtualCanBus.Call(this, delegate
        {
            tEmcParam EmcParam;
            IntPtr fpEmccEventCallback;
            lock (VirtualCanBus.s_Lock)
            {
                fpEmccEventCallback = m_pInfo->m_fpEmccEventCallback;
            }
            if (fpEmccEventCallback == IntPtr.Zero)
            {
                return;
            }
            EmcParam.m_wErrorCode = (ushort)(abData_p[0] | (abData_p[1] << 8));
            EmcParam.m_bErrorRegister = abData_p[2];
            for (int i = 0; i < 5; i++)
            {
                EmcParam.m_abManufacturer[i] = abData_p[3 + i];
            }
            Callback<tCcmEmccEventCallback>(fpEmccEventCallback)(m_bHandle, bNodeId_p, &EmcParam);
        });
    }
}
