/*
 * Declares the native entry points that the CANopen wrapper calls and implements a few target OS
 * hooks in managed code. Stack functions are bodyless externs marked unmanaged with preserved
 * signatures; most return a tCopKernel status that the caller has to check, since nothing here
 * turns a failing code into an exception. Functions of kernel32, user32 and msvcrt are bound
 * through DllImport. The managed TgtOs functions return fixed values, forward signalling to
 * TgtOsSignalEventEx, and divide delays and timeouts by ten before handing them to Win32 as
 * milliseconds. CcmInitCANopen and the other Ccm functions belong to the same partial class.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
partial class NativeMethods
{
    /// <summary>
    /// EncodePointer and DecodePointer undo each other: a pointer encoded in this process comes
    /// back unchanged from DecodePointer, while the encoded value itself is not a usable address.
    /// The reliability contract lets them run inside constrained execution regions, promising that
    /// they succeed and leave state intact.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Takes a sub-entry of the type ObdGetEntry writes through its last argument and returns an
    /// untyped pointer to that object's data, so the caller must know the object's size and type
    /// before reading or writing through it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* ObdGetObjectDataPtr(tObdSubEntry* p0);

    /// <summary>
    /// Like the other Init and AddInstance functions here, it takes the address of a void* for the
    /// instance and a pointer to the module's own init parameter struct; the matching
    /// DeleteInstance takes the instance pointer itself. The Obd, Nmtm, Hbc, Sdoc, Lssm and Cob
    /// instances that CcmInitCANopen stores are the node's instance info itself, which
    /// ObdGetNodeState and NmtmGetSlaveInfo hand to StackNode.Of.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvAddInstance(void** p0, tCdrvInitParam* p1);

    /// <summary>
    /// Stores the 16-bit p1 at the address p0, so p0 must point to at least two writable bytes of
    /// native memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void AmiSetWord(void* p0, UInt16 p1);

    /// <summary>
    /// Takes the Emcp instance and the emergency's parameters; the returned tCopKernel is the only
    /// report of success or failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmcpSendEmergency(void* p0, tEmcParam* p1);

    /// <summary>
    /// The C runtime's assertion handler reports the failed expression p0, the source file p1 and
    /// the line p2, then normally ends the process through abort. SetLastError = true has the
    /// runtime save the Win32 last-error value after the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void _wassert(char* p0, char* p1, UInt32 p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdosInit(void** p0, tSdosInitParam* p1);

    /// <summary>
    /// NmtsNmtEvent, EmcpNmtEvent, SdocNmtEvent, EmccNmtEvent, HbpNmtEvent, HbcNmtEvent and
    /// SdosNmtEvent share one shape: a module instance and a 32-bit event value, answered by a
    /// tCopKernel status.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtInit(void** p0, tNmtInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdAddInstance(void** p0, tObdInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvSetBaudrate(void* p0, void* p1, UInt16 p2, Byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmAddInstance(void** p0, tNmtmInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmcpNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvGetStatus(void* p0, UInt16* p1);

    /// <summary>
    /// Shows a modal box with text p1 and caption p2, styled by the flags p3 and owned by p0 (null
    /// for none); it blocks the calling thread until dismissed and returns the chosen button's ID,
    /// or 0 on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 MessageBoxW(HWND__* p0, char* p1, char* p2, UInt32 p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdInit(void** p0, tObdInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdAccessOdPart(void* p0, UInt32 p1, Byte p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsInit(void** p0, tNmtsInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmcpDeleteInstance(void* p0);

    /// <summary>
    /// Fills p2 bytes from p0 with the low byte of p1 and returns p0; for example memset(p, 0, 16)
    /// clears sixteen bytes, so the caller must own all of them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* memset(void* p0, Int32 p1, UInt64 p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbpInit(void** p0, tHbpInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcAddInstance(void** p0, tHbcInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccAddInstance(void** p0, tEmccInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocAddInstance(void** p0, tSdocInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbpNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccInit(void** p0, tEmccInitParam* p1);

    /// <summary>
    /// NmtsProcess, HbpProcess, HbcProcess, LssmProcess, NmtmProcess, SdocProcess and SdosProcess
    /// share one shape: a module instance and a pointer to a 32-bit value, answered by a tCopKernel
    /// status.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbpAddInstance(void** p0, tHbpInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvEnableCanController(void* p0, Int32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmcpAddInstance(void** p0, tEmcpInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmAddInstance(void** p0, tLssmInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsAddInstance(void** p0, tNmtsInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvInit(void** p0, tCdrvInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdosAddInstance(void** p0, tSdosInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdDefineVar(void* p0, tVarParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcNmtEvent(void* p0, UInt32 p1);

    /// <summary>
    /// Looks an object up by a 16-bit and an 8-bit selector, the widths of a CANopen index and
    /// subindex, and writes the entry and sub-entry pointers through p3 and p4; the sub-entry
    /// pointer is what ObdGetObjectDataPtr takes.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel ObdGetEntry(void* p0, UInt16 p1, Byte p2, tObdEntry** p3, tObdSubEntry** p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmcpInit(void** p0, tEmcpInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdosDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtAddInstance(void** p0, tNmtInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbpDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcInit(void** p0, tHbcInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbpProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdosNmtEvent(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvReset(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmInit(void** p0, tNmtmInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe Byte ObdGetNodeId(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcDeleteInstance(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtExecCommand(void* p0, UInt32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocDeleteInstance(void* p0);

    /// <summary>
    /// Copies p2 bytes from p1 to p0 and returns p0; the C standard leaves overlapping ranges
    /// undefined, so source and destination must not overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* memcpy(void* p0, void* p1, UInt64 p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobInit(void** p0, tCobInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmInit(void** p0, tLssmInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobProcessRecvQueue(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobAddInstance(void** p0, tCobInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtsSendBootup(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocInit(void** p0, tSdocInitParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocProcess(void* p0, UInt32* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvResetStatus(void* p0, UInt16 p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdosProcess(void* p0, UInt32* p1);

    /// <summary>
    /// Ends the process with status p0 after running atexit handlers and flushing C streams;
    /// control does not come back to the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void exit(Int32 p0);

    /// <summary>
    /// TgtThrdStop and TgtThrdStart both take a tTgtThrdParam and report through tTgtThrdReturn
    /// rather than tCopKernel.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tTgtThrdReturn TgtThrdStop(tTgtThrdParam* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// Closes handles such as those from CreateEventW and CreateWaitableTimerW and returns zero on
    /// failure, with the error code kept for Marshal.GetLastWin32Error; the pseudo-handle from
    /// GetCurrentThread needs no closing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 CloseHandle(void* p0);

    /// <summary>
    /// Returns the thread's priority level, or THREAD_PRIORITY_ERROR_RETURN (0x7FFFFFFF) on
    /// failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 GetThreadPriority(void* p0);

    /// <summary>
    /// Returns a pseudo-handle that means whichever thread uses it, so it cannot be handed to
    /// another thread to name this one.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* GetCurrentThread();

    /// <summary>
    /// Signals an event: a manual-reset event stays signaled until reset, an auto-reset event
    /// releases one waiter and resets itself. Returns zero on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 SetEvent(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tTgtThrdReturn TgtThrdStart(tTgtThrdParam* p0);

    /// <summary>
    /// Win32 Sleep counts milliseconds; Sleep(0) only gives up the rest of the time slice.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void Sleep(UInt32 p0);

    /// <summary>
    /// Creates an event: p1 nonzero makes it manual-reset, p2 nonzero starts it signaled, p3 is an
    /// optional name. Returns null on failure, and the handle must be closed with CloseHandle.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* CreateEventW(_SECURITY_ATTRIBUTES* p0, Int32 p1, Int32 p2, char* p3);

    /// <summary>
    /// Stops an active waitable timer without changing whether it is signaled.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 CancelWaitableTimer(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static UInt32 GetCurrentThreadId();

    /// <summary>
    /// A critical section must be initialized before any EnterCriticalSection, each Enter needs a
    /// matching LeaveCriticalSection on the same thread, which may enter again recursively, and
    /// DeleteCriticalSection comes only after no thread uses it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// Sets p0's priority to the level p1; returns zero on failure, with the reason kept through
    /// SetLastError.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 SetThreadPriority(void* p0, Int32 p1);

    /// <summary>
    /// Waits on p0 handles from the array p1, at most 64; the result is WAIT_OBJECT_0 plus a
    /// handle's index, WAIT_TIMEOUT after p3 milliseconds, or WAIT_FAILED.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static UInt32 WaitForMultipleObjects(UInt32 p0, void** p1, Int32 p2, UInt32 p3);

    /// <summary>
    /// Creates a waitable timer, manual-reset when p1 is nonzero and optionally named by p2;
    /// returns null on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* CreateWaitableTimerW(_SECURITY_ATTRIBUTES* p0, Int32 p1, char* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// SdocGetState, SdocGetTransmittedBytes and SdocAbort select a client by a 16-bit value, the
    /// same width SdocGetFreeSdoClient writes through its pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocGetState(void* p0, UInt16 p1, UInt32* p2, UInt32* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobGetReceiveTime(void* p0, UInt16 p1, UInt32* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CobSend(void* p0, UInt16 p1, Byte p2);

    /// <summary>
    /// These C runtime functions back C++ exception handling: registering an exception object,
    /// filtering it for a handler, detecting a rethrow and unregistering it again.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 __CxxQueryExceptionSize();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 __CxxDetectRethrow(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void __CxxUnregisterExceptionObject(void* p0, Int32 p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 __CxxExceptionFilter(void* p0, void* p1, Int32 p2, void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 __CxxRegisterExceptionObject(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccAddProducerNode(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel EmccDeleteProducerNode(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel HbcGetHeartbeatTime(void* p0, Byte p1, UInt16* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmSwitchModeSelective(void* p0, tLssAddress* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmIdentifyRemoteSlave(void* p0, tLssmIdentifyParam* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel LssmIdentifyNonCfgSlave(void* p0);

    /// <summary>
    /// NmtmAddSlaveNode, NmtmDeleteSlaveNode and NmtmTriggerNodeGuard take a byte like the node-ID
    /// that NmtmGetSlaveInfo masks to 0 through 127 before indexing the master's 128-entry state
    /// table.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmAddSlaveNode(void* p0, Byte p1);

    /// <summary>
    /// On the bus an NMT frame is [command, node-ID], and node-ID 0 addresses all nodes, as
    /// StackNode.ReceiveNmt shows.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmSendCommand(void* p0, Byte p1, UInt32 p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmDeleteSlaveNode(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmTriggerNodeGuard(void* p0, Byte p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel NmtmConfigLgm(void* p0, Byte p1, tNmtmSlaveParam* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel CdrvWriteMsg(void* p0, tCdrvMsg* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocGetFreeSdoClient(void* p0, UInt16* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocGetTransmittedBytes(void* p0, UInt16 p1, UInt32* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tCopKernel SdocAbort(void* p0, UInt16 p1, UInt32 p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* _getFiberPtrId();

    /// <summary>
    /// Runs atexit handlers and flushes C streams like exit, but returns instead of ending the
    /// process.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _cexit();

    /// <summary>
    /// Ends the process abnormally, without atexit handlers or stream flushing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void abort();

    /// <summary>
    /// Seeds the global cookie of the stack buffer-overrun check; it has to run before any function
    /// that checks the cookie is entered.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void __security_init_cookie();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static Int32 __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);
    /// <summary>
    /// Returns 1 without any other work.
    /// </summary>
    internal static Int32 TgtOsInit()
    {
        return 1;
    }

    /// <summary>
    /// Also returns 1 with no other work.
    /// </summary>
    internal static Int32 TgtOsStart()
    {
        return 1;
    }

    /// <summary>
    /// Forwards to TgtOsSignalEventEx, tagged as a call from a task; that function posts an empty
    /// work item to VirtualCanBus under its lock and returns 1 whatever the handle, thread and
    /// event numbers are.
    /// </summary>
    internal static Int32 TgtOsSignalEvent(Byte InstanceHandle_p, UInt32 dwThreadNr_p, UInt32 dwEventNr_p)
    {
        return TgtOsSignalEventEx(InstanceHandle_p, dwThreadNr_p, dwEventNr_p, tTgtOsCallType.kTgtOsCallFromTask);
    }

    /// <summary>
    /// Returns null for every handle and thread number, so callers get no task control block.
    /// </summary>
    internal unsafe static void* TgtOsGetTaskControlBlock(Byte InstanceHandle_p, UInt32 dwThreadNr_p)
    {
        return null;
    }

    /// <summary>
    /// Win32 Sleep counts milliseconds, so DelayTime_p is taken in tenths of one: 25 sleeps 2 ms
    /// with the remainder lost, and anything below 10 becomes Sleep(0), which only yields.
    /// </summary>
    internal static void TgtOsSleep(UInt32 DelayTime_p)
    {
        Sleep(DelayTime_p / 10U);
    }

    /// <summary>
    /// Returns 1 without keeping the descriptor anywhere.
    /// </summary>
    internal static Int32 TgtOsSetCanFileDescriptor(Byte InstanceHandle_p, Int32 hCanFileDesc_p)
    {
        return 1;
    }

    /// <summary>
    /// Has nothing to release, since the TgtOs functions in this class keep no state.
    /// </summary>
    internal static void TgtOsShutDown()
    {
    }

    /// <summary>
    /// Waits on dwCount_p handles in pEventObj_p until one is signaled or the timeout passes,
    /// returning WaitForMultipleObjects' result unchanged.
    /// </summary>
    internal unsafe static UInt32 TgtOsWaitForEvents(void** pEventObj_p, UInt32 dwCount_p, UInt32 dwEventMask_p, UInt32 Timeout_p)
    {
        // UInt32.MaxValue is Win32's INFINITE, so it is the default and passes through unscaled;
        // dividing it by ten would turn an endless wait into a finite one.
        UInt32 dwWaitTime = UInt32.MaxValue;
        if (Timeout_p != UInt32.MaxValue) {
            // Other timeouts are in tenths of a millisecond, like TgtOsSleep's delay: 1000 waits
            // 100 ms, and anything below 10 becomes 0, which checks the handles once and returns.
            dwWaitTime = Timeout_p / 10U;
        }
        // bWaitAll is 0, so the first signaled handle ends the wait, and its index is the result
        // minus WAIT_OBJECT_0.
        return WaitForMultipleObjects(dwCount_p, pEventObj_p, 0, dwWaitTime);
    }

}
