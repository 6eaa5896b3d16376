/*
 * Writes one named connection string into a configuration file given by path. The recipe inputs
 * are set before Execute runs. Execute opens the mapped file, strips entries whose names match,
 * adds the new entry, saves the file and then reports through Success.
 */
using Microsoft.Practices.RecipeFramework;
using System.Configuration;

namespace CslaDBA.Actions
{
    class AddConnectionStringToConfigurationFileAction : Action
    {
        string _configurationFilePath;
        string _connectionStringEntryName;
        string _connectionStringEntryValue;
        string _providerName;
        /// <summary>
        /// Only ever set to true, after the save in Execute; an exception before that leaves it
        /// false.
        /// </summary>
        bool _success;

        [Input]
        public string ConfigurationFilePath
        {
            get { return _configurationFilePath; }
            set { _configurationFilePath = value; }
        }
        [Input]
        public string ConnectionStringEntryName
        {
            get { return _connectionStringEntryName; }
            set { _connectionStringEntryName = value; }
        }
        [Input]
        public string ConnectionStringEntryValue
        {
            get { return _connectionStringEntryValue; }
            set { _connectionStringEntryValue = value; }
        }
        [Input]
        public string ProviderName
        {
            get { return _providerName; }
            set { _providerName = value; }
        }

        [Output]
        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }

        /// <summary>
        /// Opens the given file as an exe configuration and replaces any connection string of the
        /// same name, matched without regard to case.
        /// </summary>
        public override void Execute()
        {
            ExeConfigurationFileMap _fileMap = new ExeConfigurationFileMap();
            _fileMap.ExeConfigFilename = ConfigurationFilePath;
            // ConfigurationUserLevel.None opens the mapped file alone, with no per-user files
            // merged in.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(_fileMap, ConfigurationUserLevel.None);

            // The count is reread on each pass because removals shrink the collection; with
            // entries A, db, B and the name "DB", i goes 1 to 0 after the removal, then 1 again,
            // now B.
            for (int i = 0; i < config.ConnectionStrings.ConnectionStrings.Count; i++)
            {
                // A null ConnectionStringEntryName throws here whenever the file holds any
                // connection string.
                if (config.ConnectionStrings.ConnectionStrings[i].Name.ToLower() == ConnectionStringEntryName.ToLower())
                {
                    // An existing entry's provider name overrides the ProviderName input.
                    ProviderName = config.ConnectionStrings.ConnectionStrings[i].ProviderName;
                    config.ConnectionStrings.ConnectionStrings.Remove(config.ConnectionStrings.ConnectionStrings[i].Name);
                    // The entry that moves into slot i is looked at next.
                    i--;
                }
            }

            // When nothing matched, the ProviderName input is used as given; afterwards the file
            // holds one entry of this name.
            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(ConnectionStringEntryName, ConnectionStringEntryValue, ProviderName));
            config.Save();
            Success = true;

        }

        /// <summary>
        /// Undo leaves the saved file as it is.
        /// </summary>
        public override void Undo()
        {
        }
    }
}
