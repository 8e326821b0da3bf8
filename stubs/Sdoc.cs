/*
 * Stand-in for the host (not this project's code): the native stack's SDO clients and the SDO
 * servers of the nodes. The server of a client is the node with its server node-ID, or, after a
 * network indication, the indicated remote node; it answers from its object dictionary.
 * Expedited and segmented transfers only: a block request is refused with 0x05040001. With no
 * server on the bus a transfer ends with 0x05040000 after its timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CANopenDotNET;

partial class NativeMethods
{
    internal static unsafe tCopKernel SdocDefineClient(void* pSdocInstance_p, _tagSdocParam* pSdocParam_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pSdocInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            StackNode.SdoClient Client = new StackNode.SdoClient();
            Client.m_wCobIdRx = (int)(pSdocParam_p->m_dwCobIdRx & 0x7FF);
            Client.m_bServerNodeId = pSdocParam_p->m_bServerNodeId;
            Client.m_bRemoteNodeId = pSdocParam_p->m_bRemoteNodeId;
            Client.m_dwTimeout = pSdocParam_p->m_dwTimeout;
            if (Node.m_Cobs.ContainsKey(Client.m_wCobIdRx))
            {
                return tCopKernel.kCopCobAlreadyExist;
            }
            if (Node.m_SdoClients.ContainsKey(pSdocParam_p->m_wSdocIndex))
            {
                return tCopKernel.kCopSdocEntryAlreadyDefined;
            }
            Node.m_Cobs[Client.m_wCobIdRx] = IntPtr.Zero;
            Node.m_SdoClients[pSdocParam_p->m_wSdocIndex] = Client;
            return tCopKernel.kCopSuccessful;
        }
    }

    internal static unsafe tCopKernel SdocUndefineClient(void* pSdocInstance_p, UInt16 wSdocIndex_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pSdocInstance_p);
            StackNode.SdoClient Client;
            if ((Node == null) || !Node.m_SdoClients.TryGetValue(wSdocIndex_p, out Client))
            {
                return tCopKernel.kCopSdocClientNotExist;
            }
            // A transfer still running ends without a callback.
            Client.m_iTransfer++;
            Node.m_SdoClients.Remove(wSdocIndex_p);
            Node.m_Cobs.Remove(Client.m_wCobIdRx);
            return tCopKernel.kCopSuccessful;
        }
    }

    internal static unsafe tCopKernel SdocInitTransfer(void* pSdocInstance_p, _tagSdocTransferParam* pTransferParam_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pSdocInstance_p);
            StackNode.SdoClient Client;
            tCopKernel Ret = StackNode.StartSdo(Node, pTransferParam_p->m_wSdocIndex, out Client);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                return Ret;
            }
            int iTransfer = Client.m_iTransfer;
            int wIndex = pTransferParam_p->m_wObjIndex;
            byte bSubIndex = pTransferParam_p->m_bObjSubIndex;
            IntPtr pData = (IntPtr)pTransferParam_p->m_pData;
            int iSize = (int)pTransferParam_p->m_dwDataSize;
            bool fBlock = (pTransferParam_p->m_bSdoType == (byte)enumSDOType.kBlock) || ((pTransferParam_p->m_bSdoType == (byte)enumSDOType.kAuto) && (iSize > 4));
            IntPtr fpCbFinished = pTransferParam_p->m_fpCbFinished;
            uint dwTimeout = pTransferParam_p->m_dwTimeout;
            byte[] abWrite = null;
            if (pTransferParam_p->m_fWrite != 0)
            {
                abWrite = new byte[iSize];
                Marshal.Copy(pData, abWrite, 0, iSize);
            }
            VirtualCanBus.Post(delegate
            {
                StackNode Server = StackNode.Find(Client.m_bRemoteNodeId != 0 ? Client.m_bRemoteNodeId : Client.m_bServerNodeId);
                byte[] abData;
                uint dwAbortCode;
                if (Client.m_iTransfer != iTransfer)
                {
                    return;
                }
                if (Server == null)
                {
                    Node.TimeOutSdo(Client, iTransfer, fpCbFinished, dwTimeout);
                }
                else if (fBlock)
                {
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, enumSDOState.kRxAborted, cSDO.cAbortCode.UnknownCommandSpecifier, 0);
                }
                else if (abWrite != null)
                {
                    dwAbortCode = Server.OdWrite(wIndex, bSubIndex, abWrite);
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, (dwAbortCode == 0) ? enumSDOState.kFinished : enumSDOState.kRxAborted, (int)dwAbortCode, (dwAbortCode == 0) ? iSize : 0);
                }
                else if ((dwAbortCode = Server.OdRead(wIndex, bSubIndex, out abData)) != 0)
                {
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, enumSDOState.kRxAborted, (int)dwAbortCode, 0);
                }
                else if (abData.Length > iSize)
                {
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, enumSDOState.kTxAborted, cSDO.cAbortCode.DataTypeLengthTooHigh, 0);
                }
                else
                {
                    Marshal.Copy(abData, 0, pData, abData.Length);
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, enumSDOState.kFinished, 0, abData.Length);
                }
            });
            return tCopKernel.kCopSuccessful;
        }
    }

    internal static unsafe tCopKernel SdocIndicateNetwork(void* pSdocInstance_p, _tagSdocNetworkParam* pNetworkParam_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pSdocInstance_p);
            StackNode.SdoClient Client;
            tCopKernel Ret = StackNode.StartSdo(Node, pNetworkParam_p->m_wSdocIndex, out Client);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                return Ret;
            }
            int iTransfer = Client.m_iTransfer;
            byte bRemoteNodeId = pNetworkParam_p->m_bRemoteNodeId;
            IntPtr fpCbFinished = pNetworkParam_p->m_fpCbFinished;
            uint dwTimeout = pNetworkParam_p->m_dwTimeout;
            VirtualCanBus.Post(delegate
            {
                if (Client.m_iTransfer != iTransfer)
                {
                    return;
                }
                if (StackNode.Find(Client.m_bServerNodeId) == null)
                {
                    Node.TimeOutSdo(Client, iTransfer, fpCbFinished, dwTimeout);
                }
                else
                {
                    // The client's later transfers go to the indicated remote node.
                    Client.m_bRemoteNodeId = bRemoteNodeId;
                    Node.FinishSdo(Client, iTransfer, fpCbFinished, enumSDOState.kFinished, 0, 0);
                }
            });
            return tCopKernel.kCopSuccessful;
        }
    }
}

internal sealed unsafe partial class StackNode
{
    private const uint kSdoDefaultTimeoutMs = 1000;

    public sealed class SdoClient
    {
        public int m_wCobIdRx;
        public byte m_bServerNodeId;
        public byte m_bRemoteNodeId;
        public uint m_dwTimeout;
        public bool m_fBusy;
        /// <summary>
        /// Counts the transfers; a transfer whose number is no longer current has been undone.
        /// </summary>
        public int m_iTransfer;
    }

    public readonly Dictionary<ushort, SdoClient> m_SdoClients = new Dictionary<ushort, SdoClient>();

    /// <summary>
    /// The started node with this node-ID, or null.
    /// </summary>
    public static StackNode Find(byte bNodeId_p)
    {
        foreach (StackNode Node in VirtualCanBus.s_aNodes)
        {
            if ((Node != null) && (Node.m_bNodeId == bNodeId_p))
            {
                return Node;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes the client of Node_p busy with a new transfer.
    /// </summary>
    public static tCopKernel StartSdo(StackNode Node_p, ushort wSdocIndex_p, out SdoClient Client_p)
    {
        Client_p = null;
        if ((Node_p == null) || !Node_p.m_SdoClients.TryGetValue(wSdocIndex_p, out Client_p))
        {
            return tCopKernel.kCopSdocClientNotExist;
        }
        if (Client_p.m_fBusy)
        {
            return tCopKernel.kCopSdocBusy;
        }
        Client_p.m_fBusy = true;
        Client_p.m_iTransfer++;
        return tCopKernel.kCopSuccessful;
    }

    /// <summary>
    /// No server answers: the client aborts after the transfer's, else the client's, else the
    /// default timeout.
    /// </summary>
    public void TimeOutSdo(SdoClient Client_p, int iTransfer_p, IntPtr fpCbFinished_p, uint dwTimeout_p)
    {
        uint dwTimeout = (dwTimeout_p != 0) ? dwTimeout_p : Client_p.m_dwTimeout;
        VirtualCanBus.After((dwTimeout != 0) ? dwTimeout : kSdoDefaultTimeoutMs, delegate
        {
            FinishSdo(Client_p, iTransfer_p, fpCbFinished_p, enumSDOState.kTxAborted, cSDO.cAbortCode.TimeOut, 0);
        });
    }

    /// <summary>
    /// Ends the transfer and hands its result to the client's finish callback.
    /// </summary>
    public void FinishSdo(SdoClient Client_p, int iTransfer_p, IntPtr fpCbFinished_p, enumSDOState SdoState_p, int dwAbortCode_p, int iTransferredBytes_p)
    {
        if (Client_p.m_iTransfer != iTransfer_p)
        {
            return;
        }
        Client_p.m_fBusy = false;
        tSdocCbFinished CbFinished = Callback<tSdocCbFinished>(fpCbFinished_p);
        VirtualCanBus.Call(this, delegate
        {
            _tagSdocCbFinishParam FinishParam;
            lock (VirtualCanBus.s_Lock)
            {
                if (Client_p.m_iTransfer != iTransfer_p)
                {
                    return;
                }
            }
            FinishParam.m_bSdoState = (byte)SdoState_p;
            FinishParam.m_dwAbortCode = (uint)dwAbortCode_p;
            FinishParam.m_dwTransferredBytes = (uint)iTransferredBytes_p;
            CbFinished(m_bHandle, &FinishParam);
        });
    }
}
