/*
 * Delivers emergency messages received from other nodes as a managed event carrying the node id,
 * error code, error register and user-code bytes. A native callback delegate and its GCHandle are
 * held as fields. Explicit disposal runs ManagedFree, and the non-disposing path does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
    public partial class cEmergencyConsumer : IDisposable
    {
        private unsafe delegate tCopKernel DelegateCcmEmccEventCallback(byte InstanceHandle, byte bNodeId_p, tEmcParam* pEmcParam_p);
        public event EventEmergencyHandler EventEmergency;
        /// <summary>
        /// The delegate is copied to a local before the null check, so a subscriber removed
        /// concurrently cannot cause a null call.
        /// </summary>
        protected unsafe void raise_EventEmergency(byte bNodeId_p, short wErrorCode_p, byte bErrorReg_p, byte[] abUserCode_p)
        {
            EventEmergencyHandler handler = EventEmergency;
            if (handler != null)
            {
                handler(bNodeId_p, wErrorCode_p, bErrorReg_p, abUserCode_p);
            }
        }
        public delegate void EventEmergencyHandler(byte bNodeId_p, short wErrorCode_p, byte bErrorReg_p, byte[] abUserCode_p);
        protected cCANopen m_Instance;
        private DelegateCcmEmccEventCallback m_delegateCcmEmccEventCallback;
        private GCHandle m_gchDelegate;
        protected internal unsafe cEmergencyConsumer(cCANopen Instance_p)
        {
            m_Instance = Instance_p;
            m_delegateCcmEmccEventCallback = new DelegateCcmEmccEventCallback(EmccEventCallback);
            m_gchDelegate = GCHandle.Alloc(m_delegateCcmEmccEventCallback);
            Instance_p.GetInstancePtr()->m_fpEmccEventCallback = Marshal.GetFunctionPointerForDelegate(m_delegateCcmEmccEventCallback);
        }
        private unsafe tCopKernel EmccEventCallback(byte InstanceHandle, byte bNodeId_p, tEmcParam* pEmcParam_p)
        {
            byte[] abUserCode = new byte[5];
            Marshal.Copy((IntPtr)pEmcParam_p->m_abManufacturer, abUserCode, 0, abUserCode.Length);
            raise_EventEmergency(bNodeId_p, (short)pEmcParam_p->m_wErrorCode, pEmcParam_p->m_bErrorRegister, abUserCode);
            return tCopKernel.kCopSuccessful;
        }
        private unsafe void ManagedFree()
        {
            if (m_gchDelegate.IsAllocated)
            {
                m_Instance.GetInstancePtr()->m_fpEmccEventCallback = IntPtr.Zero;
                m_gchDelegate.Free();
            }
            m_Instance = null;
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ManagedFree();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
