/*
 * Reads the embedded prerequisites XML and returns the products listed for one OS.
 * ParsePrerequistesData scans for the OS element whose Name and type attributes equal the given
 * OSName and OSType. It then hands a reader limited to that element to Parse, which turns elements
 * inside it into ProductInfo records. The flag splits the result: true keeps only entries named
 * MMC, false keeps everything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Obvilix.Setup
{
    public class PrerequisitesParser
    {
        public List<ProductInfo> ParsePrerequistesData(OSInformation OsInfo , Boolean bOnlyMMCData = false)
        {
            List<ProductInfo> prerequistesData = new List<ProductInfo>();

            using (StringReader input = new StringReader(Resources.Prerequisites))
            using (XmlReader reader = XmlReader.Create(input))
            {
                reader.ReadToFollowing("Prerequistes");
                while (reader.Read())
                {
                    // The attribute comparison is exact and case-sensitive. Only the first
                    // matching OS element is used, and with no match the empty list is returned.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "OS" && reader["Name"] == OsInfo.OSName && reader["type"] == OsInfo.OSType)
                    {
                        XmlReader filteredReader = reader.ReadSubtree();
                        prerequistesData = Parse(filteredReader, bOnlyMMCData);
                        break;
                    }
                }
            }
            return prerequistesData;
        }
        public List<ProductInfo> Parse(XmlReader reader ,Boolean bOnlyMMCData)
        {
            List<ProductInfo> products = new List<ProductInfo>();
            // On the subtree reader the first node read is the OS element itself, so this leaves
            // the loop positioned to read its contents.
            reader.ReadToFollowing("OS");            
            while (reader.Read())
                {
                    // Every element below OS counts as a product, at any depth. Text and end-tag
                    // nodes are skipped.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        ProductInfo productInfo = new ProductInfo();                        
                        if (bOnlyMMCData)
                        {
                            if (reader["Name"] == "MMC")
                            {
                                productInfo.Name = reader["Name"];
                                productInfo.FileToRun = reader["FileToRun"];
                                productInfo.DownloadUrl = reader["DownloadUrl"];
                                productInfo.IsPrerequisites = true;
                                products.Add(productInfo);
                            }
                        }
                        else
                        {
                            // An element without a Name attribute also passes this test and ends
                            // up named just "Prerequisites ".
                            if (reader["Name"] != "MMC")
                            {
                                productInfo.Name = "Prerequisites " + reader["Name"];
                                productInfo.FileToRun = reader["FileToRun"];
                                productInfo.DownloadUrl = reader["DownloadUrl"];
                                productInfo.IsPrerequisites = true;
                                products.Add(productInfo);
                            }                        
                        }                      
                    }
                }
            
            return products;
        }
    }
}
