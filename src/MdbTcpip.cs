using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MdbTcpip
{
    public enum MDB_TCPIP_STATUS {
        MDBTCP_OK = 0,
        MDBTCP_NODATA = -1,
        MDBTCP_TIMEOUT = -2,
        MDBTCP_ERROR = -3,
        MDBTCP_NO_CONNECTION= -4
    };

    [GuidAttribute("6DBF7BEF-1F81-425d-95EB-0D4D7B99F247")]
    public class ModbusTcpip : MdbTcpip.ModbusTcpipInterface
    {

        // TcpIP base Modbus channel 
        private MdbTcpip.TcpipKanalClass kanal;

        // Constructor
        public ModbusTcpip()
        {
        }

        // Channel initialization and startup of a thread running the channel operation. 
        public int open(string ip, int port)
        {
            // Channel structure creation
            kanal = new TcpipKanalClass(ip, port);
            // Thread with channel 
            Thread th = new Thread(kanal.komunikacja);
            th.Start();
            return (int) MDB_TCPIP_STATUS.MDBTCP_OK;
        }

        // Close the link.
        public void close()
        {
            // Only clears the run flag. The worker thread sees it on its next loop pass and then
            // closes the socket.
            kanal.stop();
        }
        // send the frame to the send queue of the channel
        public void send(byte[] frame, short sesja)
        {
            kanal.wyslij(frame, sesja);
        }

        /// <summary>
        /// Counts raw frames waiting in the receive queue, including ones that odbierz would
        /// reject.
        /// </summary>
        public int IleOdebranych
        {
            get { return kanal.IleDoOdebrania(); }
        }

        public int IleDoWyslania
        {
            get { return kanal.IleDoWyslania(); }
        }

        // Receive a frame from the input queue of the channel (recv-queue).
        public int receive(ref byte[] frame, ref short sesja)
        {
            // Returns the payload length, MDBTCP_NODATA when the queue is empty, or MDBTCP_ERROR
            // for a short or unknown frame. MDBTCP_OK is returned for write-function replies.
            return kanal.odbierz(ref frame, ref sesja);
        }

        // Check channel Status 
        public bool connected()
        {
            // True only in TCP_LINKED. While the thread is still in TCP_LINKING this returns
            // false, so a request sent straight after open() gets MDBTCP_NO_CONNECTION.
            if (kanal.GetStatus() == (int) TCP_STATUS.TCP_LINKED)
                return true;
            else
                return false;
        }

        // read a series of registers 
        public int getModbusRegs(out ushort[] wynik, byte node, ushort address, ushort cnt, ushort sesja)
        {
            wynik = null;
            if (!connected())
                return (int) MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            // This is the PDU without the MBAP header; wyslij prepends the 6-byte header. Address
            // and count are big-endian, so address 0x1234 gives bytes 0x12, 0x34.
            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 3;                   // read registers
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(cnt / 256);
            frame[5] = (byte)(cnt % 256);
            kanal.wyslij(frame, (short) sesja);

            byte[] ramka = new byte[256];
            short sesja_recv=0;
            // Polls up to 20 times, one second apart, so it gives up after roughly 20 seconds. A
            // reply to another sesja, such as one that came after its own call timed out, is
            // passed over.
            for (int loop = 0; loop < 20; loop++ )
            {
                int i = kanal.odbierz(ref ramka, ref sesja_recv);
                // MDBTCP_NODATA means keep waiting. Any other negative value for this sesja ends
                // the call as MDBTCP_ERROR.
                if (i < 0 && i != (int) MDB_TCPIP_STATUS.MDBTCP_NODATA && sesja_recv == (short) sesja) return (int) MDB_TCPIP_STATUS.MDBTCP_ERROR;
                if (i > 0 && sesja_recv == (short) sesja) break;
                Thread.Sleep(1000);
                if (loop + 1 >= 20)
                    return (int) MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }

            // odbierz has replaced ramka with the byte-count payload. Each register is two
            // big-endian bytes, so 4 payload bytes give 2 values. An odd trailing byte is dropped.
            wynik = new ushort[ramka.Length/2];
            for (int i = 0; i < wynik.Length; i++)
            {
                wynik[i] = (ushort)(ramka[i * 2] * 256 + ramka[i * 2 + 1]);
            }

            return (int) MDB_TCPIP_STATUS.MDBTCP_OK;
        }


        // read a series of analog input registers 
        public int getModbusAnlInp(out ushort[] wynik, byte node, ushort address, ushort cnt, ushort sesja)
        {
            wynik = null;
            if (!connected())
                return (int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 4;                   // read analog inputs
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(cnt / 256);
            frame[5] = (byte)(cnt % 256);
            kanal.wyslij(frame, (short)sesja);

            byte[] ramka = new byte[256];
            short sesja_recv=0;
            // Same 20 × 1 s polling as getModbusRegs, which passes over replies to another sesja.
            for (int loop = 0; loop < 20; loop++ )
            {
                int i = kanal.odbierz(ref ramka, ref sesja_recv);
                if (i < 0 && i != (int) MDB_TCPIP_STATUS.MDBTCP_NODATA && sesja_recv == (short) sesja) return (int) MDB_TCPIP_STATUS.MDBTCP_ERROR;
                if (i > 0 && sesja_recv == (short) sesja) break;
                Thread.Sleep(1000);
                if (loop + 1 >= 20)
                    return (int) MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }

            wynik = new ushort[ramka.Length/2];
            for (int i = 0; i < wynik.Length; i++)
            {
                wynik[i] = (ushort)(ramka[i * 2] * 256 + ramka[i * 2 + 1]);
            }

            return (int) MDB_TCPIP_STATUS.MDBTCP_OK;
        }

        // Read a series of flag (coded in ramka as a series of bytes)
        public int getModbusFlags(out byte[] wynik, byte node, ushort address, ushort cnt, ushort sesja)
        {
            wynik = null;
            if (!connected())
                return (int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 1;                   // read flags
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(cnt / 256);
            frame[5] = (byte)(cnt % 256);
            kanal.wyslij(frame, (short)sesja);

            byte[] ramka = new byte[256];
            short sesja_recv=0;
            for (int loop = 0; loop < 20; loop++ )
            {
                int i = kanal.odbierz(ref ramka, ref sesja_recv);
                if (i < 0 && i != (int)MDB_TCPIP_STATUS.MDBTCP_NODATA && sesja_recv == (short)sesja) return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
                if (i > 0 && sesja_recv == (short)sesja) break;
                Thread.Sleep(1000);
                if (loop + 1 >= 20)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }
            // Coils come back packed eight to a byte, as the device sent them. The return value is
            // the byte count, not the coil count.
            wynik = ramka;
            return wynik.Length;
        }

        // Read a series of flag (coded in ramka as a series of bytes)
        public int getModbusFlagInp(out byte[] wynik, byte node, ushort address, ushort cnt, ushort sesja)
        {
            wynik = null;
            if (!connected())
                return (int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 2;                   // read flag inputs
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(cnt / 256);
            frame[5] = (byte)(cnt % 256);

            // The buffer is allocated before queuing here, but the order has no effect. Reception
            // happens on the worker thread either way.
            byte[] ramka = new byte[256];
            kanal.wyslij(frame, (short)sesja);

            short sesja_recv=0;
            for (int loop = 0; loop < 20; loop++ )
            {
                int i = kanal.odbierz(ref ramka, ref sesja_recv);
                if (i < 0 && i != (int)MDB_TCPIP_STATUS.MDBTCP_NODATA && sesja_recv == (short)sesja) return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
                if (i > 0 && sesja_recv == (short)sesja) break;
                Thread.Sleep(1000);
                if (loop + 1 >= 20)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }
            wynik = ramka;
            return wynik.Length;
        }

        // Write single register
        public int setModbusReg(byte node, ushort address, ushort value, ushort sesja)
        {
            if (!connected())
                return (int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 6;                   // write register
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(value / 256);
            frame[5] = (byte)(value % 256);
            kanal.wyslij(frame, (short) sesja);

            byte[] ramka = new byte[256];
            short sesja_recv=0;
            int loop = 0;
            int i;
            // A reply to this sesja ends the wait, and replies to another sesja are passed over. A
            // negative result, such as a device's exception reply, ends the call as MDBTCP_ERROR.
            while ((i = kanal.odbierz(ref ramka, ref sesja_recv)) == (int)MDB_TCPIP_STATUS.MDBTCP_NODATA || sesja_recv != (short) sesja)
            {
                Thread.Sleep(1000);
                loop++;
                if (loop >= 20)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }
            if (i < 0) return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
            return (int)MDB_TCPIP_STATUS.MDBTCP_OK;
        }

        // Write single flag
        public int setModbusFlag(byte node, ushort address, bool value, ushort sesja)
        {
            if (!connected())
                return (int)MDB_TCPIP_STATUS.MDBTCP_NO_CONNECTION;

            byte[] frame = new byte[6];     // Ramka zapytania modbus
            frame[0] = node;
            frame[1] = 5;                   // write flag
            frame[2] = (byte)(address / 256);
            frame[3] = (byte)(address % 256);
            frame[4] = (byte)(value ? 0xFF : 0x00);     // 0xFF00 on, 0x0000 off
            frame[5] = 0;
            kanal.wyslij(frame, (short) sesja);

            byte[] ramka = new byte[256];
            short sesja_recv=0;
            int loop = 0;
            int i;
            // Same wait as setModbusReg.
            while ((i = kanal.odbierz(ref ramka, ref sesja_recv)) == (int)MDB_TCPIP_STATUS.MDBTCP_NODATA || sesja_recv != (short) sesja)
            {
                Thread.Sleep(1000);
                loop++;
                if (loop >= 20)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_TIMEOUT;
            }
            if (i < 0) return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
            return (int)MDB_TCPIP_STATUS.MDBTCP_OK;
        }

    }
}
