/*
 * Sizes a round icon button: the circle's diameter and the glyph size, as attached properties the
 * button templates and the speaking ring read.
 */
using System.Windows;

namespace BrivoDor.UI;

public static class IconChrome
{
    public static readonly DependencyProperty CircleSizeProperty = DependencyProperty.RegisterAttached(
        "CircleSize", typeof(double), typeof(IconChrome), new FrameworkPropertyMetadata(40.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.RegisterAttached(
        "IconSize", typeof(double), typeof(IconChrome), new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static double GetCircleSize(DependencyObject element) => (double)element.GetValue(CircleSizeProperty);
    public static void SetCircleSize(DependencyObject element, double value) => element.SetValue(CircleSizeProperty, value);
    public static double GetIconSize(DependencyObject element) => (double)element.GetValue(IconSizeProperty);
    public static void SetIconSize(DependencyObject element, double value) => element.SetValue(IconSizeProperty, value);
}
