/*
 * IMSIInterop declares two Windows Installer queries. MsiInterop answers them through the Unicode
 * entry points of msi.dll, allocating the string buffers and returning the raw result code along
 * with the text. MsiEnumRelatedProducts finds product codes by upgrade code, and MsiGetProductInfo
 * reads one property of a product by its code.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Obvilix.Setup.Utilities
{
    public interface IMSIInterop
    {
        uint MsiEnumRelatedProducts(string upgradeCode, int index, out string productCode);
        uint MsiGetProductInfo(string productCode, string property, out string value);
    }

    /// <summary>
    /// Windows Installer's msi.dll; each call returns 0 on success, else a Win32 error code.
    /// </summary>
    public class MsiInterop : IMSIInterop
    {
        private const uint ERROR_MORE_DATA = 234;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProductsW")]
        private static extern uint EnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW")]
        private static extern uint GetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

        public uint MsiEnumRelatedProducts(string upgradeCode, int index, out string productCode)
        {
            // A product code is a GUID of 38 characters and its terminating null.
            var buffer = new StringBuilder(39);
            // The index counts from 0, and Windows Installer answers ERROR_NO_MORE_ITEMS once it
            // passes the last related product; the reserved argument must be 0.
            uint result = EnumRelatedProducts(upgradeCode, 0, (uint)index, buffer);
            productCode = buffer.ToString();
            return result;
        }

        public uint MsiGetProductInfo(string productCode, string property, out string value)
        {
            uint length = 64;
            var buffer = new StringBuilder((int)length);
            uint result = GetProductInfo(productCode, property, buffer, ref length);
            // Handles a value longer than the 64-character buffer. A 100-character value returns
            // 234 with length 100, and the second call gets room for 101.
            if (result == ERROR_MORE_DATA)
            {
                // The call gave the length it needs, without the terminating null.
                length += 1;
                buffer = new StringBuilder((int)length);
                result = GetProductInfo(productCode, property, buffer, ref length);
            }
            value = buffer.ToString();
            return result;
        }
    }
}
