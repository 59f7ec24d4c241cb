/*
 * Loads and saves two JSON files in a folder under the user's roaming application data: login
 * settings and app settings. A load never throws. A missing, unreadable or invalid file, or JSON
 * null, yields a new default object. Loading app settings also turns the single-printer fields of
 * older files into one printer list entry, and reads the list through PrinterListConverter into an
 * ObservableCollection. Saves create the folder when needed; the login save swallows errors, while
 * SaveAppConfigWithResult returns them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using pelnetra.Models;

namespace pelnetra.Services
{
    public static class LocalSettingsService
    {
        private static string BaseFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelnetra");
        private static string LoginConfigPath => Path.Combine(BaseFolderPath, "login.json");
        private static string AppConfigPath => Path.Combine(BaseFolderPath, "config.json");

        /// <summary>
        /// Runs once before first use. A failure to create the folder is ignored here because each
        /// save method creates it again.
        /// </summary>
        static LocalSettingsService()
        {
            if (!Directory.Exists(BaseFolderPath))
            {
                try { Directory.CreateDirectory(BaseFolderPath); } catch { }
            }
        }

        public static LoginConfig LoadLoginConfig()
        {
            if (File.Exists(LoginConfigPath))
            {
                try
                {
                    string json = File.ReadAllText(LoginConfigPath);
                    // DeserializeObject returns null for JSON null content, and the ?? keeps
                    // callers from receiving null.
                    return JsonConvert.DeserializeObject<LoginConfig>(json) ?? new LoginConfig();
                }
                catch { return new LoginConfig(); }
            }
            return new LoginConfig();
        }

        public static void SaveLoginConfig(LoginConfig config)
        {
            try
            {
                if (!Directory.Exists(BaseFolderPath))
                {
                    Directory.CreateDirectory(BaseFolderPath);
                }
                string json = JsonConvert.SerializeObject(config);
                File.WriteAllText(LoginConfigPath, json);
            }
            catch { }
        }

        public static AppConfig LoadAppConfig()
        {
            if (File.Exists(AppConfigPath))
            {
                try
                {
                    string json = File.ReadAllText(AppConfigPath);
                    // The converter is passed only here, so the printers array is read as a
                    // List<PrinterConfig> and wrapped in an ObservableCollection.
                    var settings = new JsonSerializerSettings { Converters = { new PrinterListConverter() } };
                    AppConfig config = JsonConvert.DeserializeObject<AppConfig>(json, settings) ?? new AppConfig();

                    // Migration: if Printers list is empty but old fields are present
                    if (config.Printers.Count == 0 && !string.IsNullOrEmpty(config.PortName))
                    {
                        config.Printers.Add(new PrinterConfig
                        {
                            PortName = config.PortName ?? "COM1",
                            BaudRate = config.BaudRate,
                            PaperWidth = config.PaperWidth,
                            UseForCustomer = true,
                            UseForStore = true,
                            UseForKitchen = true
                        });
                    }
                    return config;
                }
                catch (Exception)
                {
                    return new AppConfig();
                }
            }
            return new AppConfig();
        }

        public static void SaveAppConfig(AppConfig config)
        {
            // Discards the result tuple, so callers of this overload cannot tell whether the write
            // happened.
            _ = SaveAppConfigWithResult(config);
        }

        public static (bool Success, string? ErrorMessage) SaveAppConfigWithResult(AppConfig config)
        {
            try
            {
                if (!Directory.Exists(BaseFolderPath))
                {
                    Directory.CreateDirectory(BaseFolderPath);
                }
                // Indented, unlike the compact login file.
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(AppConfigPath, json);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Aliases for the login load and save.
        /// </summary>
        public static LoginConfig Load() => LoadLoginConfig();
        public static void Save(LoginConfig config) => SaveLoginConfig(config);
    }

    internal sealed class PrinterListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ObservableCollection<PrinterConfig>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var list = serializer.Deserialize<List<PrinterConfig>>(reader);
            // A JSON null for the list becomes an empty collection rather than null.
            if (list == null)
            {
                return new ObservableCollection<PrinterConfig>();
            }

            return new ObservableCollection<PrinterConfig>(list);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // Anything that is not such a collection is written as an empty array.
            if (value is ObservableCollection<PrinterConfig> collection)
            {
                serializer.Serialize(writer, collection);
            }
            else
            {
                writer.WriteStartArray();
                writer.WriteEndArray();
            }
        }
    }
}
