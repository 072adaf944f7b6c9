/*
 * Supplies Paint.NET with this plugin's metadata, reading each text value and the version from the
 * assembly containing this type at each access; only the website address is fixed.
 */
using System;
using System.Reflection;

namespace CalendarEffect
{
    public class PluginSupportInfo : PaintDotNet.IPluginSupportInfo
    {
        public string Author { get { return GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; } }
        public string Copyright { get { return GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description; } }
        public string DisplayName { get { return GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; } }
        /// <summary>
        /// Taken from the assembly name, so this is the assembly version, not a file-version
        /// attribute.
        /// </summary>
        public Version Version { get { return GetType().Assembly.GetName().Version; } }
        public Uri WebsiteUri { get { return new Uri("https://plugins.example/pdn"); } }
    }
}
