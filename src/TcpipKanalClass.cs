using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace MdbTcpip
{
    // Channel statuses
    enum TCP_STATUS
    {
        TCP_NOT_INIC = 0,  // Channel not initiated 
        TCP_NO_LINK = 1,  // Channel initiated but not connected to the host 
        TCP_LINKING = 2,  // Channel is during the process of connecting 
        TCP_LINKED = 3  // Channel operational (connected to the host)
    }

    /// <summary>
    /// Owns the socket and both queues. Every queue, status and run-flag access goes through one
    /// static Mutex, which is shared by all instances.
    /// </summary>
    public class TcpipKanalClass
    {
        // basic channel parameters 
        private string ip;        // IP hosta
        private int port;       // port
        private bool run;       // parameter controlling the operation of the channel
        private int errors;     // Counter of errors in communication

        // handles
        TcpClient client;

        // Queues 
        private ArrayList DoWysłania;   // Kolejka ramek do wysłania
        private ArrayList Odebrane;     // Kolejka odebranych ramek

        // Synchronization  
        private static Mutex semafor = new Mutex();

        // Status of channel 
        private int status;

        // Constructor 
        public TcpipKanalClass(string str_ip, int n_port)
        {
            ip = str_ip;
            port = n_port;
            run = true;
            // queues creation 
            DoWysłania = new ArrayList();
            Odebrane = new ArrayList();

            status = (int)TCP_STATUS.TCP_NOT_INIC;
            errors = 0;
        }

        // Main communication loop run in thread. Gets the query from the input queue (send queue),
        // sends the query to the host and waits 
        // for the response. The response is put into the output queue.
        public void komunikacja()
        {
            int rozmiar;
            // initiate the link and transition to the state TCP_LINKED or TCP_NO_LINK
            try
            {
                SetStatus((int)TCP_STATUS.TCP_LINKING);
                client = new TcpClient(ip, port);
                // This timeout limits the blocking Read. The send loop below waits for data on its
                // own.
                client.ReceiveTimeout = 2000;
                SetStatus((int)TCP_STATUS.TCP_LINKED);
            }
            catch
            {
                SetStatus((int)TCP_STATUS.TCP_NO_LINK);
                // A failed connect ends the thread for good. Reusing the link needs a new open(),
                // which makes a new channel.
                stop();
                return;
            }
            // Disables Nagle so each short request frame goes out at once.
            client.NoDelay = true;
            // work loop of the channel (thread)
            while (czyRun())
            {
                try
                {
                    // Connected reflects only the last socket operation, so a peer drop is usually
                    // seen on the next write or read.
                    if (client.Connected == false)
                        throw new System.Exception();

                    // Get the frame from the input and send it to the host. With nothing to send, a
                    // reply that came after its request's wait ended is read here.
                    byte[] frame = get2send();
                    NetworkStream ns = client.GetStream();
                    if (frame != null || ns.DataAvailable)
                    {
                        // frame writing
                        if (frame != null)
                            ns.Write(frame, 0, frame.Length);

                        // receive a response from the host 
                        byte[] ramka = new byte[300];
                        // wait for a response 
                        int timeout=0;
                        // Waits up to about 5 seconds (50 × 100 ms) for the first reply bytes. If
                        // none arrive, the loop goes on and the reply is read when it comes.
                        while (ns.DataAvailable == false)
                        {
                            timeout++;
                            Thread.Sleep(100);
                            if (timeout > 50)
                                break;
                        }

                        // A response has been received 
                        if (ns.DataAvailable == true)
                        {
                            // receive and test the a response 
                            try
                            {
                                // The MBAP length field (bytes 4 and 5) counts the bytes after the
                                // first 6, so reading goes on until the reply is whole, however
                                // TCP splits it.
                                rozmiar = 0;
                                int dlugosc = 6;
                                while (rozmiar < dlugosc)
                                {
                                    int n = ns.Read(ramka, rozmiar, dlugosc - rozmiar);
                                    if (n == 0)
                                        throw new System.Exception();
                                    rozmiar += n;
                                    if (rozmiar == 6)
                                        dlugosc = 6 + ramka[4] * 256 + ramka[5];
                                }
                            }
                            catch
                            {
                                rozmiar = 0;
                            }
                            // Check the size of a response 
                            if (rozmiar > 0)
                            {
                                byte[] response = new byte[rozmiar];
                                for (int i = 0; i < rozmiar; i++)
                                {
                                    response[i] = ramka[i];
                                }
                                // Put the received frame in the output queue 
                                add2received(response);
                            }
                            else
                            {
                                // Ten empty or failed reads in total end the thread. The counter
                                // is never reset after a good reply.
                                errors++;
                                if(errors >= 10)
                                    throw new System.Exception();
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);       // oczekiwanie na ramkę
                    }
                }
                catch
                {
                    // move to the state TCP_NOT_INIC
                    stop();
                    client.Close();
                    SetStatus((int)TCP_STATUS.TCP_NOT_INIC);
                    return;
                }
            }
            // Exiting from the channel thread 
            client.Close();    // closing the link
            SetStatus((int)TCP_STATUS.TCP_NOT_INIC);
        }

        // query the state of the run variable containing a permit to act as a channel thread 
        public bool czyRun()
        {
            bool r;
            // The mutex is held by one thread at a time, so WaitOne and ReleaseMutex must run on
            // the same thread in pairs.
            semafor.WaitOne();
            r = run;
            semafor.ReleaseMutex();
            return r;
        }
        // Remove the permit to act as a channel thread 
        public void stop()
        {
            semafor.WaitOne();
            run = false;
            semafor.ReleaseMutex();
        }

        // Set the status of the channel 
        private void SetStatus(int sts)
        {
            semafor.WaitOne();
            status = sts;
            semafor.ReleaseMutex();
        }
        public int GetStatus()
        {
            semafor.WaitOne();
            int sts = status;
            semafor.ReleaseMutex();
            return sts;
        }

        // Method puts the query (frame) into the send queue
        public void wyslij(byte[] dane, short sesja)
        {
            // create a full frame from given data and session number 
            byte[] frame = new byte[dane.Length + 6];
            // MBAP header layout: transaction id (sesja), protocol id 0, then the length of the
            // bytes that follow. For a 6-byte PDU the length field is 0x00 0x06.
            frame[0] = (byte) ((ushort) sesja / 256);
            frame[1] = (byte) (sesja % 256);
            frame[2] = 0;
            frame[3] = 0;
            frame[4] = (byte) (dane.Length/256);
            frame[5] = (byte)(dane.Length % 256);
            for (int i = 0; i < dane.Length; i++)
            {
                frame[6+i] = dane[i];
            }
            // put the frame in the output queue
            semafor.WaitOne();
            DoWysłania.Add(frame);
            semafor.ReleaseMutex();
        }

        // Check the number of received responses 
        public int IleDoOdebrania()
        {
            semafor.WaitOne();
            int ile = Odebrane.Count;
            semafor.ReleaseMutex();
            return ile;
        }
        public int IleDoWyslania()
        {
            semafor.WaitOne();
            int ile = DoWysłania.Count;
            semafor.ReleaseMutex();
            return ile;
        }
        
        // Receive a response from the input queue 
        public int odbierz(ref byte[] ramka, ref short sesja)
        {
            byte[] dane=null;
            semafor.WaitOne();
            // Frames are taken oldest first. A frame is removed from the queue even when it later
            // fails parsing.
            if (Odebrane.Count > 0)
            {
                dane = (byte[])Odebrane[0];
                Odebrane.RemoveAt(0);
            }
            semafor.ReleaseMutex();
            if (dane != null)
            {
                int pos_data = 9;
                int offset = 8;
                // Byte 7 is the function code after the 7-byte MBAP header. Exception replies
                // (code | 0x80) fall to default and return MDBTCP_ERROR.
                if (dane.Length < 8)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
                sesja = (short)(dane[0] * 256 + dane[1]);
                byte funcode = dane[7];

                switch (funcode)
                {
                    case 1:     // read flags
                    case 2:     // read flag inputs
                    case 3:     // read registers
                    case 4:     // read analog inputs
                        pos_data = 9;
                        offset = 8;
                        break;
                    case 5:     // write flag
                        return (int)MDB_TCPIP_STATUS.MDBTCP_OK;
                    case 6:     // write register
                        return (int)MDB_TCPIP_STATUS.MDBTCP_OK;
                    case 9:
                        return (int)MDB_TCPIP_STATUS.MDBTCP_OK;
                    default:
                        return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
                }
                // Byte 8 is the payload byte count and data begins at byte 9. For a 2-register
                // reply, dane[8]=4 and dane.Length must be at least 13.
                if (dane.Length <= offset || pos_data + dane[offset] > dane.Length)
                    return (int)MDB_TCPIP_STATUS.MDBTCP_ERROR;
                byte[] data = new byte[dane[offset]];
                for (int i = 0; i < dane[offset]; i++)
                {
                    data[i] = dane[pos_data + i];
                }
                ramka = data;
                return ramka.Length;
            }
            return (int) MDB_TCPIP_STATUS.MDBTCP_NODATA;

        }

        // Check the input queue
        private byte[] get2send()
        {
            semafor.WaitOne();
            if (DoWysłania.Count == 0)
            {
                semafor.ReleaseMutex();
                return null;
            }
            byte[] frame = (byte[])DoWysłania[0];
            DoWysłania.RemoveAt(0);
            semafor.ReleaseMutex();
            return frame;
        }
        // Put the response in the output queue 
        private void add2received(byte[] ramka)
        {
            semafor.WaitOne();
            Odebrane.Add(ramka);
            semafor.ReleaseMutex();
        }


    }
}
