// The library's example: runs each job once against a device and prints what it returns.
// Arguments: ip, port, an address and a value.
using System;
using System.Threading;
using MdbTcpip;

namespace MdbTcpipExample
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string ip = args[0];
            int port = int.Parse(args[1]);
            ushort address = ushort.Parse(args[2]);
            ushort value = ushort.Parse(args[3]);
            byte node = 1;

            ModbusTcpip mdb = new ModbusTcpip();
            Console.WriteLine("open: " + mdb.open(ip, port));
            for (int loop = 0; loop < 50 && !mdb.connected(); loop++)
                Thread.Sleep(100);
            Console.WriteLine("connected: " + mdb.connected());

            ushort[] regs;
            byte[] flags;
            Console.WriteLine("setModbusReg: " + mdb.setModbusReg(node, address, value, 1));
            Console.WriteLine("getModbusRegs: " + mdb.getModbusRegs(out regs, node, address, 3, 2) + " " + Show(regs));
            Console.WriteLine("getModbusAnlInp: " + mdb.getModbusAnlInp(out regs, node, 0, 3, 3) + " " + Show(regs));
            Console.WriteLine("setModbusFlag: " + mdb.setModbusFlag(node, address, true, 4));
            Console.WriteLine("getModbusFlags: " + mdb.getModbusFlags(out flags, node, address, 8, 5) + " " + Show(flags));
            Console.WriteLine("getModbusFlagInp: " + mdb.getModbusFlagInp(out flags, node, 0, 3, 6) + " " + Show(flags));

            // A raw read of one holding register: the PDU only, send adds the MBAP header.
            mdb.send(new byte[] { node, 3, (byte)(address / 256), (byte)(address % 256), 0, 1 }, 7);
            Console.WriteLine("IleDoWyslania: " + mdb.IleDoWyslania);
            for (int loop = 0; loop < 50 && mdb.IleOdebranych == 0; loop++)
                Thread.Sleep(100);
            Console.WriteLine("IleOdebranych: " + mdb.IleOdebranych);
            byte[] ramka = null;    // receive puts the reply's data here
            short sesja = 0;
            Console.WriteLine("receive: " + mdb.receive(ref ramka, ref sesja) + " sesja " + sesja + " " + Show(ramka));

            mdb.close();
        }

        private static string Show<T>(T[] wynik)
        {
            return wynik == null ? "-" : "[" + string.Join(", ", wynik) + "]";
        }
    }
}
