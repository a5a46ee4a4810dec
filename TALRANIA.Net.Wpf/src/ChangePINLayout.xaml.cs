/*
 * Lets the user change a PIN through three masked fields (old, new and confirm), each paired with
 * a plain-text TextBox and two images that switch the field between masked and plain text.
 * Revealing one field forces the other two back to masked. Focus-guarded change handlers keep each
 * PasswordBox and its TextBox holding the same value, so Button_Click can read only the
 * PasswordBoxes and still see text typed in either box. After two checks and a confirmation
 * dialog, Button_Click frames and sends a change request and sets App.isChangePIN.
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
    /// Interaction logic for ChangePINLayout.xaml
    /// </summary>
    public partial class ChangePINLayout : System.Windows.Controls.UserControl
    {
        public ChangePINLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the old PIN field when the control loads, so the user can start
            // typing without clicking first.
            txtOldPIN.Focus();
        }

        /// <summary>
        /// The checks run in this order, and each failure shows a notice and returns without
        /// sending: old equal to new is rejected first, then new differing from confirm. For
        /// example, old 1234 and new 1234 stop at the first check whatever confirm holds, while old
        /// 1111, new 2222 and confirm 2223 stop at the second. Three empty fields are all equal, so
        /// the first check rejects them. No length or character checks are made here.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (txtOldPIN.Password == txtNewPIN.Password)
            {
                App.Notif("Change PIN", "New PIN cannot same with current PIN", false);
                return;
            }
            else
            {
                if (txtNewPIN.Password != txtConfirmPIN.Password)
                {
                    App.Notif("Change PIN", "New PIN must same with Confirm PIN", false);
                    return;
                }
            }
            // Nothing is sent unless ShowDialog returns true. Declining or closing the dialog
            // leaves the fields as they are.
            Confirm frm = new Confirm();
            frm.SetMessage("Change PIN", "Are you sure?");
            if (frm.ShowDialog() == true)
            {
                // The request carries the logged-in user's id and the old and new PIN taken from
                // the PasswordBoxes, which the mirror handlers keep equal to the plain-text boxes.
                RTChangePINDataRequest _message = new RTChangePINDataRequest(new RTData());
                _message.UserId = App.DSetTALRANIA.LoginData.UserId;
                _message.OldPIN = txtOldPIN.Password;
                _message.NewPIN = txtNewPIN.Password;
                // RemoteTradingFraming turns the message into a byte frame, which is handed to
                // App.AllComm for sending.
                byte[] data = new RemoteTradingFraming().CreateFrame(_message);
                App.AllComm.SendDataRT(data);

                // The flag is set only on the confirmed path, right after SendDataRT. This method
                // does not wait for or read any reply.
                App.isChangePIN = true;
            }
        }

        #region CHANGE PIN

        /// <summary>
        /// Copies the masked value into the plain-text box only while this PasswordBox has focus,
        /// meaning the user is typing in it. When the TextBox handler writes Password, this event
        /// fires again, but this box is not focused then, so nothing is written back and the box
        /// being edited is left alone.
        /// </summary>
        private void txtOldPIN_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtOldPIN.IsFocused)
            {
                txtOldPINShow.Text = txtOldPIN.Password;
            }
        }

        /// <summary>
        /// The reverse direction of the mirror: typing in the visible TextBox updates the
        /// PasswordBox, and that is the value Button_Click validates and sends.
        /// </summary>
        private void txtOldPINShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtOldPINShow.IsFocused)
            {
                txtOldPIN.Password = txtOldPINShow.Text;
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
        /// When ImgOldPIN is visible, the old PIN switches to plain text and the new and confirm
        /// fields are forced back to masked. Otherwise, only the old PIN returns to masked. Either
        /// way, the caret moves to the end of the text (for 1234, to position 4) before focus goes
        /// to the box now shown.
        /// </summary>
        private void ImgOldPIN_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgOldPIN.Visibility == Visibility.Visible)
            {
                txtOldPIN.Visibility = Visibility.Hidden;
                ImgOldPIN.Visibility = Visibility.Hidden;

                txtOldPINShow.Visibility = Visibility.Visible;
                ImgOldPINShow.Visibility = Visibility.Visible;

                txtNewPIN.Visibility = Visibility.Visible;
                ImgNewPIN.Visibility = Visibility.Visible;

                txtNewPINShow.Visibility = Visibility.Hidden;
                ImgNewPINShow.Visibility = Visibility.Hidden;

                txtConfirmPIN.Visibility = Visibility.Visible;
                ImgConfirmPIN.Visibility = Visibility.Visible;

                txtConfirmPINShow.Visibility = Visibility.Hidden;
                ImgConfirmPINShow.Visibility = Visibility.Hidden;

                if (txtOldPINShow.Text.Length > 0) { txtOldPINShow.Select(txtOldPINShow.Text.Length, 0); }
                // Focus is queued on the dispatcher, so it runs after this mouse handler and the
                // visibility changes finish rather than inside them.
                txtOldPINShow.Dispatcher.BeginInvoke(new Action(delegate { txtOldPINShow.Focus(); }));
            }
            else
            {
                txtOldPIN.Visibility = Visibility.Visible;
                ImgOldPIN.Visibility = Visibility.Visible;

                txtOldPINShow.Visibility = Visibility.Hidden;
                ImgOldPINShow.Visibility = Visibility.Hidden;

                // The caret in a PasswordBox can only be moved through the reflection helper. The
                // move is skipped when the box is empty.
                if (txtOldPIN.Password.Length > 0) { SetSelection(txtOldPIN, txtOldPIN.Password.Length, 0); }
                txtOldPIN.Dispatcher.BeginInvoke(new Action(delegate { txtOldPIN.Focus(); }));
            }
        }

        /// <summary>
        /// The same focus-guarded mirror as the old PIN pair, applied to the new PIN.
        /// </summary>
        private void txtNewPIN_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtNewPIN.IsFocused)
            {
                txtNewPINShow.Text = txtNewPIN.Password;
            }
        }

        private void txtNewPINShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtNewPINShow.IsFocused)
            {
                txtNewPIN.Password = txtNewPINShow.Text;
            }
        }

        /// <summary>
        /// The same toggle as the old PIN image, applied to the new PIN: revealing it masks the old
        /// and confirm fields.
        /// </summary>
        private void ImgNewPIN_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgNewPIN.Visibility == Visibility.Visible)
            {
                txtNewPIN.Visibility = Visibility.Hidden;
                ImgNewPIN.Visibility = Visibility.Hidden;

                txtNewPINShow.Visibility = Visibility.Visible;
                ImgNewPINShow.Visibility = Visibility.Visible;

                txtOldPIN.Visibility = Visibility.Visible;
                ImgOldPIN.Visibility = Visibility.Visible;

                txtOldPINShow.Visibility = Visibility.Hidden;
                ImgOldPINShow.Visibility = Visibility.Hidden;

                txtConfirmPIN.Visibility = Visibility.Visible;
                ImgConfirmPIN.Visibility = Visibility.Visible;

                txtConfirmPINShow.Visibility = Visibility.Hidden;
                ImgConfirmPINShow.Visibility = Visibility.Hidden;

                if (txtNewPINShow.Text.Length > 0) { txtNewPINShow.Select(txtNewPINShow.Text.Length, 0); }
                txtNewPINShow.Dispatcher.BeginInvoke(new Action(delegate { txtNewPINShow.Focus(); }));
            }
            else
            {
                txtNewPIN.Visibility = Visibility.Visible;
                ImgNewPIN.Visibility = Visibility.Visible;

                txtNewPINShow.Visibility = Visibility.Hidden;
                ImgNewPINShow.Visibility = Visibility.Hidden;

                if (txtNewPIN.Password.Length > 0) { SetSelection(txtNewPIN, txtNewPIN.Password.Length, 0); }
                txtNewPIN.Dispatcher.BeginInvoke(new Action(delegate { txtNewPIN.Focus(); }));
            }
        }

        /// <summary>
        /// The same mirror for the confirm pair. Button_Click compares this PasswordBox against the
        /// new PIN.
        /// </summary>
        private void txtConfirmPIN_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtConfirmPIN.IsFocused)
            {
                txtConfirmPINShow.Text = txtConfirmPIN.Password;
            }
        }

        private void txtConfirmPINShow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtConfirmPINShow.IsFocused)
            {
                txtConfirmPIN.Password = txtConfirmPINShow.Text;
            }
        }

        /// <summary>
        /// The same toggle for the confirm field. Revealing it masks the old and new fields, so
        /// after any click on these images at most one field is shown in plain text.
        /// </summary>
        private void ImgConfirmPIN_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImgConfirmPIN.Visibility == Visibility.Visible)
            {
                txtConfirmPIN.Visibility = Visibility.Hidden;
                ImgConfirmPIN.Visibility = Visibility.Hidden;

                txtConfirmPINShow.Visibility = Visibility.Visible;
                ImgConfirmPINShow.Visibility = Visibility.Visible;

                txtNewPIN.Visibility = Visibility.Visible;
                ImgNewPIN.Visibility = Visibility.Visible;

                txtNewPINShow.Visibility = Visibility.Hidden;
                ImgNewPINShow.Visibility = Visibility.Hidden;

                txtOldPIN.Visibility = Visibility.Visible;
                ImgOldPIN.Visibility = Visibility.Visible;

                txtOldPINShow.Visibility = Visibility.Hidden;
                ImgOldPINShow.Visibility = Visibility.Hidden;

                if (txtConfirmPINShow.Text.Length > 0) { txtConfirmPINShow.Select(txtConfirmPINShow.Text.Length, 0); }
                txtConfirmPINShow.Dispatcher.BeginInvoke(new Action(delegate { txtConfirmPINShow.Focus(); }));
            }
            else
            {
                txtConfirmPIN.Visibility = Visibility.Visible;
                ImgConfirmPIN.Visibility = Visibility.Visible;

                txtConfirmPINShow.Visibility = Visibility.Hidden;
                ImgConfirmPINShow.Visibility = Visibility.Hidden;

                if (txtConfirmPIN.Password.Length > 0) { SetSelection(txtConfirmPIN, txtConfirmPIN.Password.Length, 0); }
                txtConfirmPIN.Dispatcher.BeginInvoke(new Action(delegate { txtConfirmPIN.Focus(); }));
            }
        }
        #endregion
    }
}
