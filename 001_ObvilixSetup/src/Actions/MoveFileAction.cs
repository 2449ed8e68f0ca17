/*
 * Gathers the downloaded installers of one or more products and moves them into a Loadins folder
 * under the download directory. Further products join the same action through
 * AppendFilesToBeMoved, which also refreshes the waiting text with every name. For each product,
 * Execute takes the path stored under FileToRun: in the shared Data, or else the one under
 * Download:. It moves the files in turn and stops at the first failure with an error result naming
 * that file, or the product when no path was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvilix.Setup.Actions
{
	/// <summary>
	/// Moves the installers of loadins into the folder where the core setup, which is not
	/// installed yet, takes the loadins that it installs along.
	/// </summary>
	public class MoveFileAction : InstallerAction
	{
		private List<ProductInfo> Products { get; set; }

		private string ProductNames
		{
			get { return string.Join(", ", Products.Select(p => p.Name)); }
		}

		public MoveFileAction(ActionManager manager, ProductInfo product) : base(manager)
		{
			Products = new List<ProductInfo>();
			AppendFilesToBeMoved(product);
		}

		public void AppendFilesToBeMoved(ProductInfo product)
		{
			Products.Add(product);
			Text = Localize.GetString("move_waiting", ProductNames);
		}

		public override InstallerAction Execute()
		{
			Text = Localize.GetString("move_moving", ProductNames);
			string destDir = DownloadAction.DownloadDirectory + "Loadins";
			Directory.CreateDirectory(destDir);

			foreach (ProductInfo product in Products)
			{
				object file;
				if (!Data.TryGetValue("FileToRun:" + product.Name, out file))
					Data.TryGetValue("Download:" + product.Name, out file);
				try
				{
					string source = (string)file;
					string dest = Path.Combine(destDir, Path.GetFileName(source));
					// File.Move throws when the destination exists, so an older copy is deleted
					// first.
					if (File.Exists(dest))
						File.Delete(dest);
					File.Move(source, dest);
				}
				catch (Exception ex)
				{
					Manager.Log("Moving {0} failed: {1}", file, ex);
					return new CompletedWithError(Manager, Localize.GetString("move_fail", file ?? product.Name, ex.Message));
				}
			}

			return new CompletedSuccess(Manager, Localize.GetString("move_success", ProductNames));
		}
	}
}
