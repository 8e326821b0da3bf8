/*
 * Provides the shared NMT base for master and slave nodes, and acts as its own IAsyncResult for a
 * single asynchronous network start-up. ConnectToNet hands off to the parent's InitializeStack.
 * BeginConnectToNet creates a manual-reset wait handle before starting, SignalConnectToNet sets
 * it, and EndConnectToNet waits on it, closes it and clears it, so only one Begin/End pair can be
 * pending at a time. The constructor also builds the native NMT event callback delegate and keeps
 * it alive with a GCHandle, and GetPtrNmtEventCallback exposes it as a function pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CANopenDotNET
{
	/// <summary>
	/// Represents the common NMT services of a CANopen node.
	/// </summary>
	public abstract partial class cNMT : IAsyncResult, IDisposable
	{

		#region Public declarations
		#region Public types

		/// <summary>
		/// Event delegate for <see cref="EventNmt"/>.
		/// </summary>
		public delegate void EventNmtHandler(enumNMTEvent NmtEvent_p, enumNMTState NmtState_p);
		/// <summary>
		/// Event delegate for <see cref="cNMTMaster.EventNmtSlave"/>.
		/// </summary>
		public delegate void EventNmtSlaveHandler(byte bNodeId_p, enumNMTErrorControlEvent NmtmEvent_p, enumNMTState NmtState_p);

		#endregion

		#region Instance properties

		/// <summary>
		/// User defined object sent while starting an asynchronous operation.
		/// </summary>
		public virtual object AsyncState
		{
			get
			{
				return m_pObject;
			}
		}

		/// <summary>
		/// WaitHandle to wait for the completion of an asynchronous operation.
		/// </summary>
		public virtual WaitHandle AsyncWaitHandle
		{
			get
			{
				return m_WaitHandle;
			}
		}

		/// <summary>
		/// Indicates whether an asynchronous operation completed synchronously.
		/// </summary>
		public virtual bool CompletedSynchronously
		{
			[return:MarshalAs(UnmanagedType.U1)]
			get
			{
				// Completion is always reported through the wait handle, never inline.
				return false;
			}
		}

		/// <summary>
		/// Indicates whether an asynchronous operation has completed.
		/// </summary>
		public virtual bool IsCompleted
		{
			[return:MarshalAs(UnmanagedType.U1)]
			get
			{
				// WaitOne(0) only polls and does not block. The result is true when no operation
				// is pending (no handle) or when the handle has been set, and false only while a
				// Begin is waiting for its signal.
				return (m_WaitHandle == null) || m_WaitHandle.WaitOne(0, false);
			}
		}





		#endregion

		#region Instance events

		/// <summary>
		/// Event to be raised on incoming NMT change events.
		/// </summary>
		public event EventNmtHandler EventNmt;

		/// <summary>
		/// Raises the <see cref="EventNmt"/> event.
		/// </summary>
		/// <param name="NmtEvent_p">First event parameter.</param>
		/// <param name="NmtState_p">Second event parameter.</param>
		[SpecialName()]
		protected void raise_EventNmt(enumNMTEvent NmtEvent_p, enumNMTState NmtState_p)
		{
			// Copy to a temporary variable to be thread-safe.
			EventNmtHandler ObjectEventHandler = EventNmt;
			if (ObjectEventHandler != null)
			{
				ObjectEventHandler(NmtEvent_p, NmtState_p);
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Configure the operating mode of the CANopen node.
		/// </summary>
		public virtual void ConnectToNet()
		{
			// The synchronous path: it neither creates nor touches the wait handle.
			m_Instance.InitializeStack();
		}

		/// <summary>
		/// Configure the operating mode of the CANopen node asynchronously.
		/// </summary>
		/// <param name="delegateAsyncCallback_p">The method to be called if the CANopen stack sets the configured mode and the CANopen communication is usable.</param>
		/// <param name="pAsyncState_p">The user object that can be accessed later on.</param>
		/// <returns>The reference to this object.</returns>
		public IAsyncResult BeginConnectToNet(AsyncCallback delegateAsyncCallback_p, object pAsyncState_p)
		{
			// A handle that still exists means the previous Begin was not followed by End.
			if (m_WaitHandle != null)
			{
				throw new InvalidOperationException("Always call End...() after Begin...()!");
			}
			// The handle is created before ConnectToNet, so a SignalConnectToNet that arrives
			// during start-up is not lost; manual reset keeps it set for IsCompleted and End.
			m_WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
			m_delegateAsyncCallback = delegateAsyncCallback_p;
			m_pObject = pAsyncState_p;
			
			try
			{
				ConnectToNet();
			}
			catch
			{
				// Clearing the handle on failure lets the caller issue a new Begin without first
				// ending the failed one.
				m_WaitHandle.Close();
				m_WaitHandle = null;
				m_delegateAsyncCallback = null;
				throw;
			}

			// Returning this makes the object itself the IAsyncResult the caller passes to
			// EndConnectToNet.
			return this;
		}

		/// <summary>
		/// Waits for completion of operation.
		/// </summary>
		/// <param name="pAsyncResult_p">The reference to this object which has been returned by the Begin method.</param>
		public void EndConnectToNet(IAsyncResult pAsyncResult_p)
		{

			if (m_WaitHandle == null)
			{
				throw new InvalidOperationException("Always call End...() after Begin...() only!");
			}
			
			// Only this object, as returned by BeginConnectToNet, is accepted.
			if (pAsyncResult_p != this)
			{
				throw new InvalidOperationException("Invalid IAsyncResult passed!");
			}

			// Blocks with no timeout until SignalConnectToNet sets the handle.
			m_WaitHandle.WaitOne();
			m_WaitHandle.Close();

			// Clearing the handle is what allows the next BeginConnectToNet.
			m_WaitHandle = null;

		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes the NMT object for the given CANopen instance.
		/// </summary>
		/// <param name="Instance_p">The parent CANopen instance.</param>
		protected internal cNMT(cCANopen Instance_p)
		{
			m_Instance = Instance_p;
			// Keeping the delegate in a field means it is created once, and the pointer from
			// GetPtrNmtEventCallback always refers to this same delegate.
			m_delegateCcmNmtEventCallback = new DelegateCcmNmtEventCallback(NmtEventCallback);
			// The normal GCHandle keeps the delegate alive while native code may call it; finalize
			// releases it.
			m_gchDelegate = GCHandle.Alloc(m_delegateCcmNmtEventCallback, GCHandleType.Normal);
		}

		#endregion
	
		#endregion
	
		#region Protected declarations
		
		#region Instance fields

		/// <summary>
		/// The parent of the NMT object.
		/// </summary>
		protected cCANopen m_Instance;

		/// <summary>
		/// User defined object.
		/// </summary>
		protected object m_pObject;
		
		/// <summary>
		/// WaitHandle for asynchronous calls.
		/// </summary>
		protected System.Threading.EventWaitHandle m_WaitHandle;

		/// <summary>
		/// AsyncCallback delegate for callback if completed.
		/// </summary>
		protected AsyncCallback m_delegateAsyncCallback;

		// Don't collect delegate for cNmt.NmtEventCallback.
		private DelegateCcmNmtEventCallback m_delegateCcmNmtEventCallback;
		private GCHandle m_gchDelegate;
		
		#endregion
		
		#region Delegates
		
		/// <summary>
		/// Called from native code through a function pointer, so its signature must match the
		/// native NMT callback.
		/// </summary>
		private delegate tCopKernel DelegateCcmNmtEventCallback(byte InstanceHandle, uint NmtEvent_p);
	
		#endregion

		#region Protected methods

		/// <summary>
		/// Cleans the object up and frees resources on object destruction.
		/// </summary>
		private void finalize()
		{
			// IsAllocated stops a second Dispose from freeing the handle twice.
			if (m_gchDelegate.IsAllocated)
			{
				m_gchDelegate.Free();
			}
			m_Instance = null;
		}
		
		/// <summary>
		/// Gets the pointer to the callback for NMT messages.
		/// </summary>
		/// <returns>The function pointer to the callback.</returns>
		protected internal IntPtr GetPtrNmtEventCallback()
		{
			
			// The pointer stays usable only while the delegate is alive, which the GCHandle
			// allocated in the constructor ensures until disposal.
			return Marshal.GetFunctionPointerForDelegate(m_delegateCcmNmtEventCallback);
		}

		/// <summary>
		/// Called by the stack on every NMT state change of the local node.
		/// </summary>
		private unsafe tCopKernel NmtEventCallback(byte InstanceHandle, uint NmtEvent_p)
		{
			enumNMTState NmtState = (enumNMTState)NativeMethods.ObdGetNodeState(m_Instance.GetInstancePtr()->m_pObdInstance);
			AsyncCallback delegateAsyncCallback = m_delegateAsyncCallback;

			raise_EventNmt((enumNMTEvent)NmtEvent_p, NmtState);
			// The configured mode is reached: operational for a master, pre-operational for a slave.
			if (NmtState == ((this is cNMTMaster) ? enumNMTState.kOperational : enumNMTState.kPreOperational))
			{
				m_delegateAsyncCallback = null;
				SignalConnectToNet();
				if (delegateAsyncCallback != null)
				{
					delegateAsyncCallback(this);
				}
			}
			return tCopKernel.kCopSuccessful;
		}

		/// <summary>
		/// Signals that the CANopen node is operational.
		/// </summary>
		protected internal void SignalConnectToNet()
		{
			// Without a pending Begin there is no handle, so a signal after a synchronous
			// ConnectToNet does nothing.
			if (m_WaitHandle != null)
			{
				m_WaitHandle.Set();
			}
		}
		
		/// <summary>
		/// Dispose of internally used ressources.
		/// </summary>
		/// <param name="fDisposing_p">False if invoked by the finalizer.</param>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool fDisposing_p)
		{
			// Resources are released only on explicit disposal; a call with false does nothing.
			if (fDisposing_p)
			{
				finalize();
			}

		}

		#endregion
		#endregion
		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from running for an object already disposed.
			GC.SuppressFinalize(this);
		}

		#endregion

	}

}
