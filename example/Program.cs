using System;
using System.Net;
using System.Windows.Forms;
using TALRANIA.SecureMultiSocket;

namespace ChatTerminalExample
{
    /// <summary>
    /// The library's example: a SecureServer on 127.0.0.1 and a SecureClientSocket connected to it,
    /// each side shown in a ChatTerminal. A line typed on one side and sent with Enter shows on the other.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using (var server = new SecureServer(port))
            using (var client = new SecureClientSocket(1, IPAddress.Loopback, server.Port, false, false))
            {
                var form = new Form { Text = "ChatTerminal on 127.0.0.1:" + server.Port, Width = 780, Height = 330 };
                var clientTerminal = new ChatTerminal { Dock = DockStyle.Left, Width = 380 };
                var serverTerminal = new ChatTerminal { Dock = DockStyle.Right, Width = 380 };
                form.Controls.Add(clientTerminal);
                form.Controls.Add(serverTerminal);

                server.OnNewClient += (s, e) => serverTerminal.Socket = e.Client;
                clientTerminal.Socket = client;
                client.AddSocket();
                client.Connect("127.0.0.1", server.Port);
                Application.Run(form);
            }
        }
    }
}
