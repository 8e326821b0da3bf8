namespace CANopenDotNET
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.ExceptionServices;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The NMT Slave, see CiA DSP-302-2-1.0.
	/// </summary>
	public class cNMTSlave : cNMT
	{
		/// <summary>
		/// This function clears all resources of the current object.
		/// </summary>
		private void ClearMembers()
		{
			m_Instance = null;
		}

		/// <summary>
		/// This event is raised when the local <c>NMT slave</c> receives a <c>NMT state change command</c>.
		/// </summary>
		/// <param name="NmtCommand_p">command that was received</param>
		public event EventNmtCommandHandler EventNmtCommand;

		// This function causes the <c>EventNmtCommand</c>-event to be raised.
		protected void raise_EventNmtCommand(enumNMTCommand NmtCommand_p)
		{
			EventNmtCommandHandler ev = EventNmtCommand;
			if (ev != null)
			{
				ev(NmtCommand_p);
			}
		}

		/// <summary>
		/// This function initializes the NMT Slave object.
		/// </summary>
		/// <param name="Instance_p">a valid cCANopen object handle</param>
		protected internal cNMTSlave(cCANopen Instance_p) : base(Instance_p)
		{

		}

		/// <summary>
		/// This callback function is called by the CANopen kernel upon reception any command by the local <c>NMT slave</c>.
		/// </summary>
		/// <param name="NmtCommand_p">the command that was received</param>
		/// <returns/>
		protected internal tCopKernel NmtsEventCallback(uint NmtCommand_p)
		{
			tCopKernel Ret = tCopKernel.kErrOk;
			try
			{
				raise_EventNmtCommand((enumNMTCommand)NmtCommand_p);
			}
			catch (cCANopenException Ex)
			{
				Ret = (tCopKernel)Ex.m_ErrorCode;
			}
			return Ret;
		}

		/// <summary>
		/// This function releases all resources of the NMT Slave object.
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

		/// <summary>
		/// Delegate to receive NMT Slave event notifications.
		/// </summary>
		/// <param name="NmtCommand_p">the <c>NMT command</c> that was received</param>
		public delegate void EventNmtCommandHandler(enumNMTCommand NmtCommand_p);
	}
}
