/*
 * Sends text as UTF-8 UDP datagrams to a port on the loopback address 127.0.0.1. SendDebug reuses
 * one UdpClient and prefixes an invariant-culture timestamp plus " > ". SendDebugInstant sends the
 * bare message through a new client on each call. Dispose and the finalizer both close the shared
 * client.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace TALRANIA.SecureMultiSocket {
    public class UdpDebugSender : IDisposable {
        UdpClient broad = new UdpClient();
        int _Port = 12123;

        public UdpDebugSender(int port) { _Port = port; }

        ~UdpDebugSender() { Dispose(false); }
        public void SendDebug(string message) {
            string stringMessage = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " > " + message;
            byte[] data = Encoding.UTF8.GetBytes(stringMessage);
            broad.Send(data, data.Length, "127.0.0.1", _Port);
        }

        public static void SendDebugInstant(string message, int port) { 
            UdpClient c = new UdpClient();
            byte[] data = Encoding.UTF8.GetBytes(message);
            c.Send(data, data.Length, "127.0.0.1", port);
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { broad.Close(); }
    }
}
