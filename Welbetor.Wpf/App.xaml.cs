/*
 * Starts the application in one of two modes chosen from the command-line arguments. With
 * --headless-render plus a target, it hands the work to HeadlessRender with optional timeouts and
 * returns before any window or service setup. Otherwise it allows a single running instance
 * through a named mutex and registers the forms and platform services as singletons. The built
 * provider is published through ServiceHelper.Default and the "services" resource before
 * MainWindow is created, because MainWindow reads both.
 */
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.Wpf.Xplat;
using RenderGet.Core;
using System;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Welbetor.Wpf;

public partial class App : Application
{
	private static Mutex? mutex;

	protected override void OnStartup(StartupEventArgs e)
	{
		// Makes code-page encodings available to Encoding.GetEncoding, which .NET Core does not
		// provide by default.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

		// Headless render mode: no WPF window, no services.
		if (e.Args.Length >= 2 && e.Args[0] == "--headless-render") {
			// Missing or unparsable timeouts fall back to defaults: "--headless-render X" gives
			// 30.0 and 0.0, while "--headless-render X abc 5" gives 30.0 and 5.0.
			double timeoutRequest = (e.Args.Length >= 3 && double.TryParse(e.Args[2], out double parsedRequest)) ? parsedRequest : 30.0;
			double timeoutPostJsRenderedReady = (e.Args.Length >= 4 && double.TryParse(e.Args[3], out double parsedPost)) ? parsedPost : 0.0;
			HeadlessRender.RunAndExit(e.Args[1], timeoutRequest, timeoutPostJsRenderedReady);
			return;
		}

		EnforceSingleInstance();
		// A null mutex means another instance holds it and Shutdown has already been requested, so
		// setup stops here.
		if (mutex == null) {
			return;
		}

		base.OnStartup(e);

		var services = new ServiceCollection();
		services.AddWpfBlazorWebView();
		services.AddBlazorWebViewDeveloperTools();

		IConfigurationRoot config = Settings.GetConfiguration();

		services.AddSingleton<IConfiguration>(config);
		services.AddSingleton<ApiCrawlsForm>();
		services.AddSingleton<ApiProjectsForm>();
		services.AddSingleton<ApiResourcesForm>();
		services.AddSingleton<SearchForm>();
		services.AddSingleton<FeedbackForm>();
		services.AddSingleton<LicenseValidationForm>();
		services.AddSingleton<AddProjectSettingsHeaderForm>();
		services.AddSingleton<AddProjectSettingsDisallowForm>();
		services.AddSingleton<Menu>();
		services.AddSingleton<News>();
		services.AddSingleton<Projects>();
		services.AddSingleton<Crawl>();
		services.AddSingleton<Search>();

		services.AddSingleton<IOpenInBrowser, OpenInBrowser>();
		services.AddSingleton<IFileSaveDialogue, FileSaveDialogue>();
		services.AddSingleton<INetworkStatus, NetworkStatus>();
		services.AddSingleton<IHttpHandler, HttpHandler>();
		services.AddSingleton<IWindowInitiator, WindowInitiator>();
		services.AddSingleton<IPlatform, Platform>();
		services.AddSingleton<IUserLicense, UserLicense>();
		services.AddSingleton<IRenderGetDependencies, RenderGetDependencies>();
		services.AddSingleton<IRenderGet, RG>();
		services.AddSingleton<IThemeProvider, ThemeProvider>();
		var serviceProvider = services.BuildServiceProvider();

		ServiceHelper.Default = new ServiceHelper(serviceProvider);

		Resources.Add("services", serviceProvider);

		var window = new MainWindow();
		window.Show();
	}

	private bool TryAcquireMutex() {
		// The static field keeps the owned mutex referenced for the life of the process;
		// firstInstance is false when another process already created the same name, in which case
		// ownership is not granted.
		mutex = new Mutex(initiallyOwned: true, name: @"WelbeTor.WPF.Windows.x64", out bool firstInstance);
		if (!firstInstance) {
			mutex.Dispose();
			mutex = null;
			return false;
		}
		return true;
	}

	private void EnforceSingleInstance() {
		if (TryAcquireMutex() == false) {
			MessageBox.Show($"WelbeTor is already running.", "Already Running", MessageBoxButton.OK, MessageBoxImage.Information);
			Current.Shutdown();
			return;
		}
	}
}
