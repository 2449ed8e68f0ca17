/*
 * Downloads one product's installer into a temp folder and, when the file is a zip, unpacks it and
 * picks the executable to run. Execute fixes the destination path, stores it in Data under
 * "Download:" plus the product name, and starts an asynchronous transfer. The completion handler
 * later fills Result with a success, error or cancel outcome, and retries failed transfers after a
 * countdown timer. The outcome is read through DownloadCompletedResult, which also extracts zips
 * and records the chosen executable under "FileToRun:" plus the product name, the key the install
 * step looks up first.
 */
using System;
using System.IO;
using Obvilix.Setup.Utilities;
using System.Threading;
using Ionic.Zip;
using Path = System.IO.Path;

namespace Obvilix.Setup.Actions
{
	public class DownloadAction : InstallerAction
	{
		private const int MaxDownloadAttemps = 3;

		/// <summary>
		/// Ends with a separator, so Execute can append a file name directly.
		/// </summary>
		public static string DownloadDirectory
		{
            get
            {
                char ds = Path.DirectorySeparatorChar;
                return Path.GetTempPath() + "ObvilixSetup" + ds;
            } 
		}
		
		/// <summary>
		/// Directory for extracted files.
		/// </summary>
		public static string ExtractedDirectory
		{
			get { return Path.GetTempPath(); }
		}

		/// <summary>
		/// Every completion adds one and every progress report resets it to zero, so it counts
		/// consecutive tries that ended without progress; the retry delay also scales with it.
		/// </summary>
		private int Attempts { get; set; }

		private int _Progress;

		private bool _Paused;

		private DownloadProgressStringGenerator ProgressText { get; set; }

		private InstallerAction Result { get; set; }

		private WebClientEx Client { get; set; }

		private Timer RetryTimer { get; set; }

		public override bool CanCancel
		{
			get { return true; }
		}

		public ProductInfo Product
		{
			get;
			private set;
		}

		public int Progress
		{
			get { return _Progress; }
			set
			{
				_Progress = value;
				OnPropertyChanged ("Progress");
			}
		}

		public bool Paused
		{
			get { return _Paused; }
			set
			{
				_Paused = value;
				OnPropertyChanged ("Paused");
			}
		}

		public DownloadAction(ActionManager manager, ProductInfo product) : base(manager)
		{
			this.Product = product;
			this.Text = Localize.GetString ("download_pending", product.Name, Localize.GetString ("download_waiting"));
			this.Progress = 0;
			this.Attempts = 0;
		}

        
		public override InstallerAction Execute()
		{
			var destDir = DownloadDirectory;

			if (!Directory.Exists(destDir))
				Directory.CreateDirectory(destDir);
            if (File.Exists(destDir))
            {
                File.Delete(destDir);
            }
			// A URL extension that carries a query string, such as setup.exe?v=2 giving .exe?v=2,
			// is treated as .zip; DownloadCompletedResult repeats this rule, so both decide the
			// same way whether to extract.
			var ext = Path.GetExtension(Product.DownloadUrl);

            if (ext.Contains("?"))
            {
                ext = ".zip";
            }
            
			var destFile = destDir + Product.Name + ext;
			// StartFileDownload, every retry and ExtractZipFile read this path back from Data, so
			// it must be stored before the transfer starts.
			Data["Download:" + Product.Name] = destFile;

			StartFileDownload();
			// Because the transfer has only just started, this returns Result as it stands now,
			// not the outcome of this download.
			return this.Result;
		}

		private void RetryDownload ()
		{
			Paused = true;
			Progress = 0;
			// The wait grows with failures: after the first failure Attempts is 1, giving 4
			// one-second ticks, and after the second it is 8.
			int countdown = 4 * Attempts;
			RetryTimer = new Timer (state => {
				--countdown;
				if (IsCancelled)
				{
					((Timer)state).Dispose ();
					this.Result = GetCancelResult ();
					return;
				}
				if (countdown == 0)
				{ 
					((Timer)state).Dispose ();
					Paused = false;
					this.Text = Localize.GetString ("download_starting");
					StartFileDownload ();
				}
				else
				{
					this.Text = Localize.GetString ("download_fail_reattempting", Product.Name, countdown);
				}


			});
			// The first tick comes after one second and later ticks every second; each tick lowers
			// countdown, shows the seconds left, and at zero restarts the download, unless a
			// cancel ends the wait first.
			RetryTimer.Change(1000, 1000);
		}

		private void StartFileDownload()
		{

			Manager.Log("Starting download: {0}", Product.Name);
			this.ProgressText = new DownloadProgressStringGenerator(Product.Name);

            string destFile = (string)Data["Download:" + Product.Name];

            WebClientEx client = new WebClientEx();
            Client = client;
            client.DownloadProgressChanged += DownloadProgressed;
            client.DownloadCompleted += DownloadCompleted;
            client.DownloadFileAsync(Product.DownloadUrl, destFile);

		}

		private void DownloadProgressed(object sender, DownloadProgressChangedEventArgs args)
		{
			// Any progress report resets the failure count, so a later failure starts the retry
			// sequence over.
			Attempts = 0;
			// Integer percentage, for example 512 of 2048 bytes gives 51200 / 2048 = 25.
			Progress = (int) ((args.ReceivedSize * 100) / args.TotalSize);
			Text = this.ProgressText.GenerateNext(args.ReceivedSize, args.TotalSize, args.DownloadSpeed);
			
			// A cancel only reaches the transfer at the next progress report.
			if (IsCancelled)
				Client.CancelAsync(sender);
		}

		private void DownloadCompleted(object sender, DownloadCompletedEventArgs args)
		{
			// Counted before the outcome is examined: the first and second consecutive failures
			// retry, and the third reaches MaxDownloadAttemps and becomes an error.
			Attempts += 1;
			if (args.Cancelled)
			{
				Manager.Log("Download cancelled: {0}", Product.Name);
				Result = GetCancelResult();
				return;
			}

            if (args.Error == null)
            {
                Manager.Log("Download {0} complete", Product.Name);
                var message = Localize.GetString("download_complete_success", Product.Name);
                Result = new CompletedSuccess(Manager, message, Product);
                
            }
            else
            {
                if (Attempts < MaxDownloadAttemps)
                {
                    Manager.Log("Download {0} failed, will retry.  Reason: {1}", Product.Name, args.Error);
                    RetryDownload();
                }
                else
                {
                    Manager.Log("Download {0} failed: {1}", Product.Name, args.Error);
                    var error = Localize.GetString("download_complete_error", Product.Name, args.Error.Message);
                    Result = new CompletedWithError(Manager, error);
                }
            }
		}

		private InstallerAction GetCancelResult()
		{
			var msg = Localize.GetString("download_pending", Product.Name, Localize.GetString("user_cancel"));
			var error = new CompletedWithError(Manager, msg);
			return error;
		}

		private void ExtractZipFile()
		{
            string absoluteFileName = (string)Data["Download:" + Product.Name];
			try
			{
				Manager.Log("Extracting {0}", absoluteFileName);

				using (ZipFile zip = ZipFile.Read(absoluteFileName)) {
					string destDir = ExtractedDirectory + Path.DirectorySeparatorChar + Guid.NewGuid();
					zip.ExtractAll(destDir, ExtractExistingFileAction.OverwriteSilently);
					var executables = Directory.GetFiles(destDir, "*.exe", SearchOption.AllDirectories);
					string fileToRun = string.Empty;
					foreach (var file in executables) {
						
						// Matches on the file name alone with an ordinal, case-sensitive
						// comparison, and the first hit wins; a FileToRun of Setup.exe does not
						// match setup.exe.
						if (Product.FileToRun.Equals(Path.GetFileName(file))) {
							fileToRun = file;
							break;
						}
					}
					if (string.IsNullOrEmpty(fileToRun)) {
						throw new Exception(Localize.GetString ("Install_File_Missing"));
					}
					Data ["FileToRun:" + Product.Name] = fileToRun;
				}
			}
			catch (Exception ex)
			{
				Manager.Log("Extracting {0} failed: {1}", absoluteFileName, ex);
				var error = Localize.GetString("extractfile_complete_error", Product.Name, ex.Message);
				Result = new CompletedWithError(Manager, error);
			}
		}

		public InstallerAction DownloadCompletedResult()
		{
			if (Result != null)
			{
				var ext = Path.GetExtension(Product.DownloadUrl);

                if (ext.Contains("?"))
                {
                    ext = ".zip";
                }

				// Extraction runs only for a successful result whose extension, after the
				// query-string rule, is .zip in any letter case; a failed extraction replaces
				// Result with an error before it is returned.
				if (Result is CompletedSuccess && ext.ToLowerInvariant () == ".zip") {
					ExtractZipFile ();
				}
			}
			return Result;
		}
	}
}
