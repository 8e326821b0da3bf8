/*
 * Tests the NMT side of cCANopen nodes. It covers connecting to the net, the async ConnectToNet
 * pair, slave boot-up as seen by the master, how a slave reacts to NMT frames, bus errors,
 * instance handles and failure cases. Events raised by the stack are pushed into Events queues and
 * read back in order with WaitFor. VirtualCanBus.SendFrame injects frames as if another device had
 * sent them. Nodes live in using blocks, so each test gives its instances back before the next one
 * runs.
 */
using System;
using System.Threading;
using CANopenDotNET;
using Xunit;

namespace CANopenDotNET.Tests
{
    public class NmtTests
    {
        [Fact]
        public void ConnectToNet_ReportsEachStateChange()
        {
            var MasterEvents = new Events<(enumNMTEvent, enumNMTState)>();
            var SlaveEvents = new Events<(enumNMTEvent, enumNMTState)>();
            // Here the nodes are constructed directly, and the test calls ConnectToNet on each of
            // them itself.
            tIdentParam Identity = Bus.Identity(1, "slave");
            using (cCANopen Slave = new cCANopen(2, ref Identity, enumCdrvBaudIndex.k500kBaud, false))
            using (cCANopen Master = new cCANopen(1, enumCdrvBaudIndex.k500kBaud, true))
            {
                Slave.GetNMT().EventNmt += (Event, State) => SlaveEvents.Add((Event, State));
                Master.GetNMT().EventNmt += (Event, State) => MasterEvents.Add((Event, State));
                // The slave is connected first and must reach pre-operational before the master
                // connects; the master then starts it, so both sides end up operational.
                Slave.GetNMT().ConnectToNet();
                SlaveEvents.WaitFor(e => e == (enumNMTEvent.kEnterPreOperational, enumNMTState.kPreOperational));
                Master.GetNMT().ConnectToNet();
                MasterEvents.WaitFor(e => e == (enumNMTEvent.kEnterOperational, enumNMTState.kOperational));
                SlaveEvents.WaitFor(e => e == (enumNMTEvent.kEnterOperational, enumNMTState.kOperational));
            }
        }

        [Fact]
        public void BeginConnectToNet_RunsAsyncCallbackInConfiguredMode()
        {
            var Callbacks = new Events<IAsyncResult>();
            using (cCANopen Master = new cCANopen(1, enumCdrvBaudIndex.k500kBaud, true))
            {
                cNMT NMT = Master.GetNMT();
                // The callback receives the cNMT object itself as the IAsyncResult, and AsyncState
                // carries the state object given to Begin.
                IAsyncResult Result = NMT.BeginConnectToNet(r => Callbacks.Add(r), "state");
                Assert.Same(NMT, Callbacks.WaitFor(r => true));
                Assert.True(Result.IsCompleted);
                Assert.Equal("state", Result.AsyncState);
                // End is still called after the callback to close the pending operation;
                // ErrorPaths shows that a second Begin throws while one is pending.
                NMT.EndConnectToNet(Result);
            }
        }

        [Fact]
        public void Master_ReportsBootupOfSlaveStartedAfterIt()
        {
            var SlaveEvents = new Events<(byte, enumNMTErrorControlEvent, enumNMTState)>();
            using (cCANopen Master = Bus.Start(1, true))
            {
                ((cNMTMaster)Master.GetNMT()).EventNmtSlave += (NodeId, Event, State) => SlaveEvents.Add((NodeId, Event, State));
                using (cCANopen Slave = Bus.Start(3, false))
                {
                    Assert.Equal(((byte)3, enumNMTErrorControlEvent.kBootupReceived, enumNMTState.kPreOperational), SlaveEvents.WaitFor(e => true));
                }
            }
        }

        [Fact]
        public void Slave_FollowsNmtCommandsOfMasterAndOutsideDevice()
        {
            var Commands = new Events<enumNMTCommand>();
            var NmtEvents = new Events<(enumNMTEvent, enumNMTState)>();
            using (cCANopen Slave = new cCANopen(2, enumCdrvBaudIndex.k500kBaud, false))
            using (cCANopen Master = Bus.Start(1, true))
            {
                cNMTSlave NMT = (cNMTSlave)Slave.GetNMT();
                NMT.EventNmtCommand += Command => Commands.Add(Command);
                NMT.EventNmt += (Event, State) => NmtEvents.Add((Event, State));
                // After connecting, the slave receives start remote node from the master. It shows
                // up first as a command event and then as the change to operational.
                NMT.ConnectToNet();
                Assert.Equal(enumNMTCommand.kStartRemoteNode, Commands.WaitFor(c => true));
                NmtEvents.WaitFor(e => e == (enumNMTEvent.kEnterOperational, enumNMTState.kOperational));

                // A frame on COB-ID 0 with the command byte and node id 2 imitates an NMT master
                // outside the stack.
                VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kStopRemoteNode, 2);
                Assert.Equal(enumNMTCommand.kStopRemoteNode, Commands.WaitFor(c => true));
                NmtEvents.WaitFor(e => e == (enumNMTEvent.kEnterStopped, enumNMTState.kStopped));

                // Node id 0 in an NMT frame addresses all nodes, so this slave obeys it too.
                VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kEnterPreOperational, 0);
                Assert.Equal(enumNMTCommand.kEnterPreOperational, Commands.WaitFor(c => true));
                NmtEvents.WaitFor(e => e == (enumNMTEvent.kEnterPreOperational, enumNMTState.kPreOperational));

                // A command for another node is not this slave's.
                VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kStopRemoteNode, 9);
                // Events are read in order, so if the stop for node 9 had reached this slave,
                // WaitFor would return kStopRemoteNode here instead of reset communication.
                VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kResetCommunication, 2);
                Assert.Equal(enumNMTCommand.kResetCommunication, Commands.WaitFor(c => true));
                // Reset communication appears as two state changes: first to initialisation, then
                // back to pre-operational.
                NmtEvents.WaitFor(e => e == (enumNMTEvent.kResetCommunication, enumNMTState.kInitialisation));
                NmtEvents.WaitFor(e => e == (enumNMTEvent.kEnterPreOperational, enumNMTState.kPreOperational));
            }
        }

        [Fact]
        public void NodeAloneOnTheBus_RaisesAckError()
        {
            var Errors = new Events<(object, enumCopKernel, object)>();
            var LabviewErrors = new Events<enumCopKernel>();
            using (cCANopen Master = new cCANopen(1, enumCdrvBaudIndex.k500kBaud, true))
            {
                Master.EventError += (Sender, Error, Arg) => Errors.Add((Sender, Error, Arg));
                Master.EventErrorLabview += Error => LabviewErrors.Add(Error);
                // With no other node to acknowledge its frames, the master's driver reports an
                // acknowledge error, which is raised on both EventError and EventErrorLabview.
                Master.GetNMT().ConnectToNet();
                var Error1 = Errors.WaitFor(e => true);
                Assert.Same(Master, Error1.Item1);
                Assert.Equal(enumCopKernel.kCobCdrvStateSet, Error1.Item2);
                // The third argument holds driver status flags, so only the kAckError bit is
                // compared and other bits may also be set.
                Assert.Equal(enumCdrvStatus.kAckError, (enumCdrvStatus)Error1.Item3 & enumCdrvStatus.kAckError);
                Assert.Equal(enumCopKernel.kCobCdrvStateSet, LabviewErrors.WaitFor(e => true));
            }
        }

        [Fact]
        public void InstanceInformation()
        {
            tVersion Version = new tVersion();
            cCANopen.GetStackVersion(ref Version);
            Assert.Equal(1, Version.m_bMajor);
            Assert.Equal(16, cCANopen.GetMaxInstances());
            using (cCANopen Slave = new cCANopen(5, enumCdrvBaudIndex.k500kBaud, false))
            {
                Assert.Equal(5, Slave.LocalNodeId);
                // Before ConnectToNet the node has no instance: LocalInstance throws
                // kIllegalInstance and ToString shows 255 in its place.
                Assert.Equal(enumCopKernel.kIllegalInstance, Assert.Throws<cCANopenException>(() => Slave.LocalInstance).m_ErrorCode);
                Assert.Equal("CANopen 255", Slave.ToString());
                Slave.GetNMT().ConnectToNet();
                // After connecting, ToString uses the instance number that was assigned.
                Assert.Equal("CANopen " + Slave.LocalInstance, Slave.ToString());
            }
        }

        [Fact]
        public void Dispose_FreesTheHandleForANewNode()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            {
                // The handles are saved before disposal, because LocalInstance throws once a node
                // is disposed.
                byte[] abHandles = { Master.LocalInstance, Slave.LocalInstance };
                // Both nodes are disposed here by hand, and the using blocks dispose them again at
                // their end.
                Slave.Dispose();
                Master.Dispose();
                Assert.Throws<cCANopenException>(() => Slave.LocalInstance);
                using (cCANopen Other = Bus.Start(4, false))
                {
                    // A freed handle is reused by the next node started, so node 4 gets one of the
                    // two saved values.
                    Assert.Contains(Other.LocalInstance, abHandles);
                }
            }
        }

        [Fact]
        public void ErrorPaths()
        {
            // CANopen node ids run from 1 to 127, so 0 and 128 make ConnectToNet throw
            // kInvalidNodeId, with the matching description as its message.
            foreach (byte bNodeId in new byte[] { 0, 128 })
            {
                using (cCANopen Node = new cCANopen(bNodeId, enumCdrvBaudIndex.k500kBaud, false))
                {
                    cCANopenException e = Assert.Throws<cCANopenException>(() => Node.GetNMT().ConnectToNet());
                    Assert.Equal(enumCopKernel.kInvalidNodeId, e.m_ErrorCode);
                    Assert.Equal(cCANopenException.GetErrorDescription(enumCopKernel.kInvalidNodeId), e.Message);
                    // A Begin whose start fails leaves no pending handle, so the next Begin starts again.
                    Assert.Throws<cCANopenException>(() => Node.GetNMT().BeginConnectToNet(null, null));
                    Assert.Throws<cCANopenException>(() => Node.GetNMT().BeginConnectToNet(null, null));
                }
            }

            var Nodes = new System.Collections.Generic.List<cCANopen>();
            try
            {
                // Fills every instance (nodes 10 to 25 when GetMaxInstances returns 16), so node
                // 40 then finds no free one.
                for (byte bNodeId = 10; bNodeId < 10 + cCANopen.GetMaxInstances(); bNodeId++)
                {
                    Nodes.Add(new cCANopen(bNodeId, enumCdrvBaudIndex.k500kBaud, false));
                    Nodes[Nodes.Count - 1].GetNMT().ConnectToNet();
                }
                using (cCANopen Node = new cCANopen(40, enumCdrvBaudIndex.k500kBaud, false))
                {
                    Assert.Equal(enumCopKernel.kNoFreeInstance, Assert.Throws<cCANopenException>(() => Node.GetNMT().ConnectToNet()).m_ErrorCode);
                }
            }
            finally
            {
                // Runs even if an assertion fails, so the sixteen instances are freed for later
                // tests.
                Nodes.ForEach(Node => Node.Dispose());
            }

            using (cCANopen Master = new cCANopen(1, enumCdrvBaudIndex.k500kBaud, true))
            {
                // While this Begin is pending, a second Begin throws InvalidOperationException
                // until End closes the first.
                IAsyncResult Result = Master.GetNMT().BeginConnectToNet(null, null);
                Assert.Throws<InvalidOperationException>(() => Master.GetNMT().BeginConnectToNet(null, null));
                Master.GetNMT().EndConnectToNet(Result);
            }
        }
    }
}
