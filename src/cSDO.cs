/*
 * Wraps one SDO client link to a server node and reads or writes an object by index and subindex,
 * either blocking or in Begin/End form. The instance is its own IAsyncResult. A Begin call creates
 * a manual-reset wait handle, starts the transfer through the matching ReadObject or WriteObject
 * overload and returns this. The matching End call blocks on that handle, closes it and copies out
 * the results held in the m_ fields. Because there is one handle per instance, at most one Begin
 * may be pending at a time. Completion is also reported through two events, and cAbortCode turns
 * abort codes into text.
 */
using System;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
namespace CANopenDotNET
{
    public partial class cSDO : IAsyncResult, IDisposable
    {
        #region "Events"
        /// <summary>
        /// Raised through raise_EventSdoFinished with the server node, the transferred object, the
        /// final state, the abort code and the byte count of a finished read or write.
        /// </summary>
        public event EventSdoFinishedHandler EventSdoFinished;

        /// <summary>
        /// dwAbortCode_p is marshalled as a signed 32-bit value and dwTransmittedBytes_p as
        /// unsigned, although both are int in C#.
        /// </summary>
        public delegate void EventSdoFinishedHandler(
            object Sender_p,
            byte bServerNodeId_p,
            object pObject_p,
            enumSDOState SdoState_p,
            [MarshalAs(UnmanagedType.I4)] int dwAbortCode_p,
            [MarshalAs(UnmanagedType.U4)] int dwTransmittedBytes_p);

        [SpecialName]
        protected void raise_EventSdoFinished(
            object Sender_p,
            [MarshalAs(UnmanagedType.U1)] byte bServerNodeId_p,
            object pObject_p,
            enumSDOState SdoState_p,
            int dwAbortCode_p,
            [MarshalAs(UnmanagedType.U4)] int dwTransmittedBytes_p)
        {
            // Copying the event into a local first means a handler removed on another thread
            // between the null test and the call cannot cause a NullReferenceException.
            EventSdoFinishedHandler handler = EventSdoFinished;
            if (handler != null)
            {
                handler(Sender_p, bServerNodeId_p, pObject_p, SdoState_p, dwAbortCode_p, dwTransmittedBytes_p);
            }
        }

        /// <summary>
        /// Reports the end of a network indication, with the network id and remote server node it
        /// was for, plus the state and abort code.
        /// </summary>
        public event EventNetworkIndFinishedHandler EventNetworkIndFinished;

        public delegate void EventNetworkIndFinishedHandler(
            object Sender_p,
            byte bServerNodeId_p,
            short wNetworkId_p,
            byte bRemoteServerNodeId_p,
            enumSDOState SdoState_p,
            int dwAbortCode_p);
        [SpecialName]
        protected void raise_EventNetworkIndFinished(
            object Sender_p,
            [MarshalAs(UnmanagedType.U1)] byte bServerNodeId_p,
            short wNetworkId_p,
            [MarshalAs(UnmanagedType.U1)] byte bRemoteServerNodeId_p,
            enumSDOState SdoState_p,
            int dwAbortCode_p)
        {
            // Same local-copy pattern as raise_EventSdoFinished, for the same reason.
            EventNetworkIndFinishedHandler handler = EventNetworkIndFinished;
            if (handler != null)
            {
                handler(Sender_p, bServerNodeId_p, wNetworkId_p, bRemoteServerNodeId_p, SdoState_p, dwAbortCode_p);
            }
        }
        #endregion

        #region "Methods"
        //Read
        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwStringSize_p,
            enumSDOType Type_p)
        {
            // Blocking form that passes 0 as the timeout; every shorter read overload ends up in a
            // five-argument call like this one.
            ReadObject(wIndex_p, bSubIndex_p, dwStringSize_p, Type_p, 0);
        }

        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p)
        {
            // Object variant of the blocking read, also with timeout 0.
            ReadObject(wIndex_p, bSubIndex_p, pObject_p, Type_p, 0);
        }

        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwStringSize_p)
        {
            // Omitting the type selects enumSDOType.kAuto, so ReadObject(idx, sub, 4) becomes
            // ReadObject(idx, sub, 4, kAuto, 0) after two forwards.
            ReadObject(wIndex_p, bSubIndex_p, dwStringSize_p, enumSDOType.kAuto);
        }

        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p)
        {
            ReadObject(wIndex_p, bSubIndex_p, pObject_p, enumSDOType.kAuto);
        }

        public IAsyncResult BeginReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwStringSize_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            // The handle must exist before the transfer starts, because EndReadObject throws when
            // m_WaitHandle is null. SetupWaitHandle also throws if an earlier Begin was never
            // ended, so no second transfer is started on this instance.
            SetupWaitHandle();
            ReadObject(wIndex_p, bSubIndex_p, dwStringSize_p, Type_p, dwTimeOut_p);
            // The returned IAsyncResult is this cSDO itself, and the End methods reject any other
            // object.
            return this;
        }

        public IAsyncResult BeginReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            // Same order as above: the handle first, then the read with the given timeout.
            SetupWaitHandle();
            ReadObject(wIndex_p, bSubIndex_p, pObject_p, Type_p, dwTimeOut_p);
            return this;
        }

        public IAsyncResult BeginReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwStringSize_p,
            enumSDOType Type_p)
        {
            SetupWaitHandle();
            // Without a timeout argument the call goes through the four-argument ReadObject, which
            // passes 0.
            ReadObject(wIndex_p, bSubIndex_p, dwStringSize_p, Type_p);
            return this;
        }

        public IAsyncResult BeginReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p)
        {
            SetupWaitHandle();
            ReadObject(wIndex_p, bSubIndex_p, pObject_p, Type_p);
            return this;
        }

        //Remarks: Always check the OUT parameters first before processing the function return value!
        //If 'dwAbortCode_p is
        // - zero, all OUT parameters are valid but can be zero
        // - non-zero, all OUT parameters are invalid, except of bServerNodeId_p and dwTransmittedBytes_p, which are valid, too
        public int EndReadObject(
            ref byte bServerNodeId_p,
            ref object pObject_p,
            ref enumSDOState SdoState_p,
            [MarshalAs(UnmanagedType.U4)] ref int dwTransmittedBytes_p,
            IAsyncResult pAsyncResult_p)
        {
            // Reads and writes share one completion path, so this forwards to EndWriteObject,
            // which waits and copies the results out.
            return EndWriteObject(ref bServerNodeId_p, ref pObject_p, ref SdoState_p, ref dwTransmittedBytes_p, pAsyncResult_p);
        }

        //Remarks: Always check the OUT parameters first before processing the function return value!
        //If 'dwAbortCode_p is
        // - zero, all OUT parameters are valid but can be zero
        // - non-zero, all OUT parameters are invalid, except of bServerNodeId_p and dwTransmittedBytes_p, which are valid, too
        public int EndReadObject(
            IAsyncResult pAsyncResult_p)
        {
            // Waits like EndWriteObject but returns only the abort code; the server node stays
            // readable through ServerNodeId.
            return EndWriteObject(pAsyncResult_p);
        }

        //Write
        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            string pString_p,
            enumSDOType Type_p)
        {
            // String variant of the blocking write, with timeout 0.
            WriteObject(wIndex_p, bSubIndex_p, pString_p, Type_p, 0);
        }

        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p)
        {
            WriteObject(wIndex_p, bSubIndex_p, pObject_p, Type_p, 0);
        }

        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            string pString_p)
        {
            // Defaults the type to kAuto, as the read overloads do.
            WriteObject(wIndex_p, bSubIndex_p, pString_p, enumSDOType.kAuto);
        }

        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p)
        {
            WriteObject(wIndex_p, bSubIndex_p, pObject_p, enumSDOType.kAuto);
        }

        public IAsyncResult BeginWriteObject(
                [MarshalAs(UnmanagedType.U4)] int wIndex_p,
                                              [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
                string pString_p,
                enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            // Same pairing rule as BeginReadObject: the wait handle is created first, and a
            // still-pending Begin makes this throw before any write starts.
            SetupWaitHandle();
            WriteObject(wIndex_p, bSubIndex_p, pString_p, Type_p, dwTimeOut_p);
            return this;
        }

        public IAsyncResult BeginWriteObject(
                                              [MarshalAs(UnmanagedType.U4)] int wIndex_p,
                                              [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            SetupWaitHandle();
            // Object variant; it passes the caller's timeout straight through.
            WriteObject(wIndex_p, bSubIndex_p, pObject_p, Type_p, dwTimeOut_p);
            return this;
        }

        public IAsyncResult BeginWriteObject(
                [MarshalAs(UnmanagedType.U4)] int wIndex_p,
                                              [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
                string pString_p,
                enumSDOType Type_p)
        {
            SetupWaitHandle();
            // Goes through the four-argument WriteObject, which supplies timeout 0.
            WriteObject(wIndex_p, bSubIndex_p, pString_p, Type_p);
            return this;
        }

        public IAsyncResult BeginWriteObject(
                                              [MarshalAs(UnmanagedType.U4)] int wIndex_p,
                                              [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p)
        {
            SetupWaitHandle();
            WriteObject(wIndex_p, bSubIndex_p, pObject_p, Type_p);
            return this;
        }

        //Remarks: Always check the OUT parameters first before processing the function return value!
        //If 'dwAbortCode_p is
        // - zero, all OUT parameters are valid but can be zero
        // - non-zero, all OUT parameters are invalid, except of bServerNodeId_p and dwTransmittedBytes_p, which are valid, too
        public int EndWriteObject(
            ref byte bServerNodeId_p,
            ref object pObject_p,
            ref enumSDOState SdoState_p,
            [MarshalAs(UnmanagedType.U4)] ref int dwTransmittedBytes_p,
            IAsyncResult pAsyncResult_p)
        {
            // This check comes first, so calling End without a pending Begin, or calling End
            // twice, reports the pairing error even when a foreign IAsyncResult is passed.
            if ((m_WaitHandle == null))
            {
                throw new InvalidOperationException("Always call End...() after Begin...() only!");
            }
            // Reference comparison: only the object returned by a Begin call on this instance is
            // accepted.
            if ((pAsyncResult_p != this))
            {
                throw new InvalidOperationException("Invalid IAsyncResult passed!");
            }
            // Blocks with no timeout until the handle is signalled. The handle is manual-reset, so
            // a signal that arrives before this call is still seen.
            m_WaitHandle.WaitOne();
            //To avoid the memory of the process to increase dramatically we need to call Close
            m_WaitHandle.Close();
            // Clearing the field is what lets the next SetupWaitHandle succeed; without it every
            // later Begin would throw.
            m_WaitHandle = null;

            // The results are read only after the wait, from the instance fields; the remarks
            // above say which of them stay valid when the abort code is non-zero.
            bServerNodeId_p = m_bServerNodeId;
            pObject_p = m_pObject;
            SdoState_p = m_SdoState;
            dwTransmittedBytes_p = m_dwTransBytes;
            // The abort code is the return value: compare it with cAbortCode.Successful and use
            // cAbortCode.GetMessage for text.
            return m_dwAbortCode;
        }

        //Remarks: Always check the OUT parameters first before processing the function return value!
        //If 'dwAbortCode_p is
        // - zero, all OUT parameters are valid but can be zero
        // - non-zero, all OUT parameters are invalid, except of bServerNodeId_p and dwTransmittedBytes_p, which are valid, too
        public int EndWriteObject(
            IAsyncResult pAsyncResult_p)
        {
            if ((m_WaitHandle == null))
            {
                throw new InvalidOperationException("Always call End...() after Begin...() only!");
            }
            if ((pAsyncResult_p != this))
            {
                throw new InvalidOperationException("Invalid IAsyncResult passed!");
            }
            // Same wait, close and reset as the overload above, without copying the other results.
            m_WaitHandle.WaitOne();
            //To avoid the memory of the process to increase dramatically we need to call Close
            m_WaitHandle.Close();
            m_WaitHandle = null;
            return m_dwAbortCode;
        }

        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwStringSize_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            // The string form reads into a buffer of dwStringSize_p bytes; the empty string tells
            // the finish callback to hand back a string.
            Transfer(wIndex_p, bSubIndex_p, string.Empty, new byte[dwStringSize_p], false, Type_p, dwTimeOut_p);
        }

        public void ReadObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            // The given object sets the type and the size of the value to read: a byte array its
            // length, any other value its marshalled size.
            byte[] abData = pObject_p as byte[];
            abData = new byte[(abData != null) ? abData.Length : Marshal.SizeOf(pObject_p)];
            Transfer(wIndex_p, bSubIndex_p, pObject_p, abData, false, Type_p, dwTimeOut_p);
        }

        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            string pString_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            Transfer(wIndex_p, bSubIndex_p, pString_p, System.Text.Encoding.ASCII.GetBytes(pString_p), true, Type_p, dwTimeOut_p);
        }

        public void WriteObject(
            [MarshalAs(UnmanagedType.U4)] int wIndex_p,
            [MarshalAs(UnmanagedType.U1)] byte bSubIndex_p,
            object pObject_p,
            enumSDOType Type_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            byte[] abData = pObject_p as byte[];
            if (abData == null)
            {
                // A value is sent as its bytes in memory, least significant first.
                abData = new byte[Marshal.SizeOf(pObject_p)];
                GCHandle gchData = GCHandle.Alloc(abData, GCHandleType.Pinned);
                Marshal.StructureToPtr(pObject_p, gchData.AddrOfPinnedObject(), false);
                gchData.Free();
            }
            Transfer(wIndex_p, bSubIndex_p, pObject_p, abData, true, Type_p, dwTimeOut_p);
        }

        public unsafe IAsyncResult BeginNetworkIndication(
            [MarshalAs(UnmanagedType.U4)] int wNetworkId_p,
            [MarshalAs(UnmanagedType.U1)] byte bRemoteServerNodeId_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            _tagSdocNetworkParam NetworkParam = new _tagSdocNetworkParam();

            SetupWaitHandle();
            m_wNetworkId = (short)wNetworkId_p;
            m_bRemoteServerNodeId = bRemoteServerNodeId_p;
            NetworkParam.m_wSdocIndex = m_wClientIndex;
            NetworkParam.m_wNetworkId = (ushort)wNetworkId_p;
            NetworkParam.m_bRemoteNodeId = bRemoteServerNodeId_p;
            NetworkParam.m_dwTimeout = (uint)dwTimeOut_p;
            NetworkParam.m_fpCbFinished = Marshal.GetFunctionPointerForDelegate(m_delegateSdocCbNetworkIndFinished);
            m_SdoState = enumSDOState.kRunning;
            tCopKernel Ret = NativeMethods.SdocIndicateNetwork(m_Instance.GetInstancePtr()->m_pSdocInstance, &NetworkParam);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                m_SdoState = enumSDOState.kNotActive;
                m_WaitHandle.Close();
                m_WaitHandle = null;
                throw new cCANopenException(Ret);
            }
            return this;
        }

        public IAsyncResult BeginNetworkIndication(
        [MarshalAs(UnmanagedType.U4)] int wNetworkId_p,
            [MarshalAs(UnmanagedType.U1)] byte bRemoteServerNodeId_p)
        {
            // Passes 0 as the third argument of the three-argument overload.
            return BeginNetworkIndication(wNetworkId_p, bRemoteServerNodeId_p, 0);
        }

        //Remarks: Always check the OUT parameters first before processing the function return value!
        //If 'dwAbortCode_p is
        // - zero, all OUT parameters are valid but can be zero
        // - non-zero, all OUT parameters are invalid, except of bServerNodeId_p and dwTransmittedBytes_p, which are valid, too
        public int EndNetworkIndication(
            IAsyncResult pAsyncResult_p)
        {
            // A network indication uses the same single wait handle and abort-code field as reads
            // and writes, so the write End path serves it too.
            return EndWriteObject(pAsyncResult_p);
        }

        //Properties for cSDO

        //Get: the node-ID of the SDO server node
        public byte ServerNodeId
        {
            get
            {
                // Returns the stored m_bServerNodeId as it is.
                return m_bServerNodeId;
            }
        }

        public bool NoBlockTransferSupported
        {
            get
            {
                return m_fNoBlockTransferSupported;
            }
            set
            {
                // The setter only stores the flag in m_fNoBlockTransferSupported.
                m_fNoBlockTransferSupported = value;
            }
        }
        #endregion

        #region "Members"
        //Members for cSDO
        public sealed class cAbortCode
        {
            /// <summary>
            /// Each name gives one 32-bit abort code as an int constant, so it can serve directly
            /// as a case label against the int codes that End methods return and events carry.
            /// </summary>
            public const int Successful = 0x00000000;
            public const int ToggleBitError = 0x05030000;
            public const int TimeOut = 0x05040000;
            public const int UnknownCommandSpecifier = 0x05040001;
            public const int InvalidBlockSize = 0x05040002;
            public const int InvalidSequenceNumber = 0x05040003;
            public const int CrcError = 0x05040004;
            public const int OutOfMemory = 0x05040005;
            public const int UnsupportedAccess = 0x06010000;
            public const int ReadToWriteOnlyObject = 0x06010001;
            public const int WriteToReadOnlyObject = 0x06010002;
            public const int ObjectNotExisting = 0x06020000;
            public const int ObjectNotMappable = 0x06040041;
            public const int PdoLengthExceeded = 0x06040042;
            public const int GenParamIncompatibility = 0x06040043;
            public const int GenInternalIncompatibility = 0x06040047;
            public const int AccessFailedDueHwError = 0x06060000;
            public const int DataTypeLengthNotMatch = 0x06070010;
            public const int DataTypeLengthTooHigh = 0x06070012;
            public const int DataTypeLengthTooLow = 0x06070013;
            public const int SubIndexNotExisting = 0x06090011;
            public const int ValueRangeExceeded = 0x06090030;
            public const int ValueRangeTooHigh = 0x06090031;
            public const int ValueRangeTooLow = 0x06090032;
            public const int MaxValueLessMinValue = 0x06090036;
            public const int ResourceNotAvailable = 0x060A0023;
            public const int GeneralError = 0x08000000;
            public const int DataNotTransferredOrStored = 0x08000020;
            public const int DataNotTransferredDueLocalControl = 0x08000021;
            public const int DataNotTransferredDueDeviceState = 0x08000022;
            public const int ObjectDictionaryNotExisting = 0x08000023;
            /// <summary>
            /// Maps a code to a fixed English message through the switch; for example, TimeOut
            /// gives "Timeout occurred/ node not found". A code not listed falls to the default
            /// branch, which prints the value in decimal, so 0x10 yields "unknown SDO abort code =
            /// 16". The result is never null.
            /// </summary>
            public static string GetMessage(int dwAbortCode_p)
            {
                string GetMessageRet;
                switch (dwAbortCode_p)
                {
                    case Successful:
                        GetMessageRet = "Successful";
                        break;
                    case ToggleBitError:
                        GetMessageRet = "Toggle bit error";
                        break;
                    case TimeOut:
                        GetMessageRet = "Timeout occurred/ node not found";
                        break;
                    case UnknownCommandSpecifier:
                        GetMessageRet = "Unknown command specifier";
                        break;
                    case InvalidBlockSize:
                        GetMessageRet = "Invalid SDO block size";
                        break;
                    case InvalidSequenceNumber:
                        GetMessageRet = "Invalid sequence number";
                        break;
                    case CrcError:
                        GetMessageRet = "CRC error";
                        break;
                    case OutOfMemory:
                        GetMessageRet = "Out of memory";
                        break;
                    case UnsupportedAccess:
                        GetMessageRet = "Unsupported access to object";
                        break;
                    case ReadToWriteOnlyObject:
                        GetMessageRet = "Read of write-only object";
                        break;
                    case WriteToReadOnlyObject:
                        GetMessageRet = "Write to read-only object";
                        break;
                    case ObjectNotExisting:
                        GetMessageRet = "Object does not exist";
                        break;
                    case ObjectNotMappable:
                        GetMessageRet = "Object is not mappable to a PDO";
                        break;
                    case PdoLengthExceeded:
                        GetMessageRet = "Maximum length of PDO exceeded";
                        break;
                    case GenParamIncompatibility:
                        GetMessageRet = "Generic parameter incompatibility";
                        break;
                    case GenInternalIncompatibility:
                        GetMessageRet = "Generic internal incompatibility";
                        break;
                    case AccessFailedDueHwError:
                        GetMessageRet = "Access failed due to a hardware error";
                        break;
                    case DataTypeLengthNotMatch:
                        GetMessageRet = "Length of data type does not match";
                        break;
                    case DataTypeLengthTooHigh:
                        GetMessageRet = "Length of data type is too large";
                        break;
                    case DataTypeLengthTooLow:
                        GetMessageRet = "Length of data type is too low";
                        break;
                    case SubIndexNotExisting:
                        GetMessageRet = "Subindex does not exist";
                        break;
                    case ValueRangeExceeded:
                        GetMessageRet = "Value range exceeded";
                        break;
                    case ValueRangeTooHigh:
                        GetMessageRet = "Value range too high";
                        break;
                    case ValueRangeTooLow:
                        GetMessageRet = "Value range too low";
                        break;
                    case MaxValueLessMinValue:
                        GetMessageRet = "Maximum value is less than the minimum value";
                        break;
                    case ResourceNotAvailable:
                        GetMessageRet = "Resource is not available";
                        break;
                    case GeneralError:
                        GetMessageRet = "General error";
                        break;
                    case DataNotTransferredOrStored:
                        GetMessageRet = "Data not transferred or stored";
                        break;
                    case DataNotTransferredDueLocalControl:
                        GetMessageRet = "Data not transferred due to local control";
                        break;
                    case DataNotTransferredDueDeviceState:
                        GetMessageRet = "Data not transferred due to device state";
                        break;
                    case ObjectDictionaryNotExisting:
                        GetMessageRet = "Object dictionary does not exist";
                        break;
                    default:
                        GetMessageRet = string.Format("unknown SDO abort code = {0}", dwAbortCode_p);
                        break;
                }
                return GetMessageRet;
            }

        }

        /// <summary>
        /// The owning cCANopen instance; IsDisposed treats a null here as disposed.
        /// </summary>
        protected cCANopen m_Instance;
        /// <summary>
        /// The object of the current transfer. It is also what AsyncState returns and what
        /// EndWriteObject hands back through pObject_p.
        /// </summary>
        protected object m_pObject;
        protected GCHandle m_gchObject;
        protected ushort m_wClientIndex;
        protected byte m_bServerNodeId;
        protected bool m_fNoBlockTransferSupported;
        /// <summary>
        /// Unmanaged transfer parameters. DestroyInstance releases this block with
        /// Marshal.FreeHGlobal, so it has to come from the global heap.
        /// </summary>
        protected unsafe _tagSdocTransferParam* m_pTransferParam;
        //internal wrapper states
        protected enumSDOState m_SdoState;
        //only valid if wrapper state "AbortedTransfer"!
        protected int m_dwAbortCode;
        /// <summary>
        /// Byte count of the last transfer, which EndWriteObject returns through
        /// dwTransmittedBytes_p.
        /// </summary>
        protected int m_dwTransBytes;
        //NetWork Command
        protected short m_wNetworkId;
        protected byte m_bRemoteServerNodeId;

        /// <summary>
        /// Non-null exactly from SetupWaitHandle until an End method closes it, so it doubles as
        /// the flag that pairs Begin and End calls.
        /// </summary>
        protected EventWaitHandle m_WaitHandle;
        //delegate must be declared to prevent GC from
        //     collecting the delegate object!
        private DelegateSdocCbFinished m_delegateSdocCbTransferFinished;
        private DelegateSdocCbFinished m_delegateSdocCbNetworkIndFinished;

        /// <summary>
        /// DestroyInstance frees these handles only when IsAllocated is true, so a handle that was
        /// never allocated is skipped.
        /// </summary>
        private GCHandle m_gchDelegateCbTransferFinished;
        private GCHandle m_gchDelegateCbNetworkIndFinished;

        //Variables to back up CBState variables in case of autoIndic Process
        protected short m_wAutoNetworkId;
        protected byte m_bAutoRemoteServerNodeId;
        #endregion

        #region "Methods"
        /// <summary>
        /// Callback shape that takes a byte handle and a pointer to the finish parameter block;
        /// both delegate fields use it.
        /// </summary>
        private unsafe delegate void DelegateSdocCbFinished(
            byte InstanceHandle,
            _tagSdocCbFinishParam* pParamList_p);

        private unsafe void DestroyInstance()
        {
            //free transfer parameters
            // FreeHGlobal ignores IntPtr.Zero, so calling this again after the pointer is cleared
            // below does nothing.
            Marshal.FreeHGlobal((IntPtr)m_pTransferParam);
            m_pTransferParam = null;
            // Freeing an unallocated GCHandle throws InvalidOperationException, hence the
            // IsAllocated checks.
            if (m_gchDelegateCbTransferFinished.IsAllocated)
            {
                m_gchDelegateCbTransferFinished.Free();
            }
            if (m_gchDelegateCbNetworkIndFinished.IsAllocated)
            {
                m_gchDelegateCbNetworkIndFinished.Free();
            }
        }
        public unsafe bool IsDisposed
        {
            get
            {
                bool RetParam = default(bool);
                try
                {
                    // Disposed means either no cCANopen reference or an instance whose pointer is
                    // null. The null test on m_Instance has to come first so the second test never
                    // runs through a null reference.
                    if ((m_Instance == null) || (m_Instance.GetInstancePtr() == null))
                    {
                        RetParam = true;
                    }
                    else
                    {
                        RetParam = false;
                    }
                }
                catch (Exception)
                {
                    // Any exception while querying the instance also counts as disposed, so this
                    // getter does not throw.
                    RetParam = true;
                }
                return RetParam;
            }
        }

        private unsafe void cSDOcreate(
            cCANopen Instance_p,
            byte bServerNodeId_p,
            short wClientIndex_p,
            int dwRxCanId_p,
            int dwTxCanId_p,
            int dwTimeOut_p,
            short wNetworkId_p,
            byte bRemoteNodeId_p)
        {
            _tagSdocParam SdocParam = new _tagSdocParam();

            SdocParam.m_wSdocIndex = (ushort)wClientIndex_p;
            SdocParam.m_dwCobIdRx = (uint)dwRxCanId_p;
            SdocParam.m_dwCobIdTx = (uint)dwTxCanId_p;
            SdocParam.m_bServerNodeId = bServerNodeId_p;
            SdocParam.m_dwTimeout = (uint)dwTimeOut_p;
            SdocParam.m_wNetworkId = (ushort)wNetworkId_p;
            SdocParam.m_bRemoteNodeId = bRemoteNodeId_p;
            tCopKernel Ret = NativeMethods.SdocDefineClient(Instance_p.GetInstancePtr()->m_pSdocInstance, &SdocParam);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                throw new cCANopenException(Ret);
            }
            m_wClientIndex = (ushort)wClientIndex_p;
            m_bServerNodeId = bServerNodeId_p;
            m_wNetworkId = m_wAutoNetworkId = wNetworkId_p;
            m_bRemoteServerNodeId = m_bAutoRemoteServerNodeId = bRemoteNodeId_p;

            m_delegateSdocCbTransferFinished = new DelegateSdocCbFinished(SdocCbTransferFinished);
            m_gchDelegateCbTransferFinished = GCHandle.Alloc(m_delegateSdocCbTransferFinished);
            m_delegateSdocCbNetworkIndFinished = new DelegateSdocCbFinished(SdocCbNetworkIndFinished);
            m_gchDelegateCbNetworkIndFinished = GCHandle.Alloc(m_delegateSdocCbNetworkIndFinished);

            m_pTransferParam = (_tagSdocTransferParam*)Marshal.AllocHGlobal(sizeof(_tagSdocTransferParam));
            *m_pTransferParam = new _tagSdocTransferParam();
            m_pTransferParam->m_wSdocIndex = m_wClientIndex;
            m_pTransferParam->m_fpCbFinished = Marshal.GetFunctionPointerForDelegate(m_delegateSdocCbTransferFinished);
        }

        /// <summary>
        /// Starts a read or write of abData_p. Without a pending Begin the call blocks on a wait
        /// handle of its own until the transfer has finished.
        /// </summary>
        private unsafe void Transfer(int wIndex_p, byte bSubIndex_p, object pObject_p, byte[] abData_p, bool fWrite_p, enumSDOType Type_p, int dwTimeOut_p)
        {
            // The fields below belong to the running transfer until it finishes.
            if (m_SdoState == enumSDOState.kRunning)
            {
                throw new cCANopenException(enumCopKernel.kSdocBusy);
            }
            bool fBlocking = (m_WaitHandle == null);
            if (fBlocking)
            {
                SetupWaitHandle();
            }
            m_pObject = pObject_p;
            m_gchObject = GCHandle.Alloc(abData_p, GCHandleType.Pinned);
            m_pTransferParam->m_wObjIndex = (ushort)wIndex_p;
            m_pTransferParam->m_bObjSubIndex = bSubIndex_p;
            m_pTransferParam->m_fWrite = (byte)(fWrite_p ? 1 : 0);
            m_pTransferParam->m_pData = (void*)m_gchObject.AddrOfPinnedObject();
            m_pTransferParam->m_dwDataSize = (uint)abData_p.Length;
            m_pTransferParam->m_dwTimeout = (uint)dwTimeOut_p;
            m_SdoState = enumSDOState.kRunning;
            tCopKernel Ret = StartTransfer(m_pTransferParam, Type_p);
            if (Ret != tCopKernel.kCopSuccessful)
            {
                m_SdoState = enumSDOState.kNotActive;
                m_gchObject.Free();
                m_WaitHandle.Close();
                m_WaitHandle = null;
                throw new cCANopenException(Ret);
            }
            if (fBlocking)
            {
                EndWriteObject(this);
            }
        }

        private unsafe tCopKernel StartTransfer(_tagSdocTransferParam* pTransferParam_p, enumSDOType Type_p)
        {
            // Once the server has refused a block transfer, kAuto goes segmented at once.
            if ((Type_p == enumSDOType.kAuto) && m_fNoBlockTransferSupported)
            {
                Type_p = enumSDOType.kSegment;
            }
            pTransferParam_p->m_bSdoType = (byte)Type_p;
            return NativeMethods.SdocInitTransfer(m_Instance.GetInstancePtr()->m_pSdocInstance, pTransferParam_p);
        }

        private unsafe void SdocCbTransferFinished(byte InstanceHandle, _tagSdocCbFinishParam* pParamList_p)
        {
            // kAuto tries a block transfer first; a server that refuses it gets the transfer
            // again, segmented.
            if ((m_pTransferParam->m_bSdoType == (byte)enumSDOType.kAuto) && (pParamList_p->m_dwAbortCode == (uint)cAbortCode.UnknownCommandSpecifier))
            {
                NoBlockTransferSupported = true;
                ThreadPool.QueueUserWorkItem(RestartTransfer);
                return;
            }
            m_SdoState = (enumSDOState)pParamList_p->m_bSdoState;
            m_dwAbortCode = (int)pParamList_p->m_dwAbortCode;
            m_dwTransBytes = (int)pParamList_p->m_dwTransferredBytes;
            if ((m_SdoState == enumSDOState.kFinished) && (m_pTransferParam->m_fWrite == 0))
            {
                byte[] abData = (byte[])m_gchObject.Target;
                if (m_pObject is string)
                {
                    m_pObject = System.Text.Encoding.ASCII.GetString(abData, 0, m_dwTransBytes);
                }
                else if (m_pObject is byte[])
                {
                    byte[] abObject = new byte[m_dwTransBytes];
                    Array.Copy(abData, abObject, m_dwTransBytes);
                    m_pObject = abObject;
                }
                else
                {
                    m_pObject = Marshal.PtrToStructure(m_gchObject.AddrOfPinnedObject(), m_pObject.GetType());
                }
            }
            m_gchObject.Free();
            raise_EventSdoFinished(this, m_bServerNodeId, m_pObject, m_SdoState, m_dwAbortCode, m_dwTransBytes);
            m_WaitHandle.Set();
        }

        private unsafe void SdocCbNetworkIndFinished(byte InstanceHandle, _tagSdocCbFinishParam* pParamList_p)
        {
            m_SdoState = (enumSDOState)pParamList_p->m_bSdoState;
            m_dwAbortCode = (int)pParamList_p->m_dwAbortCode;
            raise_EventNetworkIndFinished(this, m_bServerNodeId, m_wNetworkId, m_bRemoteServerNodeId, m_SdoState, m_dwAbortCode);
            m_WaitHandle.Set();
        }

        private unsafe void FreeInstance()
        {
            // A shut-down instance has freed its clients already.
            if ((m_wClientIndex != 0xFFFF) && !IsDisposed)
            {
                NativeMethods.SdocUndefineClient(m_Instance.GetInstancePtr()->m_pSdocInstance, m_wClientIndex);
            }
            m_wClientIndex = 0xFFFF;
            if (m_gchObject.IsAllocated)
            {
                m_gchObject.Free();
            }
            DestroyInstance();
            m_Instance = null;
        }

        private unsafe void RestartTransfer(object pObject_p)
        {
            // Starts again from the stored transfer parameters, with kSegment as the transfer
            // type.
            StartTransfer(m_pTransferParam, enumSDOType.kSegment);
        }
        //Instance should be memorized
        //  m_Instance is for internal use only!
        //  m_wClientIndex is for internal use only!
        protected internal cSDO(
            cCANopen Instance_p,
            [MarshalAs(UnmanagedType.U1)] byte bServerNodeId_p,
            short wClientIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwRxCanId_p,
            [MarshalAs(UnmanagedType.U4)] int dwTxCanId_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p,
            [MarshalAs(UnmanagedType.U2)] short wNetworkId_p,
            [MarshalAs(UnmanagedType.U1)] byte bRemoteNodeId_p)
        {
            m_Instance = Instance_p;
            // The client index field is set to 0xFFFF before cSDOcreate runs; the wClientIndex_p
            // argument is passed on to cSDOcreate and not stored by this constructor.
            m_wClientIndex = 0xFFFF;
            cSDOcreate(
                Instance_p,
                bServerNodeId_p,
                wClientIndex_p,
                dwRxCanId_p,
                dwTxCanId_p,
                dwTimeOut_p,
                wNetworkId_p,
                bRemoteNodeId_p);
        }

        protected internal cSDO(
            cCANopen Instance_p,
            [MarshalAs(UnmanagedType.U1)] byte bServerNodeId_p,
            short wClientIndex_p,
            [MarshalAs(UnmanagedType.U4)] int dwRxCanId_p,
            [MarshalAs(UnmanagedType.U4)] int dwTxCanId_p,
            [MarshalAs(UnmanagedType.U4)] int dwTimeOut_p)
        {
            m_Instance = Instance_p;
            m_wClientIndex = 0xFFFF;
            // Same as the constructor above, with network id and remote node id both 0.
            cSDOcreate(
                Instance_p,
                bServerNodeId_p,
                wClientIndex_p,
                dwRxCanId_p,
                dwTxCanId_p,
                dwTimeOut_p,
                0,
                0);
        }
        #endregion

        #region "IAsyncResult Members"
        virtual public object AsyncState
        {
            get
            {
                // Returns the transfer object rather than a caller-supplied state, since the Begin
                // methods take none.
                return m_pObject;
            }
        }
        virtual public WaitHandle AsyncWaitHandle
        {
            get
            {
                // Null when no Begin is pending and again after an End has closed the handle.
                return m_WaitHandle;
            }
        }
        virtual public bool IsCompleted
        {
            get
            {
                // No pending Begin, or its handle set.
                return (m_WaitHandle == null) || m_WaitHandle.WaitOne(0, false);
            }
        }
        virtual public bool CompletedSynchronously
        {
            get
            {
                // Always reports false, whatever the transfer did.
                return false;
            }
        }

        protected void SetupWaitHandle()
        {
            // A handle that is still present means the previous Begin was never ended; a new
            // transfer would overwrite the results in the shared fields.
            if ((m_WaitHandle != null))
            {
                throw new InvalidOperationException("Always call End...() after Begin...()!");
            }
            // Created unsignalled and manual-reset, so once set it stays set until an End method
            // closes it.
            m_WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        #endregion

        #region "IDisposable Support"
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing_p)
        {
            // An explicit Dispose() goes through FreeInstance. The false path releases the
            // unmanaged parameter block and the delegate handles directly through DestroyInstance.
            if (Disposing_p)
            {
                FreeInstance();
            }
            else
            {
                DestroyInstance(); //destruct here
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after explicit disposal.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
