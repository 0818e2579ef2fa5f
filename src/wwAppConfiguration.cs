using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Westwind.Tools
{
    /// <summary>
    /// Base class for settings classes: its public read/write properties (string, int,
    /// bool or enum) are read from and written to the &lt;add key value/&gt; entries of one
    /// section of the application's configuration file (web.config in a Web site).
    /// </summary>
    public abstract class wwAppConfiguration
    {
        private string ConfigurationSection;

        protected void SetConfigurationSection(string sectionName)
        {
            ConfigurationSection = sectionName;
        }

        private static string ConfigurationFile =>
            AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

        private XmlDocument LoadConfiguration()
        {
            var doc = new XmlDocument();
            doc.Load(ConfigurationFile);
            return doc;
        }

        /// <summary>
        /// The public read/write properties of a type that the section can hold.
        /// </summary>
        private PropertyInfo[] GetSettings()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(prop => prop.CanWrite && (prop.PropertyType == typeof(string) || prop.PropertyType == typeof(int) ||
                                                 prop.PropertyType == typeof(bool) || prop.PropertyType.IsEnum))
                .ToArray();
        }

        /// <summary>
        /// Reads the section's keys from the configuration file on disk into the matching
        /// properties, so calling it again picks up edits made since. Missing keys, values
        /// that don't parse and a missing file or section leave the current values.
        /// </summary>
        public void ReadKeysFromConfig()
        {
            XmlNode section;
            try
            {
                section = LoadConfiguration().SelectSingleNode("/configuration/" + ConfigurationSection);
            }
            catch
            {
                return;
            }
            if (section == null)
                return;

            foreach (var prop in GetSettings())
            {
                var node = section.SelectSingleNode("add[@key='" + prop.Name + "']") as XmlElement;
                if (node == null)
                    continue;

                string value = node.GetAttribute("value");
                Type type = prop.PropertyType;
                try
                {
                    if (type == typeof(string))
                        prop.SetValue(this, value);
                    else if (type == typeof(int))
                        prop.SetValue(this, int.Parse(value));
                    else if (type == typeof(bool))
                        prop.SetValue(this, bool.Parse(value));
                    else if (type.IsEnum)
                        prop.SetValue(this, Enum.Parse(type, value, true));
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
        }

        /// <summary>
        /// Writes all settings into the section of the configuration file, adding the
        /// section and keys that aren't there yet.
        /// </summary>
        public void WriteKeysToConfig()
        {
            var doc = LoadConfiguration();
            var section = doc.SelectSingleNode("/configuration/" + ConfigurationSection);
            if (section == null)
                section = doc.DocumentElement.AppendChild(doc.CreateElement(ConfigurationSection));

            foreach (var prop in GetSettings())
            {
                var node = section.SelectSingleNode("add[@key='" + prop.Name + "']") as XmlElement;
                if (node == null)
                {
                    node = doc.CreateElement("add");
                    node.SetAttribute("key", prop.Name);
                    section.AppendChild(node);
                }
                node.SetAttribute("value", prop.GetValue(this)?.ToString() ?? string.Empty);
            }

            // written beside it and swapped in, so a file watcher never reads it half written
            string newFile = ConfigurationFile + ".new";
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(newFile, settings))
                doc.Save(writer);
            File.Replace(newFile, ConfigurationFile, null);
        }
    }
}
