/*
 * Saves and loads ConfigFile as a TripleDES-encrypted XML file. Saving serializes to a temporary
 * plain file, encrypts it to the target path and deletes the temporary file. Loading reverses
 * this, and a missing or unreadable file yields a default ConfigFile instead of an exception. The
 * parameterless overloads use APPLICATION_CONFIG_FILE.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
using NLog;

namespace velnoTro
{
    public class ConfigFileHandler
    {
        /// <summary>
        /// Built under the current user's roaming application-data folder. The other paths below
        /// are combined onto it.
        /// </summary>
        public static string APPLICATION_CONFIG_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"obvofen\Connector\");
        public static string APPLICATION_CONFIG_FILE = Path.Combine(APPLICATION_CONFIG_DIR, @"obvofen.config");
        public static string APPLICATION_LOG_CONFIG_FILE = Path.Combine(APPLICATION_CONFIG_DIR, @"Logging.config");
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The same key and IV bytes serve both SaveFile and OpenFile, so a file can only be read
        /// back with matching values. TripleDES needs a 16- or 24-byte key and an 8-byte IV.
        /// </summary>
        private static byte[] keyByte = System.Text.Encoding.ASCII.GetBytes(@"KEY-PLACEHOLDER-24-CHARS");
        private static byte[] ivByte = System.Text.Encoding.ASCII.GetBytes(@"IV-PLACE");

        public static void SaveConfig(ConfigFile configFile, string configFilePath)
        {

            logger.Debug("Save configuration to " + configFilePath);

            // GetTempFileName creates an empty file at once, so each path below has to delete it.
            string tempConfigFile = Path.GetTempFileName();
            logger.Debug("Use temp config file:" + tempConfigFile);

            using (TextWriter writer = new StreamWriter(tempConfigFile))
            {
                XmlSerializer s = new XmlSerializer(typeof(ConfigFile));
                s.Serialize(writer, configFile);
            }

            SaveFile(tempConfigFile, configFilePath);

            logger.Info("Saved configuration to " + configFilePath);

            File.Delete(tempConfigFile);

            logger.Info("Deleted temp file: " + tempConfigFile);
        }

        public static void SaveConfig(ConfigFile configFile)
        {
            SaveConfig(configFile, APPLICATION_CONFIG_FILE);
        }
        /// <summary>
        /// Any failure while decrypting or deserializing, including wrong padding from a file that
        /// is not encrypted, is caught and gives a default ConfigFile.
        /// </summary>
        public static ConfigFile LoadConfig(string configFilePath)
        {
            string tempConfigFile = Path.GetTempFileName();
            ConfigFile configFile = new ConfigFile();            

            if (File.Exists(configFilePath))
            {
                logger.Debug("Load configuration from " + configFilePath);
                logger.Debug("Use temp config file:" + tempConfigFile);

                try
                {
                    OpenFile(configFilePath, tempConfigFile);
                    using (TextReader reader = new StreamReader(tempConfigFile))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(ConfigFile));
                        // DTD processing is prohibited and no resolver is set, so the document
                        // cannot pull in external entities.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Prohibit;
                        settings.XmlResolver = null;
                        using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                        {
                            configFile = (ConfigFile)s.Deserialize(xmlReader);
                        }
                    }
                    File.Delete(tempConfigFile);
                    logger.Info("Deleted temp file: " + tempConfigFile);
                }
                catch
                {
                    logger.Warn("Can not open config file. return empty config file class.");
                    File.Delete(tempConfigFile);
                    return new ConfigFile();
                }
            }
            else
            {
                logger.Warn("Connector has no config file. return empty config file class.");
                File.Delete(tempConfigFile);
                return new ConfigFile();
            }

            return configFile;
        }

        public static ConfigFile LoadConfig()
        {
            return LoadConfig(APPLICATION_CONFIG_FILE);
        }

        /// <summary>
        /// Uses the provider's default mode and padding, so OpenFile has to use the same defaults
        /// to read the result.
        /// </summary>
        private static void SaveFile(string srcPath, string destPath)
        {
            byte[] srcFileData = File.ReadAllBytes(srcPath);
            byte[] dstFileData;

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                using (var memStream = new MemoryStream())
                {
                    var cryptoStream = new CryptoStream(memStream, tdes.CreateEncryptor(keyByte, ivByte), CryptoStreamMode.Write);
                    cryptoStream.Write(srcFileData, 0, srcFileData.Length);
                    // Closing the CryptoStream writes the final padded block. Without it, ToArray
                    // would miss the last bytes.
                    cryptoStream.Close();

                    //書き出す
                    dstFileData = memStream.ToArray();
                    memStream.Close();
                }
            }

            File.WriteAllBytes(destPath, dstFileData);
        }

        /// <summary>
        /// Decrypts into destPath. A bad block or bad padding throws on Close, and LoadConfig
        /// catches that.
        /// </summary>
        private static void OpenFile(string srcPath, string destPath)
        {
            byte[] srcFileData = File.ReadAllBytes(srcPath);
            byte[] dstFileData;

            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                using (var memStream = new MemoryStream())
                {
                    var cryptoStream = new CryptoStream(memStream, tdes.CreateDecryptor(keyByte, ivByte), CryptoStreamMode.Write);
                    cryptoStream.Write(srcFileData, 0, srcFileData.Length);
                    cryptoStream.Close();

                    //書き出す
                    dstFileData = memStream.ToArray();
                    memStream.Close();
                }
            }

            File.WriteAllBytes(destPath, dstFileData);
        }
    }
}
