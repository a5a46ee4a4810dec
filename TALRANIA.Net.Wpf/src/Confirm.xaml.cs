using System.Windows;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// A question with OK and Cancel: ShowDialog gives true on OK.
    /// </summary>
    public partial class Confirm : Window
    {
        public Confirm()
        {
            InitializeComponent();
        }

        public void SetMessage(string title, string message)
        {
            Title = title;
            tbMessage.Text = message;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
