/*
 * Stores eight communication settings (port name, baud rate, device address, parity, stop bits,
 * data bits, interval and timeout) in a custom configuration section named
 * "ApplicationBasicSettings". The section is kept in a file called AppDef.config in the user's
 * temp folder. The AppSet constructor runs first and makes sure that file exists and holds the
 * section; if the section is missing or of the wrong type, it writes the built-in defaults. It
 * also stores the file path in configFileMap, which every property accessor afterwards depends on.
 * Each AppSet getter reopens the file and reads one value, and each setter reopens it, changes one
 * value and saves it back.
 */
using System.IO;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Configuration;

namespace ApplicationBasicSettings
{
    /// <summary>
    /// A configuration section whose property definitions are built by hand in the constructor. The
    /// base class resolves the string keys used by the indexer (this["com"] and so on) against the
    /// collection returned by Properties.
    /// </summary>
    public sealed class ApplicationBasicSettings : ConfigurationSection
    {
        /// <summary>
        /// Filled once per instance in the constructor and returned by the Properties override. Any
        /// name removed from it is no longer known to this section.
        /// </summary>
        private ConfigurationPropertyCollection _Properties;

        /// <summary>
        /// The name "com" is the XML attribute name in the saved file, and it must match the key
        /// string used in the Com property's indexer calls. The same pairing holds for every
        /// property below.
        /// </summary>
        private readonly ConfigurationProperty _Com =
            new ConfigurationProperty("com", typeof(string));

        private readonly ConfigurationProperty _Baudrate =
            new ConfigurationProperty("baudrate", typeof(int));

        /// <summary>
        /// Declared as byte, which is why the Address accessors cast the stored object to byte.
        /// </summary>
        private readonly ConfigurationProperty _Address =
            new ConfigurationProperty("address", typeof(byte));

        private readonly ConfigurationProperty _Parity =
            new ConfigurationProperty("parity", typeof(int));

        private readonly ConfigurationProperty _StopBits =
            new ConfigurationProperty("stopbits", typeof(int));

        private readonly ConfigurationProperty _DataBits =
            new ConfigurationProperty("databits", typeof(int));

        private readonly ConfigurationProperty _Interval =
            new ConfigurationProperty("interval", typeof(int));

        private readonly ConfigurationProperty _Timeout =
            new ConfigurationProperty("timeout", typeof(int));

        public ApplicationBasicSettings()
        {
            // Initialize the ConfigurationPropertyCollection.
            _Properties = new ConfigurationPropertyCollection();
            // Every definition added here is written as an attribute of the section element when
            // the file is saved with ConfigurationSaveMode.Full.
            _Properties.Add(_Com);
            _Properties.Add(_Baudrate);
            _Properties.Add(_Address);
            _Properties.Add(_Parity);
            _Properties.Add(_StopBits);
            _Properties.Add(_DataBits);
            _Properties.Add(_Interval);
            _Properties.Add(_Timeout);
        }

        /// <summary>
        /// The configuration base class calls this override to find which properties the section
        /// has, so it must return the collection filled in the constructor.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _Properties;
            }
        }

        // Use this method to clear the collection.
        public void ClearCollection()
        {
            // Clears the definitions held in _Properties rather than resetting values, so every
            // key used by the typed accessors below is dropped from this instance.
            this.Properties.Clear();
        }

        // Call this method to remove an element 
        // from the collection.
        public void RemoveCollectionElement(string elName)
        {
            // elName is the attribute name used as the indexer key, such as "com", not the C#
            // property name "Com".
            this.Properties.Remove(elName);
        }

        // Use this method to iterate over the properties.
        public System.Collections.IEnumerator GetCollectionEnumerator()
        {
            // Yields ConfigurationProperty definitions, not the values stored under them.
            return Properties.GetEnumerator();
        }

        /// <summary>
        /// The attribute declares a name 1 to 60 characters long that contains no spaces and none
        /// of the listed punctuation characters.
        /// </summary>
        [StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 60)]
        public string Com
        {
            get
            {
                return (string)this["com"];
            }
            set
            {
                this["com"] = value;
            }
        }

        /// <summary>
        /// The declared range is 1 to 500000 inclusive, since ExcludeRange is false. Interval and
        /// Timeout below declare the same bounds.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 500000, ExcludeRange = false)]
        public int Baudrate
        {
            get
            {
                return (int)this["baudrate"];
            }
            set
            {
                this["baudrate"] = value;
            }
        }
 
        /// <summary>
        /// Parity, StopBits and DataBits each declare the range 0 to 10. Values are stored as plain
        /// ints, with no mapping to any enum in this code.
        /// </summary>
        [IntegerValidator(MinValue = 0, MaxValue = 10, ExcludeRange = false)]
        public int Parity
        {
            get
            {
                return (int)this["parity"];
            }
            set
            {
                this["parity"] = value;
            }
        }

        [IntegerValidator(MinValue = 0, MaxValue = 10, ExcludeRange = false)]
        public int StopBits
        {
            get
            {
                return (int)this["stopbits"];
            }
            set
            {
                this["stopbits"] = value;
            }
        }

        [IntegerValidator(MinValue = 0, MaxValue = 10, ExcludeRange = false)]
        public int DataBits
        {
            get
            {
                return (int)this["databits"];
            }
            set
            {
                this["databits"] = value;
            }
        }

        [IntegerValidator(MinValue = 1, MaxValue = 500000, ExcludeRange = false)]
        public int Interval
        {
            get
            {
                return (int)this["interval"];
            }
            set
            {
                this["interval"] = value;
            }
        }

        [IntegerValidator(MinValue = 1, MaxValue = 500000, ExcludeRange = false)]
        public int Timeout
        {
            get
            {
                return (int)this["timeout"];
            }
            set
            {
                this["timeout"] = value;
            }
        }

        /// <summary>
        /// The attribute declares 1 to 255. The getter unboxes with a byte cast, which matches the
        /// byte type given to _Address.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 255, ExcludeRange = false)]
        public byte Address
        {
            get
            {
                return (byte)this["address"];
            }
            set
            {
                this["address"] = value;
            }
        }
    }

    /// <summary>
    /// A facade over the temp-folder configuration file. It holds no setting values itself, only
    /// the file map that the constructor fills in; every property goes straight to disk.
    /// </summary>
    public sealed class AppSet
    {

        // Use the ExeConfigurationFileMap to 
        // specify a different .config file.    
        ExeConfigurationFileMap configFileMap =
            new ExeConfigurationFileMap();

        // Default values
        private static string com_st = "COM1";
        /// <summary>
        /// These defaults are written only when the section is missing or cannot be read as
        /// ApplicationBasicSettings. A file that already holds a valid section keeps its stored
        /// values.
        /// </summary>
        private static int baudrate_st = 115200;
        private static int parity_st = 1;
        private static int stopbits_st = 0;
        private static int databits_st = 1;
        private static int interval_st = 100;
        private static int timeout_st = 500;
        private static byte address_st = 1;

        /// <summary>
        /// On every path that completes, configFileMap.ExeConfigFilename ends up set to the temp
        /// file, and that file ends up holding a section named "ApplicationBasicSettings".
        /// </summary>
        public AppSet()
        {
            ApplicationBasicSettings bpSettings =
                new ApplicationBasicSettings();

            System.Configuration.Configuration config;

            // Path.GetTempPath returns the folder with a trailing separator, so plain
            // concatenation yields a file directly inside the temp folder.
            string appDefPath = Path.GetTempPath() + "AppDef.config";

            System.IO.FileInfo ConfigFile = new System.IO.FileInfo(appDefPath);
            // First run: the temp file is created as a copy of the executable's own configuration,
            // and only then is the section added to that copy.
            if (!ConfigFile.Exists)
            {
                // Необходимо создать файл конфигурации, затем добавить в него значения
                // по умолчанию.
                config =
                ConfigurationManager.OpenExeConfiguration(
                ConfigurationUserLevel.None);

                // Save the configuration file.
                config.SaveAs(appDefPath, ConfigurationSaveMode.Full);

                configFileMap.ExeConfigFilename = appDefPath;
                // From here on, config is bound to the temp copy, so the section is added to and
                // saved into AppDef.config and not the executable's file.
                config =
                    System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                    ConfigurationUserLevel.None);

                // The SaveAs copy may already contain the section if the executable's own
                // configuration declares it, and in that case it is left as it is.
                if (config.Sections["ApplicationBasicSettings"] == null)
                {
                    bpSettings.Com = com_st;
                    bpSettings.Baudrate = baudrate_st;
                    bpSettings.Address = address_st;
                    bpSettings.Parity = parity_st;
                    bpSettings.StopBits = stopbits_st;
                    bpSettings.DataBits = databits_st;
                    bpSettings.Interval = interval_st;
                    bpSettings.Timeout = timeout_st;
                    // Add to the configuration file
                    config.Sections.Add("ApplicationBasicSettings", bpSettings);
                }

                // ForceSave makes Save write the section even when it was not modified. It only
                // affects the file when bpSettings was added to config above.
                bpSettings.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
                
            }
            else
            {

                // The file already exists. It is opened directly, and its contents are checked
                // inside the try block so that an unreadable file falls through to the catch.
                configFileMap.ExeConfigFilename = appDefPath;
                config =
                    System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                    ConfigurationUserLevel.None);

                System.Configuration.Configuration config_def = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);


                try
                {
                    // No section under that name: it is filled with the defaults and added,
                    // exactly as on first run.
                    if (config.Sections["ApplicationBasicSettings"] == null)
                    {
                        bpSettings.Com = com_st;
                        bpSettings.Baudrate = baudrate_st;
                        bpSettings.Address = address_st;
                        bpSettings.Parity = parity_st;
                        bpSettings.StopBits = stopbits_st;
                        bpSettings.DataBits = databits_st;
                        bpSettings.Interval = interval_st;
                        bpSettings.Timeout = timeout_st;
                        // Add to the configuration file
                        config.Sections.Add("ApplicationBasicSettings", bpSettings);
                    }
                    else
                    {
                        // The as-cast yields null when a section with this name exists but is not
                        // an ApplicationBasicSettings. That case is handled below by replacing it.
                        ApplicationBasicSettings ReturnPairs =
                            config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                        if (ReturnPairs == null)
                        {
                           // The foreign section must be removed before Add, because a section
                           // name can be added only once to a configuration.
                           config.Sections.Remove("ApplicationBasicSettings");

                             bpSettings.Com = com_st;
                             bpSettings.Baudrate = baudrate_st;
                             bpSettings.Address = address_st;
                             bpSettings.Parity = parity_st;
                             bpSettings.StopBits = stopbits_st;
                             bpSettings.DataBits = databits_st;
                             bpSettings.Interval = interval_st;
                             bpSettings.Timeout = timeout_st;
                            // Add to the configuration file
                            config.Sections.Add("ApplicationBasicSettings", bpSettings);
                        }
                    }

                    // Whichever branch ran, this save writes any added section to AppDef.config.
                    // If the file could not be read or saved, control goes to the catch block.
                    bpSettings.SectionInformation.ForceSave = true;
                    config.Save(System.Configuration.ConfigurationSaveMode.Full);
                }
                catch
                {

                    // Здесь перемещение файла конфигурации из Application в Temp, для обхода 
                   // проблем с ограничением доступа UAC
                    config =
                        System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    // SaveAs overwrites AppDef.config with a fresh copy of the executable's
                    // configuration, which discards whatever the temp file held before.
                    config.SaveAs(appDefPath, ConfigurationSaveMode.Full);


                    // The rebuilt file is reopened through the same map that the property
                    // accessors use later.
                    configFileMap.ExeConfigFilename = appDefPath;
                    config =
                        System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                        ConfigurationUserLevel.None);

                    // This is the same default-filling step as on first run, applied to the
                    // rebuilt copy. Any exception thrown here is not caught and leaves the
                    // constructor.
                    if (config.Sections["ApplicationBasicSettings"] == null)
                    {
                        bpSettings.Com = com_st;
                        bpSettings.Baudrate = baudrate_st;
                        bpSettings.Address = address_st;
                        bpSettings.Parity = parity_st;
                        bpSettings.StopBits = stopbits_st;
                        bpSettings.DataBits = databits_st;
                        bpSettings.Interval = interval_st;
                        bpSettings.Timeout = timeout_st;
                        // Add to the configuration file
                        config.Sections.Add("ApplicationBasicSettings", bpSettings);
                    }

                    bpSettings.SectionInformation.ForceSave = true;
                    // This save is outside any try block, so a failure here propagates to the code
                    // that created AppSet.
                    config.Save(System.Configuration.ConfigurationSaveMode.Full);
                }
                
            }
        }

        /// <summary>
        /// Every AppSet property follows the same pattern. The getter opens the mapped file, takes
        /// the section and returns one value. The setter opens it, assigns one value, forces the
        /// section to be written and saves the whole file in Full mode.
        /// </summary>
        public string Com
        {
            get
            {
                // The file is reopened on each read, so a value saved by another AppSet instance
                // or another process is seen at once. The cost is a file parse per access.
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Com;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                // Assigning through the section's indexer only changes the in-memory copy. Nothing
                // reaches disk until the Save below.
                ReturnPairs.Com = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                // Each setter saves separately, so setting all eight values writes the file eight
                // times.
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern as Com, for the int value stored under "baudrate".
        /// </summary>
        public int Baudrate
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Baudrate;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.Baudrate = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for the byte value stored under "address".
        /// </summary>
        public byte Address
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Address;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.Address = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for "parity". The value is passed through as a plain int.
        /// </summary>
        public int Parity
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Parity;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.Parity = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for "stopbits".
        /// </summary>
        public int StopBits
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.StopBits;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.StopBits = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for "databits".
        /// </summary>
        public int DataBits
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.DataBits;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.DataBits = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for "interval".
        /// </summary>
        public int Interval
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Interval;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.Interval = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }

        /// <summary>
        /// Same pattern, for "timeout".
        /// </summary>
        public int Timeout
        {
            get
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                    config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                return ReturnPairs.Timeout;
            }
            set
            {
                System.Configuration.Configuration config =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                ConfigurationUserLevel.None);

                ApplicationBasicSettings ReturnPairs =
                config.GetSection("ApplicationBasicSettings") as ApplicationBasicSettings;

                ReturnPairs.Timeout = value;

                ReturnPairs.SectionInformation.ForceSave = true;
                config.Save(System.Configuration.ConfigurationSaveMode.Full);
            }
        }
    }
}
