using System;
using CANopenDotNET;
using Xunit;

namespace CANopenDotNET.Tests
{
    public class HeartbeatTests
    {
        private static Events<(byte, enumNMTErrorControlEvent, enumNMTState)> Log(cHeartbeatConsumer Consumer_p)
        {
            var Heartbeats = new Events<(byte, enumNMTErrorControlEvent, enumNMTState)>();
            Consumer_p.EventHeartbeat += (NodeId, Event, State) => Heartbeats.Add((NodeId, Event, State));
            return Heartbeats;
        }

        [Fact]
        public void Consumer_ReportsConnectedStateChangedAndLost()
        {
            var SlaveStates = new Events<enumNMTState>();
            using (cCANopen Slave = Bus.Start(2, false))
            {
                Slave.GetNMT().EventNmt += (Event, State) => SlaveStates.Add(State);
                using (cCANopen Master = Bus.Start(1, true))
                using (cHeartbeatConsumer Consumer = Master.CreateHeartbeatConsumer(2, 300))
                {
                    var Heartbeats = Log(Consumer);
                    SlaveStates.WaitFor(s => s == enumNMTState.kOperational);
                    Slave.GetHeartbeatProducer().Configure(50);
                    Assert.Equal(((byte)2, enumNMTErrorControlEvent.kHbcConnected, enumNMTState.kOperational), Heartbeats.WaitFor(e => true));
                    VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kStopRemoteNode, 2);
                    Assert.Equal(((byte)2, enumNMTErrorControlEvent.kHbcNodeStateChanged, enumNMTState.kStopped), Heartbeats.WaitFor(e => true));
                    Slave.GetHeartbeatProducer().Configure(0);
                    Assert.Equal(((byte)2, enumNMTErrorControlEvent.kHbcConnectionLost, enumNMTState.kStopped), Heartbeats.WaitFor(e => true));
                }
            }
        }

        [Fact]
        public void ProducerStartedOverSdo_IsLostWhenTheSlaveIsDisposed()
        {
            using (cCANopen Slave = Bus.Start(2, false))
            using (cCANopen Master = Bus.Start(1, true))
            using (cHeartbeatConsumer Consumer = Master.CreateHeartbeatConsumer(2, 300))
            {
                var Heartbeats = Log(Consumer);
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    Sdo.WriteObject(0x1017, 0, (object)(short)50);
                }
                Assert.Equal(((byte)2, enumNMTErrorControlEvent.kHbcConnected, enumNMTState.kOperational), Heartbeats.WaitFor(e => true));
                Slave.Dispose();
                Assert.Equal(((byte)2, enumNMTErrorControlEvent.kHbcConnectionLost, enumNMTState.kOperational), Heartbeats.WaitFor(e => true));
            }
        }

        [Fact]
        public void Consumers_OnePerNodeEightAtMost()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cSDO Sdo = Master.CreateSDO(1, 0x1280, 0x581, 0x601, 1000))
            {
                cHeartbeatConsumer Consumer = Master.CreateHeartbeatConsumer(2, 300);
                Assert.Same(Consumer, Master.CreateHeartbeatConsumer(2, 500));
                Sdo.ReadObject(0x1016, 1, (object)0);
                Assert.Equal((2 << 16) | 500, Sdo.AsyncState);
                Consumer.Dispose();
                Sdo.ReadObject(0x1016, 1, (object)0);
                Assert.Equal(2 << 16, Sdo.AsyncState);

                var Consumers = new System.Collections.Generic.List<cHeartbeatConsumer>();
                try
                {
                    for (byte bNodeId = 2; bNodeId < 10; bNodeId++)
                    {
                        Consumers.Add(Master.CreateHeartbeatConsumer(bNodeId, 300));
                    }
                    Assert.NotSame(Consumer, Consumers[0]);
                    Assert.Equal(enumCopKernel.kHbcNoFreeEntry, Assert.Throws<cCANopenException>(() => Master.CreateHeartbeatConsumer(10, 300)).m_ErrorCode);
                }
                finally
                {
                    Consumers.ForEach(c => c.Dispose());
                }
            }
        }
    }
}
