/*
 * Turns objects into UTF-8 XML byte arrays. Both public entry points build an XmlSerializer and
 * pass it to one private worker, which takes namespace declarations from the type's XmlRoot
 * attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RalbeRa.Standard.EdmIntegration.Xml
{
    internal static class XmlSerializerExtensions
    {
        public static byte[] SerializeToXml<T>(this T @object) {
            var serializer = new XmlSerializer(typeof(T));
            return SerializeToXml(@object, serializer);
        }

        public static byte[] SerializeToXml(object @object)
        {
            // A null argument throws here, at GetType. Because T is object below, the namespace
            // lookup reads object's attributes, not the runtime type's.
            var serializer = new XmlSerializer(@object.GetType());
            return SerializeToXml<object>(@object, serializer);
        }

        private static byte[] SerializeToXml<T>(T @object, XmlSerializer serializer)
        {
            using (var memoryStream = new MemoryStream()) {
                using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8))
                {
                    XmlSerializerNamespaces customNamespaces = null;
                    var existNamespace = FindXmlNamespace<T>();
                    if (!IsNullOrWhiteSpace(existNamespace))
                    {
                        customNamespaces = new XmlSerializerNamespaces();
                        // The XmlRoot namespace becomes the default namespace, so elements are
                        // written without a prefix.
                        customNamespaces.Add("", existNamespace);
                    }
                    // Otherwise a lone empty qualified name stops XmlSerializer from adding the
                    // usual xsi and xsd declarations.
                    serializer.Serialize(streamWriter, @object, customNamespaces ?? new XmlSerializerNamespaces(new[] { new System.Xml.XmlQualifiedName(string.Empty) }));
                }
                // The buffer is read only after the writer's using block ends, so the writer has
                // flushed. Its UTF8 encoding puts a byte-order mark first.
                return memoryStream.ToArray();
            }
        }

        private static string FindXmlNamespace<T>()
        {
            var rootAttribute =
                typeof(T)
                    .GetCustomAttributes(typeof(XmlRootAttribute), true)
                    .Cast<XmlRootAttribute>()
                    .FirstOrDefault();

            if (rootAttribute == null || IsNullOrWhiteSpace(rootAttribute.Namespace))
                return null;
            return rootAttribute.Namespace;
        }

        private static bool IsNullOrWhiteSpace(string value) {
            return string.IsNullOrEmpty(value) || value.Trim().Length == 0;
        }
    }
}
