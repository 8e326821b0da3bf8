/*
 * Holds the cCANopen instance used to produce this node's heartbeat. One constructor also sets the
 * heartbeat time through Configure; the other leaves that for later calls. Disposal only drops the
 * instance reference.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
namespace CANopenDotNET
{

    public partial class cHeartbeatProducer : IDisposable
    {
        protected cCANopen m_Instance;

        /// <summary>
        /// Sets the heartbeat time of this node in the local object 0x1017; 0 stops the heartbeat.
        /// </summary>
        public unsafe void Configure(short wHeartbeatTime_p)
        {
            ushort wHeartbeatTime = (ushort)wHeartbeatTime_p;
            tCopKernel Ret = NativeMethods.ObdWriteEntry(m_Instance.GetInstancePtr()->m_pObdInstance, 0x1017, 0, &wHeartbeatTime, sizeof(ushort));
            if (Ret != tCopKernel.kCopSuccessful)
            {
                throw new cCANopenException(Ret);
            }
        }

        private void DestroyInstance()
        {
            m_Instance = null;
        }
        //Instance should be memorized
        //  m_Instance is for internal use only!
        protected internal cHeartbeatProducer(
            cCANopen Instance_p,
            short wHeartbeatTime_p)
        {
            m_Instance = Instance_p;
            // Configure runs after m_Instance is set.
            Configure(wHeartbeatTime_p);
        }
        //Instance should be memorized
        //  m_Instance is for internal use only!
        protected internal cHeartbeatProducer(cCANopen Instance_p)
        {
            // No Configure call here, so the heartbeat time is left unchanged.
            m_Instance = Instance_p;
        }

        #region "IDisposable Support"
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing_p)
        {
            if (Disposing_p)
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
