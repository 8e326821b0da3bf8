/*
 * Watches heartbeats from one remote node. The constructor stores the cCANopen instance and node
 * id, then configures the expected heartbeat time. Heartbeat reports arrive through RaiseHeartbeat
 * and are raised as EventHeartbeat together with that node id. Disposal turns monitoring off with
 * Configure(0) and unregisters the node from the instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace CANopenDotNET
{

    public partial class cHeartbeatConsumer : IDisposable
    {

        public event cNMT.EventNmtSlaveHandler EventHeartbeat;

        [SpecialName]
        protected void raise_EventHeartbeat(
            [MarshalAs(UnmanagedType.U1)] byte bNodeId_p,
            enumNMTErrorControlEvent NmtmEvent_p,
            enumNMTState NmtState_p)
        {
            cNMT.EventNmtSlaveHandler handler = EventHeartbeat;
            if (handler != null)
            {
                handler(bNodeId_p, NmtmEvent_p, NmtState_p);
            }
        }
        protected internal void RaiseHeartbeat(
            enumNMTErrorControlEvent NmtmEvent_p,
            enumNMTState NmtState_p)
        {
            // Adds the stored node id so subscribers learn which node the event and state belong
            // to.
            raise_EventHeartbeat(m_bNodeId, NmtmEvent_p, NmtState_p);
        }

        protected cCANopen m_Instance;
        protected byte m_bNodeId;

        /// <summary>
        /// Sets the expected heartbeat time of the node in the local object 0x1016; 0 turns the
        /// watch off. The subindex already holding the node is reused, else a free one is taken.
        /// </summary>
        public unsafe void Configure(short wHeartbeatTime_p)
        {
            void* pObdInstance = m_Instance.GetInstancePtr()->m_pObdInstance;
            uint dwValue = 0;
            uint dwSize;
            byte bSubIndex;
            tCopKernel Ret = tCopKernel.kCopSuccessful;

            for (bSubIndex = 1; bSubIndex <= 8; bSubIndex++)
            {
                dwSize = sizeof(uint);
                NativeMethods.ObdReadEntry(pObdInstance, 0x1016, bSubIndex, &dwValue, &dwSize);
                if (((dwValue >> 16) & 0xFF) == m_bNodeId)
                {
                    break;
                }
            }
            if (bSubIndex > 8)
            {
                Ret = NativeMethods.HbcGetNextFreeConsumer(m_Instance.GetInstancePtr()->m_pHbcInstance, &bSubIndex);
            }
            if (Ret == tCopKernel.kCopSuccessful)
            {
                dwValue = ((uint)m_bNodeId << 16) | (ushort)wHeartbeatTime_p;
                Ret = NativeMethods.ObdWriteEntry(pObdInstance, 0x1016, bSubIndex, &dwValue, sizeof(uint));
            }
            if (Ret != tCopKernel.kCopSuccessful)
            {
                throw new cCANopenException(Ret);
            }
        }

        private void DestroyInstance()
        {
            // Configure(0) runs first while m_Instance is still set. RemoveHeartbeatConsumer needs
            // the instance too, so m_Instance is cleared last.
            Configure(0);
            m_Instance.RemoveHeartbeatConsumer(m_bNodeId);
            m_Instance = null;
        }
        //Instance should be memorized
        //  m_Instance is for internal use only!
        //  m_bNodeId is for internal use only!
        protected internal cHeartbeatConsumer(
            cCANopen Instance_p,
            [MarshalAs(UnmanagedType.U1)] byte bNodeId_p,
            short wHeartbeatTime_p)
        {
            m_Instance = Instance_p;
            // Both fields are set before Configure, so it runs with the instance and node id
            // already in place.
            m_bNodeId = bNodeId_p;
            Configure(wHeartbeatTime_p);
        }

        #region "IDisposable Support"
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing_p)
        {
            // m_Instance is null after the first disposal, so a second Dispose does nothing.
            if (Disposing_p && (m_Instance != null))
            {
                DestroyInstance();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
