/*
 * Asks a remote update service whether a product version needs an update. NeedsUpdate POSTs an XML
 * request, which WriteXmlRequest writes in UTF-16. It then reads the UTF-8 XML reply and returns
 * true only when the text of the first result element is "update". Any failure along the way,
 * whether network, parsing or a missing element, yields false.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;
using System.IO;

namespace Obvilix.Setup.Utilities
{
    public class ObvilixLabsInterop : IObvilixLabsInterop
    {
        public bool NeedsUpdate(string labsId, Version version)
        {
            try
            {          
                WebRequest request = WebRequest.Create("http://update-service.example/CheckFileXml.aspx");
                request.Method = "POST";
                // The content type, the writer's Encoding.Unicode and the XML declaration all
                // state UTF-16, so they must change together.
                request.ContentType = "text/xml; charset=utf-16";
                
                StreamWriter streamWriter = new StreamWriter(request.GetRequestStream(), Encoding.Unicode);
                // WriteXmlRequest closes the writer, and with it the request stream, which must
                // happen before GetResponse sends the request.
                WriteXmlRequest(streamWriter, labsId, version);
                
                WebResponse response = request.GetResponse();
                using (StreamReader responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.None;

                    using (XmlReader xmlReader = XmlReader.Create(responseStreamReader, settings))
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(xmlReader);

                        XmlNodeList results = xDoc.GetElementsByTagName("result");
                        // If the reply has no result element this line throws, and the catch turns
                        // that into false.
                        string result = results.Item(0).FirstChild.Value;

                        return result == "update";
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void WriteXmlRequest(StreamWriter writer, string labsId, Version version)
        {
            writer.WriteLine("<?xml version='1.0' encoding='utf-16'?>");
            writer.WriteLine("<obvilixupdate version='1'>");
            writer.WriteLine(string.Format("<response>{0}</response>", "XML"));
            writer.WriteLine(string.Format("<testing>{0}</testing>", "live"));
            writer.WriteLine(string.Format("<email>{0}</email>", string.Empty));
            writer.WriteLine(string.Format("<language>{0}</language>", "en"));
            writer.WriteLine("<product>");
            writer.WriteLine(string.Format("<productcode>{0}</productcode>", labsId));    
            writer.WriteLine(string.Format("<releasetype>{0}</releasetype>", "full"));
            writer.WriteLine(string.Format("<majorversion>{0}</majorversion>", version.Major));
            writer.WriteLine(string.Format("<minorversion>{0}</minorversion>", version.Minor));
            writer.WriteLine(string.Format("<hotfixversion>{0}</hotfixversion>", version.Build));
            writer.WriteLine(string.Format("<build>{0}</build>", version.Revision));            
            writer.WriteLine(string.Format("<versionnumber>{0}</versionnumber>", version));
            writer.WriteLine(string.Format("<daysremain>{0}</daysremain>", "e"));
            writer.WriteLine("</product>");
            writer.WriteLine("</obvilixupdate>");            
            writer.Close();
        }
    }
}
