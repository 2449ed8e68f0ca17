using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Controls;
using DeskMetrics;

namespace Obvilix.Setup.Actions
{
    /// <summary>
    /// This action creates a combined List of FindExistingProduct and DownloadAction (Just easier to program this way),
    /// then based on what is to be downloaded, appends DownloadActions and InstallActions in the order they were to installed at the "time of appending".
    /// This is done so that 
    /// A. We do not inconvinience the user if he cancels an install by making him wait for a download to complete
    /// B. We do not want a product that is fully cached to wait until a producti that is still downloading is finnished before it installs.
    /// </summary>
    public class SearchProductsAction : InstallerAction
    {
        /// <summary>
        /// One search per product, kept in the order the products were given; every later pass
        /// walks this same order.
        /// </summary>
        private List<FindExistingProduct> Searches {
            get;
            set;

        }
        private MoveFileAction mMover;

        public SearchProductsAction( ActionManager manager, IEnumerable<ProductInfo> products )
            : base(manager)
        {
            Searches = new List<FindExistingProduct>();
            
            foreach (ProductInfo product in products)
            {
                FindExistingProduct search = new FindExistingProduct(manager, product);
                Searches.Add(search);
            }
            
            
            Text = Localize.GetString("search_searching_for_products");
        }

        /// <summary>
        /// Works in three passes over the searches so that all downloads are queued before any
        /// install, and products that need nothing are completed first.
        /// </summary>
        public override InstallerAction Execute()
        {
            bool installsRequired = false;

            foreach( FindExistingProduct search in Searches )
            {
                var a = search.Execute();
                if (search.NeedDownload == false)
                {
                    // During a prerequisites download the found result is queued behind other
                    // actions instead of being completed on the spot.
                    if (Manager.IsPrerequisitesDownload)
                        Manager.Append(a);
                    else
                        Manager.CompleteAction(search, a);
                }
            }

            // Downloads are queued as a block ahead of the installs, so a cached product does not
            // wait behind one still downloading.
            foreach (FindExistingProduct search in Searches)
            {
                if (search.NeedDownload == true)
                {
                    DownloadAction a = new DownloadAction(Manager, search.Product);
                    Manager.Append(a);
                }
            }

            foreach( FindExistingProduct search in Searches )
            {
                if (search.NeedDownload == true)
                {
                    installsRequired = true;

                    var a = CreateInstallAction(search.Product);
                    if( a != null )
                        Manager.Append(a);
                }
            }

            if (!Manager.IsPrerequisitesDownload)
            {
                // Data["CoreInstalled"] must be set to a bool before this runs; a missing or null
                // entry throws here.
                if (installsRequired && (bool) Data["CoreInstalled"])
                {
                    RunCoreConsoleAction run = new RunCoreConsoleAction(Manager);
                    Manager.Append(run);
                }
            }

            string msg;
            if( Manager.IsPrerequisitesDownload )
                msg = Localize.GetString("search_search_complete_prerequisites");
            else
                msg = Localize.GetString("search_search_complete");

            CompletedSuccess success = new CompletedSuccess(Manager, msg);

            return success;
        }

        /// <summary>
        /// Returns null when the product was folded into an existing move action, and the caller
        /// then queues nothing.
        /// </summary>
        private InstallerAction CreateInstallAction( ProductInfo product )
        {
            InstallerAction installAction;
            
            if( Manager.IsPrerequisitesDownload )
            {
                installAction = new InstallAction(Manager, product);
            }
            else if ( product.IsCore || (bool)Data["CoreInstalled"] )
            {
                installAction = new InstallAction(Manager, product);
            }
            else if( mMover == null )
            {
                mMover = new MoveFileAction(Manager, product);
                installAction = mMover;
            }
            else
            {
                mMover.AppendFilesToBeMoved(product);
                installAction = null;
            }

            return installAction;
        }
    }
}
