/*
 * Runs each public call of ModbusTcpip against a ModbusDevice listening on loopback and checks the
 * status and data that come back. xUnit builds a new instance for each test, so each test gets its
 * own device, port and tables, and Dispose tears them down. Tests set the device tables first,
 * then call Open, then make calls. Several tests queue an unrelated raw send before a typed call,
 * so the typed call must still return its own reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ModbusDeviceStub;
using Xunit;

namespace MdbTcpip.Tests
{
    // Each test runs ModbusTcpip against the device stand-in on a free loopback port.
    public class ModbusTcpipTests : IDisposable
    {
        private const int OK = (int)MDB_TCPIP_STATUS.MDBTCP_OK;
        /// <summary>
        /// Port 0 picks a free port. Input registers 0 to 2 hold 17, 0 and 300. Discrete inputs 0
        /// and 2 are on because their registers are not 0.
        /// </summary>
        private readonly ModbusDevice device = new ModbusDevice(0, 17, 0, 300);
        private readonly ModbusTcpip mdb = new ModbusTcpip();

        /// <summary>
        /// Closes the client before stopping the listener, which ends the device's accept thread.
        /// </summary>
        public void Dispose()
        {
            mdb.close();
            device.Stop();
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart, so about 5 s. It tests the condition once more at
        /// the end, so the result is its final state.
        /// </summary>
        private static bool Wait(Func<bool> warunek)
        {
            for (int loop = 0; loop < 50 && !warunek(); loop++)
                Thread.Sleep(100);
            return warunek();
        }

        private void Open()
        {
            Assert.Equal(OK, mdb.open("127.0.0.1", device.Port));
            Assert.True(Wait(mdb.connected));
        }

        [Fact]
        public void OpenConnectsAndCloseDisconnects()
        {
            Open();
            mdb.close();
            Assert.True(Wait(() => !mdb.connected()));
        }

        [Fact]
        public void SendQueuesRawFramesAndReceiveTakesTheRepliesInOrder()
        {
            Open();
            // Input registers at addresses 0 and 1 give the reply data 0, 17, 0, 0. Address 2
            // holds 300, which is 0x012C, so its reply data is 1, 44. receive returns the byte
            // count and the session id given here.
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 21);
            mdb.send(new byte[] { 1, 4, 0, 2, 0, 1 }, 22);
            Assert.True(mdb.IleDoWyslania >= 1);
            Assert.True(Wait(() => mdb.IleOdebranych == 2));
            Assert.Equal(0, mdb.IleDoWyslania);

            byte[] ramka = new byte[256];
            short sesja = 0;
            Assert.Equal(4, mdb.receive(ref ramka, ref sesja));
            Assert.Equal(21, sesja);
            Assert.Equal(new byte[] { 0, 17, 0, 0 }, ramka);
            Assert.Equal(2, mdb.receive(ref ramka, ref sesja));
            Assert.Equal(22, sesja);
            Assert.Equal(new byte[] { 1, 44 }, ramka);
            Assert.Equal(0, mdb.IleOdebranych);
            Assert.Equal((int)MDB_TCPIP_STATUS.MDBTCP_NODATA, mdb.receive(ref ramka, ref sesja));
        }

        [Fact]
        public void GetModbusRegsReadsHoldingRegisters()
        {
            device.HoldingRegisters[10] = 0x1234;
            device.HoldingRegisters[12] = 0xFFFF;
            Open();
            // the reply to a raw request that nothing receives stands first in the queue
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 9);
            Assert.Equal(OK, mdb.getModbusRegs(out ushort[] wynik, 1, 10, 3, 40000));
            Assert.Equal(new ushort[] { 0x1234, 0, 0xFFFF }, wynik);
        }

        [Fact]
        public void GetModbusRegsWaitsForASplitOrSlowReply()
        {
            device.HoldingRegisters[10] = 0x1234;
            // The device waits 500 ms between the reply's MBAP header and its PDU, so the call
            // must wait for the rest of the split reply.
            device.Pause = 500;
            Open();
            Assert.Equal(OK, mdb.getModbusRegs(out ushort[] wynik, 1, 10, 1, 1));
            Assert.Equal(new ushort[] { 0x1234 }, wynik);
            // Each later reply comes about 6 s late, yet the call is still expected to return OK.
            device.Delay = 6000;
            Assert.Equal(OK, mdb.getModbusRegs(out wynik, 1, 10, 1, 2));
            Assert.Equal(new ushort[] { 0x1234 }, wynik);
        }

        [Fact]
        public void GetModbusAnlInpReadsInputRegisters()
        {
            Open();
            mdb.send(new byte[] { 1, 3, 0, 0, 0, 2 }, 9);
            Assert.Equal(OK, mdb.getModbusAnlInp(out ushort[] wynik, 1, 0, 3, 1));
            Assert.Equal(new ushort[] { 17, 0, 300 }, wynik);
        }

        [Fact]
        public void GetModbusFlagsReadsCoilsPackedEightToAByte()
        {
            device.Coils[0] = true;
            device.Coils[3] = true;
            device.Coils[9] = true;
            Open();
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 9);
            // Coils 0 and 3 set bits 0 and 3 of the first byte, giving 0x09. Coil 9 sets bit 1 of
            // the second byte, giving 0x02. The return value is the byte count.
            Assert.Equal(2, mdb.getModbusFlags(out byte[] wynik, 1, 0, 10, 1));
            Assert.Equal(new byte[] { 0x09, 0x02 }, wynik);
        }

        [Fact]
        public void GetModbusFlagInpReadsDiscreteInputs()
        {
            Open();
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 9);
            Assert.Equal(1, mdb.getModbusFlagInp(out byte[] wynik, 1, 0, 3, 1));
            Assert.Equal(new byte[] { 0x05 }, wynik);
        }

        [Fact]
        public void SetModbusRegWritesARegisterThatReadsBack()
        {
            Open();
            Assert.Equal(OK, mdb.setModbusReg(1, 10, 1234, 1));
            Assert.Equal(OK, mdb.getModbusRegs(out ushort[] wynik, 1, 10, 1, 2));
            Assert.Equal(new ushort[] { 1234 }, wynik);
        }

        [Fact]
        public void SetModbusFlagWritesACoilOnThenOff()
        {
            Open();
            Assert.Equal(OK, mdb.setModbusFlag(1, 5, true, 1));
            mdb.getModbusFlags(out byte[] wynik, 1, 0, 8, 2);
            // Coil 5 alone is on, so the byte is 1 << 5.
            Assert.Equal(new byte[] { 0x20 }, wynik);
            Assert.Equal(OK, mdb.setModbusFlag(1, 5, false, 3));
            mdb.getModbusFlags(out wynik, 1, 0, 8, 4);
            Assert.Equal(new byte[] { 0x00 }, wynik);
        }

        [Fact]
        public void CallWithNoDeviceListeningReturnsNoConnection()
        {
            // Binds a free port and stops at once, so nothing listens there. open still returns
            // OK, but connected stays false.
            TcpListener wolny = new TcpListener(IPAddress.Loopback, 0);
            wolny.Start();
            int port = ((IPEndPoint)wolny.LocalEndpoint).Port;
            wolny.Stop();
            Assert.Equal(OK, mdb.open("127.0.0.1", port));
            Assert.False(Wait(mdb.connected));
            Assert.Equal((int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION, mdb.getModbusRegs(out ushort[] wynik, 1, 0, 1, 1));
        }

        [Fact]
        public void ReadOutsideTheDeviceTablesReturnsError()
        {
            Open();
            // Address 299 plus 2 registers is 301, past the 300-entry table. The device answers
            // with exception code 2.
            Assert.Equal((int)MDB_TCPIP_STATUS.MDBTCP_ERROR, mdb.getModbusRegs(out ushort[] wynik, 1, ModbusDevice.Size - 1, 2, 1));
        }

        [Fact]
        public void WritesOutsideTheDeviceTablesReturnError()
        {
            Open();
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 8);
            Assert.Equal((int)MDB_TCPIP_STATUS.MDBTCP_ERROR, mdb.setModbusReg(1, ModbusDevice.Size, 1, 1));
            mdb.send(new byte[] { 1, 4, 0, 0, 0, 2 }, 9);
            Assert.Equal((int)MDB_TCPIP_STATUS.MDBTCP_ERROR, mdb.setModbusFlag(1, ModbusDevice.Size, true, 2));
        }
    }
}
