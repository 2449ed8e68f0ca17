using System;
using Obvilix.Setup.Utilities;

namespace Obvilix.Setup.Actions
{
	/// <summary>
	/// Decides whether a product must be downloaded. Execute always returns CompletedSuccess, and
	/// the decision is exposed through NeedDownload.
	/// </summary>
	public class FindExistingProduct : InstallerAction
	{
		private IMSIInterop MsiInterop { get; set; }
		private IObvilixLabsInterop Flabs { get; set; }

		public ProductInfo Product
		{
			get;
			private set;
		}

		public bool IsRunning
		{
			get;
			private set;
		}

		public bool NeedDownload
		{
			get;
			private set;
		}

		public FindExistingProduct(ActionManager manager, ProductInfo product) 
			: this(manager, product, new MsiInterop(), new ObvilixLabsInterop())
		{ }

		public FindExistingProduct(ActionManager manager, ProductInfo product, IMSIInterop msiInterop, IObvilixLabsInterop flabs) : base(manager)
		{
			// Core products start with CoreInstalled false, so the key exists even before Execute
			// runs.
			if (!product.IsPrerequisites)
			{
				if (product.IsCore)
					Data["CoreInstalled"] =  false;
			}

			NeedDownload = false;

			this.Flabs = flabs;
			this.MsiInterop = msiInterop;
			this.Product = product;

			IsRunning = false;
			this.Text = Localize.GetString("findexisting_search_waiting", this.Product.Name);
		}

		public override InstallerAction Execute()
		{
			IsRunning = true;
			OnPropertyChanged("IsRunning");
			this.Text = Localize.GetString("findexisting_searching", this.Product.Name);
			OnPropertyChanged("Text");

		    // Prerequisites are never probed and are always marked for download.
		    if (Product.IsPrerequisites)
            {
                NeedDownload = true;
				string notInstalled = Localize.GetString("findexisting_not_installed", Product.Name);
                return new CompletedSuccess(Manager, notInstalled);
			}
            // An empty Version is 0.0. GetInstalledVersion returns it when no related product
            // reports a version.
            var noVersion = new Version();
            // check if already installed
            var installed = GetInstalledVersion(Product.UpgradeCode);
            if (installed == noVersion)
            {
                NeedDownload = true;
				string notInstalled = Localize.GetString("findexisting_not_installed", Product.Name);
				return new CompletedSuccess(Manager, notInstalled);
            }

            if(Product.IsCore)
                Data["CoreInstalled"] = true;
            
        	
			string alreadyInstalled = Localize.GetString("findexisting_already_installed", Product.Name, installed);
			return new CompletedSuccess(Manager, alreadyInstalled);
		}

        /// <summary>
        /// determines if the latest version resides on the update server
        /// </summary>
        /// <param name="product"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        private bool HasNewerVersion(ProductInfo product, Version current)
        {
            var newerVersion = Flabs.NeedsUpdate(product.LabsId, current);
            return newerVersion;
        }

        /// <summary>
        /// Uses the UpgradeCode to determine if a product is already installed on the system.
        ///
        /// If it is installed, the version will return as non-zero value.
        /// 
        /// </summary>
        /// <param name="upgradeCode">The GUID associated with a product in the form of: {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}</param>
        /// <returns></returns>
        public Version GetInstalledVersion(string upgradeCode)
        {
            Version result = new Version();

            string productCode, version;
            uint dwResult;
            int index = 0;

            // first check if installed
            while (true)
            {
                // A non-zero return, such as no more items, ends the scan. Otherwise the first
                // related product whose VersionString can be read decides the result.
                dwResult = MsiInterop.MsiEnumRelatedProducts(upgradeCode, index, out productCode);
                if (dwResult != 0)
                    break;

                if (MsiInterop.MsiGetProductInfo(productCode, "VersionString", out version) == 0)
                {
                    // Version's constructor throws if the registered string is not a valid
                    // version.
                    result = new Version(version);
                    break;
                }

                ++index;         // Next product to be retrieved.
            }

            return result;
        }
	}
}
