// Stands in for the maker's framework (ZENMETRA.Common): only the members the agent calls.
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZENMETRA.Common.Utils.Extensions
{
    public static class Extensions
    {
        /// <summary>A Nullable without a value boxes to null, so it is not assigned either.</summary>
        public static bool Assigned(this object value)
        {
            return value != null;
        }

        public static bool NotAssigned(this object value)
        {
            return value == null;
        }

        /// <summary>The public key token in lower-case hex; empty when the assembly is unsigned.</summary>
        public static string GetPublicKeyTokenStr(this Assembly assembly)
        {
            var token = assembly.GetName().GetPublicKeyToken() ?? new byte[0];
            return string.Concat(token.Select(b => b.ToString("x2")));
        }
    }

    public static class DefaultValueExtensions
    {
        /// <summary>The tenant shared by every app that names no tenant of its own.</summary>
        public static Guid? LOGO_TenantGuid()
        {
            return Guid.Empty;
        }
    }
}

namespace ZENMETRA.Common
{
    public static class CommonExtensions
    {
        public static bool ProcessIsRunning(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                    return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

namespace ZENMETRA.Common.Types.Patterns
{
    /// <summary>One lazily made, thread-safe instance per T.</summary>
    public abstract class NSingleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance()
        {
            return instance.Value;
        }
    }
}

namespace ZENMETRA.Common.Utils.Settings
{
    public static class NAppSettings
    {
        /// <summary>
        /// The appSettings value converted to the default's type; the default when the key is
        /// missing or its value does not convert.
        /// </summary>
        public static T ReadSetting<T>(string key, T defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value == null)
                return defaultValue;
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }
    }
}

namespace ZENMETRA.Common.Utils.Serialization
{
    public static class NSerializer
    {
        /// <summary>JSON through Newtonsoft.Json, enums written by name.</summary>
        public static class JSONSimple
        {
            private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() }
            };

            public static string Serialize(object value)
            {
                return JsonConvert.SerializeObject(value, settings);
            }

            /// <summary>Text that is not JSON of T gives null.</summary>
            public static T Deserialize<T>(string text) where T : class
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(text, settings);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }
    }
}
