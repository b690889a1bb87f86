// Stand-in for a Modbus TCP device (a PLC): not a real device, only enough of one for the
// library's tests, example and README to talk to on 127.0.0.1. Every answer comes from its
// tables of holding registers, input registers and coils; a discrete input is on where the
// input register at the same address is not 0.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusDeviceStub
{
    public class ModbusDevice
    {
        public const int Size = 300;    // entries in each table
        public readonly ushort[] HoldingRegisters = new ushort[Size];
        public readonly ushort[] InputRegisters = new ushort[Size];
        public readonly bool[] Coils = new bool[Size];
        public readonly int Port;
        public int Delay;       // ms the device waits before each reply
        public int Pause;       // ms it waits between a reply's MBAP header and the rest
        private readonly TcpListener listener;

        // Starts listening on 127.0.0.1 at the port (0: a free one, read back from Port).
        public ModbusDevice(int port, params ushort[] inputs)
        {
            inputs.CopyTo(InputRegisters, 0);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public static void Main(string[] args)
        {
            ModbusDevice device = new ModbusDevice(int.Parse(args[0]), args.Skip(1).Select(ushort.Parse).ToArray());
            Console.WriteLine("Modbus TCP device stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        // Reads each request (MBAP header, then the PDU its length gives) and writes the reply in
        // two pieces: the MBAP header, then the PDU.
        private void Serve(TcpClient client)
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream ns = client.GetStream();
                byte[] header = new byte[7];
                try
                {
                    while (ReadAll(ns, header))
                    {
                        byte[] pdu = new byte[Math.Max(header[4] * 256 + header[5] - 1, 0)];
                        if (!ReadAll(ns, pdu))
                            break;
                        byte[] answer;
                        lock (this)
                        {
                            answer = Answer(pdu);
                        }
                        byte[] reply = new byte[7 + answer.Length];
                        Array.Copy(header, reply, 7);     // transaction id, protocol, unit id
                        reply[2] = 0;
                        reply[3] = 0;
                        reply[4] = (byte)((answer.Length + 1) / 256);
                        reply[5] = (byte)((answer.Length + 1) % 256);
                        answer.CopyTo(reply, 7);
                        Thread.Sleep(Delay);
                        ns.Write(reply, 0, 7);
                        Thread.Sleep(Pause);
                        ns.Write(reply, 7, reply.Length - 7);
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static bool ReadAll(NetworkStream ns, byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = ns.Read(buffer, got, buffer.Length - got);
                if (n == 0)
                    return false;
                got += n;
            }
            return true;
        }

        // The reply PDU for a request PDU: function code first.
        private byte[] Answer(byte[] pdu)
        {
            byte function = pdu.Length > 0 ? pdu[0] : (byte)0;
            if (function < 1 || function > 6)
                return Refuse(function, 1);
            if (pdu.Length < 5)
                return Refuse(function, 3);
            int address = pdu[1] * 256 + pdu[2];
            int value = pdu[3] * 256 + pdu[4];     // a count for reads

            switch (function)
            {
                case 1:     // read coils
                case 2:     // read discrete inputs
                    if (value < 1 || value > 2000)
                        return Refuse(function, 3);
                    if (address + value > Size)
                        return Refuse(function, 2);
                    byte[] bits = new byte[2 + (value + 7) / 8];
                    bits[0] = function;
                    bits[1] = (byte)(bits.Length - 2);
                    for (int i = 0; i < value; i++)
                    {
                        bool on = function == 1 ? Coils[address + i] : InputRegisters[address + i] != 0;
                        if (on)
                            bits[2 + i / 8] |= (byte)(1 << (i % 8));
                    }
                    return bits;
                case 3:     // read holding registers
                case 4:     // read input registers
                    if (value < 1 || value > 125)
                        return Refuse(function, 3);
                    if (address + value > Size)
                        return Refuse(function, 2);
                    ushort[] table = function == 3 ? HoldingRegisters : InputRegisters;
                    byte[] regs = new byte[2 + value * 2];
                    regs[0] = function;
                    regs[1] = (byte)(value * 2);
                    for (int i = 0; i < value; i++)
                    {
                        regs[2 + i * 2] = (byte)(table[address + i] / 256);
                        regs[3 + i * 2] = (byte)(table[address + i] % 256);
                    }
                    return regs;
                case 5:     // write a coil: 0xFF00 on, 0x0000 off
                    if (value != 0xFF00 && value != 0)
                        return Refuse(function, 3);
                    if (address >= Size)
                        return Refuse(function, 2);
                    Coils[address] = value == 0xFF00;
                    return pdu.Take(5).ToArray();
                default:    // 6, write a holding register
                    if (address >= Size)
                        return Refuse(function, 2);
                    HoldingRegisters[address] = (ushort)value;
                    return pdu.Take(5).ToArray();
            }
        }

        private static byte[] Refuse(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }
    }
}
