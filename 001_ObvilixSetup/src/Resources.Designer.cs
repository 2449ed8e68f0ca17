//------------------------------------------------------------------------------
// The strongly typed access to Resources.resx, in the form that ResXFileCodeGenerator writes,
// with the members that the code calls.
//------------------------------------------------------------------------------

namespace Obvilix.Setup
{
    using System.Globalization;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal Resources()
        {
        }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("Obvilix.Setup.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The catalogue: every product that this setup knows.
        /// </summary>
        internal static string AllProductsInfo
        {
            get { return ResourceManager.GetString("AllProductsInfo", CultureInfo.CurrentUICulture); }
        }

        /// <summary>
        /// The prerequisites for each OS.
        /// </summary>
        internal static string Prerequisites
        {
            get { return ResourceManager.GetString("Prerequisites", CultureInfo.CurrentUICulture); }
        }

        /// <summary>
        /// The products that this setup installs.
        /// </summary>
        internal static string ProductInfo
        {
            get { return ResourceManager.GetString("ProductInfo", CultureInfo.CurrentUICulture); }
        }
    }
}
