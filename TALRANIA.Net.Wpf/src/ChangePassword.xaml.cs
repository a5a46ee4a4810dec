using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TALRANIA.ProtocolFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.Net.Communication;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for ChangePassword.xaml
    /// </summary>
    public partial class ChangePassword : Window
    {
        /// <summary>
        /// The window shows ChangePasswordLayout, which holds the password fields and checks.
        /// </summary>
        public ChangePassword()
        {
            InitializeComponent();
        }
    }
}
