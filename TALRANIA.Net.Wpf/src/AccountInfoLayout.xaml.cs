/*
 * A WPF user control that shows one trading client's account details, picked from a combo box
 * filled from App.DSetTALRANIA.Client. Loading binds the combo, selects the first client and
 * subscribes to the login-state, all-client and portfolio-header events; unloading removes those
 * same three handlers. Choosing a client shows its suspend flags from the local data set and sends
 * a portfolio header request over the remote trading socket. The portfolio-header handler fills
 * the remaining text boxes only for the client shown in the combo, and ValidatePIN hides the
 * detail fields and disables the combo whenever the app is not logged in.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using TALRANIA.Net.Wpf;
using TALRANIA.Net.Communication;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for AccountInfoLayout.xaml
    /// </summary>
    public partial class AccountInfoLayout : UserControl
    {
        public Object DSetTALRANIA
        {
            get;
            private set;
        }

        public AccountInfoLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With an empty client table the combo is left unbound and nothing is selected.
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                // Kondisi awal menampilkan data akun yang pertama
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
                
            }
            // Each login-state change re-runs ValidatePIN, so the fields appear or hide as the
            // user logs in or out.
            App.OnLoginState += App_OnExitLoginState;
            // Agar bisa update pada Change User
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            // Agar bisa update data akun dari portfolio header
            App.DSetTALRANIA.OnClientPortfolioHeaderData += DSetTALRANIA_OnClientPortfolioHeaderData;
            // Harus di Call karena form akan selalu berubah property 
            ValidatePIN();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Handlers added in Loaded are removed here, so each load adds one subscription per
            // event; a control that is loaded again does not receive each event twice.
            App.OnLoginState -= App_OnExitLoginState;
            // Kebalikan dari DSetTALRANIA_OnAllClientLastData
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            // Kebalikan dari DSetTALRANIA_OnClientPortfolioHeaderData
            App.DSetTALRANIA.OnClientPortfolioHeaderData -= DSetTALRANIA_OnClientPortfolioHeaderData;
        }

        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            // Show / Hide data SID
            ValidatePIN();

        }

        /// <summary>
        /// Any logon state other than eStLogin hides the fields and disables the combo. Hidden
        /// keeps each field's layout space, unlike Collapsed, so the form does not reflow.
        /// </summary>
        private void ValidatePIN()
        {
            Visibility uiVisible = Visibility.Visible;
            bool uiEnable = true;
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                uiEnable = false;
                uiVisible = Visibility.Hidden;
            }
            // Apply UI
            tbSID.Visibility = uiVisible;
            tbUserID.Visibility = uiVisible;
            tbRDNAccNO.Visibility = uiVisible;
            tbRDNBankName.Visibility = uiVisible;
            tbSRE.Visibility = uiVisible;
            tbSalesID.Visibility = uiVisible;
            tbBankAccNo.Visibility = uiVisible;
            tbBankName.Visibility = uiVisible;
            tbEmail.Visibility = uiVisible;
            tbPhone.Visibility = uiVisible;
            tbMobile.Visibility = uiVisible;
            tbAddress.Visibility = uiVisible;
            tbSuspendBuy.Visibility = uiVisible;
            tbSuspendSell.Visibility = uiVisible;
            tbNoteSuspend.Visibility = uiVisible;
            cboClient.IsEnabled = uiEnable;
        }

       

        // Update untuk change user data
        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            // When the client list is reloaded, the selection goes back to the first client, as it
            // does on load.
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                // Kondisi awal menampilkan data akun yang pertama
                cboClient.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;

            }
        }


        // Update tampilan data akun dari portfolio header
        private void DSetTALRANIA_OnClientPortfolioHeaderData(object sender, RTClientPortfolioHeaderEventArgs e)
        {
            // Cek yang ditampilkan pada Protfolio hanya yang ada pada Cbo Client
            if (cboClient.Text != e.Data.ClientId)
                return;
           
            // The two RDN fields take the first bank pair (BankAccountNo1, BankID1), and the plain
            // bank fields take the third pair. Every value is trimmed of surrounding whitespace
            // before display.
            tbRDNAccNO.Text = e.Data.BankAccountNo1.Trim();
            tbRDNBankName.Text = e.Data.BankID1.Trim();
            tbBankAccNo.Text = e.Data.BankAccountNo3.Trim();
            tbBankName.Text = e.Data.BankID3.Trim();
            tbPhone.Text = e.Data.Phone.Trim();
            tbMobile.Text = e.Data.Cellular.Trim();
            tbSID.Text = e.Data.ComplianceID.Trim();
            tbEmail.Text = e.Data.Email.Trim();
            tbAddress.Text = e.Data.Address.Trim();
            tbSRE.Text = e.Data.KSEISubAccountNo.Trim();
            tbSalesID.Text = e.Data.SalesId.Trim();
            tbNoteSuspend.Text = e.Data.NoteSuspend.Trim();


        }

        /// <summary>
        /// Runs when the combo selection changes and drives both the local suspend display and the
        /// server request for that client.
        /// </summary>
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            // Pastikan mempunyai nilai
            if (cboClient.SelectedIndex < 0)
                return;
            // Jangan mengikuti index combobox, Tarik dari property e
            string ClientIDInfo = e.Code;
            // The ID comes from the event's Code rather than the index, so the lookup follows the
            // chosen item and not its position in the list.
            Net.Data.S21DSet.ClientRow ClientInfo = App.DSetTALRANIA.Client.FindByClientID(ClientIDInfo);
            // Kalau ini valid tulis suspend buy,sell info
            if (ClientInfo != null)
            {
                // Only the exact string "0" reads as Non Suspend; any other value, such as "1" or
                // an empty string, shows Suspend.
                tbSuspendBuy.Text = ClientInfo.SuspendBuy == "0" ? "Non Suspend": "Suspend";
                tbSuspendSell.Text = ClientInfo.SuspendSell == "0" ? "Non Suspend" : "Suspend";
            }
            // The request is sent even when the client ID is not found locally, so the header
            // fields can still be filled by the reply handler.
            RemoteTradingFraming FramingRT = new RemoteTradingFraming();
            RTClientPortfolioHeaderDataRequest RTClientPortfolioHeaderDataRequest = new RTClientPortfolioHeaderDataRequest();

            RTClientPortfolioHeaderDataRequest.ClientId = ClientIDInfo;
            App.RTradeComm.ClientSocket.SendDataRT(FramingRT.CreateFrame(RTClientPortfolioHeaderDataRequest, 0));
            // The user ID is taken from the login data, so it is the same whichever client is
            // selected.
            tbUserID.Text = App.DSetTALRANIA.LoginData.UserId;

        }
    }
}
