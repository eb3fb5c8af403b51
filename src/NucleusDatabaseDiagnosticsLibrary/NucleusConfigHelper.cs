using System;
using System.Linq;
using System.Xml;
using System.IO;

namespace NucleusDatabaseDiagnosticsLibrary
{
    /// <summary>
    /// Helper class to handle reading the Nucleus configuration file
    /// </summary>
    internal static class NucleusConfigHelper
    {
        #region Private Members
        /// <summary>
        /// The default connection string to use if the configuration file cannot be read
        /// </summary>
        private static string defaultConnectionString = string.Format("Data Source=(local)\\NUCLEUS;Initial Catalog=\"{0}\";Integrated Security=True", "Nucleus Database");
        /// <summary>
        /// The Nucleus installation folder
        /// </summary>
        private static string nucleusFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Privifen\\Nucleus Server");
        /// <summary>
        /// The location of the Nucleus configuration file
        /// </summary>
        private static string configFilePath = Path.Combine(nucleusFolderPath, "Nucleus Server.exe.config");
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the connection string from the Nucleus configuration file
        /// </summary>
        /// <returns></returns>
        public static string GetConnectionStringFromConfiguration()
        {
            // Kept only when the file loads but has no connectionStrings/add/@connectionString
            // attribute. A missing or unreadable file uses defaultConnectionString instead.
            string connectionString = "Data Source=(local)\\NUCLEUS;Initial Catalog=Master;Integrated Security=SSPI;";
            XmlDocument doc = new XmlDocument();

            if (File.Exists(configFilePath))
            {
                // Get the connection string from the config file
                try
                {
                    using (FileStream fs = File.Open(configFilePath, FileMode.Open, FileAccess.Read))
                    {
                        doc.Load(fs);
                        // Takes the first matching attribute in document order. Any later add
                        // entries are ignored.
                        XmlNode connectionStringElement = doc.SelectSingleNode("descendant::connectionStrings/add/@connectionString");
                        if (connectionStringElement != null)
                        {
                            connectionString = connectionStringElement.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure opening, parsing or querying the file falls back to the default
                    // rather than throwing.
                    connectionString = null;
                }
            }
            else
            {
                connectionString = null;
            }

            // The default names "Nucleus Database", so the case-sensitive Replace below turns it
            // into Initial Catalog="Master". A catalog spelled differently is left unchanged.
            if (connectionString == null)
            {
                connectionString = defaultConnectionString;
            }

            // Change the connection string to use the master database to get around the fact that the databases may be corrupt and not available
            connectionString = connectionString.Replace("Nucleus Database", "Master");
            return connectionString;
        }
        #endregion
    }
}
