/*
 * Tests the LSS master of one node against a second node on the shared test bus. It covers
 * identity inquiry through the Begin/End pair, setting a new node id and bit timing, and the
 * failure cases. Nodes are started with Bus.Start inside using blocks, so each test disposes its
 * nodes before the next one runs. Async callbacks are collected in an Events queue, and WaitFor
 * hands them back to the assertions in arrival order.
 */
using System;
using CANopenDotNET;
using Xunit;

namespace CANopenDotNET.Tests
{
    public class LssTests
    {
        [Fact]
        public void InquireIdentity_GivesTheSlavesAnswers()
        {
            // The Begin callback adds its IAsyncResult here, and WaitFor returns the first one
            // added.
            var Callbacks = new Events<IAsyncResult>();
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            {
                cLSSMaster Lss = Master.GetLSSMaster();
                tLSSAddress Address = new tLSSAddress();
                byte bNodeId = 0;
                IAsyncResult Result = Lss.BeginInquireIdentity(enumLSSInquiryService.kAll, r => Callbacks.Add(r), "state");
                // The callback receives the cLSSMaster itself, so the master object serves as its
                // own IAsyncResult.
                Assert.Same(Lss, Callbacks.WaitFor(r => true));
                Assert.True(Result.IsCompleted);
                // Once the callback has run, the wait handle is already signalled, so a zero
                // timeout returns true.
                Assert.True(Result.AsyncWaitHandle.WaitOne(0));
                Assert.Equal("state", Result.AsyncState);
                // End returns the services that got no answer, so kNone means every field was
                // filled; ErrorPaths shows kAll coming back when no slave exists.
                Assert.Equal(enumLSSInquiryService.kNone, Lss.EndInquireIdentity(ref Address, ref bNodeId, Result));
                Assert.Equal((0x102u, 0x22u, 0x33u, 0x44u, (byte)2), (Address.m_dwVendorId, Address.m_dwProductCode, Address.m_dwRevision, Address.m_dwSerNum, bNodeId));

                Address = new tLSSAddress();
                bNodeId = 0;
                // Only product code and node id are requested, so vendor id, revision and serial
                // number keep the zeros of the fresh tLSSAddress.
                Result = Lss.BeginInquireIdentity(enumLSSInquiryService.kProductCode | enumLSSInquiryService.kNodeId, null, null);
                Assert.Equal(enumLSSInquiryService.kNone, Lss.EndInquireIdentity(ref Address, ref bNodeId, Result));
                Assert.Equal((0u, 0x22u, 0u, 0u, (byte)2), (Address.m_dwVendorId, Address.m_dwProductCode, Address.m_dwRevision, Address.m_dwSerNum, bNodeId));
            }
        }

        [Fact]
        public void ConfigureSlave_NewNodeIdAfterResetCommunication()
        {
            var SlaveEvents = new Events<(byte, enumNMTErrorControlEvent, enumNMTState)>();
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            {
                ((cNMTMaster)Master.GetNMT()).EventNmtSlave += (NodeId, Event, State) => SlaveEvents.Add((NodeId, Event, State));
                cLSSMaster Lss = Master.GetLSSMaster();
                // kIdle as the End result means every configuration step went through; node id 5
                // is overwritten by 6 in the next call, which the boot-up check confirms.
                Assert.Equal(enumLSSConfigureState.kIdle, Lss.EndConfigureSlave(Lss.BeginConfigureSlave(5, true, null, null)));
                tLSSBitTiming BitTiming = new tLSSBitTiming();
                // Bit timing is selected by its index in the baud-rate table.
                BitTiming.m_bTableIndex = (byte)enumCdrvBaudIndex.k250kBaud;
                Assert.Equal(enumLSSConfigureState.kIdle, Lss.EndConfigureSlave(Lss.BeginConfigureSlave(6, ref BitTiming, 20, true, null, null)));

                // An NMT frame on COB-ID 0 carries the command byte and target node 2; after reset
                // communication the slave boots with the configured id, so the master reports node
                // 6 in pre-operational state.
                VirtualCanBus.SendFrame(0x000, (byte)enumNMTCommand.kResetCommunication, 2);
                Assert.Equal(((byte)6, enumNMTErrorControlEvent.kBootupReceived, enumNMTState.kPreOperational), SlaveEvents.WaitFor(e => e.Item1 == 6));
            }
        }

        [Fact]
        public void ErrorPaths_StopAtTheFailedStep()
        {
            using (cCANopen Master = Bus.Start(1, true))
            {
                cLSSMaster Lss = Master.GetLSSMaster();
                tLSSAddress Address = new tLSSAddress();
                byte bNodeId = 0;
                IAsyncResult Result = Lss.BeginInquireIdentity(enumLSSInquiryService.kAll, null, null);
                // With no slave on the bus nothing answers, so every requested service (kAll)
                // comes back unanswered.
                Assert.Equal(enumLSSInquiryService.kAll, Lss.EndInquireIdentity(ref Address, ref bNodeId, Result));

                using (cCANopen Slave = Bus.Start(2, false))
                {
                    // Node id 0 is not accepted, and the End result kNodeId names the step that
                    // failed.
                    Assert.Equal(enumLSSConfigureState.kNodeId, Lss.EndConfigureSlave(Lss.BeginConfigureSlave(0, false, null, null)));
                    tLSSBitTiming BitTiming = new tLSSBitTiming();
                    // Table index 9 is expected to make the bit-timing step fail.
                    BitTiming.m_bTableIndex = 9;
                    Result = Lss.BeginConfigureSlave(7, ref BitTiming, 20, false, null, null);
                    // While the bit-timing request is pending, a second Begin on the same master
                    // throws InvalidOperationException.
                    Assert.Throws<InvalidOperationException>(() => Lss.BeginConfigureSlave(7, false, null, null));
                    Assert.Equal(enumLSSConfigureState.kConfigureBitTiming, Lss.EndConfigureSlave(Result));
                }
            }
        }
    }
}
