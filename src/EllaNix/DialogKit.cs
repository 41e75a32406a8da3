/*
 * Builds buttons and control templates in code for dialogs that have no XAML. Colours come either
 * from a caller's colour or from theme resources attached with SetResourceReference, so themed
 * parts repaint when the theme changes. Both button factories share ButtonTemplate. That template
 * and BoxTemplate bind their Border to the templated control's own Background, BorderBrush,
 * BorderThickness and Padding through Tpl, so whatever a factory sets on the control shows up in
 * the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace EllaNix;

/// <summary>Themed buttons and templates for dialogs built in code.</summary>
internal static class DialogKit
{
    /// <summary>The violet accent.</summary>
    internal static readonly Color Accent = Color.FromRgb(109, 40, 217);

    /// <summary>Points a property at a theme resource, so it follows a theme switch.</summary>
    internal static T Themed<T>(T el, DependencyProperty dp, string key)
        where T : FrameworkElement
    {
        // A resource reference is looked up again whenever the resource dictionaries change,
        // unlike a one-time assignment. Returning the element lets calls be chained.
        el.SetResourceReference(dp, key);
        return el;
    }

    /// <summary>Dark test from the theme's own card colour.</summary>
    internal static bool IsDark() =>
        Application.Current?.TryFindResource("ThemeCard") is SolidColorBrush card &&
        (0.299 * card.Color.R + 0.587 * card.Color.G + 0.114 * card.Color.B) < 128;

    /// <summary>A filled button: the given colour, or the theme's primary colours.</summary>
    internal static Button PrimaryButton(string text, Color? color = null)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(20, 9, 20, 9), FontSize = 13,
            FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, Template = ButtonTemplate()
        };
        // An explicit colour always gets white text. Without one, both the text and the fill
        // follow the theme's primary pair.
        if (color is not null)
            b.Foreground = Brushes.White;
        else
            Themed(b, Control.ForegroundProperty, "ThemePrimaryFg");
        if (color is { } k)
        {
            // Fill and border get the same colour, so the one-pixel outline blends into the fill.
            // For example, passing Accent gives an all-violet button.
            b.Background = new SolidColorBrush(k);
            b.BorderBrush = new SolidColorBrush(k);
        }
        else
        {
            // The border uses the same key as the background, so the outline also follows a theme
            // switch.
            Themed(b, Control.BackgroundProperty, "ThemePrimaryBg");
            Themed(b, Control.BorderBrushProperty, "ThemePrimaryBg");
        }
        return b;
    }

    internal static Button SecondaryButton(string text)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(18, 9, 18, 9), FontSize = 13,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            Template = ButtonTemplate()
        };
        // Secondary buttons have no colour option; all three brushes come from the theme.
        Themed(b, Control.BackgroundProperty, "ThemeCard2");
        Themed(b, Control.ForegroundProperty, "ThemeText");
        Themed(b, Control.BorderBrushProperty, "ThemeCtrlBorder");
        return b;
    }

    /// <summary>The text-box host: rounded corners, themed fill and border.</summary>
    internal static ControlTemplate BoxTemplate()
    {
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, Tpl("Background"));
        border.SetBinding(Border.BorderBrushProperty, Tpl("BorderBrush"));
        border.SetBinding(Border.BorderThicknessProperty, Tpl("BorderThickness"));
        // TextBox looks for a part named PART_ContentHost to host its editable text, so the name
        // must stay exactly this.
        FrameworkElementFactory sv = new(typeof(ScrollViewer), "PART_ContentHost");
        // The box's Padding becomes the host's margin, which keeps the text inset from the rounded
        // border.
        sv.SetBinding(FrameworkElement.MarginProperty, Tpl("Padding"));
        border.AppendChild(sv);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = border };
    }

    /// <summary>A rounded button template that dims on hover, on press and when disabled.</summary>
    internal static ControlTemplate ButtonTemplate()
    {
        // The name "bd" is what the trigger setters below target, so the opacity changes reach the
        // painted border.
        FrameworkElementFactory border = new(typeof(Border), "bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, Tpl("Background"));
        border.SetBinding(Border.BorderBrushProperty, Tpl("BorderBrush"));
        border.SetBinding(Border.BorderThicknessProperty, Tpl("BorderThickness"));
        border.SetBinding(Border.PaddingProperty, Tpl("Padding"));
        FrameworkElementFactory cp = new(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        ControlTemplate t = new(typeof(Button)) { VisualTree = border };
        // The triggers act on the border that carries the paint.
        Trigger over = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
        Trigger press = new() { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65, "bd"));
        Trigger dis = new() { Property = UIElement.IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "bd"));
        // When several triggers set Opacity, the one added later wins. A pressed button is also
        // hovered, so 0.65 overrides 0.85, and the disabled value 0.4 overrides both.
        t.Triggers.Add(over);
        t.Triggers.Add(press);
        t.Triggers.Add(dis);
        return t;
    }

    /// <summary>
    /// TemplatedParent makes the template read these values from the Button or TextBox it is
    /// applied to.
    /// </summary>
    private static Binding Tpl(string path) =>
        new(path) { RelativeSource = RelativeSource.TemplatedParent };
}
