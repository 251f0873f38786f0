/*
 * Hosts the Blazor UI inside a WPF window that has a custom title bar, and recolors that title bar
 * whenever the system theme changes. The constructor first sets the process working directory to
 * the assembly's folder. It then configures the web view and mounts Routes at "#app", subscribes
 * to Options.SystemThemeChanged and applies the current theme once. Each theme update builds new
 * brushes and button styles from the hex constants and assigns them to the title bar's buttons and
 * text. OnClosed removes the subscription, and the three click handlers drive WindowState and
 * Close.
 */
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfWindowState = System.Windows.WindowState;
using WpfStyle = System.Windows.Style;
using WpfTrigger = System.Windows.Trigger;
using WpfSetter = System.Windows.Setter;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Wpf
{
    public partial class MainWindow : WpfWindow
    {
        // Theme colors
        private static readonly string DarkModeBackground = "#1a1a1a";
        private static readonly string DarkModeForeground = "#e0e0e0";
        private static readonly string DarkModeButtonHover = "#2a2a2a";

        private static readonly string LightModeBackground = "#f0f0f0";
        private static readonly string LightModeForeground = "#1a1a1a";
        private static readonly string LightModeButtonHover = "#e0e0e0";

        // Close button (red) hover colors
        private static readonly string CloseButtonHoverBackground = "#e81123";
        private static readonly string CloseButtonHoverForeground = "#ffffff";

        public MainWindow()
        {
            InitializeComponent();

            // Relative file paths then resolve against the folder of the executing assembly,
            // whatever directory the process started in; the change is skipped when
            // GetDirectoryName yields null or an empty string.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(path))
            {
                Directory.SetCurrentDirectory(path);
            }

            // This handler runs while the web view is initializing, before WebView2 starts, so the
            // user data folder can still be set: a "WebView2" subfolder of
            // Settings.ApplicationLocalApplicationData.
            blazorWebView.BlazorWebViewInitializing += (sender, args) =>
            {
                args.UserDataFolder = Path.Combine(Settings.ApplicationLocalApplicationData, "WebView2");
            };
            // The "services" application resource has to hold an IServiceProvider; a value of any
            // other type makes this cast throw.
            blazorWebView.Services = (IServiceProvider)WpfApplication.Current.Resources["services"];
            blazorWebView.RootComponents.Add(new RootComponent
            {
                ComponentType = typeof(Routes),
                Selector = "#app",
            });
            // Both null-conditional operators mean that a null ServiceHelper.Default, or no
            // registered IWindowInitiator, silently skips Init.
            ServiceHelper.Default?.GetService<IWindowInitiator>()?.Init();

            // Subscribe to theme changes
            Options.SystemThemeChanged += OnThemeChanged;

            // Apply initial theme
            UpdateTitleBarTheme();
        }

        /// <summary>
        /// Parses a hex string such as "#1a1a1a" into an opaque color and returns a new brush on
        /// every call.
        /// </summary>
        private static WpfSolidColorBrush Scb(string hexColor) => new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(hexColor));

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Invoke runs the update on this window's UI thread, where WPF elements must be
            // changed, and blocks the caller until it finishes.
            Dispatcher.Invoke(() => UpdateTitleBarTheme());
        }

        private void UpdateTitleBarTheme()
        {
            var isDark = Options.Instance.IsDarkMode;
            // When no element named TitleBar exists, or it is not a Grid, the method returns and
            // nothing is themed.
            var titlebar = this.FindName("TitleBar") as WpfGrid;
            if (titlebar == null) return;

            // Update titlebar background
            titlebar.Background = Scb(isDark ? DarkModeBackground : LightModeBackground);

            // Update button colors with hover effects
            UpdateButtonStyles(isDark, titlebar);

            // Update title text color
            UpdateTitleBarForeground(isDark, titlebar);
        }

        /// <summary>
        /// Every call creates fresh Style objects that replace the buttons' previous styles. The
        /// theme picks a hover background and text color: dark gives "#2a2a2a" on "#e0e0e0", light
        /// gives "#e0e0e0" on "#1a1a1a".
        /// </summary>
        private void UpdateButtonStyles(bool isDark, WpfGrid titlebar)
        {
            string hoverBg, fgText;
            if (isDark)
            {
                hoverBg = DarkModeButtonHover;
                fgText = DarkModeForeground;
            }
            else
            {
                hoverBg = LightModeButtonHover;
                fgText = LightModeForeground;
            }

            var fg = Scb(fgText);
            var hover = Scb(hoverBg);

            var baseStyle = new WpfStyle(typeof(WpfButton));
            baseStyle.Setters.Add(new WpfSetter(WpfButton.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            baseStyle.Setters.Add(new WpfSetter(WpfButton.ForegroundProperty, fg));
            baseStyle.Setters.Add(new WpfSetter(WpfButton.BorderThicknessProperty, new System.Windows.Thickness(0)));

            // Setup a ControlTemplate for proper background rendering
            var template = new System.Windows.Controls.ControlTemplate(typeof(WpfButton));
            // The template is a Border whose Background is bound through TemplatedParent to the
            // button's own Background. As a result, the style's transparent setter and the hover
            // trigger's brush are what actually get painted.
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var contentPresenterFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentPresenterFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenterFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenterFactory);
            template.VisualTree = borderFactory;
            baseStyle.Setters.Add(new WpfSetter(WpfButton.TemplateProperty, template));

            var hoverTrigger = new WpfTrigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new WpfSetter(WpfButton.BackgroundProperty, hover));
            baseStyle.Triggers.Add(hoverTrigger);

            // Passing baseStyle as the base style lets the close style inherit its setters,
            // template and hover trigger. Its own IsMouseOver trigger then sets the red background
            // and white text.
            var closeHoverStyle = new WpfStyle(typeof(WpfButton), baseStyle);

            // Apply close button hover trigger to close button with override
            var closeTrigger = new WpfTrigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            closeTrigger.Setters.Add(new WpfSetter(WpfButton.BackgroundProperty, Scb(CloseButtonHoverBackground)));
            closeTrigger.Setters.Add(new WpfSetter(WpfButton.ForegroundProperty, Scb(CloseButtonHoverForeground)));
            closeHoverStyle.Triggers.Add(closeTrigger);

            if (titlebar != null)
            {
                // Every StackPanel directly inside the grid is scanned, and buttonIndex restarts
                // at 0 in each one. Only Button children advance the count. For example, a panel
                // holding Minimize, Maximize and Close gets indices 0, 1 and 2, so Close gets the
                // red hover style.
                foreach (var panel in titlebar.Children)
                {
                    var buttonPanel = panel as WpfStackPanel;
                    if (buttonPanel != null)
                    {
                        int buttonIndex = 0;
                        foreach (var child in buttonPanel.Children)
                        {
                            if (child is WpfButton btn)
                            {
                                // Close button is the third button (index 2)
                                btn.Style = (buttonIndex == 2) ? closeHoverStyle : baseStyle;
                                buttonIndex++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the grid's first child is searched, and only when it is a StackPanel. Only its
        /// direct TextBlock children receive the theme foreground.
        /// </summary>
        private void UpdateTitleBarForeground(bool isDark, WpfGrid titlebar)
        {
            var fg = Scb(isDark ? DarkModeForeground : LightModeForeground);

            // Find TextBlock in the first child panel
            if (titlebar.Children.Count > 0)
            {
                var titleStack = titlebar.Children[0] as WpfStackPanel;
                if (titleStack != null)
                {
                    foreach (var child in titleStack.Children)
                    {
                        if (child is WpfTextBlock tb)
                        {
                            tb.Foreground = fg;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removing the handler stops the event from keeping a reference to this window and from
        /// calling back into it after it has closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Options.SystemThemeChanged -= OnThemeChanged;
            base.OnClosed(e);
        }

        private void MinimizeButton_Click(object sender, WpfRoutedEventArgs e)
        {
            this.WindowState = WpfWindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, WpfRoutedEventArgs e)
        {
            // Toggles the window: a maximized window returns to Normal, and any other state
            // becomes Maximized.
            this.WindowState = this.WindowState == WpfWindowState.Maximized ? WpfWindowState.Normal : WpfWindowState.Maximized;
        }

        private void CloseButton_Click(object sender, WpfRoutedEventArgs e)
        {
            this.Close();
        }
    }
}
