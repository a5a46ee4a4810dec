/*
 * Posts a user ID as JSON to a fixed address through Intraday.HttpWebRequestState and passes
 * Result as the callback for the Reply. A null reply does nothing. Otherwise Result shows a
 * Notifikasi with the outcome and closes this window.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Markup;

namespace TALRANIA.Net.Wpf
{
    public partial class ForgotPassword : Window
    {
        string url = "http://203.0.113.53:8011/hint/ForgetPassword.aspx";

        public ForgotPassword()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any exception while building or starting the request is swallowed, so the window stays
        /// open with no message.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var injsonstring = JsonConvert.SerializeObject(new
                {
                    ChannelID = "XXX",
                    UserID = UserID.Text
                });

                Intraday.HttpWebRequestState<Reply> wrs = new Intraday.HttpWebRequestState<Reply>();
                wrs.StartRequestJson(url, Result, "POST", injsonstring, "application/json", "", "");
            }
            catch { }
        }


        private void Result(ForgotPassword.Reply dt)
        {
            if (dt == null) { return; }

            Notifikasi not = new Notifikasi();

            if (dt.Success == true)
            {
                // On success the server's Message is ignored and a fixed text is shown.
                not.SetMessage("", "SENT!" + Environment.NewLine + "Please Check Your Mail", false);
                not.Show();
            }
            else
            {
                not.SetMessage("", "FAIL!" + Environment.NewLine + dt.Message, false);
                not.Show();
            }

            Close();
        }

         /// <summary>
         /// The property names match the JSON fields that are read back. Only Message is shown to
         /// the user, and only on failure.
         /// </summary>
         public class Reply
            {
            public string Message { get; set; }
            public bool Success { get; set; }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

    }
}
