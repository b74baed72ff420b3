/*
 * Converts objects to and from XML text using DataContractSerializer. As known types it registers
 * every type in T's assembly that is assignable to T. This lets a derived or implementing type be
 * written and read through a declared base or interface type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace CALVERA.SharePoint.CacheRefresh.Utilities
{
    public static class DataSerialisationUtils
    {
        public static string Serialize<T>(T value)
        {
            // A null value yields null rather than an empty document.
            if (value == null) return null;

            // For example, if T is an interface, T itself and each type in the same assembly that
            // implements it are added as known types.
            List<Type> includedTypes = new List<Type>();
            Type type = typeof(T);
            foreach (Type implementationType in type.Assembly.GetTypes())
            {
                if (type.IsAssignableFrom(implementationType))
                {
                    includedTypes.Add(implementationType);
                }
            }

            return Serialize(value, includedTypes);
        }

        public static string Serialize<T>(T value, IList<Type> includeTypes)
        {
            if (value == null) return null;

            DataContractSerializer serializer = new DataContractSerializer(typeof(T), includeTypes.ToArray());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UnicodeEncoding(false, false);
            settings.Indent = false;
            // The XML declaration is kept and the output is written without indentation.
            settings.OmitXmlDeclaration = false;

            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    serializer.WriteObject(xmlWriter, value);
                }
                // The text is read only after the XmlWriter has been disposed, which flushes it,
                // so the string is complete.
                return textWriter.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            // Null or empty text yields default(T), the counterpart of Serialize returning null.
            if (string.IsNullOrEmpty(xml)) return default(T);

            // The known types are gathered the same way as in Serialize, so text written there can
            // be read back here.
            DataContractSerializer serializer = new DataContractSerializer(typeof(T), typeof(T).Assembly.GetTypes().Where(t => typeof(T).IsAssignableFrom(t)));
            XmlReaderSettings settings = new XmlReaderSettings();
            using (StringReader textReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
                {
                    return (T)serializer.ReadObject(xmlReader);
                }
            }
        }
    }
}
