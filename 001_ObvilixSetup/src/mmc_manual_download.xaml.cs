/*
 * A window that tells the user to install MMC by hand and shows its download link. On load it
 * fills its labels through Localize and builds the link from the MMC entry in the prerequisites
 * data, adjusted for the thread culture. Clicking the link opens it, and the close button shuts
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using System.Globalization;

namespace Obvilix.Setup
{
    public partial class MMC_manual_download : System.Windows.Window
    {

        OSInformation _OsInfo = null;
        private static CultureInfo Culture { get; set; }
        private String MMCUri;

        public MMC_manual_download(OSInformation OsInfo)
        {
            InitializeComponent();                        
            _OsInfo = OsInfo;            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mmc_title.Text = Localize.GetString("upgrade_notify_Title");
            tb_install_manually.Text = Localize.GetString("prerequisites_need_to_install");
            tb_open_browser.Text = Localize.GetString("prerequisites_open_download_page");
            btnClose.Content = Localize.GetString("button_close");

            MMCUri = GetMMCUrl();
            tb_link.Text = MMCUri;
        }

        private String GetMMCUrl()
        {
            String uri = String.Empty;
            try
            {
                List<ProductInfo> mmcPrerequisiteData = new List<ProductInfo>();
                PrerequisitesParser prerequisitesHelper = new PrerequisitesParser();
                // With the flag set, only MMC entries come back. If there are several, the last
                // one's URL wins, and if there are none the result stays the empty string.
                mmcPrerequisiteData = prerequisitesHelper.ParsePrerequistesData(_OsInfo,true);

                foreach (ProductInfo product in mmcPrerequisiteData)
                {
                    uri = product.DownloadUrl.ToString();
                }
                // This is a static property, so every instance of the window shares the culture
                // read last.
                Culture = Thread.CurrentThread.CurrentCulture;
                if (Culture.Name != null)
                {
                    // On "64Bit" systems, only a Japanese culture rewrites the link, using
                    // "ja-jp". Any other OS type swaps "en-us" for the culture name as written,
                    // e.g. "de-DE". The match is case-sensitive.
                    if(_OsInfo.OSType=="64Bit")
                    {
                        String culturename = Culture.Name.ToString().ToLower();

                        //Fix for GCM-8561 - MMC download link does not work in Japanese setup
                        if (culturename.Equals("ja-jp"))
                        {
                            uri = uri.Replace("en-us", culturename);
                        }
                    }
                    else
                    {
                        uri = uri.Replace("en-us", Culture.Name.ToString());
                    }
                }
            }
            catch (Exception)
            {                
            }
            // If an exception occurs, such as a null DownloadUrl, the method returns whatever uri
            // held at that point, possibly empty.
            return uri;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or malformed link throws here, and the click then does nothing.
                Hyperlink navigation = new Hyperlink() { NavigateUri = new Uri(MMCUri) };
                // The URL is handed to Process.Start, which opens it with the system's handler for
                // that address.
                System.Diagnostics.Process.Start(navigation.NavigateUri.ToString());
            }
            catch (Exception)
            {                
            }           
        }
        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left mouse button held down, which this handler's event ensures.
            this.DragMove();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
