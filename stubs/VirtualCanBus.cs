/*
 * Stand-in for the host (not this project's code): the CAN bus with its drivers and the native
 * stack's thread. One virtual CAN bus per process: every started instance is a node on it, as if
 * all CAN channels were cabled together. Frames have an 11-bit id and 0 to 8 bytes. One
 * background stack thread runs the stand-in's work items and timers, one at a time under s_Lock,
 * and after each item, with the lock released, the calls into the wrapper that the item queued.
 * A wrapper call into the stand-in only queues work, so it returns at once and is never called
 * back inside the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// The virtual CAN bus that all instances of this process share.
/// </summary>
public static class VirtualCanBus
{
    internal static readonly object s_Lock = new object();
    internal static readonly StackNode[] s_aNodes = new StackNode[16];

    private static readonly Queue<Action> s_Work = new Queue<Action>();
    private static readonly List<KeyValuePair<long, Action>> s_Timers = new List<KeyValuePair<long, Action>>();
    private static readonly List<Action> s_Calls = new List<Action>();
    private static readonly AutoResetEvent s_Wake = new AutoResetEvent(false);
    private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
    private static Thread s_StackThread;
    private const int kTickMs = 5;

    /// <summary>
    /// Puts a frame on the bus as an outside device, one that is no node of this process, sends it.
    /// </summary>
    /// <param name="wCanId_p">The 11-bit CAN-ID.</param>
    /// <param name="abData_p">0 to 8 data bytes.</param>
    public static void SendFrame(int wCanId_p, params byte[] abData_p)
    {
        lock (s_Lock)
        {
            Send(null, wCanId_p, abData_p);
        }
    }

    /// <summary>
    /// Milliseconds since the stand-in started; the receive time of frames.
    /// </summary>
    internal static long Now
    {
        get { return s_Clock.ElapsedMilliseconds; }
    }

    /// <summary>
    /// Sends a frame of Sender_p (null: an outside device). Called under s_Lock.
    /// </summary>
    internal static void Send(StackNode Sender_p, int wCanId_p, byte[] abData_p)
    {
        byte[] abData = (byte[])abData_p.Clone();
        Post(delegate { Deliver(Sender_p, wCanId_p & 0x7FF, abData); });
    }

    /// <summary>
    /// Queues a work item for the stack thread. Called under s_Lock.
    /// </summary>
    internal static void Post(Action Work_p)
    {
        s_Work.Enqueue(Work_p);
        if (s_StackThread == null)
        {
            s_StackThread = new Thread(RunStack);
            s_StackThread.IsBackground = true;
            s_StackThread.Name = "CANopen stack stand-in";
            s_StackThread.Start();
        }
        s_Wake.Set();
    }

    /// <summary>
    /// Runs a work item after iDelayMs_p milliseconds. Called under s_Lock.
    /// </summary>
    internal static void After(long iDelayMs_p, Action Work_p)
    {
        s_Timers.Add(new KeyValuePair<long, Action>(Now + iDelayMs_p, Work_p));
        Post(delegate { });
    }

    /// <summary>
    /// Queues a call into the wrapper for Node_p; it runs after the current work item, without
    /// s_Lock, and only while the node is still on the bus. Called under s_Lock.
    /// </summary>
    internal static void Call(StackNode Node_p, Action Call_p)
    {
        s_Calls.Add(delegate
        {
            if (Node_p.m_fRunning)
            {
                Call_p();
            }
        });
    }

    private static void Deliver(StackNode Sender_p, int wCanId_p, byte[] abData_p)
    {
        bool fAcknowledged = false;
        foreach (StackNode Node in s_aNodes)
        {
            // A node in initialisation, before its bootup, takes no part in communication.
            if ((Node != null) && (Node != Sender_p) && (Node.m_bState != (byte)CANopenDotNET.enumNMTState.kInitialisation))
            {
                fAcknowledged = true;
                Node.Receive(wCanId_p, abData_p);
            }
        }
        // A frame that no other node acknowledges: its driver reports kAckError, once.
        if ((Sender_p != null) && !fAcknowledged && !Sender_p.m_fAckErrorReported)
        {
            Sender_p.m_fAckErrorReported = true;
            Call(Sender_p, delegate { Sender_p.m_WinEventCallback(Sender_p.m_bHandle, (uint)tCcmWinEvent.kCcmWinEventCdrvState, (long)CANopenDotNET.enumCdrvStatus.kAckError, 0, 0, 0); });
        }
    }

    private static void RunStack()
    {
        long lNextTick = 0;
        while (true)
        {
            Action[] aCalls;
            bool fIdle;
            lock (s_Lock)
            {
                long lNow = Now;
                for (int i = s_Timers.Count - 1; i >= 0; i--)
                {
                    if (s_Timers[i].Key <= lNow)
                    {
                        s_Work.Enqueue(s_Timers[i].Value);
                        s_Timers.RemoveAt(i);
                    }
                }
                if (lNow >= lNextTick)
                {
                    lNextTick = lNow + kTickMs;
                    s_Work.Enqueue(Tick);
                }
                if (s_Work.Count > 0)
                {
                    Guard(s_Work.Dequeue());
                }
                aCalls = s_Calls.ToArray();
                s_Calls.Clear();
                fIdle = (aCalls.Length == 0) && (s_Work.Count == 0);
            }
            foreach (Action Call in aCalls)
            {
                Guard(Call);
            }
            if (fIdle)
            {
                s_Wake.WaitOne(kTickMs);
            }
        }
    }

    /// <summary>
    /// The periodic part of every node: heartbeat production and the heartbeat consumers' watch.
    /// </summary>
    private static void Tick()
    {
        foreach (StackNode Node in s_aNodes)
        {
            if (Node != null)
            {
                Node.TickHeartbeat(Now);
            }
        }
    }

    /// <summary>
    /// The stack thread must not die of a fault in one call; the fault is reported and the bus
    /// runs on.
    /// </summary>
    private static void Guard(Action Action_p)
    {
        try
        {
            Action_p();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("CANopen stack stand-in: " + e);
        }
    }
}

/// <summary>
/// The stand-in's state of one started instance: a node on the virtual bus.
/// </summary>
internal sealed unsafe partial class StackNode
{
    public byte m_bHandle;
    public byte m_bNodeId;
    public bool m_fMaster;
    public byte m_bState;
    public volatile bool m_fRunning;
    public bool m_fAckErrorReported;
    public _tag_tCcmInstanceInfo* m_pInfo;
    public tCcmWinEventCallback m_WinEventCallback;
    public tCcmNmtEventCallback m_NmtEventCallback;
    public tCcmErrCtrlEventCallback m_NmtmEventCallback;
    public tCcmErrCtrlEventCallback m_HbcEventCallback;

    /// <summary>
    /// Maps a module instance pointer of the instance info to its node; null when the instance
    /// is not started.
    /// </summary>
    public static StackNode Of(void* pInstance_p)
    {
        return (pInstance_p == null) ? null : VirtualCanBus.s_aNodes[((_tag_tCcmInstanceInfo*)pInstance_p)->m_bInstanceHandle];
    }

    /// <summary>
    /// Sends a frame of this node.
    /// </summary>
    public void Send(int wCanId_p, params byte[] abData_p)
    {
        VirtualCanBus.Send(this, wCanId_p, abData_p);
    }

    /// <summary>
    /// Hands a frame from the bus to each service of the node.
    /// </summary>
    public void Receive(int wCanId_p, byte[] abData_p)
    {
        if (wCanId_p == 0x000)
        {
            ReceiveNmt(abData_p);
        }
        else if ((wCanId_p > 0x700) && (wCanId_p <= 0x77F) && (abData_p.Length >= 1))
        {
            ReceiveHeartbeat((byte)(wCanId_p - 0x700), abData_p[0]);
        }
        else if ((wCanId_p == 0x7E4) || (wCanId_p == 0x7E5))
        {
            ReceiveLss(wCanId_p, abData_p);
        }
        else if ((wCanId_p > 0x080) && (wCanId_p <= 0x0FF) && (abData_p.Length == 8))
        {
            ReceiveEmergency((byte)(wCanId_p - 0x080), abData_p);
        }
        ReceiveCob(wCanId_p, abData_p);
    }
}
