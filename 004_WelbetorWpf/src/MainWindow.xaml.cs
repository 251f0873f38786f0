/*
 * Hosts the Blazor user interface inside a WPF window with a custom title bar and keeps that title
 * bar's colors in step with the system theme. The constructor connects the web view to the service
 * provider that App stores under the "services" resource key, mounts Routes at the #app element
 * and runs the window initializer if one is registered. It then subscribes to
 * Options.SystemThemeChanged. The handler moves to the UI thread and calls UpdateTitleBarTheme,
 * which repaints the TitleBar grid background and then calls UpdateButtonStyles and
 * UpdateTitleBarForeground. OnClosed removes the subscription, and the three click handlers
 * minimize, maximize or restore, and close the window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// The two palettes are inverses: the dark background and the light foreground share one hex
    /// value, so text and background swap places between themes.
    /// </summary>
    private static readonly string DarkModeBackground = "#1a1a1a";
    private static readonly string DarkModeForeground = "#e0e0e0";
    private static readonly string DarkModeButtonHover = "#2a2a2a";

    private static readonly string LightModeBackground = "#f0f0f0";
    private static readonly string LightModeForeground = "#1a1a1a";
    private static readonly string LightModeButtonHover = "#e0e0e0";

    // shared close-button hover state (both themes)
    private static readonly string CloseButtonHoverBackground = "#e81123";
    private static readonly string CloseButtonHoverForeground = "#ffffff";

    public MainWindow()
    {
        InitializeComponent();

        // Pin the current directory to the executable's folder.
        String PathToApplicationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        // A null directory name falls back to "", which skips the change and leaves the working
        // directory as it was at launch.
        if (!string.IsNullOrEmpty(PathToApplicationFolder))
        {
            Directory.SetCurrentDirectory(PathToApplicationFolder);
        }

        // The cast depends on App adding the provider under "services" before it constructs this
        // window, so the order of steps in App.OnStartup matters here.
        blazorWebView.Services = (IServiceProvider)Application.Current.Resources["services"];

        // Routes becomes the root of the Blazor component tree, rendered into the host page
        // element whose id is app.
        blazorWebView.RootComponents.Add(new RootComponent() { Selector = "#app", ComponentType = typeof(Routes) });

        // ServiceHelper.Default is assigned by App before the window exists; the null-conditional
        // lets construction go on when no initializer is available.
        var windowInitiator = ServiceHelper.Default?.GetService<IWindowInitiator>();
        if (windowInitiator == null)
        {
        }
        else
        {
            windowInitiator.Init();
        }

        // Subscribe to system theme changes to update title bar
        Options.SystemThemeChanged += OnThemeChanged;
        UpdateTitleBarTheme();
    }

    /// <summary>
    /// Creates a new brush on every call; ConvertFromString throws on a string it cannot parse as a
    /// color.
    /// </summary>
    private static SolidColorBrush Scb(String hexColor) {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
    }

    /// <summary>
    /// The event may be raised off the UI thread, and WPF elements may only be touched on it, so
    /// the update runs synchronously through the Dispatcher.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Update title bar colors when system theme changes
        Dispatcher.Invoke(() => UpdateTitleBarTheme());
    }

    private void UpdateTitleBarTheme()
    {
        bool isDark = Options.Instance.IsDarkMode;
        
        // Find title bar grid elements
        var titlebar = FindName("TitleBar") as Grid;
        // With no element named TitleBar in the XAML the whole theme update does nothing.
        if (titlebar == null)
        {
            return;
        }
        
        // Update titlebar background
        titlebar.Background = Scb(isDark ? DarkModeBackground : LightModeBackground);
        
        // Update button hover and foreground colors
        UpdateButtonStyles(isDark, titlebar);
        
        // Update foreground colors for text elements
        UpdateTitleBarForeground(isDark, titlebar);
    }

    /// <summary>
    /// A fresh pair of styles is built on each call and assigned over the previous ones; a Style in
    /// use is sealed, so its setters cannot be edited in place.
    /// </summary>
    private void UpdateButtonStyles(bool isDark, Grid titlebar)
    {
        string hoverBg, foreground;
        
        if (isDark)
        {
            hoverBg = DarkModeButtonHover;
            foreground = DarkModeForeground;
        }
        else
        {
            hoverBg = LightModeButtonHover;
            foreground = LightModeForeground;
        }

        var foregroundBrush = Scb(foreground);
        var hoverBrush = Scb(hoverBg);

        // Create button style for min/max
        var buttonStyle = new Style(typeof(Button));
        buttonStyle.Setters.Add(new Setter(Button.BackgroundProperty, Brushes.Transparent));
        buttonStyle.Setters.Add(new Setter(Button.ForegroundProperty, foregroundBrush));
        buttonStyle.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
        
        // Set up the button template
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        // The custom template replaces the default button chrome; binding the border to the
        // button's own Background lets both the base setter and the hover trigger show through.
        borderFactory.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenterFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenterFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(contentPresenterFactory);
        template.VisualTree = borderFactory;
        buttonStyle.Setters.Add(new Setter(Button.TemplateProperty, template));
        
        // Add hover trigger
        var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Button.BackgroundProperty, hoverBrush));
        buttonStyle.Triggers.Add(hoverTrigger);

        // Create close button style
        var closeButtonStyle = new Style(typeof(Button), buttonStyle);
        var closeHoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        closeHoverTrigger.Setters.Add(new Setter(Button.BackgroundProperty, Scb(CloseButtonHoverBackground)));
        closeHoverTrigger.Setters.Add(new Setter(Button.ForegroundProperty, Scb(CloseButtonHoverForeground)));
        closeButtonStyle.Triggers.Add(closeHoverTrigger);

        // Apply styles to buttons
        if (titlebar != null)
        {
            foreach (var child in titlebar.Children)
            {
                if (child is StackPanel sp)
                {
                    // The counter sees only Button children and restarts for each StackPanel, so
                    // the third Button in any panel gets the close style even if other elements
                    // sit between the buttons.
                    int buttonIndex = 0;
                    foreach (var btn in sp.Children)
                    {
                        if (btn is Button button)
                        {
                            // Close button (3rd child, index 2) gets special styling
                            button.Style = (buttonIndex == 2) ? closeButtonStyle : buttonStyle;
                            buttonIndex++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only TextBlocks that sit directly inside the grid's first child are recolored, and only if
    /// that child is a StackPanel; any other text keeps its color.
    /// </summary>
    private void UpdateTitleBarForeground(bool isDark, Grid titlebar)
    {
        var foregroundBrush = Scb(isDark ? DarkModeForeground : LightModeForeground);

        // Update text elements with foreground color
        if (titlebar.Children.Count > 0)
        {
            if (titlebar.Children[0] is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock tb)
                    {
                        tb.Foreground = foregroundBrush;
                    }
                }
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The event is static, so without this the window would stay referenced and keep receiving
        // theme callbacks after it closes.
        Options.SystemThemeChanged -= OnThemeChanged;
        base.OnClosed(e);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Maximized goes to Normal; Normal or Minimized go to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
