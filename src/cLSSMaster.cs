/*
 * Runs slave inquiry and node configuration as asynchronous operations, with the object itself
 * serving as the IAsyncResult. Each Begin method stores its arguments in fields, creates a
 * manual-reset wait handle and starts the operation through the instance. If the start fails, the
 * handle is closed and the state is reset before a cCANopenException is thrown. Only one operation
 * may be pending at a time, because a second Begin finds the handle still present and throws.
 * RestartConfigureSlave drives later configuration steps and signals completion.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CANopenDotNET
{
    public partial class cLSSMaster : IAsyncResult, IDisposable
    {
        protected cCANopen m_Instance;
        protected Object m_pObject;
        protected EventWaitHandle m_WaitHandle;
        protected AsyncCallback m_delegateAsyncCallback;
        protected enumLSSConfigureState m_ConfigureState;
        /// <summary>
        /// Holds a boxed copy of the bit timing. It is null when the overload without timing is
        /// used.
        /// </summary>
        protected ValueType m_pBitTiming;
        protected UInt16 m_wSwitchDelay;
        protected bool m_fStore;
        protected enumLSSInquiryService m_InquiryService;
        protected tLSSAddress m_LSSAddress;
        protected byte m_bNodeId;
        private void SafeFree()
        {
            if (m_WaitHandle != null)
            {
                m_WaitHandle.Close();
                m_WaitHandle = null;
            }
            m_Instance = null;
        }
        public IAsyncResult BeginInquireIdentity(enumLSSInquiryService Services_p, AsyncCallback delegateAsyncCallback_p, Object pAsyncState_p)
        {
            // SetupWaitHandle runs before any field is changed, so a rejected second call leaves
            // the pending operation's fields untouched.
            SetupWaitHandle(delegateAsyncCallback_p, pAsyncState_p);
            m_InquiryService = Services_p;
            tCopKernel Ret = StartInquireIdentity();
            if (Ret == tCopKernel.kCopSuccessful)
            {
                return (IAsyncResult)this;
            }
            // Clearing the handle on failure lets the caller issue a new Begin without first
            // ending the failed one.
            m_WaitHandle.Close();
            m_WaitHandle = null;
            m_InquiryService = enumLSSInquiryService.kNone;
            throw new cCANopenException(Ret);
        }
        public IAsyncResult BeginConfigureSlave(byte bNodeId_p, ref tLSSBitTiming BitTiming_p, Int16 wSwitchDelay_p, [MarshalAs(UnmanagedType.U1)] bool fStore_p, AsyncCallback delegateAsyncCallback_p, Object pAsyncState_p)
        {
            SetupWaitHandle(delegateAsyncCallback_p, pAsyncState_p);
            m_bNodeId = bNodeId_p;
            m_pBitTiming = BitTiming_p;
            // The signed value is reinterpreted, not range-checked. For example, -1 becomes 65535.
            m_wSwitchDelay = ((UInt16)(wSwitchDelay_p));
            m_fStore = fStore_p;
            tCopKernel Ret = StartConfigureSlave();
            if (Ret == tCopKernel.kCopSuccessful)
            {
                return (IAsyncResult)this;
            }
            m_WaitHandle.Close();
            m_WaitHandle = null;
            m_ConfigureState = enumLSSConfigureState.kIdle;
            throw new cCANopenException(Ret);
        }
        public IAsyncResult BeginConfigureSlave(byte bNodeId_p, [MarshalAs(UnmanagedType.U1)] bool fStore_p, AsyncCallback delegateAsyncCallback_p, Object pAsyncState_p)
        {
            SetupWaitHandle(delegateAsyncCallback_p, pAsyncState_p);
            m_bNodeId = bNodeId_p;
            // A null timing and zero delay mark a configuration that changes only the node id and
            // the store flag.
            m_pBitTiming = null;
            m_wSwitchDelay = 0;
            m_fStore = fStore_p;
            tCopKernel Ret = StartConfigureSlave();
            if (Ret == tCopKernel.kCopSuccessful)
            {
                return (IAsyncResult)this;
            }
            m_WaitHandle.Close();
            m_WaitHandle = null;
            m_ConfigureState = enumLSSConfigureState.kIdle;
            throw new cCANopenException(Ret);
        }
        public virtual Object AsyncState
        {
            get
            {
                Object result = m_pObject;

                return result;
            }
        }
        public virtual WaitHandle AsyncWaitHandle
        {
            get
            {
                WaitHandle result = m_WaitHandle;

                return result;
            }
        }
        public virtual bool CompletedSynchronously
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Always false, because completion is only ever signalled through the wait handle
                // or the callback after the Begin call has returned.
                bool result = false;

                return result;
            }
        }
        public virtual bool IsCompleted
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // WaitOne with a zero timeout polls without blocking. No handle at all also counts
                // as completed.
                bool result = m_WaitHandle == null || m_WaitHandle.WaitOne(0, false);

                return result;
            }
        }
        /// <summary>
        /// Issues the next configuration step. Completion is signalled either when that step fails
        /// to start or when the state has returned to kIdle. Otherwise the operation stays pending
        /// and the callback is not run.
        /// </summary>
        protected void RestartConfigureSlave(Object pObject_p)
        {
            tCopKernel Ret = StartConfigureSlave();
            if (Ret != tCopKernel.kCopSuccessful || m_ConfigureState == enumLSSConfigureState.kIdle)
            {
                // The handle is set before the callback runs, so a callback that checks
                // IsCompleted or waits on the handle sees the operation finished.
                m_WaitHandle.Set();
                if (m_delegateAsyncCallback != null)
                {
                    m_delegateAsyncCallback((IAsyncResult)this);
                }
            }
        }
        protected void SetupWaitHandle(AsyncCallback delegateAsyncCallback_p, Object pAsyncState_p)
        {
            if (m_WaitHandle != null)
            {
                throw new InvalidOperationException("Always call End...() after Begin...()!");
            }
            // Manual reset keeps the handle signalled once set, so every waiter and every later
            // IsCompleted check sees completion.
            m_WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_delegateAsyncCallback = delegateAsyncCallback_p;
            m_pObject = pAsyncState_p;
        }
        protected internal cLSSMaster(cCANopen Instance_p)
        {
            m_Instance = Instance_p;
        }
        /// <summary>
        /// Only explicit disposal releases anything, because the wait handle is a managed object.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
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
