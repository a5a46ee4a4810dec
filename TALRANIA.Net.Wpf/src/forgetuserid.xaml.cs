/*
 * Shows the forgot-user-ID web page in a WebView2 control. Loaded calls Request, which points the
 * control at an address built from App.ServerWebReporting. Unloaded disposes the control when its
 * core exists.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Markup;

namespace TALRANIA.Net.Wpf
{
    public partial class ForgetUserID : Window
    {
        public ForgetUserID()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Request();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (wbView != null && wbView.CoreWebView2 != null)
            {
                wbView.Dispose();
            }
        }

        public void Request()
        {
            string uri = App.ServerWebReporting + "hint/ForgetUserID.aspx";

            if (string.IsNullOrEmpty(uri))
                return;

            // Setting Source lets the control start its own core and load the page. The start call
            // below is not awaited, so the Navigate branch runs only if a core already exists at
            // that moment.
            wbView.Source = new Uri(uri);
            wbView.EnsureCoreWebView2Async();

            if (wbView != null && wbView.CoreWebView2 != null)
            {
                try
                {
                    wbView.CoreWebView2.Navigate(uri);
                }
                catch { }
            }
        }
    }
}
