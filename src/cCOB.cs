/*
 * Wraps one native receive object whose parameters live in unmanaged memory behind m_pCobParam,
 * and raises received data as either an object event or a flat event of id, length and eight
 * bytes. Both events are raised through helpers that copy the delegate first. Explicit disposal
 * goes through ManagedFree, while the finalizer-style path (disposing false) uses SafeFree, which
 * releases the native block and the delegate handle.
 */
using System;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
    public partial class cCOB : IDisposable
    {
        private unsafe delegate tCopKernel DelegateCobCallback(byte InstanceHandle, tCobParam* pCobParam, uint Event_p);
        public event EventReceivedHandler EventReceived;
        protected unsafe void raise_EventReceived(cCOB pSender_p, Object pObject_p)
        {
            // Copying the event to a local first means a subscriber removed on another thread
            // between the check and the call cannot cause a null call.
            EventReceivedHandler handler = EventReceived;
            if (handler != null)
            {
                handler(pSender_p, pObject_p);
            }
        }
        public delegate void EventReceivedHandler(cCOB pSender_p, Object pObject_p);
        public event EventReceivedHandlerLabview EventReceivedLabview;
        protected unsafe void raise_EventReceivedLabview(int dwCobId_p, int dwDlc_p, byte bData0_p, byte bData1_p, byte bData2_p, byte bData3_p, byte bData4_p, byte bData5_p, byte bData6_p, byte bData7_p)
        {
            EventReceivedHandlerLabview handler = EventReceivedLabview;
            if (handler != null)
            {
                handler(dwCobId_p, dwDlc_p, bData0_p, bData1_p, bData2_p, bData3_p, bData4_p, bData5_p, bData6_p, bData7_p);
            }
        }
        public unsafe int CobId
        {
            get
            {
                // Reads only the first 16 bits of the native parameter block as unsigned, so the
                // result is always between 0 and 65535 even though the property is int.
                return *((ushort*)m_pCobParam);
            }
        }
        public delegate void EventReceivedHandlerLabview(int cobid, int dlc, byte data0, byte data1, byte data2, byte data3, byte data4, byte data5, byte data6, byte data7);
        public int Time
        {
            get
            {
                return m_dwTime;
            }
        }
        protected cCANopen m_Instance;
        protected unsafe tCobParam* m_pCobParam;
        protected Object m_pObject;
        protected int m_dwTime;
        private DelegateCobCallback m_delegateCobCallback;
        private GCHandle m_gchDelegate;
        protected internal unsafe cCOB(cCANopen Instance_p, int dwCobId_p, enumCobType CobType_p, Object pObject_p, int dwCycleTime_p)
        {
            m_Instance = Instance_p;
            m_pObject = pObject_p;
            // The COB-ID comes first, as CobId reads it.
            m_pCobParam = (tCobParam*)Marshal.AllocHGlobal(sizeof(tCobParam));
            *m_pCobParam = new tCobParam();
            m_pCobParam->m_dwCanId = (uint)dwCobId_p;
            m_pCobParam->m_bCobType = (byte)CobType_p;
            m_pCobParam->m_dwCycleTime = (uint)dwCycleTime_p;
            m_delegateCobCallback = new DelegateCobCallback(CobCallback);
            m_gchDelegate = GCHandle.Alloc(m_delegateCobCallback);
            m_pCobParam->m_fpCobCallback = Marshal.GetFunctionPointerForDelegate(m_delegateCobCallback);
            tCopKernel Ret = NativeMethods.CobDefine(Instance_p.GetInstancePtr()->m_pCobInstance, m_pCobParam);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                SafeFree();
                throw new cCANopenException(Ret);
            }
        }
        /// <summary>
        /// Called by the stack when a frame has been received into m_pCobParam.
        /// </summary>
        private unsafe tCopKernel CobCallback(byte InstanceHandle, tCobParam* pCobParam, uint Event_p)
        {
            byte* pbData = pCobParam->m_abData;
            m_dwTime = (int)pCobParam->m_dwTime;
            raise_EventReceived(this, m_pObject);
            raise_EventReceivedLabview(CobId, pCobParam->m_bSize, pbData[0], pbData[1], pbData[2], pbData[3], pbData[4], pbData[5], pbData[6], pbData[7]);
            return tCopKernel.kCopSuccessful;
        }
        private unsafe void ManagedFree()
        {
            try
            {
                if (m_pCobParam != null)
                {
                    NativeMethods.CobUndefine(m_Instance.GetInstancePtr()->m_pCobInstance, (ushort)CobId);
                }
            }
            finally
            {
                SafeFree();
            }
        }
        /// <summary>
        /// Each release is guarded and the pointer is set back to null, so calling this twice
        /// neither frees the block twice nor frees an unallocated handle.
        /// </summary>
        private unsafe void SafeFree()
        {
            if (m_pCobParam != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_pCobParam);
                m_pCobParam = null;
            }
            if (m_gchDelegate.IsAllocated)
            {
                m_gchDelegate.Free();
            }
            m_Instance = null;
        }
        /// <summary>
        /// This attribute lets the method catch corrupted-state exceptions, which .NET 4 otherwise
        /// does not deliver to managed catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ManagedFree();
            }
            else
            {
                SafeFree();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
