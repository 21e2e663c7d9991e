/*
 * Holds a list of KeyStoreItem objects and raises a property-change notification when the list
 * reference is replaced. It converts itself to and from XML text through one XmlSerializer shared
 * by all instances. Serialize writes to a memory stream and reads it back as a string. SaveToFile
 * writes that string to a file, and LoadFromFile reads a file's whole text and passes it to
 * Deserialize. Each throwing operation has bool-returning overloads that catch any exception and
 * return false. They return the exception through an out parameter or discard it.
 */
namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    [Serializable]
    public class KeyStoreItemItems : INotifyPropertyChanged
    {
        private List<KeyStoreItem> itemField;

        public KeyStoreItemItems()
        {
            // The list starts empty, so Item is non-null until a caller assigns null.
            this.itemField = new List<KeyStoreItem>();
        }

        public List<KeyStoreItem> Item
        {
            get
            {
                return this.itemField;
            }
            set
            {
                if (this.itemField != null)
                {
                    // List does not override Equals, so this compares references. Assigning the
                    // same list instance raises no event, while a different list with identical
                    // contents does.
                    if (!(this.itemField.Equals(value)))
                    {
                        this.itemField = value;
                        OnPropertyChanged("Item");
                    }
                }
                else
                {
                    // When the field is null, any value is stored and notified, including another
                    // null.
                    this.itemField = value;
                    OnPropertyChanged("Item");
                }
            }
        }


        /// <summary>
        /// Built on first use by the Serializer getter and then reused for every serialize and
        /// deserialize call.
        /// </summary>
        static XmlSerializer serializer;
        static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(KeyStoreItemItems));
                }
                return serializer;
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Serialize/Deserialize
        public virtual string Serialize()
        {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                Serializer.Serialize(memoryStream, this);
                // Rewinds past the bytes just written. Without this, ReadToEnd would start at the
                // end and return an empty string.
                memoryStream.Seek(0, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                // Disposing the reader also disposes the memory stream beneath it, and the second
                // Dispose call has no further effect.
                if (streamReader != null) streamReader.Dispose();
                if (memoryStream != null) memoryStream.Dispose();
            }
        }

        /// <summary>
        /// On failure obj stays null, the exception is handed back, and false is returned instead
        /// of throwing.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItemItems obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(xml);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static bool Deserialize(string xml, out KeyStoreItemItems obj)
        {
            Exception exception = null;
            // The caught exception is dropped, so callers only learn success or failure.
            return Deserialize(xml, out obj, out exception);
        }

        public static KeyStoreItemItems Deserialize(string xml)
        {
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(xml);
                // The cast succeeds only when the XML root maps to KeyStoreItemItems; otherwise
                // the serializer throws.
                return (KeyStoreItemItems)Serializer.Deserialize(XmlReader.Create(stringReader));
            }
            finally
            {
                if (stringReader != null) stringReader.Dispose();
            }
        }
        #endregion

        #region Save/Load methods
        public virtual bool SaveToFile(string fileName, out Exception exception)
        {
            exception = null;
            try
            {
                SaveToFile(fileName);
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        public virtual void SaveToFile(string fileName)
        {
            StreamWriter streamWriter = null;
            try
            {
                string xmlString = Serialize();
                FileInfo fileInfo = new FileInfo(fileName);
                // CreateText creates the file or overwrites an existing one.
                streamWriter = fileInfo.CreateText();
                // WriteLine adds a line break after the XML text.
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally
            {
                if (streamWriter != null) streamWriter.Dispose();
            }
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj)
        {
            Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        public static KeyStoreItemItems LoadFromFile(string fileName)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;
            try
            {
                // FileMode.Open throws when the file does not exist, which the bool overloads turn
                // into a false result.
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                streamReader = new StreamReader(fileStream);
                string xml = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                // Both streams are closed before parsing, so the file is already released while
                // the XML is deserialized.
                return Deserialize(xml);
            }
            finally
            {
                if (fileStream != null) fileStream.Dispose();
                if (streamReader != null) streamReader.Dispose();
            }
        }

        #endregion

    }
}
