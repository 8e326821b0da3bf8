/*
 * Stand-in for the host (not this project's code): the native stack's LSS master and the LSS
 * slave side of the non-master nodes (CiA 305), over the frames 0x7E5 (master to slaves) and
 * 0x7E4 (slaves to master). Slaves in configuration mode answer inquiries and take a node-ID (1
 * to 127) and a bit timing (table 0, index 0 to 8); a configured node-ID takes effect at the
 * slave's next NMT reset. Confirmations reach the master through WinEvent.
 */
using System;
using CANopenDotNET;

partial class NativeMethods
{
    internal static unsafe tCopKernel LssmSwitchModeGlobal(void* pLssmInstance_p, UInt32 dwMode_p)
    {
        return StackNode.LssRequest(pLssmInstance_p, 0, (byte)tLssCommand.kLssSwitchModeGlobal, (byte)dwMode_p);
    }

    internal static unsafe tCopKernel LssmInquireIdentity(void* pLssmInstance_p, Byte bCommand_p)
    {
        return StackNode.LssRequest(pLssmInstance_p, bCommand_p, bCommand_p);
    }

    internal static unsafe tCopKernel LssmConfigureNodeId(void* pLssmInstance_p, Byte bNodeId_p)
    {
        return StackNode.LssRequest(pLssmInstance_p, (byte)tLssCommand.kLssConfigureNodeId, (byte)tLssCommand.kLssConfigureNodeId, bNodeId_p);
    }

    internal static unsafe tCopKernel LssmConfigureBitTiming(void* pLssmInstance_p, tLssmBitTiming* pBitTiming_p)
    {
        return StackNode.LssRequest(pLssmInstance_p, (byte)tLssCommand.kLssConfigureBitTiming, (byte)tLssCommand.kLssConfigureBitTiming, pBitTiming_p->m_bTableSelector, pBitTiming_p->m_bTableIndex);
    }

    internal static unsafe tCopKernel LssmActivateBitTiming(void* pLssmInstance_p, UInt16 wSwitchDelay_p)
    {
        // A slave does not answer the activation; the master confirms it after the switch delay.
        tCopKernel Ret = StackNode.LssRequest(pLssmInstance_p, 0, (byte)tLssCommand.kLssActivateBitTiming, (byte)wSwitchDelay_p, (byte)(wSwitchDelay_p >> 8));
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = StackNode.Of(pLssmInstance_p);
            if (Ret == tCopKernel.kCopSuccessful)
            {
                VirtualCanBus.After(wSwitchDelay_p, delegate { Node.LssConfirm((byte)tLssCommand.kLssActivateBitTiming, tCopKernel.kCopSuccessful, 0); });
            }
        }
        return Ret;
    }

    internal static unsafe tCopKernel LssmStoreConfiguration(void* pLssmInstance_p)
    {
        return StackNode.LssRequest(pLssmInstance_p, (byte)tLssCommand.kLssStoreConfiguration, (byte)tLssCommand.kLssStoreConfiguration);
    }
}

internal sealed unsafe partial class StackNode
{
    private const int kLssTimeoutMs = 500;

    /// <summary>
    /// LSS slave: its mode (enumLSSMode) and the node-ID configured for its next reset.
    /// </summary>
    private byte m_bLssMode;
    private byte m_bLssNodeId;
    /// <summary>
    /// LSS master: the command whose answer it awaits, and the count of its requests.
    /// </summary>
    private byte m_bLssPending;
    private int m_iLssRequest;

    /// <summary>
    /// Sends an LSS frame of the master; when bAnswer_p is not 0 it awaits that answer, and
    /// confirms kLssmTimeout when none comes.
    /// </summary>
    public static tCopKernel LssRequest(void* pInstance_p, byte bAnswer_p, params byte[] abData_p)
    {
        lock (VirtualCanBus.s_Lock)
        {
            StackNode Node = Of(pInstance_p);
            if (Node == null)
            {
                return tCopKernel.kCopIllegalInstance;
            }
            byte[] abFrame = new byte[8];
            abData_p.CopyTo(abFrame, 0);
            Node.Send(0x7E5, abFrame);
            if (bAnswer_p != 0)
            {
                int iRequest = ++Node.m_iLssRequest;
                Node.m_bLssPending = bAnswer_p;
                VirtualCanBus.After(kLssTimeoutMs, delegate
                {
                    if ((Node.m_iLssRequest == iRequest) && (Node.m_bLssPending != 0))
                    {
                        Node.m_bLssPending = 0;
                        Node.LssConfirm(bAnswer_p, tCopKernel.kCopLssmTimeout, 0);
                    }
                });
            }
            return tCopKernel.kCopSuccessful;
        }
    }

    public void LssConfirm(byte bCommand_p, tCopKernel Ret_p, uint dwValue_p)
    {
        VirtualCanBus.Call(this, delegate { m_WinEventCallback(m_bHandle, (uint)tCcmWinEvent.kCcmWinEventLssConfirm, bCommand_p, (long)Ret_p, dwValue_p, 0); });
    }

    private void ReceiveLss(int wCanId_p, byte[] abData_p)
    {
        if (abData_p.Length < 2)
        {
            return;
        }
        byte bCommand = abData_p[0];
        if (wCanId_p == 0x7E4)
        {
            // The master: an inquiry is answered with its value, a configuration with an error code.
            if (bCommand == m_bLssPending)
            {
                m_bLssPending = 0;
                if (bCommand >= (byte)tLssCommand.kLssInquireVendorId)
                {
                    LssConfirm(bCommand, tCopKernel.kCopSuccessful, (abData_p.Length >= 5) ? BitConverter.ToUInt32(abData_p, 1) : abData_p[1]);
                }
                else
                {
                    LssConfirm(bCommand, (abData_p[1] == 0) ? tCopKernel.kCopSuccessful : tCopKernel.kCopLssmErrorInConfirm, abData_p[1]);
                }
            }
            return;
        }
        if (m_fMaster)
        {
            return;
        }
        if (bCommand == (byte)tLssCommand.kLssSwitchModeGlobal)
        {
            m_bLssMode = abData_p[1];
        }
        if (m_bLssMode != (byte)enumLSSMode.kConfiguration)
        {
            return;
        }
        switch ((tLssCommand)bCommand)
        {
            case tLssCommand.kLssInquireNodeId:
                Send(0x7E4, bCommand, m_bNodeId);
                break;
            case tLssCommand.kLssConfigureNodeId:
                bool fValid = (abData_p[1] >= 1) && (abData_p[1] <= 127);
                m_bLssNodeId = fValid ? abData_p[1] : m_bLssNodeId;
                Send(0x7E4, bCommand, (byte)(fValid ? 0 : 1), 0);
                break;
            case tLssCommand.kLssConfigureBitTiming:
                Send(0x7E4, bCommand, (byte)(((abData_p.Length >= 3) && (abData_p[1] == 0) && (abData_p[2] <= 8)) ? 0 : 1), 0);
                break;
            case tLssCommand.kLssStoreConfiguration:
                Send(0x7E4, bCommand, 0, 0);
                break;
            default:
                // Vendor-ID, product code, revision and serial number: 0x1018:1...4.
                if ((bCommand >= (byte)tLssCommand.kLssInquireVendorId) && (bCommand < (byte)tLssCommand.kLssInquireNodeId))
                {
                    byte[] abAnswer = new byte[5];
                    abAnswer[0] = bCommand;
                    BitConverter.GetBytes(OdValue(0x1018, (byte)(bCommand - tLssCommand.kLssInquireVendorId + 1))).CopyTo(abAnswer, 1);
                    Send(0x7E4, abAnswer);
                }
                break;
        }
    }
}
