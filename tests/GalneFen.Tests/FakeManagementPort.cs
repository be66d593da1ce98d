extern alias GarteDex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pack = GarteDex::SoftEther.Pack;

namespace GalneFen.Tests
{
    /// <summary>
    /// Plays the SoftEther client's management port on 127.0.0.1 for one connection: it keeps the
    /// 24-byte greeting, answers it with status, then parses each request and answers it with
    /// reply(request). A null reply closes the connection. The wire format is the same in every
    /// copy of the library, so GarteDex's Pack reads and writes it here.
    /// </summary>
    sealed class FakeManagementPort : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Thread thread;
        public readonly List<Pack> Requests = new List<Pack>();
        public byte[] Greeting;
        /// <summary>
        /// When above 0, each reply goes out in pieces of this many bytes after the length prefix.
        /// </summary>
        public int PieceSize;
        /// <summary>
        /// When above 0, only this many bytes of the reply go out before the connection closes.
        /// </summary>
        public int CutAfter;

        public FakeManagementPort(Func<Pack, Pack> reply, int status = 0)
        {
            listener.Start();
            thread = new Thread(() => Serve(reply, status)) { IsBackground = true };
            thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        void Serve(Func<Pack, Pack> reply, int status)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                Greeting = ReadExactly(stream, 24);
                stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(status)), 0, 4);
                while (true)
                {
                    byte[] prefix = ReadExactly(stream, 4);
                    if (prefix == null)
                    {
                        return;
                    }
                    byte[] body = ReadExactly(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(prefix, 0)));
                    byte[] frame = new byte[4 + body.Length];
                    prefix.CopyTo(frame, 0);
                    body.CopyTo(frame, 4);
                    Pack request = new Pack(frame, frame.Length);
                    lock (Requests)
                    {
                        Requests.Add(request);
                    }
                    Pack answer = reply(request);
                    if (answer == null)
                    {
                        return;
                    }
                    if (CutAfter > 0)
                    {
                        stream.Write(answer.GetBuffer().buffer, 0, CutAfter);
                        return;
                    }
                    Send(stream, answer.GetBuffer().buffer, answer.GetBuffer().length);
                }
            }
        }

        void Send(NetworkStream stream, byte[] data, int length)
        {
            if (PieceSize <= 0)
            {
                stream.Write(data, 0, length);
                return;
            }
            stream.Write(data, 0, 4);
            for (int pos = 4; pos < length; pos += PieceSize)
            {
                Thread.Sleep(30);
                stream.Write(data, pos, Math.Min(PieceSize, length - pos));
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = stream.Read(data, got, count - got);
                if (n == 0)
                {
                    return null;
                }
                got += n;
            }
            return data;
        }

        public void Dispose()
        {
            listener.Stop();
            thread.Join(2000);
        }
    }
}
