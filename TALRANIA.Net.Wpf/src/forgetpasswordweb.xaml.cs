/*
 * Shows the forgot-password web page in a WebView2 control. On load it builds the address from
 * App.ServerWebReporting, waits for the browser core to start, clears autofill and saved-password
 * data from the last hour, then navigates. Unload disposes the control once its core exists.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

namespace TALRANIA.Net.Wpf
{
    public partial class ForgetPasswordWeb : Window
    {
        public ForgetPasswordWeb()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ForgetPassword();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (wbView != null && wbView.CoreWebView2 != null)
            {
                wbView.Dispose();
            }
        }

        /// <summary>
        /// The Task from NavigateAsync is not awaited, so this returns at once and the caller never
        /// sees exceptions raised after its first await.
        /// </summary>
        public void ForgetPassword()
        {
            string uri = App.ServerWebReporting + "hint/ForgetPassword.aspx";
            this.NavigateAsync(uri);
        }

        public async Task NavigateAsync(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            // CoreWebView2 stays null until this completes, so the clearing and Navigate must come
            // after it.
            await wbView.EnsureCoreWebView2Async();

            await ClearAutofillDataAsync();

            if (wbView != null && wbView.CoreWebView2 != null)
            {
                // A failing Navigate is swallowed, leaving an empty view with no message.
                try
                {
                    wbView.CoreWebView2.Navigate(url);
                }
                catch { }
            }
        }

        /// <summary>
        /// Only data saved from one hour before now up to now is removed.
        /// </summary>
        private async Task ClearAutofillDataAsync()
        {
            if (wbView.CoreWebView2 != null)
            {
                var profile = wbView.CoreWebView2.Profile;
                var toTime = DateTime.Now;
                var fromTime = DateTime.Now.AddHours(-1);
                var dataKinds = CoreWebView2BrowsingDataKinds.GeneralAutofill | CoreWebView2BrowsingDataKinds.PasswordAutosave;

                await profile.ClearBrowsingDataAsync(dataKinds, fromTime, toTime);
            }
        }
    }
}
