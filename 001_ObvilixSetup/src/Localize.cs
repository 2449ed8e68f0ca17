/*
 * Looks up UI text and the marketing XML from the setup's embedded resources, using the thread
 * culture captured by Initialize. Initialize has to run before the other methods, since both
 * static properties stay null until then.
 */
using System;
using System.IO;
using System.Resources;
using System.Xml;
using System.Globalization;
using System.Threading;

namespace Obvilix.Setup
{
    public class Localize
    {
        private static ResourceManager Resources { get; set; }
        private static CultureInfo Culture { get; set; }

        public static void Initialize()
        {
            Culture = Thread.CurrentThread.CurrentCulture;
            Resources = Obvilix.Setup.Resources.ResourceManager;
        }

        public static XmlDocument GetMarketingSpielXml()
        {
            String culture = Culture.TwoLetterISOLanguageName;
            // For example, "en" yields the key "marketing" and "de" yields "marketing_de". A
            // missing localized entry falls back to the plain key below.
            culture = (culture == "en") ? String.Empty : "_" + culture;

            XmlDocument xmlResult = new XmlDocument();
            // With no resolver, the loaded XML can't pull in external entities or DTDs.
            xmlResult.XmlResolver = null;

            String marketingSpielXml = (String)Resources.GetString("marketing" + culture);

            if (marketingSpielXml == null)
            {
                marketingSpielXml = (String)Resources.GetString("marketing");
            }

            using (StringReader input = new StringReader(marketingSpielXml))
            {
                xmlResult.Load(input);
            }

            return xmlResult;
        }

        public static String GetString(String tag)
        {
            String result = null;
            try
            {
                // Any exception becomes the returned text instead of propagating, including the
                // null reference raised when Initialize hasn't run.
                result = (String)Resources.GetString(tag, Culture);
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            if (result == null)
            {
                result = "*** string not found: " + tag;
            }
            return result;
        }

        public static String GetString(String tag, params object[] formatArgs)
        {
            String format = GetString(tag);
            // The placeholder text for a missing tag carries no format items, so formatting
            // normally leaves it unchanged.
            format = String.Format(format, formatArgs);
            return format;
        }
    }
}
