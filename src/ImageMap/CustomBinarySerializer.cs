// Writes and reads a [DataContract] object (SettingsData, CacheData) as binary XML; throws on a corrupt stream.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace ImageMap
{
    public class CustomBinarySerializer
    {
        /// <summary>
        /// One DataContractSerializer is built per instance for the given root type, and
        /// WriteObject and ReadObject both use it.
        /// </summary>
        private DataContractSerializer serializer;

        public CustomBinarySerializer(Type type)
        {
            serializer = new DataContractSerializer(type);
        }

        public void WriteObject(Stream stream, object graph)
        {
            // The writer has no shared dictionary or session, so the reader needs none either;
            // ownsStream is false, so disposing the writer flushes it but leaves the caller's
            // stream open.
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, false))
            {
                serializer.WriteObject(writer, graph);
            }
        }

        public object ReadObject(Stream stream)
        {
            // Max quotas lift the reader's size and depth limits, so a large cache graph is not
            // rejected for size alone.
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return serializer.ReadObject(reader);
            }
        }
    }
}
