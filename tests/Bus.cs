// Helpers of the tests: nodes on the stand-in's virtual bus and a log of the events they raise.
using System;
using System.Collections.Generic;
using System.Threading;
using CANopenDotNET;
using Xunit;

// All tests share the one virtual bus of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CANopenDotNET.Tests
{
    internal static class Bus
    {
        public static tIdentParam Identity(int dwVendorId_p, string sDevName_p)
        {
            tIdentParam Identity = new tIdentParam();
            Identity.m_dwDeviceType = 0x191;
            Identity.m_dwVendorId = dwVendorId_p;
            Identity.m_dwProductCode = 0x22;
            Identity.m_dwRevision = 0x33;
            Identity.m_dwSerNum = 0x44;
            Identity.m_sDevName = sDevName_p;
            return Identity;
        }

        /// <summary>
        /// Starts a node and waits until it has reached its configured mode.
        /// </summary>
        public static cCANopen Start(byte bNodeId_p, bool fMaster_p, string sDevName_p = "node")
        {
            tIdentParam NodeIdentity = Identity(0x100 + bNodeId_p, sDevName_p);
            cCANopen Node = new cCANopen(bNodeId_p, ref NodeIdentity, enumCdrvBaudIndex.k500kBaud, fMaster_p);
            cNMT NMT = Node.GetNMT();
            NMT.EndConnectToNet(NMT.BeginConnectToNet(null, null));
            return Node;
        }
    }

    /// <summary>
    /// The events raised so far; WaitFor takes them in order.
    /// </summary>
    internal sealed class Events<T>
    {
        private readonly List<T> m_List = new List<T>();

        public int Count
        {
            get { lock (m_List) { return m_List.Count; } }
        }

        public void Add(T Item_p)
        {
            lock (m_List)
            {
                m_List.Add(Item_p);
                Monitor.PulseAll(m_List);
            }
        }

        /// <summary>
        /// Waits for the first event that matches and removes it with all events before it.
        /// </summary>
        public T WaitFor(Func<T, bool> Match_p)
        {
            DateTime End = DateTime.UtcNow.AddSeconds(10);
            lock (m_List)
            {
                while (true)
                {
                    int i = m_List.FindIndex(Item => Match_p(Item));
                    if (i >= 0)
                    {
                        T Item = m_List[i];
                        m_List.RemoveRange(0, i + 1);
                        return Item;
                    }
                    TimeSpan Left = End - DateTime.UtcNow;
                    if ((Left <= TimeSpan.Zero) || !Monitor.Wait(m_List, Left))
                    {
                        throw new TimeoutException("no matching event among: " + string.Join("; ", m_List));
                    }
                }
            }
        }
    }
}
