/*
 * Sets up the menu-bar app when the nib loads. It creates settings, device and product info,
 * logging, the tracker, the VPN connector and the login, store and web-socket services, and
 * registers each in DiContainer so the view controller can resolve them later. A status bar item
 * toggles a title-less window placed under it. The item's icon follows the VPN state and animates
 * through a cancellable background loop while connecting. Registration order matters because later
 * steps read earlier ones: update checks resolve the tracker, and the icon reads the VPN status.
 * WillTerminate disconnects the VPN and releases the socket, defaults observer, license and icon
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared;
using Dalrotia.VPN.Shared.OSX;
using Foundation;
using Newtonsoft.Json;
using Serilog;
using Xamarin.Forms;

namespace Dalrotia.AppHost.OSX
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		private NSStoryboard storyboard;
		private NSWindowController controller;
		private NSStatusItem statusItem;

		private NSView statusItemView;
		private ISettings settings;
		private IApplicationIds applicationIds;
		private IVpnConnector vpn;
		private IInternetAvailabilityMonitor reachability;
		private ProductSettings productSettings;
		private OsxDevice osxDevice;
		private ISocket socket;
		private IDisposable observer;
		private Task iconUpdaterTask;
		private CancellationTokenSource iconUpdaterCancellationTokenSource;

		public AppDelegate()
		{
			// The Controller property builds the window controller lazily from this storyboard.
			storyboard = NSStoryboard.FromName("Main", null);
		}
		
		public NSWindowController Controller
		{
			// The controller is instantiated on first access and cached, so every later call
			// returns the same window controller.
			get { return controller ?? (controller = storyboard.InstantiateControllerWithIdentifier("MainWindow") as NSWindowController); }
		}

		public override void DidBecomeActive(NSNotification notification)
		{
			ShowWindow();
		}

		public override void DidResignActive(NSNotification notification)
		{
			// The window closes on losing focus unless the setting holds something other than
			// "true", and "true" is the default.
			if (settings.Get("closeOnResignActive", "true") == "true")
			{
				controller.Close();
			}
		}

		public override void WillTerminate(NSNotification notification)
		{
			// The null-conditional calls cover the --close path, where setup returns early and
			// none of these fields are assigned.
			vpn?.Disconnect();
			socket?.Dispose();
			observer?.Dispose();

			License license = DiContainer.Resolve<License>();
			license?.Dispose();
			StopIconUpdaterTask();
		}

		public override void AwakeFromNib()
		{
			// With --close, this instance asks the running app to quit through AppleScript, waits
			// for that script to exit, then terminates itself without doing any other setup.
			if (Environment.CommandLine.Contains("--close"))
			{
				var processInfo = new ProcessStartInfo
				{
					FileName = "/usr/bin/osascript",
					Arguments = "-e 'quit app \"Dalrotia Phantom VPN\"'",
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					RedirectStandardInput = true,
					UserName = System.Environment.UserName
				};

				var process = Process.Start(processInfo);
				process.WaitForExit();

				NSApplication.SharedApplication.Terminate(this);
				return;
			}

			settings = new Settings();
			DiContainer.SetInstance<ISettings>(settings);

			productSettings = new ProductSettings();
			DiContainer.SetInstance<IProductSettings>(productSettings);

			osxDevice = new OsxDevice();
			DiContainer.SetInstance<IDevice>(osxDevice);

			// Need to call forms init to enable development with previewer.
			Forms.Init();

			Logger.Initialize("AppHost.log");
			Log.Information($"Dalrotia Phantom VPN started. Version: {productSettings.ProductVersion}");

			if (osxDevice.IsSandboxed())
				AppSettings.CheckIfEulaShouldBeDisplayed(settings);

			// This must run before product_version is written below, because it treats an empty
			// product_version on a non-fresh install as an upgrade.
			CheckForEarlyBirdTrial();

			settings.Set("product_version", productSettings.ProductVersion);

			applicationIds = new MacVpnApplicationIds();
			DiContainer.SetInstance<IApplicationIds>(applicationIds);

			DiContainer.SetInstance<UserSettings>(new UserSettings());

			DiContainer.SetActivator<IWebViewer>(() => new WebViewer(), CreationMode.Singleton);

			// A devTrackingEnvironment of "1" selects the development token, and any other value
			// selects production; sandboxed builds report as "MacApp" and others as "MacDesktop".
			var mixpanelToken = settings.Get("devTrackingEnvironment", "") == "1" ? productSettings.MixpanelDevToken : productSettings.MixpanelProdToken;
			var trackingProduct = "MacDesktop";

			if (osxDevice.IsSandboxed())
			{
				trackingProduct = "MacApp";
			}

			var tracker = new MixpanelTracker(applicationIds.TrackingId, mixpanelToken, trackingProduct);
			DiContainer.SetInstance<MixpanelTracker>(tracker);

			// Migrate the settings from QT before anything is loaded from NSUserDefaults
			var migrator = new QtSettingsMigrator();
			if (migrator.QtSettingsAvailable())
			{
				migrator.MigrateSettings();

				// After a migration, a --hidden launch ends here without creating the VPN or
				// showing anything.
				if (Environment.CommandLine.Contains("--hidden"))
				{
					NSApplication.SharedApplication.Terminate(this);
					return;
				}
			}

			// This runs after the tracker is registered, since RefreshUpdateStatus resolves it
			// from DiContainer.
			if (!osxDevice.IsSandboxed())
			{
				RefreshUpdateStatus();
			}

			// Sandboxed builds use the system connector; others use the socket-based manager, and
			// the socket is kept in a field so WillTerminate can dispose it.
			if (osxDevice.IsSandboxed())
			{
				Log.Information("OSX App. Using IPSEC protocol.");
				vpn = new MacVpnConnector();
			}
			else
			{
				Log.Information("OSX Desktop. Using OpenVPN.");
				socket = new SocketWrapper();
				vpn = new OpenVpnManager(socket, new FileFactory());
			}

			DiContainer.SetInstance<IVpnConnector>(vpn);

			reachability = new InternetAvailabilityMonitor();
			DiContainer.SetInstance<IInternetAvailabilityMonitor>(reachability);

			// The status item is created only after vpn is assigned, because UpdateTrayIcon reads
			// vpn.Status.
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
			UpdateTrayIcon();

			statusItem.Button.Enabled = true;
			statusItem.Button.Activated += MenuButtonActivated;

			vpn.StateChanged += VpnStateChanged;

			// This empty view sits inside the status button, and its window frame tells
			// CalculateWindowPosition where the item is on screen.
			statusItemView = new NSView();
			statusItem.Button.AddSubview(statusItemView);

			DiContainer.SetActivator<IWebSocket>(() => new WebSocketOsx(), CreationMode.Singleton);

			// The login implementation, and outside the sandbox the store, come from an assembly
			// whose file name is read from settings and loaded from the app's base directory.
			string userManagementDll = settings.Get("UserManagement", "VPN.OeConnector.dll");

			Assembly dll = Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, userManagementDll));
			DiContainer.ExportedTypes exportedTypes = DiContainer.GetExportedTypes(dll);
			DiContainer.Register<IOAuth>(exportedTypes);
			DiContainer.Register<IUserManagement>(exportedTypes);
			DiContainer.SetInstance<VpnController>(new VpnController(vpn));

			if (!osxDevice.IsSandboxed())
			{
				DiContainer.Register<IStore>(exportedTypes);
			}
			else
			{
				// Sandboxed builds use in-app purchase instead, and the retry of pending
				// transactions runs in the background without being awaited.
				IStore store = new InAppPurchase();
				DiContainer.SetInstance<IStore>(store);
				((InAppPurchase)store).RetryCreatingOeTransaction().CatchAll();
			}

			// Whenever the OAuth defaults key changes, the new token data is pushed into the
			// current IOAuth; WillTerminate disposes this observer.
			observer = NSUserDefaults.StandardUserDefaults.AddObserver("OAuth", NSKeyValueObservingOptions.New, obj =>
			{
				Log.Debug("Access token changed");
				var authentication = settings.Get("OAuth", "");
				DiContainer.Resolve<IOAuth>()?.ApplyTokenData(authentication);
			});

			Log.Information($"Command line: {Environment.CommandLine}");
			// A --hidden launch stays in the menu bar only, with no window and no GuiOpened event.
			if (!Environment.CommandLine.Contains("--hidden"))
			{
				tracker.Track(Tracker.Events.GuiOpened, new Dictionary<string, string>()).CatchAll();
				ShowWindow();
			}
		}

		/// <summary>
		/// Outside the sandbox, this reports a finished update with the old and new versions,
		/// clears the update status, and quits if the GUI was not running before the update.
		/// </summary>
		private void RefreshUpdateStatus()
		{
			var updateStatus = new UpdateStatus(new FileFactory());

			if (updateStatus.HasUpdated())
			{
				Log.Information($"Updated successfully to version {productSettings?.ProductVersion}.");
				var tracker = DiContainer.Resolve<MixpanelTracker>();

				// Without a tracker, nothing is reported and the update status is left uncleared.
				if (tracker == null)
				{
					return;
				}

				tracker.Track(Tracker.Events.UpdateFinished, new Dictionary<string, string>
				{
					{"New Version", productSettings.ProductVersion},
					{"Old Version", updateStatus.GetPreviousVersion()}
				}).CatchAll();

				if (updateStatus.GuiWasNotRunning())
				{
					Log.Debug("Closing GUI after update because it was not running before.");
					updateStatus.ClearStatus();
					NSApplication.SharedApplication.Terminate(this);
				}
				else
				{
					updateStatus.ClearStatus();
				}
			}
		}

		private void ShowWindow()
		{
			// The app is brought forward even while another app is active, and the window is
			// restyled with a hidden, transparent title bar before being placed under the status
			// item.
			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			Controller.Window.MakeKeyAndOrderFront(this);
			Controller.Window.TitleVisibility = NSWindowTitleVisibility.Hidden;
			Controller.Window.TitlebarAppearsTransparent = true;
			Controller.Window.StyleMask |= NSWindowStyle.FullSizeContentView;
			Controller.Window.StyleMask |= NSWindowStyle.Unscaled;

			var positionRect = CalculateWindowPosition();
			Controller.Window.SetFrame(positionRect, true);
			Controller.ShowWindow(this);
		}

		/// <summary>
		/// The window's horizontal centre is put at the status item's left edge, and its upper edge
		/// is lined up with the item frame's Top. For example, an item frame with X 1200 and width
		/// 24 and a window 300 wide give X = 1224 - 24 - 150 = 1050. If a result's right edge were
		/// 1500 on a first screen ending at 1440, X would move left by 60.
		/// </summary>
		private CoreGraphics.CGRect CalculateWindowPosition()
		{
			// Grab the bounds for the menubar and window
			CoreGraphics.CGRect menubarBounds = statusItemView.Window.Frame;
			CoreGraphics.CGRect windowBounds = Controller.Window.Frame;

			// Calculate the new origin of the window, adjusting it for the
			// menubar position and status item position
			windowBounds.X = (nfloat)Math.Round(menubarBounds.Right - menubarBounds.Width - (windowBounds.Width / 2));
			windowBounds.Y = menubarBounds.Top - windowBounds.Height;

			// Get the screens bounds
			CoreGraphics.CGRect screenBounds = NSScreen.Screens[0].Frame;

			// Sanity check the new window position so it doesn't breat out the right edge of the screen
			if (windowBounds.Right > screenBounds.Right) {
				windowBounds.X -= (windowBounds.Right - screenBounds.Right);
			}

			return windowBounds;
		}

		private void MenuButtonActivated(object sender, EventArgs e)
		{
			if (Controller.Window.IsVisible)
			{
				Controller.Close();
			}
			else
			{
				ShowWindow();
			}
		}

		/// <summary>
		/// Connecting starts the dot animation; every other state stops it and shows "Connected"
		/// only when connected, else "Disconnected".
		/// </summary>
		private void UpdateTrayIcon()
		{
			if (vpn.Status == VpnStatus.Connecting)
			{
				StartIconUpdaterTask();
			}
			else
			{
				StopIconUpdaterTask();
				statusItem.Button.Image = NSImage.ImageNamed(vpn.Status == VpnStatus.Connected ? "Connected" : "Disconnected");
			}
		}

		/// <summary>
		/// The loop cycles the image through Connecting.1, .2 and .3 every 300 ms, so counters 1,
		/// 2, 3, 4 give 1, 2, 3, 1 dots. Image changes are posted to the main thread because the
		/// loop runs on the thread pool.
		/// </summary>
		private void StartIconUpdaterTask()
		{
			iconUpdaterCancellationTokenSource = new CancellationTokenSource();
			iconUpdaterTask = Task.Factory.StartNew(async () =>
				{
					iconUpdaterCancellationTokenSource.Token.ThrowIfCancellationRequested();
					var counter = 1;

					while (!iconUpdaterCancellationTokenSource.Token.IsCancellationRequested)
					{
						var nrOfDotsInConnecting = counter % 3 == 0 ? 3 : counter % 3;
						var iconName = $"Connecting.{nrOfDotsInConnecting}";

						InvokeOnMainThread(() => { statusItem.Button.Image = NSImage.ImageNamed(iconName); });
						await Task.Delay(300, iconUpdaterCancellationTokenSource.Token);
						iconUpdaterCancellationTokenSource.Token.ThrowIfCancellationRequested();
						counter++;
					}
				});
		}

		/// <summary>
		/// Cancels the loop and waits on its task, then disposes and nulls the token source so a
		/// repeated call returns at once.
		/// </summary>
		private void StopIconUpdaterTask()
		{
			if (iconUpdaterCancellationTokenSource == null)
			{
				return;
			}

			iconUpdaterCancellationTokenSource?.Cancel();
			iconUpdaterTask.Wait();
			iconUpdaterCancellationTokenSource?.Dispose();
			iconUpdaterCancellationTokenSource = null;
		}

		private void VpnStateChanged(object sender, EventArgs e)
		{
			// StateChanged may be raised off the main thread, so the icon update is posted to it.
			InvokeOnMainThread(() => { UpdateTrayIcon(); });
		}

		/// <summary>
		/// Only sandboxed builds set this flag, and any stored value is kept. For example, an
		/// existing install with no stored product_version gets "True", while a fresh install gets
		/// "False".
		/// </summary>
		private void CheckForEarlyBirdTrial()
		{
			if (!osxDevice.IsSandboxed())
				return;

			var earlyBird = settings.Get("early_bird", "");

			if ( !string.IsNullOrEmpty(earlyBird) )
			{
				Log.Debug($"Is early bird version: {earlyBird}");
				return;
			}

			var freshInstall = AppSettings.IsFreshInstallation(settings);
			var upgradeInstall = string.IsNullOrEmpty(settings.Get("product_version", "")) && !freshInstall;

			Log.Debug($"Setting early bird flag to: {upgradeInstall}");
			settings.Set("early_bird", upgradeInstall.ToString());
		}

		private void ReleaseDesignerOutlets()
		{
		}
	}
}
