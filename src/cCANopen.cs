/*
 * Manages one local CANopen node on top of the native stack reached through NativeMethods. The
 * constructors only record the node-ID, baud index, master flag, identity and driver parameters,
 * and they leave m_InstanceHdl at 0xFF until a native instance exists. Child service objects (NMT,
 * OD, heartbeat producer, LSS master, emergency consumer and producer) are created lazily on first
 * request under a lock on this object, and each receives this instance as its parent. SDO and COB
 * objects are built fresh on every call, while heartbeat consumers are cached per node-ID in a
 * hashtable. Teardown disposes the children first, then shuts down the native instance, then frees
 * the callback delegate handles and calls ShutDownTgtOs; Dispose does all of it, the finalizer
 * only the native part.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CANopenDotNET
{
	/// <summary>
	/// This class represents a CANopen node.
	/// </summary>
	public partial class cCANopen : IDisposable
	{
		/// <summary>
		/// Initializes a master or slave instance using the Windows driver DLL.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="Identity_p">Identity Object.</param>
		/// <param name="CdrvParam_p">CAN driver parameters.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		/// <param name="fMaster_p"><cite>true</cite> if the instance is going to be a CANopen master.
		/// <cite>false</cite> if the instance is going to be a CANopen slave.</param>
		public cCANopen(byte bLocalNodeId_p, ref tIdentParam Identity_p, ref tCdrvWinParam CdrvParam_p, enumCdrvBaudIndex BaudIndex_p, [MarshalAs(UnmanagedType.U1)] bool fMaster_p)
		{

			// 0xFF means no native instance is held yet; GetInstanceHdl, GetInstancePtr and
			// ShutDownCANopen treat any value of 16 or more as no instance.
			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_fMaster = fMaster_p;
			// Assigning the struct to a ValueType field boxes a copy, so later changes to the
			// caller's Identity_p are not seen by this instance even though it was passed by ref.
			m_pIdentity = Identity_p;
			// Every constructor calls InitTgtOs before InitCdrvParam; new overloads should keep
			// the same sequence.
			InitTgtOs();
			// Passes the Windows driver parameters; the Low-Level overloads pass null here
			// instead.
			InitCdrvParam(CdrvParam_p);

		}
		
		/// <summary>
		/// Initializes a master instance of explicitly defined Node-ID using the Windows driver DLL.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="Identity_p">Identity Object.</param>
		/// <param name="CdrvParam_p">CAN driver parameters.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		public cCANopen(byte bLocalNodeId_p, ref tIdentParam Identity_p, ref tCdrvWinParam CdrvParam_p, enumCdrvBaudIndex BaudIndex_p)
		{

			// Same handle sentinel as the other constructors.
			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			// Boxes a copy of the identity, as in the first constructor.
			m_pIdentity = Identity_p;
			InitTgtOs();
			InitCdrvParam(CdrvParam_p);
			m_fMaster = true;

		}
		
		/// <summary>
		/// Initializes a master or slave instance using the Windows driver DLL.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="CdrvParam_p">CAN driver parameters.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		/// <param name="fMaster_p"><cite>true</cite> if the instance is going to be a CANopen master.
		/// <cite>false</cite> if the instance is going to be a CANopen slave.</param>
		public cCANopen(byte bLocalNodeId_p, ref tCdrvWinParam CdrvParam_p, enumCdrvBaudIndex BaudIndex_p, [MarshalAs(UnmanagedType.U1)] bool fMaster_p)
		{

			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_fMaster = fMaster_p;
			// This overload supplies no identity object, so m_pIdentity stays null.
			m_pIdentity = null;
			InitTgtOs();
			InitCdrvParam(CdrvParam_p);

		}
		
		/// <summary>
		/// Initializes a master instance of explicitly defined Node-ID using the Windows driver DLL.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="CdrvParam_p">CAN driver parameters.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		public cCANopen(byte bLocalNodeId_p, ref tCdrvWinParam CdrvParam_p, enumCdrvBaudIndex BaudIndex_p)
		{

			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			// No identity object for this master-only overload.
			m_pIdentity = null;
			InitTgtOs();
			InitCdrvParam(CdrvParam_p);
			m_fMaster = true;

		}
		
		/// <summary>
		/// Initializes a master or slave instance using the Low-Level driver DLL.
		/// Strings for specific parameters will be taken from the Low-Level driver.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="Identity_p">Identity object.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		/// <param name="fMaster_p"><cite>true</cite> if the instance is going to be a CANopen master.
		/// <cite>false</cite> if the instance is going to be a CANopen slave.</param>
		public cCANopen(byte bLocalNodeId_p, ref tIdentParam Identity_p, enumCdrvBaudIndex BaudIndex_p, [MarshalAs(UnmanagedType.U1)] bool fMaster_p)
		{

			// Same handle sentinel as the Windows driver constructors.
			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_fMaster = fMaster_p;
			m_pIdentity = Identity_p;
			InitTgtOs();
			// null stands for no Windows driver parameters; per the summary, the Low-Level driver
			// provides them.
			InitCdrvParam(null);

		}
		
		/// <summary>
		/// Initializes a master instance of explicitly defined Node-ID using the Low-Level driver DLL.
		/// Strings for specific parameters will be taken from the Low-Level driver.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="Identity_p">Identity object.</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		public cCANopen(byte bLocalNodeId_p, ref tIdentParam Identity_p, enumCdrvBaudIndex BaudIndex_p)
		{

			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_pIdentity = Identity_p;
			InitTgtOs();
			// Low-Level master overload: no Windows driver parameters are given.
			InitCdrvParam(null);
			m_fMaster = true;

		}
		
		/// <summary>
		/// Initializes a master or slave instance using the Low-Level driver DLL.
		/// Strings for specific parameters will be taken from the Low-Level driver.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		/// <param name="fMaster_p"><cite>true</cite> if the instance is going to be a CANopen master.
		/// <cite>false</cite> if the instance is going to be a CANopen slave.</param>
		public cCANopen(byte bLocalNodeId_p, enumCdrvBaudIndex BaudIndex_p, [MarshalAs(UnmanagedType.U1)] bool fMaster_p)
		{

			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_fMaster = fMaster_p;
			// Neither identity nor Windows driver parameters are given in this overload.
			m_pIdentity = null;
			InitTgtOs();
			InitCdrvParam(null);

		}
		
		/// <summary>
		/// Initializes a master instance of explicitly defined Node-ID using the Low-Level driver DLL.
		/// Strings for specific parameters will be taken from the Low-Level driver.
		/// </summary>
		/// <param name="bLocalNodeId_p">Local node-ID (1...126, only &lt;= 127, if default Node-ID should be used).</param>
		/// <param name="BaudIndex_p">CAN bus baud rate index (0 ... 9).</param>
		public cCANopen(byte bLocalNodeId_p, enumCdrvBaudIndex BaudIndex_p)
		{

			m_InstanceHdl=0xFF;
			m_bLocalNodeId = bLocalNodeId_p;
			m_CdrvBaudIndex = BaudIndex_p;
			m_pIdentity = null;
			InitTgtOs();
			// Low-Level master overload with neither identity nor driver parameters.
			InitCdrvParam(null);
			m_fMaster = true;

		}

		/// <summary>
		/// Shuts down the CANopen instance.
		/// </summary>
		private void ShutDownInstance()
		{
			
			// Each child is released only if it was ever requested through its Get method, and all
			// of them before the native instance goes down.
			if (m_pNMT != null)
			{
				m_pNMT.Dispose();
			}

			if (m_pOD != null)
			{
				m_pOD.Dispose();
			}

			if (m_pHeartbeatProducer != null)
			{
				m_pHeartbeatProducer.Dispose();
			}

			if (m_pLSSMaster != null)
			{
				m_pLSSMaster.Dispose();
			}

			if (m_pEmergencyConsumer != null)
			{
				m_pEmergencyConsumer.Dispose();
			}

			if (m_pEmergencyProducer != null)
			{
				m_pEmergencyProducer.Dispose();
			}

			// Runs only after every child object has been disposed.
			ShutDownCANopen();
			
		}
		
		/// <summary>
		/// Shuts down the instance and the CANopen stack.
		/// </summary>
		private void ShutDownCANopen()
		{
			tCopKernel Ret = tCopKernel.kCopSuccessful;
		
			// Only handles 0 to 15 reach the native shutdown; 0xFF or any larger value skips it,
			// so a second call does not repeat this part.
			if ((m_InstanceHdl != 0xFF) && (m_InstanceHdl < GetMaxInstances()))
			{ 
				
				Ret = NativeMethods.CcmShutDownCANopen(m_InstanceHdl);
				// The handle is cleared before the result is checked, so even a failed native
				// shutdown leaves the object marked as having no instance and later calls do not
				// retry it.
				m_InstanceHdl = 0xFF;

			}
			// Freed only after the native shutdown, so native code can no longer call a delegate
			// that the GC may then collect; IsAllocated prevents freeing a handle twice or freeing
			// one never allocated.
			if(m_gchDelegateWin.IsAllocated)
			{
				m_gchDelegateWin.Free();
			}
			if(m_gchDelegateHbc.IsAllocated)
			{
				m_gchDelegateHbc.Free();
			}

			// The target OS layer is shut down last, after the native instance and the callback
			// handles.
			ShutDownTgtOs();
				
			// Keeps this object reachable until the native calls above have returned, so the
			// finalizer cannot start a second shutdown while this one is still running.
			GC.KeepAlive(this);

			// A failed native shutdown is reported only after the cleanup above, which no later
			// call would retry.
			if (Ret != tCopKernel.kCopSuccessful)
			{
				throw new cCANopenException(Ret);
			}
		
		}
		
		/// <summary>
		/// Event that is raised on errors.
		/// </summary>
		public event EventErrorHandler EventError;

		/// <summary>
		/// Raises the <cite>Event</cite> event.
		/// </summary>
		/// <param name="Sender_p">First event parameter.</param>
		/// <param name="ErrorCode_p">Second event parameter.</param>
		/// <param name="pArg_p">Third event parameter.</param>
		[SpecialName()]
		protected void raise_EventError(object Sender_p, enumCopKernel ErrorCode_p, object pArg_p)
		{
			// Copy to a temporary variable to be thread-safe.
			// With a local copy, a handler removed on another thread between the null test and the
			// call cannot cause a NullReferenceException.
			EventErrorHandler ObjectEventHandler = EventError;
			if (ObjectEventHandler != null)
			{
				ObjectEventHandler(Sender_p, ErrorCode_p, pArg_p);
			}
		}

		/// <summary>
		/// Delegate to be raised on errors for Labview VIs only.
		/// </summary>
		public delegate void EventErrorHandlerLabview(enumCopKernel ErrorCode_p);

		/// <summary>
		/// Event that is raised for Labview VIs on errors.
		/// </summary>
		public event EventErrorHandlerLabview EventErrorLabview;
 
		/// <summary>
		/// Raises the <cite>EventErrorLabview</cite> event.
		/// </summary>
		/// <param name="ErrorCode_p">Single event parameter for Labiew VIs.</param>
		[SpecialName()]
		protected void raise_EventErrorLabview(enumCopKernel ErrorCode_p)
		{
			// Copy to a temporary variable to be thread-safe.
			// Same copy-then-test pattern; Labview handlers receive only the error code, with no
			// sender or argument.
			EventErrorHandlerLabview ObjectEventHandlerLabview = EventErrorLabview;
			if (ObjectEventHandlerLabview != null)
			{
				ObjectEventHandlerLabview(ErrorCode_p);
			}
		}

		#region Constructors

		/// <summary>
		/// Disposes the <see cref="cCANopen"/> object.
		/// </summary>
		~cCANopen()
		{

			// On the finalizer path only the native stack is shut down, because the managed child
			// objects may already have been finalized.
			Dispose(false);

		}

		#endregion

		#region Public methods

		/// <summary>
		/// Returns the version of the CANopen stack.
		/// </summary>
		/// <param name="Version_p">The returned version number.</param>
		public static void GetStackVersion(ref tVersion Version_p)
		{
			// The packed value holds major in the low byte, minor in the next byte and release in
			// the upper 16 bits; for example 0x00050302 gives major 2, minor 3 and release 5.
			uint Version = NativeMethods.CopGetStackVersion();

			Version_p.m_bMajor = (byte) Version;
			Version_p.m_bMinor = (byte)(Version >> 8);
			// The cast to short turns a release field above 0x7FFF into a negative number.
			Version_p.m_wRelease = (short)(Version >> 16);
		}

		/// <summary>
		/// Returns the information on how many instances can be created in this stack.
		/// </summary>
		/// <returns>The number of instances.</returns>
		public static int GetMaxInstances()
		{
			// Matches the bound used by GetInstanceHdl, GetInstancePtr and ShutDownCANopen, which
			// accept handles 0 to 15 only.
			return 16; // Number of total CANopen instances
		}

		/// <summary>
		/// Gets the NMT object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cNMT"/> object.</returns>
		public cNMT GetNMT()
		{
			// Double-checked creation: the unlocked test avoids the lock once the object exists,
			// and the second test inside the lock stops two threads that both saw null from
			// creating two objects.
			if (m_pNMT == null)
			{
				// All the lazy getters lock on this, so they run one after another and also wait
				// on any outside code that locks this instance.
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pNMT == null)
					{
						// The concrete type follows the master flag at first request; an existing NMT
						// object is never replaced later.
						if (m_fMaster)
						{
							m_pNMT = new cNMTMaster(this);
						}
						else
						{
							m_pNMT = new cNMTSlave(this);
						}
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pNMT;
		}

		/// <summary>
		/// Gets the OD object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cOD"/> object.</returns>
		public cOD GetOD()
		{
			// Same double-checked creation as GetNMT, under the same lock.
			if (m_pOD == null)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pOD == null)
					{
						m_pOD = new cOD(this);
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pOD;
		}

  	    /// <summary>
		/// Gets the heartbeat producer object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cHeartbeatProducer"/> object.</returns>
		public cHeartbeatProducer GetHeartbeatProducer()
		{
			// Same double-checked creation as GetNMT.
			if (m_pHeartbeatProducer == null)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pHeartbeatProducer == null)
					{
						m_pHeartbeatProducer = new cHeartbeatProducer(this);
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pHeartbeatProducer;
		}
				
		/// <summary>
		/// Gets the LSS master object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cLSSMaster"/> object.</returns>
		public cLSSMaster GetLSSMaster()
		{
			// Created whether or not this instance was constructed as a master.
			if (m_pLSSMaster == null)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pLSSMaster == null)
					{
						m_pLSSMaster = new cLSSMaster(this);
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pLSSMaster;
		}
		
		/// <summary>
		/// Gets the emergency consumer object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cEmergencyConsumer"/> object.</returns>
		public cEmergencyConsumer GetEmergencyConsumer()
		{
			// Same double-checked creation as GetNMT.
			if (m_pEmergencyConsumer == null)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pEmergencyConsumer == null)
					{
						m_pEmergencyConsumer = new cEmergencyConsumer(this);
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pEmergencyConsumer;
		}

		/// <summary>
		/// Gets the emergency producer object of this CANopen instance.
		/// </summary>
		/// <returns>The <see cref="cEmergencyProducer"/> object.</returns>
		public cEmergencyProducer GetEmergencyProducer()
		{
			// Same double-checked creation as GetNMT.
			if (m_pEmergencyProducer == null)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_pEmergencyProducer == null)
					{
						m_pEmergencyProducer = new cEmergencyProducer(this);
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			return m_pEmergencyProducer;
		}

		/// <summary>
		/// Creates a new <see cref="cSDO"/> object for this CANopen instance.
		/// </summary>
		/// <param name="bServerNodeId_p">The node-ID of the inquired SDO server.</param>
		/// <param name="wClientIndex_p">The client SDO index of this instance to be used for the communication.</param>
		/// <param name="dwRxCanId_p">The CAN-ID to be used to receive data from the server.</param>
		/// <param name="dwTxCanId_p">The CAN-ID to be used to transmit data to the server.</param>
		/// <param name="dwTimeOut_p">The timeout in ms to be used after issueing a request.</param>
		/// <param name="wNetworkId_p">The network-ID of the inquired SDO server.</param>
		/// <param name="bRemoteNodeId_p">The remote node address if network addressing is in use.</param>
		/// <returns>A new SDO object.</returns>
		public cSDO CreateSDO(byte bServerNodeId_p, short wClientIndex_p, int dwRxCanId_p, int dwTxCanId_p, int dwTimeOut_p, short wNetworkId_p, byte bRemoteNodeId_p)
		{
			// Every call makes a new SDO object and this class keeps no reference to it, so the
			// caller holds its only reference.
			return new cSDO(this, bServerNodeId_p, wClientIndex_p, dwRxCanId_p, dwTxCanId_p, dwTimeOut_p, wNetworkId_p, bRemoteNodeId_p);
		}

		/// <summary>
		/// Creates a new <see cref="cSDO"/> object for this CANopen instance with network-ID 0 and default Node-ID.
		/// </summary>
		/// <param name="bServerNodeId_p">The node-ID of the inquired SDO server.</param>
		/// <param name="wClientIndex_p">The client SDO index of this instance to be used for the communication.</param>
		/// <param name="dwRxCanId_p">The CAN-ID to be used to receive data from the server.</param>
		/// <param name="dwTxCanId_p">The CAN-ID to be used to transmit data to the server.</param>
		/// <param name="dwTimeOut_p">The timeout in ms to be used after issueing a request.</param>
		/// <returns>A new SDO object.</returns>
		public cSDO CreateSDO(byte bServerNodeId_p, short wClientIndex_p, int dwRxCanId_p, int dwTxCanId_p, int dwTimeOut_p)
		{
			// The cSDO constructor without network-ID and remote node arguments is used here.
			return new cSDO(this, bServerNodeId_p, wClientIndex_p, dwRxCanId_p, dwTxCanId_p, dwTimeOut_p);
		}

		/// <summary>
		/// Creates a new <see cref="cSDO"/> object for this CANopen instance without timeout, network-ID 0 and default Node-ID.
		/// </summary>
		/// <param name="bServerNodeId_p">The node-ID of the inquired SDO server.</param>
		/// <param name="wClientIndex_p">The client SDO index of this instance to be used for the communication.</param>
		/// <param name="dwRxCanId_p">The CAN-ID to be used to receive data from the server.</param>
		/// <param name="dwTxCanId_p">The CAN-ID to be used to transmit data to the server.</param>
		/// <returns>A new SDO object.</returns>
		public cSDO CreateSDO(byte bServerNodeId_p, short wClientIndex_p, int dwRxCanId_p, int dwTxCanId_p)
		{
			// Passes 0 as the timeout for this overload without a timeout.
			return new cSDO(this, bServerNodeId_p, wClientIndex_p, dwRxCanId_p, dwTxCanId_p, 0);
		}
		
		/// <summary>
		/// Creates a new or returns an already existing <see cref="cHeartbeatConsumer"/> object for this CANopen instance.
		/// </summary>
		/// <param name="bNodeId_p">The node ID which should be observed for heartbeat messages.</param>
		/// <param name="wHeartbeatTime_p">The expected heartbeat time of the CANopen node.</param>
		/// <returns>A new or existing heartbeat consumer object.</returns>
		public cHeartbeatConsumer CreateHeartbeatConsumer(byte bNodeId_p, short wHeartbeatTime_p)
		{
			cHeartbeatConsumer pHeartbeatConsumer=null;

			// The lock is on the hashtable itself, the same one RemoveHeartbeatConsumer takes, so
			// lookup and add happen as one step against concurrent removal.
			Monitor.Enter(m_htHeartbeatConsumer);
			try
			{
				// Hashtable returns null for a missing key. The key is the boxed byte node-ID, and a
				// boxed byte never equals a boxed int of the same value, so every lookup and removal
				// must keep using byte keys.
				pHeartbeatConsumer = (cHeartbeatConsumer) m_htHeartbeatConsumer[bNodeId_p];
				if (pHeartbeatConsumer == null)
				{
					pHeartbeatConsumer = new cHeartbeatConsumer(this, bNodeId_p, wHeartbeatTime_p);
					// Add would throw on a duplicate key; the null check above, made under the same
					// lock, rules that out.
					m_htHeartbeatConsumer.Add(bNodeId_p, pHeartbeatConsumer);				
				}
				else
				{
					// An existing consumer for this node gets the new heartbeat time and is returned,
					// so one node-ID never has two consumers.
					pHeartbeatConsumer.Configure(wHeartbeatTime_p);
				}
			}
			finally
			{
				Monitor.Exit(m_htHeartbeatConsumer);
			}

			return pHeartbeatConsumer;
		
		}

		/// <summary>
		/// Creates a new <see cref="cCOB"/> object for this instance.
		/// </summary>
		/// <param name="dwCobId_p">The preset node identifier.</param>
		/// <param name="CobType_p">The type of the COB.</param>
		/// <param name="pObject_p">The corresponding <see cref="cPDO"/> object or null.</param>
		/// <param name="dwCycleTime_p">Cycle time (in ms) or SyncObject counter (0), if the COB is not of frequency-based PDO type.</param>
		/// <returns>A new COB object.</returns>
		public cCOB CreateCOB(int dwCobId_p, enumCobType CobType_p, System.Object pObject_p, int dwCycleTime_p)
		{
			// A new COB object on every call; nothing is cached.
			return new cCOB(this, dwCobId_p, CobType_p, pObject_p, dwCycleTime_p);
		}
		
		/// <summary>
		/// Creates a new <see cref="cCOB"/> object for this instance.
		/// </summary>
		/// <param name="dwCobId_p">The preset node identifier.</param>
		/// <param name="CobType_p">The type of the COB.</param>
		/// <param name="pObject_p">The corresponding <see cref="cPDO"/> object or null.</param>
		/// <returns>A new COB object.</returns>
		public cCOB CreateCOB(int dwCobId_p, enumCobType CobType_p, System.Object pObject_p)
		{
			// Passes 0 as the cycle time, the value the parameter summary gives for COBs that are
			// not frequency-based PDOs.
			return new cCOB(this, dwCobId_p, CobType_p, pObject_p, 0);
		}
		

		#endregion

		#region Public properties

		/// <summary>
		/// Gets the local node-ID.
		/// </summary>
		public byte LocalNodeId
		{
			get
			{
				return m_bLocalNodeId;
			}

		}
		
		/// <summary>
		/// Gets the CANopen instance handler (internal number of this instance).
		/// </summary>
		public byte LocalInstance
		{
			get
			{
				// Goes through GetInstanceHdl, so reading this before a native instance exists or
				// after shutdown throws kIllegalInstance.
				return GetInstanceHdl();
			}

		}
		
		/// <summary>
		/// Gets the Windows driver parameters.
		/// </summary>
		public tCdrvWinParam CdrvWinParam
		{
			get
			{
				// Unboxing cast: it throws if m_pCdrvParam does not hold a boxed tCdrvWinParam,
				// and it returns a copy, so changing the result leaves the stored parameters
				// unchanged.
				return (tCdrvWinParam) m_pCdrvParam;
			}

		}

		/// <summary>
		/// Returns a String that represents the current <see cref="System.Object"></see>.
		/// </summary>
		/// <returns>A <see cref="System.String"></see> that represents the current <see cref="System.Object"></see>.</returns>
		public override String ToString()
		{

			// Shows 255 while no native instance is held.
			return "CANopen " + m_InstanceHdl;

		}

		#endregion
		
		#region Protected declarations
		
		#region Static fields

		/// <summary>
		/// Indicates that shared resources are initialized.
		/// </summary>
		protected static bool m_fOneInstanceInited = false;

		#endregion
		
		#region Public types

		/// <summary>
		/// Event delegate for <cite>Event</cite>.
		/// </summary>
		public delegate void EventErrorHandler(object Sender_p, enumCopKernel ErrorCode_p, object pArg_p);

		#endregion
		
		#region Instance fields

		/// <summary>
		/// The instance handle.
		/// </summary>
		protected byte m_InstanceHdl;

		/// <summary>
		///  	The Node-ID for this instance.
		/// </summary>
		protected byte m_bLocalNodeId;
		
		/// <summary>
		/// Specifies the initialization driver parameters.
		/// </summary>
		protected System.ValueType m_pCdrvParam;
		
		/// <summary>
		/// Specifies the baud rate for the CAN bus index.
		/// </summary>
		protected enumCdrvBaudIndex m_CdrvBaudIndex;
		
		/// <summary>
		///  	Specifies if this CANopen instance is a master. 
		/// </summary>
		protected bool m_fMaster;

		/// <summary>
		/// The NMT child object.
		/// </summary>
		protected cNMT m_pNMT;

		/// <summary>
		/// The OD child object.
		/// </summary>
		protected cOD m_pOD;

		/// <summary>
		/// The heartbeat producer child object.
		/// </summary>
		protected cHeartbeatProducer m_pHeartbeatProducer;

		/// <summary>
		/// The LSS master child object.
		/// </summary>
		protected cLSSMaster m_pLSSMaster;

		/// <summary>
		/// The emergency consumer child object.
		/// </summary>
		protected cEmergencyConsumer m_pEmergencyConsumer;

		/// <summary>
		/// The emergency producer child object.
		/// </summary>
		protected cEmergencyProducer m_pEmergencyProducer;
		
		/// <summary>
		/// List of heartbeat consumer objects that have been created by this instance.
		/// </summary>
		protected Hashtable m_htHeartbeatConsumer = new Hashtable();

		/// <summary>
		/// Identity Object.
		/// </summary>
		protected internal System.ValueType m_pIdentity;

		private byte m_TgtOsHandle;
		/// <summary>
		/// Holding the delegate in a field, together with m_gchDelegateWin, keeps it alive while
		/// native code may hold a pointer to it.
		/// </summary>
		private DelegateWinEventCallback m_delegateWinEventCallback;
		private GCHandle m_gchDelegateWin;
		
		// Don't collect delegate for callback for CCM_WIN_EVENT_CALLBACK.
		private DelegateHbcEventCallback m_delegateHbcEventCallback;
		/// <summary>
		/// Released in ShutDownCANopen, after the native instance is shut down.
		/// </summary>
		private GCHandle m_gchDelegateHbc;

		#endregion
		
		#region Delegates

		/// <summary>
		/// Called from native code through a function pointer, so this parameter list has to match
		/// the native callback exactly.
		/// </summary>
		private delegate tCopKernel DelegateWinEventCallback(byte InstanceHandle, uint dwEvent_p, long dwParam1_p, long dwParam2_p, long dwParam3_p, long dwParam4_p);
	
		/// <summary>
		/// Also called from native code, so its signature must likewise stay unchanged.
		/// </summary>
		private delegate tCopKernel DelegateHbcEventCallback(byte InstanceHandle, byte bNodeId_p, uint ErrCtrlEvent_p);

		#endregion
		
		#endregion
		
		#region Protected methods
		
		/// <summary>
		/// Gets the instance handle.
		/// </summary>
		/// <returns></returns>
		protected internal byte GetInstanceHdl()
		{
			// Rejects both the 0xFF no-instance value and anything beyond the 16-instance limit.
			if (m_InstanceHdl >= GetMaxInstances())
			{
				throw new cCANopenException(enumCopKernel.kIllegalInstance);
			}
			
			return m_InstanceHdl;
		}
		
		/// <summary>
		/// Gets the instance pointer.
		/// </summary>
		/// <returns></returns>
		protected internal unsafe _tag_tCcmInstanceInfo* GetInstancePtr()
		{
			_tag_tCcmInstanceInfo* pInfo;

			if (m_InstanceHdl >= GetMaxInstances())
			{
				throw new cCANopenException(enumCopKernel.kIllegalInstance);
			}
			// Returns a raw pointer into native memory that the GC does not track.
			pInfo = NativeMethods.CcmGetInstancePtr(m_InstanceHdl);
			// Keeps this object alive until the native call has returned, so the finalizer cannot
			// shut the instance down during the call.
			GC.KeepAlive(this);
			
			return pInfo;
		}

		/// <summary>
		/// Removes the heartbeat consumer object for the specified node from the list.
		/// </summary>
		/// <param name="bNodeId_p">The Node-ID of the sender of the heartbeat.</param>
		protected internal void RemoveHeartbeatConsumer(byte bNodeId_p)
		{
			// Same hashtable lock as CreateHeartbeatConsumer, so a removal cannot interleave with
			// a lookup and add.
			Monitor.Enter(m_htHeartbeatConsumer);
			m_htHeartbeatConsumer.Remove(bNodeId_p);
			Monitor.Exit(m_htHeartbeatConsumer);
		}
		
		/// <summary>
		/// Starts the CANopen stack for this instance with the configured node-ID, baud rate,
		/// master flag and identity, and hands it the callbacks.
		/// </summary>
		protected internal unsafe void InitializeStack()
		{
			tCcmInitParam InitParam = new tCcmInitParam();
			tIdentParam Identity = (m_pIdentity != null) ? (tIdentParam)m_pIdentity : new tIdentParam();
			cNMT pNMT = GetNMT();
			cNMTMaster pNMTMaster = pNMT as cNMTMaster;
			tCopKernel Ret;

			InitParam.m_bNodeId = m_bLocalNodeId;
			InitParam.m_bBaudIndex = (byte)m_CdrvBaudIndex;
			InitParam.m_fMaster = (byte)(m_fMaster ? 1 : 0);
			InitParam.m_dwDeviceType = (uint)Identity.m_dwDeviceType;
			InitParam.m_dwVendorId = (uint)Identity.m_dwVendorId;
			InitParam.m_dwProductCode = (uint)Identity.m_dwProductCode;
			InitParam.m_dwRevision = (uint)Identity.m_dwRevision;
			InitParam.m_dwSerNum = (uint)Identity.m_dwSerNum;

			if (!m_gchDelegateWin.IsAllocated)
			{
				m_delegateWinEventCallback = new DelegateWinEventCallback(WinEventCallback);
				m_gchDelegateWin = GCHandle.Alloc(m_delegateWinEventCallback);
			}
			if (!m_gchDelegateHbc.IsAllocated)
			{
				m_delegateHbcEventCallback = new DelegateHbcEventCallback(HbcEventCallback);
				m_gchDelegateHbc = GCHandle.Alloc(m_delegateHbcEventCallback);
			}
			InitParam.m_fpWinEventCallback = Marshal.GetFunctionPointerForDelegate(m_delegateWinEventCallback);
			InitParam.m_fpHbcEventCallback = Marshal.GetFunctionPointerForDelegate(m_delegateHbcEventCallback);
			InitParam.m_fpNmtEventCallback = pNMT.GetPtrNmtEventCallback();
			if (pNMTMaster != null)
			{
				InitParam.m_fpNmtmEventCallback = pNMTMaster.GetPtrNmtmEventCallback();
			}

			// The stack copies the strings and writes the handle before it calls back.
			fixed (char* pszDevName = Identity.m_sDevName, pszHwVersion = Identity.m_sHwVersion, pszSwVersion = Identity.m_sSwVersion)
			fixed (byte* pInstanceHdl = &m_InstanceHdl)
			{
				InitParam.m_pszDevName = pszDevName;
				InitParam.m_pszHwVersion = pszHwVersion;
				InitParam.m_pszSwVersion = pszSwVersion;
				Ret = NativeMethods.CcmInitCANopen(pInstanceHdl, &InitParam, 1);
			}
			if (Ret != tCopKernel.kCopSuccessful)
			{
				throw new cCANopenException(Ret);
			}
		}

		/// <summary>
		/// Starts the target OS layer, which all instances share, with the first instance.
		/// </summary>
		private void InitTgtOs()
		{
			if (!m_fOneInstanceInited)
			{
				NativeMethods.TgtOsInit();
				NativeMethods.TgtOsStart();
				m_fOneInstanceInited = true;
			}
		}

		/// <summary>
		/// Stops the target OS layer for this instance. The layer is shared by all instances and
		/// stays up for those that follow, so nothing is left to do here.
		/// </summary>
		private void ShutDownTgtOs()
		{
		}

		/// <summary>
		/// Keeps the driver parameters.
		/// </summary>
		/// <param name="pCdrvParam_p">The boxed <see cref="tCdrvWinParam"/>, or null for the Low-Level driver.</param>
		private void InitCdrvParam(System.ValueType pCdrvParam_p)
		{
			m_pCdrvParam = pCdrvParam_p;
		}

		/// <summary>
		/// Called by the stack for driver states, NMT commands and LSS confirmations.
		/// </summary>
		private tCopKernel WinEventCallback(byte InstanceHandle, uint dwEvent_p, long dwParam1_p, long dwParam2_p, long dwParam3_p, long dwParam4_p)
		{
			tCopKernel Ret = tCopKernel.kCopSuccessful;
			cNMTSlave pNMTSlave = m_pNMT as cNMTSlave;

			switch ((tCcmWinEvent)dwEvent_p)
			{
				case tCcmWinEvent.kCcmWinEventCdrvState:
					raise_EventError(this, enumCopKernel.kCobCdrvStateSet, (enumCdrvStatus)dwParam1_p);
					raise_EventErrorLabview(enumCopKernel.kCobCdrvStateSet);
					break;
				case tCcmWinEvent.kCcmWinEventNmtCommand:
					if (pNMTSlave != null)
					{
						Ret = pNMTSlave.NmtsEventCallback((uint)dwParam1_p);
					}
					break;
				case tCcmWinEvent.kCcmWinEventLssConfirm:
					if (m_pLSSMaster != null)
					{
						m_pLSSMaster.LssmEventCallback((byte)dwParam1_p, (tCopKernel)dwParam2_p, (uint)dwParam3_p);
					}
					break;
			}
			return Ret;
		}

		/// <summary>
		/// Called by the stack for heartbeat events; hands them to the consumer of that node.
		/// </summary>
		private unsafe tCopKernel HbcEventCallback(byte InstanceHandle, byte bNodeId_p, uint ErrCtrlEvent_p)
		{
			cHeartbeatConsumer pHeartbeatConsumer;
			byte bNodeState = 0;

			Monitor.Enter(m_htHeartbeatConsumer);
			pHeartbeatConsumer = (cHeartbeatConsumer) m_htHeartbeatConsumer[bNodeId_p];
			Monitor.Exit(m_htHeartbeatConsumer);
			if (pHeartbeatConsumer != null)
			{
				NativeMethods.HbcGetNodeState(GetInstancePtr()->m_pHbcInstance, bNodeId_p, &bNodeState);
				pHeartbeatConsumer.RaiseHeartbeat((enumNMTErrorControlEvent)ErrCtrlEvent_p, (enumNMTState)bNodeState);
			}
			return tCopKernel.kCopSuccessful;
		}

		/// <summary>
		/// Dispose of internally used ressources.
		/// </summary>
		/// <param name="fDisposing_p">False if invoked by the finalizer.</param>
		[HandleProcessCorruptedStateExceptions()]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool fDisposing_p)
		{
			// Explicit disposal tears down the children and the native instance; the finalizer
			// path skips the children.
			if (fDisposing_p)
			{
				ShutDownInstance();
			}
			else
			{
				ShutDownCANopen();
			}

		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Releases the resources used by the <see cref="cCANopen"/> object.
		/// </summary>
		public void Dispose()
		{

			// Full teardown: children first, then the native stack.
			Dispose(true);
			// After a full shutdown, suppressing finalization prevents the finalizer from running
			// ShutDownCANopen a second time.
			GC.SuppressFinalize(this);

		}

		#endregion

	}

}
