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
                return this;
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
                return this;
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
                return this;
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
                return m_pObject;
            }
        }
        public virtual WaitHandle AsyncWaitHandle
        {
            get
            {
                return m_WaitHandle;
            }
        }
        public virtual bool CompletedSynchronously
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Always false, because completion is only ever signalled through the wait handle
                // or the callback after the Begin call has returned.
                return false;
            }
        }
        public virtual bool IsCompleted
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // WaitOne with a zero timeout polls without blocking. No handle at all also counts
                // as completed.
                return m_WaitHandle == null || m_WaitHandle.WaitOne(0, false);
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
                    m_delegateAsyncCallback(this);
                }
            }
        }
        /// <summary>
        /// Waits for the end of the operation started by Begin...(); its results stay in the fields.
        /// </summary>
        protected void WaitForEnd(IAsyncResult pAsyncResult_p)
        {
            if (m_WaitHandle == null)
            {
                throw new InvalidOperationException("Always call End...() after Begin...() only!");
            }
            if (pAsyncResult_p != this)
            {
                throw new InvalidOperationException("Invalid IAsyncResult passed!");
            }
            m_WaitHandle.WaitOne();
            m_WaitHandle.Close();
            m_WaitHandle = null;
        }
        /// <summary>
        /// Waits for the end of the inquiry and hands back what the slave answered.
        /// </summary>
        /// <returns>The services that were left unanswered; kNone when all were answered.</returns>
        public enumLSSInquiryService EndInquireIdentity(ref tLSSAddress LSSAddress_p, ref byte bNodeId_p, IAsyncResult pAsyncResult_p)
        {
            WaitForEnd(pAsyncResult_p);
            LSSAddress_p = m_LSSAddress;
            bNodeId_p = m_bNodeId;
            m_LSSAddress = new tLSSAddress();
            m_bNodeId = 0;
            return m_InquiryService;
        }
        /// <summary>
        /// Waits for the end of the configuration.
        /// </summary>
        /// <returns>kIdle when every step was done, else the step at which it stopped.</returns>
        public enumLSSConfigureState EndConfigureSlave(IAsyncResult pAsyncResult_p)
        {
            WaitForEnd(pAsyncResult_p);
            enumLSSConfigureState ConfigureState = m_ConfigureState;
            m_ConfigureState = enumLSSConfigureState.kIdle;
            return ConfigureState;
        }
        /// <summary>
        /// Switches the slaves into configuration mode and inquires the lowest service still in
        /// m_InquiryService; its confirmation starts the next one.
        /// </summary>
        protected unsafe tCopKernel StartInquireIdentity()
        {
            void* pLssmInstance = m_Instance.GetInstancePtr()->m_pLssmInstance;
            byte bCommand = (byte)tLssCommand.kLssInquireVendorId;
            for (int iServices = (int)m_InquiryService; (iServices != 0) && ((iServices & 1) == 0); iServices >>= 1)
            {
                bCommand++;
            }
            tCopKernel Ret = NativeMethods.LssmSwitchModeGlobal(pLssmInstance, (uint)enumLSSMode.kConfiguration);
            if (Ret == tCopKernel.kCopSuccessful)
            {
                Ret = NativeMethods.LssmInquireIdentity(pLssmInstance, bCommand);
            }
            return Ret;
        }
        /// <summary>
        /// Starts the step after m_ConfigureState: node-ID, then bit timing and its activation when
        /// a timing was given, then store when asked, and back to kIdle with the slaves switched
        /// to operation mode.
        /// </summary>
        protected unsafe tCopKernel StartConfigureSlave()
        {
            void* pLssmInstance = m_Instance.GetInstancePtr()->m_pLssmInstance;
            tCopKernel Ret;
            if (m_ConfigureState == enumLSSConfigureState.kIdle)
            {
                m_ConfigureState = enumLSSConfigureState.kNodeId;
                Ret = NativeMethods.LssmSwitchModeGlobal(pLssmInstance, (uint)enumLSSMode.kConfiguration);
                if (Ret == tCopKernel.kCopSuccessful)
                {
                    Ret = NativeMethods.LssmConfigureNodeId(pLssmInstance, m_bNodeId);
                }
            }
            else if ((m_ConfigureState == enumLSSConfigureState.kNodeId) && (m_pBitTiming != null))
            {
                tLSSBitTiming BitTiming = (tLSSBitTiming)m_pBitTiming;
                tLssmBitTiming LssmBitTiming;
                LssmBitTiming.m_bTableSelector = BitTiming.m_bTableSelector;
                LssmBitTiming.m_bTableIndex = BitTiming.m_bTableIndex;
                m_ConfigureState = enumLSSConfigureState.kConfigureBitTiming;
                Ret = NativeMethods.LssmConfigureBitTiming(pLssmInstance, &LssmBitTiming);
            }
            else if (m_ConfigureState == enumLSSConfigureState.kConfigureBitTiming)
            {
                m_ConfigureState = enumLSSConfigureState.kActivateBitTiming;
                Ret = NativeMethods.LssmActivateBitTiming(pLssmInstance, m_wSwitchDelay);
            }
            else if (m_fStore && (m_ConfigureState != enumLSSConfigureState.kStore))
            {
                m_ConfigureState = enumLSSConfigureState.kStore;
                Ret = NativeMethods.LssmStoreConfiguration(pLssmInstance);
            }
            else
            {
                m_ConfigureState = enumLSSConfigureState.kIdle;
                Ret = NativeMethods.LssmSwitchModeGlobal(pLssmInstance, (uint)enumLSSMode.kOperation);
            }
            return Ret;
        }
        /// <summary>
        /// Called through the WinEvent callback with the confirmation of an LSS command: an
        /// inquired value goes into the fields and the next service is inquired, a configuration
        /// step that succeeded is followed by the next one on the thread pool, and anything else
        /// ends the operation.
        /// </summary>
        protected internal unsafe void LssmEventCallback(byte bCommand_p, tCopKernel Ret_p, uint dwValue_p)
        {
            if (bCommand_p >= (byte)tLssCommand.kLssInquireVendorId)
            {
                if (Ret_p == tCopKernel.kCopSuccessful)
                {
                    switch ((enumLSSInquiryService)(1 << (bCommand_p - (byte)tLssCommand.kLssInquireVendorId)))
                    {
                        case enumLSSInquiryService.kVendorId: m_LSSAddress.m_dwVendorId = dwValue_p; break;
                        case enumLSSInquiryService.kProductCode: m_LSSAddress.m_dwProductCode = dwValue_p; break;
                        case enumLSSInquiryService.kRevision: m_LSSAddress.m_dwRevision = dwValue_p; break;
                        case enumLSSInquiryService.kSerNum: m_LSSAddress.m_dwSerNum = dwValue_p; break;
                        default: m_bNodeId = (byte)dwValue_p; break;
                    }
                    m_InquiryService &= ~(enumLSSInquiryService)(1 << (bCommand_p - (byte)tLssCommand.kLssInquireVendorId));
                    if ((m_InquiryService != enumLSSInquiryService.kNone) && (StartInquireIdentity() == tCopKernel.kCopSuccessful))
                    {
                        return;
                    }
                }
                NativeMethods.LssmSwitchModeGlobal(m_Instance.GetInstancePtr()->m_pLssmInstance, (uint)enumLSSMode.kOperation);
            }
            else if (Ret_p == tCopKernel.kCopSuccessful)
            {
                ThreadPool.QueueUserWorkItem(RestartConfigureSlave);
                return;
            }
            m_WaitHandle.Set();
            if (m_delegateAsyncCallback != null)
            {
                m_delegateAsyncCallback(this);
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
