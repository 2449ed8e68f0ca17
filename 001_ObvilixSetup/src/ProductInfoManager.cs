/*
 * Builds product records from two embedded XML resources. Load fills a dictionary from the full
 * catalog, keyed by LabsId. GetProductsInfo then reads the shorter product list and returns the
 * catalog records for the ids it names, so Load must come first or the result is empty. GetFCCData
 * parses the catalog by itself and doesn't need Load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Obvilix.Setup
{
    public class ProductInfoManager
    {
        private Dictionary<string, ProductInfo> _AllProductsInfo = null;

        /// <summary>
        /// This list grows with each GetProductsInfo call and nothing here clears it, so a second
        /// call repeats the names.
        /// </summary>
        public List<String> CurrentProducts { get; set; }
        public Dictionary<string, ProductInfo> AllProductsInfo
        {
            get { return _AllProductsInfo; }
        }

        public ProductInfoManager()
        {
            _AllProductsInfo = new Dictionary<string, ProductInfo>();
            CurrentProducts = new List<string>();
        }

        public void Load()
        {
            using (StringReader input = new StringReader(Resources.AllProductsInfo))
            using (XmlReader reader = XmlReader.Create(input))
            {
                ProductInfoParser parser = new ProductInfoParser();
                var products = parser.Parse(reader);

                foreach (var productInfo in products)
                {
                    // Dictionary.Add throws on a duplicate or null LabsId. As a result, a second
                    // Load on the same instance fails on its first record.
                    _AllProductsInfo.Add(productInfo.LabsId, productInfo);
                }
            }
        }

        public List<ProductInfo> GetProductsInfo()
        {
            var retVal = new List<ProductInfo>();

            using (StringReader input = new StringReader(Resources.ProductInfo))
            using (XmlReader reader = XmlReader.Create(input))
            {
                ProductInfoParser parser = new ProductInfoParser();
                var products = parser.Parse(reader);

                foreach (var productInfo in products)
                {
                    // Ids absent from the catalog are skipped silently. The record returned is the
                    // catalog entry, not the one parsed from this list.
                    if (AllProductsInfo.ContainsKey(productInfo.LabsId))
                    {
                        var fullInfo = AllProductsInfo[productInfo.LabsId];
                        retVal.Add(fullInfo);
                        CurrentProducts.Add(fullInfo.ShortName);
                    }
                }
            }

            return retVal;
        }

        //return only FCC information after parsing All Products information
        public ProductInfo GetFCCData()
        {
            // When no product has LabsId "FCC", this empty instance is returned, so callers never
            // get null.
            ProductInfo retVal = new ProductInfo();

            using (StringReader input = new StringReader(Resources.AllProductsInfo))
            using (XmlReader reader = XmlReader.Create(input))
            {
                ProductInfoParser parser = new ProductInfoParser();
                var products = parser.Parse(reader);

                foreach (var productInfo in products)
                {
                    if (productInfo.LabsId == "FCC")
                    {
                        retVal = productInfo;
                        break;
                    }
                }
            }

            return retVal;
        }


    }
}
