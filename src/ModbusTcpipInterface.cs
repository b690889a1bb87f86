/*
 * Declares the members ModbusTcpip exposes, under a fixed GUID for COM interop. open must run
 * first, since it creates the channel that every other member uses. The Modbus calls return
 * MDB_TCPIP_STATUS codes, or a byte count for flag reads.
 */
using System.Runtime.InteropServices;

namespace MdbTcpip
{
    [GuidAttribute("C244E1DC-285F-4417-AD72-FA92591A0FCC")]
    public interface ModbusTcpipInterface
    {
        int open(string ip, int port);
        void close();
        void send(byte[] frame, short sesja);
        int receive(ref byte[] frame, ref short sesja);
        bool connected();
        /// <summary>
        /// sesja pairs a request with its reply, and replies carrying another sesja are passed over
        /// while waiting.
        /// </summary>
        int getModbusRegs(out ushort[] wynik, byte node, ushort address, ushort cnt, ushort sesja);
        int getModbusAnlInp(out ushort[] wynik, byte node, ushort address, ushort cnt, ushort sesja);
        int getModbusFlags(out byte[] wynik, byte node, ushort address, ushort cnt, ushort sesja);
        int getModbusFlagInp(out byte[] wynik, byte node, ushort address, ushort cnt, ushort sesja);
        int setModbusReg(byte node, ushort address, ushort value, ushort sesja);
        int setModbusFlag(byte node, ushort address, bool value, ushort sesja);
    }
}
