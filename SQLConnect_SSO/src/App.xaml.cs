using System;
using System.Linq;
using System.Windows;

namespace SQLConnect_SSO
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
         
            string url = "https://www.google.co.in/";

            try
            {
                string[] args = e.Args;
                if (args != null && args.Count() > 0)
                {
                    // Only the text before the first "#@#" in the first argument is used as the
                    // login URL; an empty first argument gives an empty URL.
                    url = args[0].Split(new string[] { "#@#" }, StringSplitOptions.None)[0];

                }
                // ShowDialog blocks until the window closes, so startup ends only after the token
                // is written or the user closes the window.
                MainWindow win = new MainWindow();
                win.url = url;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
