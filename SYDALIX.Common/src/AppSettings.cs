/*
 * Loads a Settings object from an XML file on first access and writes it back on Save, with one
 * lock guarding both the lazy load and the write. Instance shares one object bound to the
 * configured path, while the constructor allows other paths. A missing file, or one that fails to
 * deserialize, yields default Settings instead of an exception.
 */
namespace SYDALIX.Common
{
    using SYDALIX.Framework.Common;
    using SYDALIX.Framework.Constant;
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public class AppSettings
    {
        private static AppSettings _instance;
        private static readonly string defaultFilePath = TextConst.ConfigFilePath;
        private readonly string filePath;
        private readonly object lockObject = new object();
        private Settings _settings;

        public AppSettings(string path)
        {
            this.filePath = path;
        }

        public void Save()
        {
            lock (this.lockObject)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                // FileMode.Create truncates an existing file, so the new XML fully replaces the
                // old contents. Reading this.Settings here may run the lazy load; Monitor locks
                // are reentrant, so taking lockObject again on the same thread does not block.
                using (FileStream stream = FunctionCommons.SafeOpenFile(this.filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 10, 50))
                {
                    serializer.Serialize(stream, this.Settings);
                }
            }
        }

        /// <summary>
        /// Created on first read with the configured default path; later reads return the same
        /// object.
        /// </summary>
        public static AppSettings Instance =>
            _instance ?? (_instance = new AppSettings(defaultFilePath));

        public Settings Settings
        {
            get
            {
                lock (this.lockObject)
                {
                    // Once loaded, the cached object is returned and the file is not read again,
                    // so later edits to the file on disk are not picked up.
                    if (this._settings == null)
                    {
                        if (!File.Exists(this.filePath))
                        {
                            this._settings = new Settings();
                        }
                        else
                        {
                            try
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                                using (FileStream stream = File.OpenRead(this.filePath))
                                {
                                    this._settings = serializer.Deserialize(stream) as Settings;
                                }
                            }
                            catch (Exception exception)
                            {
                                FunctionCommons.LogError(exception, 1);
                                this._settings = new Settings();
                            }
                        }
                    }
                    return this._settings;
                }
            }
        }
    }
}
