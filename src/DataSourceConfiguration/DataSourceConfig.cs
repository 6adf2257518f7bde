/*
 * Nothing is read until Load opens the file named at construction. Platform and
 * GetConnectionString then give what the last Load found, and each Load clears the connection
 * strings before it adds the file's entries.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TorvaZa.FTAssetCentre.DataSourceConfiguration.Common;

namespace TorvaZa.FTAssetCentre.DataSourceConfiguration
{
    // The database platform and named connection strings, read from a file of this form:
    // <DataSourceConfig>
    //   <Platform>SqlServer</Platform>
    //   <ConnectionStrings><add name="Default" connectionString="..." /></ConnectionStrings>
    // </DataSourceConfig>
    public class DataSourceConfig
    {
        public enum PlatformChoice
        {
            SqlServer
        }

        private string _configFilePath;
        private PlatformChoice _platform;
        private Dictionary<string, string> _connectionStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DataSourceConfig(string configFilePath)
        {
            _configFilePath = configFilePath;
        }

        public PlatformChoice Platform
        {
            get { return _platform; }
        }

        // Throws when the file cannot be read or lacks the DataSourceConfig root or its Platform.
        public void Load()
        {
            XmlDocument document = new XmlDocument();
            // A missing or unreadable file, or text that is not well-formed XML, throws here from
            // XmlDocument.Load rather than as DataSourceConfigException.
            document.Load(_configFilePath);

            XmlElement root = document.DocumentElement;
            if (root.Name != "DataSourceConfig" || root["Platform"] == null)
            {
                throw new DataSourceConfigException(_configFilePath + " has no DataSourceConfig element with a Platform.");
            }
            // Parsed without regard to case, so "sqlserver" is accepted; a name that is no
            // PlatformChoice throws ArgumentException, not DataSourceConfigException.
            _platform = (PlatformChoice)Enum.Parse(typeof(PlatformChoice), root["Platform"].InnerText.Trim(), true);

            _connectionStrings.Clear();
            foreach (XmlElement add in root.SelectNodes("ConnectionStrings/add"))
            {
                // A repeated name keeps its last connection string, because names are compared
                // without regard to case.
                _connectionStrings[add.GetAttribute("name")] = add.GetAttribute("connectionString");
            }
        }

        public string GetConnectionString(string name)
        {
            string connectionString;
            // An unknown name throws DataSourceConfigException, and before Load every name is
            // unknown.
            if (!_connectionStrings.TryGetValue(name, out connectionString))
            {
                throw new DataSourceConfigException(_configFilePath + " has no connection string named " + name + ".");
            }
            return connectionString;
        }
    }
}
