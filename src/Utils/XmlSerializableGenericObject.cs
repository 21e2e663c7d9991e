using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace torneTec.SessionManagerGUI.Utils
{
    /// <summary>
    /// Reads and writes an object of type T as an XML file (data contract form, which also holds
    /// dictionaries).
    /// </summary>
    public class XmlSerializableGenericObject<T> : IDisposable
    {
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(T));

        /// <summary>
        /// Reads the object; the default of T when the file does not hold one (corrupted).
        /// </summary>
        public T ReadFromFile(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                try
                {
                    return (T)this.serializer.ReadObject(stream);
                }
                catch (SerializationException)
                {
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Replaces the file with the object.
        /// </summary>
        public void WriteToFile(string fileName, T value)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                this.serializer.WriteObject(writer, value);
            }
        }

        public void Dispose()
        {
        }
    }
}
