/*
 * Declares two data-only structs: per-slave status fields including an NMT state, and a
 * fixed-layout version record.
 */
using System;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
    public struct tSlaveInfo
    {
        public byte m_bLostMsgCount;
        public enumNMTState m_NMTState;
        public bool m_fLgActive;
        public bool m_fNgActive;
    }

    /// <summary>
    /// Fields stay in declared order with no padding, so the struct occupies exactly four bytes:
    /// two single bytes then one Int16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct tVersion
    {
        public byte m_bMajor;
        public byte m_bMinor;
        public Int16 m_wRelease;
    }
}
