namespace Obvilix.Setup
{
    public class ProductInfo
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string LabsId { get; set; }
        /// <summary>
        /// The GUID in braces that Windows Installer finds the installed product by.
        /// </summary>
        public string UpgradeCode { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>
        /// The setup to run, inside the downloaded zip.
        /// </summary>
        public string FileToRun { get; set; }
        public bool IsCore { get; set; }
        public bool IsPrerequisites { get; set; }
    }
}
