/*
 * Reads product descriptions from XML into ProductInfo objects, one for each Product element at
 * any depth, in document order.
 */
using System.Collections.Generic;
using System.Xml;

namespace Obvilix.Setup
{
    public class ProductInfoParser
    {
        /// <summary>
        /// One ProductInfo for each Product element, read from its attributes.
        /// </summary>
        public List<ProductInfo> Parse(XmlReader reader)
        {
            List<ProductInfo> products = new List<ProductInfo>();
            while (reader.ReadToFollowing("Product"))
            {
                ProductInfo productInfo = new ProductInfo();
                // The reader's indexer gives null for a missing attribute, so that property stays
                // null.
                productInfo.Name = reader["Name"];
                productInfo.ShortName = reader["ShortName"];
                productInfo.LabsId = reader["LabsId"];
                productInfo.UpgradeCode = reader["UpgradeCode"];
                productInfo.DownloadUrl = reader["DownloadUrl"];
                productInfo.FileToRun = reader["FileToRun"];
                // Only the exact text true sets IsCore; True, 1 or a missing attribute all give
                // false.
                productInfo.IsCore = reader["IsCore"] == "true";
                products.Add(productInfo);
            }
            return products;
        }
    }
}
