/*
 * Lets the user change the login password through three masked fields (old, new and confirm), each
 * with a plain-text TextBox and two images that switch the field between masked and plain text.
 * Revealing one field forces the other two back to masked. Focus-guarded change handlers keep each
 * pair holding the same value, so Button_Click can read only the PasswordBoxes and still see text
 * typed in either box. Button_Click validates the fields and, after confirmation, frames and sends
 * a change request. ButtonRetain_Click sends a request that uses the stored login password as both
 * old and new. Both confirmed paths set App.isChangePass and App.NewPass after sending.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TALRANIA.ProtocolFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.Net.Communication;
using System.Windows.Input;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for ChangePasswordLayout.xaml
    /// </summary>
    public partial class ChangePasswordLayout : System.Windows.Controls.UserControl
    {
        public ChangePasswordLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the old password field when the control loads, so the user can
            // start typing without clicking first.
            txtOldPass.Focus();
        }

        /// <summary>
        /// The checks run in this order, and each failure shows a message and returns without
        /// sending: old equal to new is rejected first, then new differing from confirm. For
        /// example, old abc and new abc stop at the first check whatever confirm holds, while old
        /// abc, new xyz and confirm xyw stop at the second. Three empty fields are all equal, so
        /// the first check rejects them. No length or content rules are checked here.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (txtOldPass.Password == txtNewPass.Password)
            {
                App.Message("Change Password", "New Password cannot same with current Password", true);
                return;
            }
            else
            {
                if (txtNewPass.Password != txtConfirmPass.Password)
                {
                    App.Message("Change Password", "New Password must same with Confirm Password", true);
                    return;
                }
            }
            // Nothing is sent unless ShowDialog returns true. Declining or closing the dialog
            // leaves the fields as they are.
            Confirm frm = new Confirm();
            frm.SetMessage("Change Password", "Are you sure?");
            if (frm.ShowDialog() == true)
            {
                // The request carries the logged-in user's id and the old and new passwords taken
                // from the PasswordBoxes, which the mirror handlers keep equal to the plain-text
                // boxes.
                RTChangePasswordDataRequest _message = new RTChangePasswordDataRequest(new RTData());
                _message.UserId = App.DSetTALRANIA.LoginData.UserId;
                _message.OldPassword = txtOldPass.Password;
                _message.NewPassword = txtNewPass.Password;
                // RemoteTradingFraming turns the message into a byte frame, which is handed to
                // App.AllComm for sending.
                byte[] data = new RemoteTradingFraming().CreateFrame(_message);
                App.AllComm.SendDataRT(data);

                // Both values are set only on the confirmed path, right after SendDataRT.
                // App.NewPass holds the new password as plain text, and this method does not wait
                // for or read any reply.
                App.isChangePass = true;
                App.NewPass = txtNewPass.Password;         
            }
        }

        /// <summary>
        /// Skips the field checks, which would reject a request whose old and new passwords are
        /// equal. Instead it sends the password stored in App.DSetTALRANIA.LoginData as both old
        /// and new, so the contents of the three fields play no part. The same confirmation dialog
        /// guards the send.
        /// </summary>
        private void ButtonRetain_Click(object sender, RoutedEventArgs e)
        {
            Confirm frm = new Confirm();
            frm.SetMessage("Change Password", "Are you sure?");
            if (frm.ShowDialog() == true)
            {
                RTChangePasswordDataRequest _message = new RTChangePasswordDataRequest(new RTData());
                _message.UserId = App.DSetTALRANIA.LoginData.UserId;
                _message.OldPassword = App.DSetTALRANIA.LoginData.Password;
                _message.NewPassword = App.DSetTALRANIA.LoginData.Password;
                byte[] data = new RemoteTradingFraming().CreateFrame(_message);
                App.AllComm.SendDataRT(data);

                // As in Button_Click, the flags are set right after the send. Here App.NewPass
                // receives the stored login password itself.
                App.isChangePass = true;
                App.NewPass = App.DSetTALRANIA.LoginData.Password;
            }
        }

        #region CHANGE PASSWORD

        /// <summary>
        /// Copies the masked value into the plain-text box only while this PasswordBox has focus,
        /// meaning the user is typing in it. When the TextBox handler writes Password, this event
        /// fires again, but this box is not focused then, so nothing is written back and the box
        /// being edited is left alone.
        /// </summary>
        private void txtOldPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtOldPass.IsFocused)
            {
                txtOldPassShow.Text = txtOldPass.Password;
            }
        }

        /// <summary>
        /// The reverse direction of the mirror: typing in the visible TextBox updates the
        /// PasswordBox, and that is the value Button_Click validates and sends.
        /// </summary>
        private void txtOldPassShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtOldPassShow.IsFocused)
            {
                txtOldPass.Password = txtOldPassShow.Text;
            }
        }

        /// <summary>
        /// PasswordBox has no public Select method, so this looks up the non-public instance
        /// Select(start, length) by reflection and invokes it. Callers pass start equal to the
        /// password length and length 0, which puts the caret after the last character with nothing
        /// selected.
        /// </summary>
        private void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            passwordBox.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
        }

        /// <summary>
        /// When ImgOldPass is visible, the old password switches to plain text and the new and
        /// confirm fields are forced back to masked. Otherwise, only the old password returns to
        /// masked. Either way, the caret moves to the end of the text (for a 6-character password,
        /// to position 6) before focus goes to the box now shown.
        /// </summary>
        private void ImgOldPass_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgOldPass.Visibility == Visibility.Visible)
            {
                txtOldPass.Visibility = Visibility.Hidden;
                ImgOldPass.Visibility = Visibility.Hidden;

                txtOldPassShow.Visibility = Visibility.Visible;
                ImgOldPassShow.Visibility = Visibility.Visible;

                txtNewPass.Visibility = Visibility.Visible;
                ImgNewPass.Visibility = Visibility.Visible;

                txtNewPassShow.Visibility = Visibility.Hidden;
                ImgNewPassShow.Visibility = Visibility.Hidden;

                txtConfirmPass.Visibility = Visibility.Visible;
                ImgConfirmPass.Visibility = Visibility.Visible;

                txtConfirmPassShow.Visibility = Visibility.Hidden;
                ImgConfirmPassShow.Visibility = Visibility.Hidden;

                // Selection is skipped when the box is empty, since there is no text to place the
                // caret after.
                if (txtOldPassShow.Text.Length > 0) { txtOldPassShow.Select(txtOldPassShow.Text.Length, 0); }
                // Focus is queued on the dispatcher, so it runs after this mouse handler and the
                // visibility changes finish rather than inside them.
                txtOldPassShow.Dispatcher.BeginInvoke(new Action(delegate { txtOldPassShow.Focus(); }));
            }
            else
            {
                txtOldPass.Visibility = Visibility.Visible;
                ImgOldPass.Visibility = Visibility.Visible;

                txtOldPassShow.Visibility = Visibility.Hidden;
                ImgOldPassShow.Visibility = Visibility.Hidden;

                // The caret in a PasswordBox can only be moved through the reflection helper. The
                // move is skipped when the box is empty.
                if (txtOldPass.Password.Length > 0) { SetSelection(txtOldPass, txtOldPass.Password.Length, 0); }
                txtOldPass.Dispatcher.BeginInvoke(new Action(delegate { txtOldPass.Focus(); }));
            }
        }

        /// <summary>
        /// The same focus-guarded mirror as the old password pair, applied to the new password.
        /// </summary>
        private void txtNewPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtNewPass.IsFocused)
            {
                txtNewPassShow.Text = txtNewPass.Password;
            }
        }

        private void txtNewPassShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtNewPassShow.IsFocused)
            {
                txtNewPass.Password = txtNewPassShow.Text;
            }
        }

        /// <summary>
        /// The same toggle as the old password image, applied to the new password: revealing it
        /// masks the old and confirm fields.
        /// </summary>
        private void ImgNewPass_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgNewPass.Visibility == Visibility.Visible)
            {
                txtNewPass.Visibility = Visibility.Hidden;
                ImgNewPass.Visibility = Visibility.Hidden;

                txtNewPassShow.Visibility = Visibility.Visible;
                ImgNewPassShow.Visibility = Visibility.Visible;

                txtOldPass.Visibility = Visibility.Visible;
                ImgOldPass.Visibility = Visibility.Visible;

                txtOldPassShow.Visibility = Visibility.Hidden;
                ImgOldPassShow.Visibility = Visibility.Hidden;

                txtConfirmPass.Visibility = Visibility.Visible;
                ImgConfirmPass.Visibility = Visibility.Visible;

                txtConfirmPassShow.Visibility = Visibility.Hidden;
                ImgConfirmPassShow.Visibility = Visibility.Hidden;

                if (txtNewPassShow.Text.Length > 0) { txtNewPassShow.Select(txtNewPassShow.Text.Length, 0); }
                txtNewPassShow.Dispatcher.BeginInvoke(new Action(delegate { txtNewPassShow.Focus(); }));
            }
            else
            {
                txtNewPass.Visibility = Visibility.Visible;
                ImgNewPass.Visibility = Visibility.Visible;

                txtNewPassShow.Visibility = Visibility.Hidden;
                ImgNewPassShow.Visibility = Visibility.Hidden;

                if (txtNewPass.Password.Length > 0) { SetSelection(txtNewPass, txtNewPass.Password.Length, 0); }
                txtNewPass.Dispatcher.BeginInvoke(new Action(delegate { txtNewPass.Focus(); }));
            }
        }

        /// <summary>
        /// The same mirror for the confirm pair. Button_Click compares this PasswordBox against the
        /// new password.
        /// </summary>
        private void txtConfirmPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtConfirmPass.IsFocused)
            {
                txtConfirmPassShow.Text = txtConfirmPass.Password;
            }
        }

        private void txtConfirmPassShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtConfirmPassShow.IsFocused)
            {
                txtConfirmPass.Password = txtConfirmPassShow.Text;
            }
        }

        /// <summary>
        /// The same toggle for the confirm field. Revealing it masks the old and new fields, so
        /// after any click on these images at most one field is shown in plain text.
        /// </summary>
        private void ImgConfirmPass_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgConfirmPass.Visibility == Visibility.Visible)
            {
                txtConfirmPass.Visibility = Visibility.Hidden;
                ImgConfirmPass.Visibility = Visibility.Hidden;

                txtConfirmPassShow.Visibility = Visibility.Visible;
                ImgConfirmPassShow.Visibility = Visibility.Visible;

                txtNewPass.Visibility = Visibility.Visible;
                ImgNewPass.Visibility = Visibility.Visible;

                txtNewPassShow.Visibility = Visibility.Hidden;
                ImgNewPassShow.Visibility = Visibility.Hidden;

                txtOldPass.Visibility = Visibility.Visible;
                ImgOldPass.Visibility = Visibility.Visible;

                txtOldPassShow.Visibility = Visibility.Hidden;
                ImgOldPassShow.Visibility = Visibility.Hidden;

                if (txtConfirmPassShow.Text.Length > 0) { txtConfirmPassShow.Select(txtConfirmPassShow.Text.Length, 0); }
                txtConfirmPassShow.Dispatcher.BeginInvoke(new Action(delegate { txtConfirmPassShow.Focus(); }));
            }
            else
            {
                txtConfirmPass.Visibility = Visibility.Visible;
                ImgConfirmPass.Visibility = Visibility.Visible;

                txtConfirmPassShow.Visibility = Visibility.Hidden;
                ImgConfirmPassShow.Visibility = Visibility.Hidden;

                if (txtConfirmPass.Password.Length > 0) { SetSelection(txtConfirmPass, txtConfirmPass.Password.Length, 0); }
                txtConfirmPass.Dispatcher.BeginInvoke(new Action(delegate { txtConfirmPass.Focus(); }));
            }
        }
        #endregion
    }
}
