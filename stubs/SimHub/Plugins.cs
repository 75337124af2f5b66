// Stand-in for the host's plugin interfaces, attributes and common settings store. It is not the
// host: it holds only the members that the plugin calls.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>
    /// This class is empty in this stub, unlike the host's PluginManager, which has members of its
    /// own. Here it is only handed to the plugin and passed back.
    /// </summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettingsV2 : IPlugin
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);

        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>
    /// Keeps each plugin's settings as a JSON file, PluginsData/Common/(key).json beside the program.
    /// </summary>
    public static class CommonSettingsExtensions
    {
        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> defaultFactory)
        {
            string path = SettingsPath(key);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaultFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            string path = SettingsPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", key + ".json");
        }
    }
}
