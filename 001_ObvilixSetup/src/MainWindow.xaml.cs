/*
 * Drives the installer window. On load it checks for MMC 3 and for an already installed core
 * product; in either case it shows a modal dialog and tells the bootstrapper engine to quit.
 * Otherwise it starts usage metrics and, on a thread-pool thread, runs a prerequisite phase (only
 * when Windows Installer 4.5 is missing) followed by a product phase. Each phase executes a
 * SearchProductsAction and then RunInstallActions. RunInstallActions starts every DownloadAction
 * the manager hands out, polls every 500 ms until none are running, and then executes the
 * remaining pending actions one at a time. The worker and the UI share Cancelled, CurrentAction
 * and the prerequisite-failure flag, and the worker changes controls only through
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Collections.ObjectModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Obvilix.Setup.Actions;
using System.Reflection;
using Obvilix.Setup.Utilities;
using System.ServiceProcess;
using DeskMetrics;
using ActionState = Obvilix.Setup.Actions.ActionState;


namespace Obvilix.Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region properties

        /// <summary>
        /// The constructor hands this exact collection instance, together with Completed, to
        /// UiActionManager.
        /// </summary>
        public ObservableCollection<InstallerAction> Pending
        {
            get { return (ObservableCollection<InstallerAction>)GetValue(PendingProperty); }
            set { SetValue(PendingProperty, value); }
        }


        public ObservableCollection<InstallerAction> Completed
        {
            get { return (ObservableCollection<InstallerAction>)GetValue(CompletedProperty); }
            set { SetValue(CompletedProperty, value); }
        }

        private ProductInfoManager _ProductInfoManager;

        public ActionManager Manager { get; private set; }
        public OSInformation OSInformation = new OSInformation();
        public DeskMetrics.Watcher watcher = new DeskMetrics.Watcher();
        private Obvilix.Setup.Utilities.AnonymousInstallationDetailsCollector collector = null;
        /// <summary>
        /// Set by the Cancel button on the UI thread or by a failed action on the worker thread.
        /// The worker loops read it to stop early and to skip their 500 ms sleep.
        /// </summary>
        private bool Cancelled { get; set; }
        private InstallerAction CurrentAction { get; set; }
        private IEnumerator<string> MarketingSpiel { get; set; }
        /// <summary>
        /// Holds product-name pairs that are passed to every collector tracking call and to the
        /// additional-products dialog.
        /// </summary>
        public List<KeyValuePair<string, string>> DeskMetricsData { get; set; }
        /// <summary>
        /// Set when a prerequisite download or install fails. The worker started in Window_Loaded
        /// then skips the product phase.
        /// </summary>
        private bool bIsPrerequisitesDownloadFailed = false;

        #endregion

        #region DependencyProperties

        public static DependencyProperty PendingProperty =
            DependencyProperty.Register(
            "Pending",
            typeof(ObservableCollection<InstallerAction>),
            typeof(MainWindow));

        public static DependencyProperty CompletedProperty =
            DependencyProperty.Register(
            "Completed",
            typeof(ObservableCollection<InstallerAction>),
            typeof(MainWindow));

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            // Hack to show icons from within the Obvilix.Setup.Actions assembly.
            ActionStateToIconConverter._LoadResource = FindResource;

            theOneButton.Content = Localize.GetString("button_cancel");


            Pending = new ObservableCollection<InstallerAction>();
            Completed = new ObservableCollection<InstallerAction>();

            // Pending and Completed must exist before this line because the manager receives these
            // instances.
            Manager = new UiActionManager(this, Pending, Completed);
            _ProductInfoManager = new ProductInfoManager();

            Cancelled = false;

            DeskMetricsData = new List<KeyValuePair<string, string>>();
            // GetNextSpiel is an iterator, so none of its code runs (not even setting the title)
            // until the first MoveNext. The TextAnimation_Completed call just below performs that
            // MoveNext and shows the first message.
            MarketingSpiel = GetNextSpiel().GetEnumerator();
            TextAnimation_Completed(null, null);
        }

        #endregion

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string filePath = Path.Combine(assemblyFolder, "Resources/branding.png");

            AddProductslnk.Text = Localize.GetString("install_additional_products_link");
            DeskMatrixTextBlock.Text = Localize.GetString("DeskMatrix_checkbox_text");
            DeskMatrixlnk.Text = Localize.GetString("DeskMatrix_checkbox_link");

            // Decoding from an in-memory copy of the bytes leaves no handle open on the file.
            // Freeze makes the bitmap read-only so it can be shared across threads.
            byte[] bytes = File.ReadAllBytes(filePath);

            var bitmImg = new BitmapImage();

            bitmImg.BeginInit();
            bitmImg.StreamSource = new MemoryStream(bytes);
            bitmImg.EndInit();
            bitmImg.Freeze();

            Branding.Source = bitmImg;
            RepositionWindow();

            // The OS information replaced here feeds the MMC check, the metrics collector, the
            // Vista flag and the prerequisite parser.
            this.OSInformation = OsInfo.GetOSVersion();

            //Check if MMC 3 installed or not
            if (!PrerequisitesHelper.IsMMC3Installed(this.OSInformation))
            {
                // When MMC 3 is missing, the main window never appears: the splash screen closes,
                // a modal manual-download dialog runs, and the engine is asked to quit with 0.
                Hide();
                BootsyApplication.WBA.Engine.CloseSplashScreen();
                var MMC_Download_Dlg = new MMC_manual_download(this.OSInformation);
                MMC_Download_Dlg.ShowDialog();
                BootsyApplication.WBA.Engine.Quit(0);
                return;
            }
            //Check for core upgrade notiication
            ProductInfoManager fccInfoManager = new ProductInfoManager();
            ProductInfo SpecificProductInfo = fccInfoManager.GetFCCData();
            // A default Version is 0.0. Any other value from GetInstalledVersion is treated as an
            // existing install, which leads to the upgrade notification and then to quitting.
            Version check = new Version();
            FindExistingProduct action = new FindExistingProduct(Manager, SpecificProductInfo);
            Version current = action.GetInstalledVersion(SpecificProductInfo.UpgradeCode);

            if (current != check)
            {
                Hide();
                BootsyApplication.WBA.Engine.CloseSplashScreen();
                // The product info is loaded here because the worker that would normally load it
                // never starts on this path.
                _ProductInfoManager.Load();
                CoreUpgradeNotifDlg dlgnotif = new CoreUpgradeNotifDlg(Manager, _ProductInfoManager.AllProductsInfo);
                dlgnotif.ShowDialog();
                BootsyApplication.WBA.Engine.Quit(0);
                return;
            }

            watcher.Start("YOUR_DESKMETRICS_APP_ID", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            collector = new AnonymousInstallationDetailsCollector(watcher, this.OSInformation);
            collector.CollectData();

            // This is an exact string comparison, so only this name sets the Vista flag on the
            // manager.
            if (this.OSInformation.OSName == "Windows_Vista")
            {
                Manager.IsWinVista = true;
            }

            // Do everything in a background thread so the UI isn't blocked and the progress shows.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {

                    if (!PrerequisitesHelper.IsWindowsInstaller45Installed()) //Dot Net 4.0 will be downloaded only if WI45 is not installed
                    {
                        DownloadAndInstallPrerequisites();
                    }

                    if (!bIsPrerequisitesDownloadFailed)
                    {
                        DownloadAndInstallProducts();
                    }
                }
                catch (Exception ex) // Should never happen, but if it does take a site dump of this process.
                {
                    // The exception is logged before rethrowing because an exception escaping a
                    // thread-pool work item ends the process.
                    BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, "Unhandled exception " + ex);
                    throw;
                }
            });
        }

        private void DownloadAndInstallPrerequisites()
        {
            // The flag is reset first so that, when no prerequisites are needed, RunInstallActions
            // is never entered in prerequisite mode.
            Manager.IsPrerequisitesDownload = false;
            List<ProductInfo> requiredPrerequisites = new List<ProductInfo>();

            PrerequisitesParser prerequisitesParser = new PrerequisitesParser();
            requiredPrerequisites = prerequisitesParser.ParsePrerequistesData(this.OSInformation, false);

            if (requiredPrerequisites.Count > 0)
            {
                // This flag routes later failures to bIsPrerequisitesDownloadFailed. It also makes
                // RunInstallActions end with CompletePrerequisitesAction instead of closing the
                // window.
                Manager.IsPrerequisitesDownload = true;
                CurrentAction = new SearchProductsAction(Manager, requiredPrerequisites);
                CurrentAction.State = ActionState.Running;

                InstallerAction result = CurrentAction.Execute();
                // The search action's own result is recorded before the actions it queued are run.
                Manager.CompleteAction(CurrentAction, result);

                RunInstallActions();
            }
        }
        private void DownloadAndInstallProducts()
        {
            _ProductInfoManager.Load();

            // List of all products to be downloaded and installed
            List<ProductInfo> lstProductsToBeInstalled = _ProductInfoManager.GetProductsInfo();

            foreach (ProductInfo product in lstProductsToBeInstalled)
            {
                // Adds one pair per product, so two products give two pairs keyed "Main download".
                DeskMetricsData.Add(new KeyValuePair<string, string>("Main download", product.Name));
            }
            CurrentAction = new SearchProductsAction(Manager, lstProductsToBeInstalled);
            CurrentAction.State = ActionState.Running;

            CurrentAction.Execute();
            RunInstallActions();
        }
        private void RunInstallActions()
        {
            // All downloads are started first. Installs run only if WaitForDownloadsToComplete
            // reports that none failed.
            ExecuteAllDownloadActions();

            if (WaitForDownloadsToComplete())
            {
                InstallerAction result = null;

                // Install each product in a queue until it's done.
                while (!Cancelled && Manager.Pending.Count > 0)
                {
                    // Actions are taken one at a time through the dispatcher-marshalled manager,
                    // and each one is marked Running before it executes.
                    CurrentAction = Manager.GetCurrentAction();
                    CurrentAction.State = ActionState.Running;
                    // The Cancel button is usable only while the current action reports CanCancel.
                    SetButtonEnabled(CurrentAction.CanCancel);

                    if (Cancelled) // User pressed the Cancel button during a download.
                    {
                        string comment = Localize.GetString("user_cancel");
                        // The action is still completed, with an error result, rather than
                        // executed.
                        result = new CompletedWithError(Manager, comment);
                    }
                    else
                    {
                        result = CurrentAction.Execute();
                    }

                    Manager.CompleteAction(CurrentAction, result);

                    if (result is CompletedWithError)
                    {
                        // Any error stops the queue, because Cancelled ends the while loop after
                        // this iteration.
                        Cancelled = true;

                        if (Manager.IsPrerequisitesDownload)
                        {
                            bIsPrerequisitesDownloadFailed = true;
                        }

                        // Make the Pending box go away
                        Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                            {
                                Storyboard fadeOut = (Storyboard)FindResource("FadePendingActions");
                                fadeOut.Begin(PendingActions);
                            }));
                    }
                }
            }

            // Basically, this means we installed the correct version of Obvilix Core.
            bool installingCore = Manager.Data.ContainsKey("InstallingCore") && (bool)Manager.Data["InstallingCore"];

            // installingCore is false when the "InstallingCore" key was never set. On success in
            // prerequisite mode, the button is re-enabled and the worker goes on to the product
            // phase. On success with the core installed, the window closes. Any other outcome
            // turns the button into Close.
            this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                        {
                            if (Manager.IsSuccess && Manager.IsPrerequisitesDownload)
                            {
                                Manager.CompletePrerequisitesAction();
                                Manager.IsPrerequisitesDownload = false;
                                theOneButton.IsEnabled = true;
                            }
                            else if (Manager.IsSuccess && installingCore)
                            {
                                // As in Button_Close_Click, the metrics watcher is stopped only
                                // when the checkbox is ticked, after the window is hidden.
                                if (DMCheckBox.IsChecked.Value)
                                {
                                    Hide();
                                    watcher.Stop();
                                }
                                this.Close();

                            }
                            else
                            {
                                SwitchCancelButton();
                            }
                        }));

        }

        /// <summary>
        /// Polls the manager until it reports no running actions, completing each DownloadAction
        /// whose result is ready. It returns true only if none of them failed. A failure does not
        /// stop polling, so every other running download is still completed first.
        /// </summary>
        private bool WaitForDownloadsToComplete()
        {
            InstallerAction result = null;
            bool downloadSuccessful = false;
            bool downloadFailed = false;

            // The additional-products link stays disabled while prerequisites download.
            if (Manager.IsPrerequisitesDownload)
            {
                DisableAddProductLink();


            }
            else
            {
                EnableAddProductsLink();
            }


            // See if any of the running actions were DownloadActions. If they were, see if any
            // of those downloads are complete. If true, complete the DownloadAction. Repeat.
            List<InstallerAction> runningActions = Manager.GetAllRunningActions();
            while (true)
            {
                bool changed = false;

                // A null or empty running list is the only way out of the loop.
                if (runningActions == null || runningActions.Count == 0)
                {
                    // Prevent the user from switching to additional products after all products are downloaded

                    DisableAddProductLink();

                    if (downloadFailed)
                    {
                        Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                        {
                            Storyboard fadeOut = (Storyboard)FindResource("FadePendingActions");
                            fadeOut.Begin(PendingActions);
                        }));
                        if (Manager.IsPrerequisitesDownload)
                        {
                            bIsPrerequisitesDownloadFailed = true;
                        }
                        break;
                    }
                    else
                    {
                        downloadSuccessful = true;
                        break;
                    }
                }

                foreach (InstallerAction action in runningActions)
                {
                    DownloadAction download = action as DownloadAction;
                    if (download != null)
                    {
                        // A null result means the download has not finished yet, so it is checked
                        // again on the next pass.
                        result = download.DownloadCompletedResult();
                        if (result != null)
                        {
                            if (result is CompletedWithError)
                            {
                                // A failure that happens after the user cancelled is tracked as a
                                // cancelled load.
                                if (Cancelled)
                                {
                                    collector.TrackLoadinCancelledData(download.Product.Name, DeskMetricsData);
                                }
                                Manager.CompleteAction(download, result);
                                downloadFailed = true; //Setting flag to true to break this loop outside foreach loop as we got a failed download.

                            }
                            else
                            {
                                Manager.CompleteAction(download, result);

                                //If this is prerequisites then no need to track DM actions
                                if (!download.Product.IsPrerequisites)
                                {
                                    // ExecuteAllDownloadActions stamped StartTime, so this
                                    // duration covers the whole download, measured to within the
                                    // 500 ms polling interval.
                                    TimeSpan duration = DateTime.Now.Subtract(action.StartTime);
                                    var fileToRun = Manager.Data["FileToRun:" + download.Product.Name];

                                    collector.TrackLoadinsData(download.Product.Name, duration, fileToRun, DeskMetricsData);
                                }

                            }
                            changed = true;
                        }
                    }
                }

                // Account for new DownloadActions
                if (Manager.IsNewActionsInserted)
                {
                    // The flag is reset before the new actions start, so insertions made later are
                    // picked up on a following pass.
                    Manager.IsNewActionsInserted = false;
                    ExecuteAllDownloadActions();
                    runningActions = Manager.GetAllRunningActions();
                }

                if (changed)
                {
                    // The list is refreshed only after a completion, so the next pass works from
                    // the manager's current running set.
                    runningActions = Manager.GetAllRunningActions();
                }

                // Don't eat too much CPU
                if (!Cancelled)
                    Thread.Sleep(500);
            }

            return downloadSuccessful; //Return false if failed else return true

        }

        /// <summary>
        /// Executes actions from GetNextAction for as long as each one is a DownloadAction; the
        /// first other action, or null, ends the loop without being executed.
        /// WaitForDownloadsToComplete later collects the results through DownloadCompletedResult.
        /// </summary>
        private void ExecuteAllDownloadActions()
        {
            // Start downloading all downloaded products
            while (true)
            {
                CurrentAction = Manager.GetNextAction();
                DownloadAction download = CurrentAction as DownloadAction;
                if (download == null)
                    break;

                CurrentAction.StartTime = DateTime.Now;
                CurrentAction.State = ActionState.Running;
                CurrentAction.Execute();
            }
        }

        /// <summary>
        /// Endless iterator: it first sets the window title from the first title element, then
        /// cycles through every text element in order forever, so three texts yield 1, 2, 3, 1, 2
        /// and so on.
        /// </summary>
        private IEnumerable<string> GetNextSpiel()
        {
            XmlDocument spielXml = Localize.GetMarketingSpielXml();

            brandTitle.Text = spielXml.GetElementsByTagName("title").Item(0).FirstChild.Value;


            while (true)
            {
                foreach (XmlNode node in spielXml.GetElementsByTagName("text"))
                {
                    yield return node.FirstChild.Value;
                }
            }
        }

        /// <summary>
        /// Shows the next marketing line and restarts the TextBillboard storyboard on brandText.
        /// The constructor calls it once to show the first line.
        /// </summary>
        private void TextAnimation_Completed(object sender, EventArgs e)
        {
            Storyboard ladida = (Storyboard)FindResource("TextBillboard");

            this.MarketingSpiel.MoveNext();
            this.brandText.Text = this.MarketingSpiel.Current;

            ladida.Begin(this.brandText);
        }

        #endregion

        private void SetButtonEnabled(bool value)
        {
            // Marshalled to the UI thread because RunInstallActions calls it from the worker.
            this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action<bool>)(v => { theOneButton.IsEnabled = v; }), value);
        }

        private void EnableAddProductsLink()
        {
            // Send priority runs ahead of the ApplicationIdle work used elsewhere, so the link
            // state changes before queued idle updates.
            this.Dispatcher.Invoke(DispatcherPriority.Send, (Action<bool>)(d => { lnkAddProducts.IsEnabled = d; }), true);

        }

        private void DisableAddProductLink()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send, (Action<bool>)(d => { lnkAddProducts.IsEnabled = d; }), false);

        }

        /// <summary>
        /// Removing both handlers before adding Close leaves exactly one Close handler however many
        /// times this runs, since removing a handler that is not attached does nothing. It touches
        /// controls directly, so it must run on the UI thread.
        /// </summary>
        private void SwitchCancelButton()
        {
            theOneButton.IsEnabled = true;
            theOneButton.Content = Localize.GetString("button_close");
            theOneButton.Click -= Button_Cancel_Click;
            theOneButton.Click -= Button_Close_Click;
            theOneButton.Click += Button_Close_Click;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            lnkAddProducts.IsEnabled = false;
            // Cancelled is set before the running actions are cancelled, so failures that follow
            // are tracked as cancellations and the install queue stops.
            Cancelled = true;
            CancelAllRunningActions();
            SwitchCancelButton();
        }

        private void CancelAllRunningActions()
        {
            List<InstallerAction> runningActions = Manager.GetAllRunningActions();
            foreach (InstallerAction action in runningActions)
            {
                action.Cancel();
            }
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            if (DMCheckBox.IsChecked.Value)
            {
                Hide();
                watcher.Stop();
            }
            Close();
        }

        /// <summary>
        /// Centres the window on the primary screen: a 1920×1080 screen and a 600×400 window give
        /// Left 660 and Top 340. It uses ActualWidth and ActualHeight, so the window must already
        /// be laid out, as it is in Window_Loaded.
        /// </summary>
        private void RepositionWindow()
        {
            double width = SystemParameters.PrimaryScreenWidth;
            double height = SystemParameters.PrimaryScreenHeight;

            double CurrentWidth = this.ActualWidth;
            double CurrentHeight = this.ActualHeight;

            this.Left = (width / 2) - (CurrentWidth / 2);
            this.Top = (height / 2) - (CurrentHeight / 2);
        }

        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link's NavigateUri with the shell's default handler.
            Process.Start(((Hyperlink)sender).NavigateUri.ToString());
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            // The dialog shares the live manager, the product info and the metrics list with this
            // window.
            InstallAdditionalProd dlg = new InstallAdditionalProd(Manager, _ProductInfoManager, DeskMetricsData);
            dlg.ShowDialog();
        }

        private void Hyperlink_Lern_More_Click(object sender, RoutedEventArgs e)
        {
            Installation_usage_info dlg = new Installation_usage_info();
            dlg.ShowDialog();
        }
    }
}
