/*
 * WPF value converters for one-way bindings: three turn a bool or a string into Visible or
 * Collapsed, and one maps a notice severity to a brush found in the application's resources. Each
 * ConvertBack throws NotSupportedException, so these converters only suit bindings that never
 * write back to their source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Brinoto.App.Presentation
{
    /// <summary>True shows; anything else collapses.</summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return IsTrue(value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Visibility does not convert back.");
        }

        /// <summary>
        /// A boxed false, a null, or a value of another type (the string "true" included) all count
        /// as not true, so the bool converter collapses and the inverse converter shows for each of
        /// them.
        /// </summary>
        internal static bool IsTrue(object value) { return value is bool && (bool)value; }
    }

    /// <summary>The opposite: true collapses; anything else shows.</summary>
    public sealed class NotBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return BoolToVisibilityConverter.IsTrue(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Visibility does not convert back.");
        }
    }

    /// <summary>Shows only when there is text; a missing or empty string collapses, so a line
    /// takes no space until something has been said.</summary>
    public sealed class TextToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The `as` cast turns any non-string value into null, so a number or other object
            // collapses just as an empty string does; whitespace-only text is not empty and shows.
            return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Visibility does not convert back.");
        }
    }

    public sealed class SeverityToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The information key is the fallback for any severity not listed below and for a
            // value that is not a NoticeSeverity at all, such as null.
            string key = "NoticeInformationBrush";
            if (value is Brinoto.App.ViewModels.NoticeSeverity severity)
            {
                switch (severity)
                {
                    case Brinoto.App.ViewModels.NoticeSeverity.Warning:
                        key = "NoticeWarningBrush";
                        break;
                    case Brinoto.App.ViewModels.NoticeSeverity.Error:
                    case Brinoto.App.ViewModels.NoticeSeverity.Fatal:
                        key = "NoticeErrorBrush";
                        break;
                }
            }

            // With no current Application, or no resource under the chosen key, the result is a
            // gray brush rather than null.
            return Application.Current?.TryFindResource(key) ?? Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("A brush does not convert back.");
        }
    }
}
