// Starts a master (node 1) and a slave (node 2) on the stand-in's virtual CAN bus, prints their
// NMT events, reads the slave's device name over SDO and watches its heartbeat, then disposes both.
using System;
using System.Threading;
using CANopenDotNET;

class Program
{
    static void Main()
    {
        tIdentParam Identity = new tIdentParam();
        Identity.m_dwVendorId = 0x1234;
        Identity.m_dwProductCode = 42;
        Identity.m_sDevName = "Example slave";

        cCANopen Master = new cCANopen(1, enumCdrvBaudIndex.k500kBaud, true);
        cCANopen Slave = new cCANopen(2, ref Identity, enumCdrvBaudIndex.k500kBaud, false);
        // The cast on the next line throws InvalidCastException unless the master's GetNMT returns
        // a cNMTMaster; the slave's cast below has the same requirement.
        Master.GetNMT().EventNmt += (Event, State) => Console.WriteLine("master: {0}, {1}", Event, State);
        ((cNMTMaster)Master.GetNMT()).EventNmtSlave += (NodeId, Event, State) => Console.WriteLine("master: node {0} {1}, {2}", NodeId, Event, State);
        Slave.GetNMT().EventNmt += (Event, State) => Console.WriteLine("slave: {0}, {1}", Event, State);
        ((cNMTSlave)Slave.GetNMT()).EventNmtCommand += Command => Console.WriteLine("slave: NMT command {0}", Command);

        Master.GetNMT().ConnectToNet();
        Slave.GetNMT().ConnectToNet();
        // The pause gives both nodes time to finish booting before the SDO read.
        Thread.Sleep(200);

        // 0x602 and 0x582 are node 2's default CANopen SDO COB-IDs, 0x600 + 2 for requests and
        // 0x580 + 2 for responses; another target node needs both changed.
        cSDO Sdo = Master.CreateSDO(2, 0x1280, 0x582, 0x602, 1000);
        Sdo.ReadObject(0x1008, 0, 32);
        Console.WriteLine("master: slave's device name over SDO: {0}", Sdo.AsyncState);
        Sdo.Dispose();

        cHeartbeatConsumer Consumer = Master.CreateHeartbeatConsumer(2, 300);
        Consumer.EventHeartbeat += (NodeId, Event, State) => Console.WriteLine("master: heartbeat of node {0}: {1}, {2}", NodeId, Event, State);
        Slave.GetHeartbeatProducer().Configure(100);
        Thread.Sleep(300);
        Slave.Dispose();
        // Waiting 500 after the slave is gone, longer than the consumer's 300, gives the master's
        // heartbeat consumer time to report the missing heartbeats before the master is disposed.
        Thread.Sleep(500);
        Master.Dispose();
    }
}
