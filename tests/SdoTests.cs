/*
 * Tests SDO client transfers from the master to slave nodes on the test bus. It covers expedited
 * and segmented reads and writes, the Begin/End pairs, the automatic fallback from block transfer,
 * network indication through a gateway node, abort codes and disposal. Log subscribes to
 * EventSdoFinished and queues each finished transfer as sender, node id, value, state, abort code
 * and byte count. After ReadObject returns, the value read is in AsyncState, which several
 * assertions compare.
 */
using System;
using CANopenDotNET;
using Xunit;

namespace CANopenDotNET.Tests
{
    public class SdoTests
    {
        /// <summary>
        /// Must be called before the transfer to be observed, since only events raised after
        /// subscribing reach the queue.
        /// </summary>
        private static Events<(object, byte, object, enumSDOState, int, int)> Log(cSDO Sdo_p)
        {
            var Finished = new Events<(object, byte, object, enumSDOState, int, int)>();
            Sdo_p.EventSdoFinished += (Sender, NodeId, Object, State, AbortCode, Bytes) => Finished.Add((Sender, NodeId, Object, State, AbortCode, Bytes));
            return Finished;
        }

        [Fact]
        public void Read_DeviceNameAndVendorId()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false, "slave two"))
            {
                // 0x1280 is the first SDO client parameter index. 0x582 and 0x602 are the
                // server-to-client and client-to-server COB-IDs for node 2 (0x580 + 2 and 0x600 +
                // 2).
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602))
                {
                    var Finished = Log(Sdo);
                    // An int third argument gives a string buffer length, and a boxed 0 asks for
                    // an integer; "slave two" has 9 bytes, which is the byte count in the finished
                    // event.
                    Sdo.ReadObject(0x1008, 0, 32);
                    Assert.Equal((Sdo, (byte)2, "slave two", enumSDOState.kFinished, 0, 9), Finished.WaitFor(e => true));
                    Sdo.ReadObject(0x1018, 1, (object)0);
                    // Sub-index 1 of the identity object 0x1018 holds the vendor id, which arrives
                    // as a 4-byte integer.
                    Assert.Equal((Sdo, (byte)2, (object)0x102, enumSDOState.kFinished, 0, 4), Finished.WaitFor(e => true));
                }
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    byte bNodeId = 0;
                    object Value = null;
                    enumSDOState State = enumSDOState.kNotActive;
                    int iBytes = 0;
                    IAsyncResult Result = Sdo.BeginReadObject(0x1018, 1, (object)0, enumSDOType.kAuto);
                    // End returns the abort code, 0 on success, and fills the ref arguments with
                    // what the finished event carries.
                    Assert.Equal(0, Sdo.EndReadObject(ref bNodeId, ref Value, ref State, ref iBytes, Result));
                    Assert.Equal(((byte)2, (object)0x102, enumSDOState.kFinished, 4), (bNodeId, Value, State, iBytes));
                    // The short End overload returns only the abort code, and the string read is
                    // left in AsyncState.
                    Result = Sdo.BeginReadObject(0x1008, 0, 32, enumSDOType.kSegment, 500);
                    Assert.Equal(0, Sdo.EndReadObject(Result));
                    Assert.Equal("slave two", Sdo.AsyncState);
                }
                // The NetworkIndication test passes network 7 and remote node 3 in the last two
                // arguments; zeros here keep the read on node 2 itself.
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000, 0, 0))
                {
                    Sdo.ReadObject(0x1018, 1, (object)0);
                    Assert.Equal(0x102, Sdo.AsyncState);
                }
            }
        }

        [Fact]
        public void Write_ThenReadBack()
        {
            byte[] abData = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
            {
                // The text is longer than the four data bytes of an expedited transfer.
                Sdo.WriteObject(0x2000, 1, "longer than four");
                Sdo.ReadObject(0x2000, 1, 32);
                Assert.Equal("longer than four", Sdo.AsyncState);

                // A 10-byte array is written and read back into a 16-byte buffer, and the result
                // equals exactly the 10 bytes written.
                Sdo.WriteObject(0x2000, 1, (object)abData, enumSDOType.kSegment);
                Sdo.ReadObject(0x2000, 1, (object)new byte[16]);
                Assert.Equal(abData, (byte[])Sdo.AsyncState);

                byte bNodeId = 0;
                object Value = null;
                enumSDOState State = enumSDOState.kNotActive;
                int iBytes = 0;
                // Even a 4-byte value can be forced into a segmented transfer; End reports node 2,
                // the value written, kFinished and 4 bytes.
                IAsyncResult Result = Sdo.BeginWriteObject(0x2000, 1, (object)0x12345678, enumSDOType.kSegment);
                Assert.Equal(0, Sdo.EndWriteObject(ref bNodeId, ref Value, ref State, ref iBytes, Result));
                Assert.Equal(((byte)2, (object)0x12345678, enumSDOState.kFinished, 4), (bNodeId, Value, State, iBytes));
                Sdo.ReadObject(0x2000, 1, (object)0);
                Assert.Equal(0x12345678, Sdo.AsyncState);

                Result = Sdo.BeginWriteObject(0x2000, 1, "text of twenty bytes", enumSDOType.kAuto, 500);
                Assert.Equal(0, Sdo.EndWriteObject(Result));
                Sdo.ReadObject(0x2000, 1, 32);
                Assert.Equal("text of twenty bytes", Sdo.AsyncState);
            }
        }

        [Fact]
        public void TransferType_AutoFallsBackToSegmentedAndBlockIsRefused()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false, "slave two"))
            {
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    var Finished = Log(Sdo);
                    // A fresh client has not yet learned whether the server supports block
                    // transfer.
                    Assert.False(Sdo.NoBlockTransferSupported);
                    // With kAuto, the server's refusal of block transfer sets
                    // NoBlockTransferSupported and the read still finishes segmented.
                    Sdo.ReadObject(0x1008, 0, 32, enumSDOType.kAuto);
                    Assert.True(Sdo.NoBlockTransferSupported);
                    // Only the segmented transfer that finished is reported.
                    Assert.Equal(enumSDOState.kFinished, Finished.WaitFor(e => true).Item4);
                    // A Count of 0 after one event was taken shows that the refused block attempt
                    // raised no finished event.
                    Assert.Equal(0, Finished.Count);
                    Assert.Equal("slave two", Sdo.AsyncState);
                }
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    var Finished = Log(Sdo);
                    // A forced kBlock read ends with the server's UnknownCommandSpecifier abort,
                    // and it does not set the flag.
                    Sdo.ReadObject(0x1008, 0, 32, enumSDOType.kBlock);
                    var Aborted = Finished.WaitFor(e => true);
                    Assert.Equal((enumSDOState.kRxAborted, cSDO.cAbortCode.UnknownCommandSpecifier), (Aborted.Item4, Aborted.Item5));
                    Assert.Equal("Unknown command specifier", cSDO.cAbortCode.GetMessage(Aborted.Item5));
                    Assert.False(Sdo.NoBlockTransferSupported);
                }
            }
        }

        [Fact]
        public void NetworkIndication_LeadsToTheRemoteNode()
        {
            var Indications = new Events<(object, byte, short, byte, enumSDOState, int)>();
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Gateway = Bus.Start(2, false, "gateway"))
            using (cCANopen Remote = Bus.Start(3, false, "remote"))
            {
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    Sdo.EventNetworkIndFinished += (Sender, NodeId, NetworkId, RemoteNodeId, State, AbortCode) => Indications.Add((Sender, NodeId, NetworkId, RemoteNodeId, State, AbortCode));
                    // Network 7 and remote node 3 make this client go through gateway node 2 to
                    // node 3, so the next device-name read returns "remote".
                    IAsyncResult Result = Sdo.BeginNetworkIndication(7, 3);
                    Assert.Equal(0, Sdo.EndNetworkIndication(Result));
                    Assert.Equal((Sdo, (byte)2, (short)7, (byte)3, enumSDOState.kFinished, 0), Indications.WaitFor(e => true));
                    Sdo.ReadObject(0x1008, 0, 32);
                    Assert.Equal("remote", Sdo.AsyncState);
                }
                // Giving 7 and 3 at creation has the same effect without a separate indication.
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000, 7, 3))
                {
                    Sdo.ReadObject(0x1008, 0, 32);
                    Assert.Equal("remote", Sdo.AsyncState);
                }
            }
        }

        [Fact]
        public void ErrorPaths_EndWithAbortCodesAndTheirTexts()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            {
                using (cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
                {
                    var Finished = Log(Sdo);
                    // kRxAborted marks aborts sent by the slave's server; kTxAborted marks aborts
                    // raised by the client, as for the too-small buffer and the timeout below.
                    Sdo.ReadObject(0x2100, 0, (object)0);
                    var Aborted = Finished.WaitFor(e => true);
                    Assert.Equal((enumSDOState.kRxAborted, cSDO.cAbortCode.ObjectNotExisting), (Aborted.Item4, Aborted.Item5));
                    Assert.Equal("Object does not exist", cSDO.cAbortCode.GetMessage(Aborted.Item5));

                    Sdo.WriteObject(0x1018, 1, (object)5);
                    Aborted = Finished.WaitFor(e => true);
                    Assert.Equal((enumSDOState.kRxAborted, cSDO.cAbortCode.WriteToReadOnlyObject), (Aborted.Item4, Aborted.Item5));
                    Assert.Equal("Write to read-only object", cSDO.cAbortCode.GetMessage(Aborted.Item5));

                    Sdo.ReadObject(0x1018, 5, (object)0);
                    Assert.Equal(cSDO.cAbortCode.SubIndexNotExisting, Finished.WaitFor(e => true).Item5);

                    // A buffer of length 2 is smaller than the 9-byte device name, so the client
                    // aborts the transfer itself.
                    Sdo.ReadObject(0x1008, 0, 2);
                    Aborted = Finished.WaitFor(e => true);
                    Assert.Equal((enumSDOState.kTxAborted, cSDO.cAbortCode.DataTypeLengthTooHigh), (Aborted.Item4, Aborted.Item5));
                    Assert.Equal("Length of data type is too large", cSDO.cAbortCode.GetMessage(Aborted.Item5));

                    // A second client on the same COB-IDs is refused with kCobAlreadyExist, even
                    // under another parameter index.
                    Assert.Equal(enumCopKernel.kCobAlreadyExist, Assert.Throws<cCANopenException>(() => Master.CreateSDO(2, 0x1281, 0x582, 0x602)).m_ErrorCode);

                    // While a read is pending, a second Begin throws, End with another object's
                    // result throws, and a repeated End throws after the first one has closed the
                    // read.
                    IAsyncResult Result = Sdo.BeginReadObject(0x1008, 0, 32, enumSDOType.kSegment);
                    Assert.Throws<InvalidOperationException>(() => Sdo.BeginReadObject(0x1008, 0, 32, enumSDOType.kSegment));
                    Assert.Throws<InvalidOperationException>(() => Sdo.EndReadObject(Master.GetNMT()));
                    Assert.Equal(0, Sdo.EndReadObject(Result));
                    Assert.Throws<InvalidOperationException>(() => Sdo.EndReadObject(Result));
                }
                // Nothing answers on node 9's COB-IDs, so the client aborts with TimeOut.
                using (cSDO Sdo = Master.CreateSDO(9, 0x1280, 0x589, 0x609, 200))
                {
                    var Finished = Log(Sdo);
                    Sdo.ReadObject(0x1000, 0, (object)0);
                    var Aborted = Finished.WaitFor(e => true);
                    Assert.Equal((enumSDOState.kTxAborted, cSDO.cAbortCode.TimeOut), (Aborted.Item4, Aborted.Item5));
                    Assert.Equal("Timeout occurred/ node not found", cSDO.cAbortCode.GetMessage(Aborted.Item5));
                }
            }
        }

        [Fact]
        public void Dispose_FreesTheClient()
        {
            using (cCANopen Master = Bus.Start(1, true))
            using (cCANopen Slave = Bus.Start(2, false))
            using (cSDO Again = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000))
            {
                // Disposing a client frees its COB-IDs, so a new client with the same parameters
                // can be created right after.
                Again.Dispose();
                Assert.True(Again.IsDisposed);
                cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000);
                Sdo.ReadObject(0x1018, 1, (object)0);
                Assert.Equal(0x102, Sdo.AsyncState);
                Assert.False(Sdo.IsDisposed);
                // Disposing the owning node also marks its clients disposed; the later Sdo.Dispose
                // call then runs on an already disposed client.
                Master.Dispose();
                Assert.True(Sdo.IsDisposed);
                Sdo.Dispose();
            }
        }
    }
}
