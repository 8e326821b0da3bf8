namespace CANopenDotNET
{
	using System.Runtime.CompilerServices;
	using System.Runtime.ExceptionServices;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The NMT Master, see CiA DSP-302-2-1.0.
	/// </summary>
	public partial class cNMTMaster : cNMT
	{
		/// <summary>
		/// Event that is raised when a <c>NMT slave</c> reports an error.
		/// </summary>
		/// <param name="NodeId_p">the NodeId of the reporting <c>NMT slave</c></param>
		/// <param name="ErrCtrlEvent_p">the <c>NMT slave</c>s ErrCtrlEvent</param>
		/// <param name="NmtState_p">the <c>NMT state</c> of the reporting <c>NMT slave</c></param>
		public event EventNmtSlaveHandler EventNmtSlave;

		// This delegate is used for the NMTMCbEventCb-callback
		private delegate tCopKernel DelegateCcmNmtmEventCallback(byte InstanceHandle, byte bNodeId_p, uint ErrCtrlEvent_p);

		// This function causes the <c>EventNmtSlave</c>-event to be raised.
		protected void raise_EventNmtSlave(byte bNodeId_p, enumNMTErrorControlEvent NmtmEvent_p, enumNMTState NmtState_p)
		{
			EventNmtSlaveHandler ev = EventNmtSlave;
			if (ev != null)
			{
				ev(bNodeId_p, NmtmEvent_p, NmtState_p);
			}
		}

		// This variable ensures, that the delegate to be created only once and
		// keep the same handle throughout the lifetime of the cNMTMaster object.
		private DelegateCcmNmtmEventCallback m_delegateCcmNmtmEventCallback;
		private GCHandle m_gchDelegate;

		/// <summary>
		/// This function initializes the NMT Master object.
		/// </summary>
		/// <param name="Instance_p">a valid cCANopen object handle</param>
		protected internal cNMTMaster(cCANopen Instance_p) : base(Instance_p)
		{
			bool fInitFinished = false;

			try
			{
				// create delegate and save the unique pointer
				m_delegateCcmNmtmEventCallback = this.NmtmEventCallback;
				m_gchDelegate = GCHandle.Alloc(m_delegateCcmNmtmEventCallback);
				fInitFinished = true;
			}
			finally
			{
				// Failed to initialize -> Release ressources.
				if (!fInitFinished)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// This callback function is called by the CANopen kernel upon an error control event of a <c>NMT slave</c>.
		/// </summary>
		private unsafe tCopKernel NmtmEventCallback(byte InstanceHandle, byte bNodeId_p, uint ErrCtrlEvent_p)
		{
			tNmtmSlaveInfo SlaveInfo = new tNmtmSlaveInfo();
			NativeMethods.NmtmGetSlaveInfo(m_Instance.GetInstancePtr()->m_pNmtmInstance, bNodeId_p, &SlaveInfo);
			raise_EventNmtSlave(bNodeId_p, (enumNMTErrorControlEvent)ErrCtrlEvent_p, (enumNMTState)SlaveInfo.m_bNodeState);
			return tCopKernel.kCopSuccessful;
		}

		/// <summary>
		/// This function returns the function pointer to the callback for <c>NMT slave</c> events.
		/// </summary>
		protected internal System.IntPtr GetPtrNmtmEventCallback()
		{
			return Marshal.GetFunctionPointerForDelegate(m_delegateCcmNmtmEventCallback);
		}

		/// <summary>
		/// This function clears all resources of the current object.
		/// </summary>
		private void ClearMembers()
		{
			if (m_gchDelegate.IsAllocated)
			{
				m_gchDelegate.Free();
			}
			m_Instance = null;
		}

		/// <summary>
		/// This function releases all resources of the NMT Master object.
		/// </summary>
		/// <param name="fDisposing_p">if set to <c>true</c> explicit release, else garbage collector called.</param>
		[HandleProcessCorruptedStateExceptions()]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool fDisposing_p)
		{
			if (fDisposing_p)
			{
				try
				{
					// free managed resources on explicit release
					// otherwise the referenced cCanopen-object (which holds this object) might already be deatroyed
					ClearMembers();
				}
				finally
				{
					// free unmanaged resources
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
