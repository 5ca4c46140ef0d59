using System;
using System.Globalization;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// A release version: two to four dot-separated decimal numbers, such as <c>1.2</c>,
    /// <c>1.2.0</c> or the assembly form <c>1.0.0.0</c>.
    /// </summary>
    /// <remarks>
    /// Versions are ordered by their numbers, a missing component counting as 0, so <c>1.2</c> and
    /// <c>1.2.0.0</c> order the same. <see cref="Text"/> keeps the text as written, which is why
    /// the two are still different release names. The text holds only digits and dots, so it is
    /// safe as a path component.
    /// </remarks>
    public sealed class ProductVersion : IComparable<ProductVersion>
    {
        /// <summary>Most digits in one component; keeps every component within an int.</summary>
        private const int MaximumComponentDigits = 9;

        private readonly int[] _components;

        private ProductVersion(string text, int[] components)
        {
            Text = text;
            _components = components;
        }

        /// <summary>The version as written.</summary>
        public string Text { get; private set; }

        /// <summary>Reads a version; <c>null</c>, empty or malformed text gives false.</summary>
        public static bool TryParse(string text, out ProductVersion version)
        {
            version = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] parts = text.Split('.');
            if (parts.Length < 2 || parts.Length > 4)
            {
                return false;
            }

            int[] components = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0 || part.Length > MaximumComponentDigits)
                {
                    return false;
                }

                foreach (char character in part)
                {
                    if (character < '0' || character > '9')
                    {
                        return false;
                    }
                }

                components[i] = int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
            }

            version = new ProductVersion(text, components);
            return true;
        }

        /// <summary>Orders by the numbers; a null version orders first.</summary>
        public int CompareTo(ProductVersion other)
        {
            if (other == null)
            {
                return 1;
            }

            for (int i = 0; i < _components.Length; i++)
            {
                int comparison = _components[i].CompareTo(other._components[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            return 0;
        }
    }
}
