using System.Windows;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// A message with an OK button; a warning shows in the Sell colour.
    /// </summary>
    public partial class Notifikasi : Window
    {
        public Notifikasi()
        {
            InitializeComponent();
        }

        public void SetMessage(string title, string message, bool isWarning)
        {
            Title = title;
            tbMessage.Text = message;
            if (isWarning)
                tbMessage.Foreground = ThemeManager.SellColor;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
