/*
 * Attribute for a property or field that stores the name of a resource string holding its
 * localized abbreviation.
 */
using System;
using System.Text;

using Peldenor.Cake.Properties;

namespace Peldenor.Cake.Measures
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class LocalizedAbbreviationNameAttribute : Attribute
    {
        private readonly string localizedStringName;

        public LocalizedAbbreviationNameAttribute(string localizedStringName)
        {
            this.localizedStringName = localizedStringName;
        }

        public string LocalizedStringName { get { return localizedStringName; } }
        /// <summary>
        /// Looks the name up in the project's resources on every read, in the current UI culture,
        /// so the result follows culture changes.
        /// </summary>
        public string GetLocalizedAbbreviation { get => Resources.ResourceManager.GetString(localizedStringName); }
    }
}
