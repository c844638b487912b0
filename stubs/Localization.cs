// Stands in for the maker's framework (localization): only the members the agent calls.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;

namespace ZENMETRA.Common.Localization
{
    public class NLanguageResourceAssemblyInfo
    {
    }

    public interface INLanguageResourcePoolProvider
    {
        NLanguageResourceAssemblyInfo[] GetExtensionResources();
        string GetAppType();
        decimal GetAppVersion();
        Guid? GetTenantId();
        string GetConnectionString();
    }
}

namespace ZENMETRA.Common.Localization.Attributes
{
    /// <summary>The resource table that holds the texts of an enum's members.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class NLanguageResourceAttribute : Attribute
    {
        public NLanguageResourceAttribute(string baseName, Type resourceType)
        {
            BaseName = baseName;
            ResourceType = resourceType;
        }

        public string BaseName { get; }
        public Type ResourceType { get; }
    }
}

namespace ZENMETRA.Common.ErrorRepository.Attributes
{
    /// <summary>The initials that lead the error codes of an enum's members.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class NProjectInitialsAttribute : Attribute
    {
        public NProjectInitialsAttribute(string initials, Type enumType)
        {
            Initials = initials;
            EnumType = enumType;
        }

        public string Initials { get; }
        public Type EnumType { get; }
    }
}

namespace ZENMETRA.Common.Localization.ResourcePool
{
    public static class NLanguageResourcePoolManager
    {
        private static readonly Regex placeholder = new Regex(@"\{(\d+)");
        private static readonly ConcurrentDictionary<Type, ResourceManager> managers = new ConcurrentDictionary<Type, ResourceManager>();

        public static INLanguageResourcePoolProvider Provider { get; private set; }

        public static void Initialize(INLanguageResourcePoolProvider provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// The member's text for the current UI culture with {0}, {1}… filled from args (a
        /// placeholder with no argument stays empty); with showErrCodeIfExists, led by the
        /// enum's initials and the member's number.
        /// </summary>
        public static Lazy<string> TranslateLazy(Enum value, bool showErrCodeIfExists, object[] args)
        {
            return new Lazy<string>(() =>
            {
                var type = value.GetType();
                var resource = type.GetCustomAttribute<NLanguageResourceAttribute>();
                var name = value.ToString();
                var text = resource == null
                    ? null
                    : managers.GetOrAdd(type, t => new ResourceManager(resource.BaseName, resource.ResourceType.Assembly))
                        .GetString(name, CultureInfo.CurrentUICulture);
                text = text ?? name;

                args = args ?? new object[0];
                var needed = placeholder.Matches(text).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                text = string.Format(CultureInfo.CurrentCulture, text,
                    args.Concat(Enumerable.Repeat((object)string.Empty, Math.Max(needed - args.Length, 0))).ToArray());

                var initials = type.GetCustomAttribute<NProjectInitialsAttribute>();
                return showErrCodeIfExists && initials != null
                    ? initials.Initials + "-" + Convert.ToInt32(value) + " : " + text
                    : text;
            });
        }
    }
}
