/*
 * Shows the application's stored preferences in radio buttons, check boxes and font combo boxes,
 * and writes them back. Loaded copies App's static values into the controls. Save asks for
 * confirmation first, then reads the controls back into App, pushes menu type, theme and font to
 * the main window and persists with App.SaveSetting. Reset writes fixed defaults into App and
 * mirrors them into the controls. It then deletes the *.Json files under App.DynamicFolder and
 * saves, with no confirmation and without the apply calls Save makes.
 */
namespace TALRANIA.Net.Wpf
{
    using Newtonsoft.Json.Linq;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public partial class SettingLayout : UserControl
    {
        public SettingLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Only 5, 15, 30 and 0 (no idle) have a button. Any other stored idle time shows as 5
            // minutes, so saving without touching the group stores 5.
            switch (App.IdleTime)
            {
                case 5:
                    this.rb05Mnutes.IsChecked = true;
                    break;
                case 15:
                    this.rb15Mnutes.IsChecked = true;
                    break;
                case 30:
                    this.rb30Mnutes.IsChecked = true;
                    break;
                case 0:
                    this.rbNoIdle.IsChecked = true;
                    break;
                default:
                    this.rb05Mnutes.IsChecked = true;
                    break;
            }

            // Theme 2 is light; every other value, including 1, shows as dark.
            if (App.DefaultThemes == 2)
            {
                this.rbLight.IsChecked = true;
            }
            else
            {
                this.rbDark.IsChecked = true;
            }

            chkMatch.IsChecked = App.IsMessageOrder;
            chkSoundMatch.IsChecked = App.IsSoundOrder;
            chkConfirm.IsChecked = App.IsConfirmOrder;

            cboFontName.Text = App.DefaultFont;

            // Fills 50 sizes starting at 7 in steps of 0.25, so the list runs 7, 7.25 … 19.25. The
            // stored size is then selected by its string form, e.g. 12 becomes "12", matching the
            // item added for 12.
            double isize = 7;
            cboFontSize.Items.Clear();

            for (int i = 0; i < 50; i++)
            {
                cboFontSize.Items.Add(isize.ToString());
                isize += 0.25;
            }

            cboFontSize.SelectedValue = App.DefaultFontSize.ToString();
            if (App.IsMenuType)
            {
                rbTop.IsChecked = true;
            }
            else
            {
                rbSlide.IsChecked = true;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Confirm cf = new Confirm();
            cf.SetMessage("Settings", "Are you sure?");
            // ShowDialog returns a nullable bool; settings change only when it is true.
            if (cf.ShowDialog().Value)
            {
                // Each default here is kept when no button in its group is checked: idle 5
                // minutes, top menu, dark theme.
                int istop = 5;
                if (rb05Mnutes.IsChecked.Value)
                {
                    istop = 5;
                }
                else if (rb15Mnutes.IsChecked.Value)
                {
                    istop = 15;
                }
                else if (rb30Mnutes.IsChecked.Value)
                {
                    istop = 30;
                }
                else if (rbNoIdle.IsChecked.Value)
                {
                    istop = 0;
                }

                App.IdleTime = istop;
                App.IsMessageOrder = chkMatch.IsChecked.Value;
                App.IsSoundOrder = chkSoundMatch.IsChecked.Value;
                App.IsConfirmOrder = chkConfirm.IsChecked.Value;

                bool istype = true;
                if (rbTop.IsChecked.Value)
                {
                    istype = true;
                }
                else if (rbSlide.IsChecked.Value)
                {
                    istype = false;
                }

                App.IsMenuType = istype;
                App.AppFrmMain.ApplyMenuType();

                int istheme = 1;
                if (rbDark.IsChecked.Value)
                {
                    istheme = 1;
                }
                else if (rbLight.IsChecked.Value)
                {
                    istheme = 2;
                }


                App.DefaultThemes = istheme;
                // ChangeTheme gets the same number just stored: 1 for dark, 2 for light.
                App.ChangeTheme(istheme);

                // Font settings change only when the font combo's selection index is above 0, so
                // index 0 or no selection leaves the stored font and size as they were. A parsed
                // size of zero or less falls back to 12.
                if (cboFontName.SelectedIndex > 0)
                {
                    string font = cboFontName.SelectedValue.ToString();
                    double size = App.doubletryparse(cboFontSize.Text);
                    if (size <= 0)
                    {
                        size = 12;
                    }
                    App.DefaultFont = font;
                    App.DefaultFontSize = size;
                    App.AppFrmMain.ApplyFont(font, size);
                }

                // SaveSetting runs last so every App value assigned above is included.
                App.SaveSetting();
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // No confirmation is asked; the defaults overwrite App at once: all three order flags
            // on, idle 5 minutes, slide menu, dark theme, Microsoft Sans Serif at 12.
            App.IsMessageOrder = true;
            App.IsSoundOrder = true;
            App.IsConfirmOrder = true;

            App.IdleTime = 5;

            App.IsMenuType = false;

            App.DefaultThemes = 1;
            App.DefaultFont = "Microsoft Sans Serif";
            App.DefaultFontSize = 12;

            // The switch and the checks below mirror UserControl_Loaded so the controls show the
            // defaults just assigned; with IdleTime fixed at 5 only that branch runs.
            switch (App.IdleTime)
            {
                case 5:
                    this.rb05Mnutes.IsChecked = true;
                    break;
                case 15:
                    this.rb15Mnutes.IsChecked = true;
                    break;
                case 30:
                    this.rb30Mnutes.IsChecked = true;
                    break;
                case 0:
                    this.rbNoIdle.IsChecked = true;
                    break;
                default:
                    this.rb05Mnutes.IsChecked = true;
                    break;
            }

            if (App.IsMenuType)
            {
                rbTop.IsChecked = true;
            }
            else
            {
                rbSlide.IsChecked = true;
            }

            if (App.DefaultThemes == 2)
            {
                this.rbLight.IsChecked = true;
            }
            else
            {
                this.rbDark.IsChecked = true;
            }

            chkMatch.IsChecked = App.IsMessageOrder;
            chkSoundMatch.IsChecked = App.IsSoundOrder;
            chkConfirm.IsChecked = App.IsConfirmOrder;

            cboFontName.Text = App.DefaultFont;
            cboFontSize.SelectedValue = App.DefaultFontSize.ToString();

            // Any error while listing or deleting the *.Json files is swallowed, so SaveSetting
            // still runs.
            try
            {
                DirectoryInfo Dir = new DirectoryInfo(App.DynamicFolder);
                foreach (FileInfo fi in Dir.GetFiles("*.Json"))
                {
                    fi.Delete();
                }
            }
            catch { }

            App.SaveSetting();
        }
    }
}
