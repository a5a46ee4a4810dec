/*
 * Collects an email address, an ID card type and number, and a birth date. It then posts them as
 * JSON to the server's ForgotPIN endpoint, along with a SHA-1 digest built from the user ID, a
 * salt and a timestamp. The input checks stop at the first missing field and show a notification
 * for it. The reply comes back through Result, which reports the outcome and closes the form on
 * success.
 */
using TALRANIA.SecureMultiSocket;
using System;
using System.Windows;
using System.Windows.Controls;
using TALRANIA.Layout;
using System.Security.Cryptography;
using System.Text;
using TALRANIA.Net.Data;
using Newtonsoft.Json;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for ForgotPINLayout.xaml
    /// </summary>
    public partial class ForgotPINLayout : UserControl
    {
        public ForgotPINLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmail.Focus();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtEmail.Text))
            {
                App.Notif("PIN", "Please insert your email address", false);
                return;
            }
            if (string.IsNullOrEmpty(txtIDCard.Text))
            {
                App.Notif("PIN", "Please insert your ID card number", false);
                return;
            }
            if (!dtpDate.SelectedDate.HasValue)
            {
                App.Notif("PIN", "Please select your birth date", false);
                return;
            }

            // Type 1 is the default, so leaving both radio buttons unchecked still sends 1, while
            // the passport button gives 2.
            string tmpid = "1";
            if (rbKTP.IsChecked == true)
            {
                tmpid = "1";
            }
            else if (rbPassport.IsChecked == true)
            {
                tmpid = "2";
            }


            string m_url = App.ServerWebReporting + "apihint/service/EFORMService.svc/ForgotPIN";
            string headerkey = "S21Key";
            string oidsignature = "YOUR_SIGNATURE_KEY";
            long tstamps = App.ConvertToTimestamp();
            string clientid = App.DSetTALRANIA.LoginData.UserId;
            var dig = SHA1.Create();
            // The digest covers the user ID, the salt and the same timestamp that is sent as
            // epoch, joined in that order.
            byte[] input = Encoding.UTF8.GetBytes(clientid + "YOUR_DIGEST_SALT" + tstamps.ToString());
            byte[] result = dig.ComputeHash(input);
            var sb = new StringBuilder();
            for (int i = 0; i < result.Length; ++i)
            {
                // Each byte is written as lowercase hex without padding, so byte 0x0A gives "a"
                // rather than "0a", and the digest can be shorter than 40 characters.
                sb.Append(result[i].ToString("x"));
            }
            var stringdig = sb.ToString();
            // BirthDate is formatted as yyyy-MM-dd, and UserID repeats the login user ID that went
            // into the digest.
            string logreq = JsonConvert.SerializeObject(new ForgotPinRequest
            {
                Email = txtEmail.Text,
                UserID = App.DSetTALRANIA.LoginData.UserId,
                digest = stringdig,
                epoch = tstamps.ToString(),
                BirthDate = dtpDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                IDCardType = tmpid,
                IDCardNumber = txtIDCard.Text
            });
            Intraday.HttpWebRequestState<Intraday.ReplyForgot> httprd = new Intraday.HttpWebRequestState<Intraday.ReplyForgot>();
            // Result is passed as the callback that receives the parsed reply.
            httprd.StartRequestJson(m_url, Result, "POST", logreq, "application/json", headerkey, oidsignature);
        }

        private void Result(Intraday.ReplyForgot rep)
        {
            // A null reply ends here silently, with no notification shown.
            if (rep is null)
            {
                return;
            }
            if (rep.Success)
            {
                App.Notif("", "SENT!" + Environment.NewLine + "Please Check Your Mail", true);
                // Form 33 is closed only on success, so after a failure the form stays open with
                // its inputs still filled in.
                FormsCollectionManager.CloseFormExiting(33);
                return;
            }
            App.Notif("", "FAIL!" + Environment.NewLine + rep.Message, false);
        }

        /// <summary>
        /// This is the body of the ForgotPIN request, and the lowercase digest and epoch names are
        /// serialized exactly as written.
        /// </summary>
        public class ForgotPinRequest
        {
            public string Email { get; set; }
            public string UserID { get; set; }
            public string digest { get; set; }
            public string epoch { get; set; }
            public string IDCardType { get; set; }
            public string IDCardNumber { get; set; }
            public string BirthDate { get; set; }
        }
    }
}
