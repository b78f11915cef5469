/*
 * Runs a WPF launcher window loaded from an embedded XAML resource. It reads saved launch
 * settings, then works out which single action the main button performs from three inputs: the
 * local manifest, the latest build reported by the update service, and any running game process.
 * That action is install, delta update, repair, file verification, self-update or game start.
 * Shared busy flags (setupMode, checking, updating, verifying, launching, installing) gate every
 * entry point so only one long operation runs at a time, and UpdateStatus rebuilds the button and
 * status line from them. Side pages for graphics, key bindings and launcher options are rebuilt
 * into one content panel on each visit and save at once. Command-line switches in Main run
 * verification, an update or uninstall without a window, and a pixel sampler paints frosted panels
 * from the hero image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace NortaTor.Launcher
{
    /// <summary>
    /// Holds all launcher state and touches it on the UI thread. Long work runs in Task.Run
    /// delegates that return a result, and the fields are assigned from that result after the
    /// await, back on the dispatcher. StartUpdate copies the fields it needs into locals before
    /// handing them to the worker, so later changes to those fields do not reach the running
    /// update.
    /// </summary>
    public sealed class LauncherApp
    {
        /// <summary>
        /// Read once when the type initializes. When set, it replaces the per-user profile folder,
        /// adds a suffix to the mutex name in Main, suppresses the "already open" message box,
        /// redirects startup errors to a file and allows the off-screen window placement in
        /// InitMotion.
        /// </summary>
        static readonly string TestProfile = Environment.GetEnvironmentVariable("NORTATOR_LAUNCHER_PROFILE");
        static string Profile
        {
            get
            {
                // Any non-empty value wins; an empty variable counts as unset and the per-user
                // local data folder is used.
                if (!string.IsNullOrEmpty(TestProfile)) return TestProfile;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTor");
            }
        }
        /// <summary>
        /// A separate file from settingsPath. SaveSettings writes only fps, vsync and the effective
        /// key of every action here, without a byte-order mark. Being static, the path is fixed
        /// from Profile when the type initializes.
        /// </summary>
        static readonly string GameSettingsPath = Path.Combine(Profile, "pc-settings.json");
        /// <summary>
        /// Base directory of the running assembly. The Game folder, the manifest, the Update folder
        /// and the install transaction all live relative to this folder, not to Profile.
        /// </summary>
        readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        readonly string settingsPath = Path.Combine(Profile, "Launcher", "settings.json");
        Window window;
        FontFamily display;
        /// <summary>
        /// Path geometries for the main button icon; Primary(text, icon, enabled) parses one and
        /// stores it in the button's Tag.
        /// </summary>
        const string PlayIcon = "M 0,0 L 0,22 L 18,11 Z";
        const string PauseIcon = "M 0,0 L 6,0 6,22 0,22 Z M 12,0 L 18,0 18,22 12,22 Z";
        const string DownloadIcon = "M 7,0 L 11,0 11,11 16,11 9,19 2,11 7,11 Z M 0,22 L 18,22 18,20 0,20 Z";
        const string RunningIcon = "M 9,0 A 9,9 0 1 1 8.99,0 Z";
        /// <summary>
        /// Brushes reused by the generated pages. Orange also marks every busy status and the key
        /// chip that is waiting for input.
        /// </summary>
        readonly Brush muted = new SolidColorBrush(Color.FromRgb(174, 179, 184));
        readonly Brush orange = new SolidColorBrush(Color.FromRgb(255, 170, 89));
        readonly Brush green = new SolidColorBrush(Color.FromRgb(114, 204, 73));
        /// <summary>
        /// Maps an action id to its key chip on the Controls page. Controls clears and refills it
        /// on every rebuild, so Assign can relabel the chip of an action that lost its key in a
        /// swap.
        /// </summary>
        readonly Dictionary<string, Button> chips = new Dictionary<string, Button>();
        readonly Brush surface = new SolidColorBrush(Color.FromRgb(23, 38, 51));
        readonly Brush surface2 = new SolidColorBrush(Color.FromRgb(37, 54, 67));
        readonly Brush line = new SolidColorBrush(Color.FromRgb(44, 59, 71));
        /// <summary>
        /// The nav name last selected; SelectNav compares against it to decide whether the
        /// indicator animates to a new position.
        /// </summary>
        string selectedNav = "Home";
        /// <summary>
        /// Each row holds an action id, the label shown on the Controls page and the default key
        /// name. KeyOf falls back to the third column when no override is saved. AllActions
        /// concatenates the four tables in source order, which is also the order written to the
        /// game settings file and searched for conflicts.
        /// </summary>
        static readonly string[][] Movement =
        {
            new[]{ "forward", "Вперёд", "W" }, new[]{ "back", "Назад", "S" },
            new[]{ "left", "Влево", "A" }, new[]{ "right", "Вправо", "D" },
            new[]{ "jump", "Прыжок", "Space" }, new[]{ "crouch", "Присесть", "LeftControl" },
            new[]{ "walk", "Шаг", "LeftShift" }
        };
        static readonly string[][] Combat =
        {
            new[]{ "fire", "Огонь", "Mouse0" }, new[]{ "aim", "Прицел", "Mouse1" },
            new[]{ "reload", "Перезарядка", "R" }, new[]{ "use", "Поднять, разминировать", "E" },
            new[]{ "drop", "Выбросить оружие", "G" }, new[]{ "inspect", "Осмотреть оружие", "F" }
        };
        static readonly string[][] Slots =
        {
            new[]{ "slot1", "Основное оружие", "Alpha1" }, new[]{ "slot2", "Пистолет", "Alpha2" },
            new[]{ "slot3", "Нож", "Alpha3" }, new[]{ "slot4", "Гранаты", "Alpha4" },
            new[]{ "slot5", "Бомба", "Alpha5" }, new[]{ "grenade_he", "Осколочная граната", "Z" },
            new[]{ "grenade_flash", "Световая граната", "X" }, new[]{ "grenade_smoke", "Дымовая граната", "C" },
            new[]{ "grenade_fire", "Зажигательная / молотов", "H" }, new[]{ "grenade_cycle", "Следующая граната", "Q" }
        };
        static readonly string[][] Interface =
        {
            new[]{ "buy", "Магазин оружия", "B" }, new[]{ "scoreboard", "Таблица счёта", "Tab" },
            new[]{ "chat", "Чат", "M" }, new[]{ "voice", "Голосовой чат", "V" },
            new[]{ "map", "Карта (удерживать)", "N" }
        };
        /// <summary>
        /// Order matters: Shortcuts maps Ctrl+1 to Ctrl+5 onto these entries by index, and
        /// SelectNav and MoveNavIndicator find buttons by prefixing "Nav".
        /// </summary>
        static readonly string[] NavNames = { "Home", "Graphics", "Controls", "Updates", "Launcher" };

        /// <summary>
        /// Every frosted panel registered through AddLens. RefreshGlass iterates a snapshot of the
        /// list, and Page removes the setup lens when another page replaces the setup page.
        /// </summary>
        readonly List<Lens> lenses = new List<Lens>();
        /// <summary>
        /// Per-panel data for the frosted rendering. Previous and PreviousScene remember the
        /// rectangle and root size last rendered so RefreshGlass can skip unchanged panels; a DPI
        /// change empties PreviousScene to force a redraw.
        /// </summary>
        sealed class Lens
        {
            public Border Face;
            public double Radius, Transmission;
            public Color Tint;
            public Rect Previous;
            public Size PreviousScene;
        }

        /// <summary>
        /// Only stores the three start flags passed by Main; nothing is loaded until Run.
        /// </summary>
        public LauncherApp(bool firstRun, bool selfUpdated = false, bool repairRequested = false)
        {
            this.firstRun = firstRun;
            this.selfUpdated = selfUpdated;
            this.repairRequested = repairRequested;
        }

        /// <summary>
        /// Returns null both when the name is absent from the XAML and when the element has a
        /// different type, so callers that dereference the result directly rely on the XAML
        /// defining it.
        /// </summary>
        T Find<T>(string name) where T : class { return window.FindName(name) as T; }
        string GameRoot { get { return Path.Combine(root, "Game"); } }
        string Exe { get { return Path.Combine(GameRoot, "NortaTor.exe"); } }
        static string LauncherExe { get { return Assembly.GetExecutingAssembly().Location; } }

        /// <summary>
        /// Throws when the named button is missing, because Find returns null.
        /// </summary>
        void Bind(string name, RoutedEventHandler handler)
        {
            Find<Button>(name).Click += handler;
        }

        /// <summary>
        /// Any failure to write the log is swallowed, so logging never breaks the caller. Each line
        /// starts with a UTC round-trip timestamp, and the folder is created on every call.
        /// </summary>
        void Log(string message)
        {
            try
            {
                string folder = Path.GetDirectoryName(settingsPath);
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Builds and wires the window, then enters the WPF message loop. Application.Run blocks
        /// until the window closes, so the timer.Stop after it runs only at shutdown. Settings must
        /// be read before InitUi, which touches settings.keys, and assets must be extracted before
        /// the font Uri below resolves against assetRoot.
        /// </summary>
        public void Run()
        {
            settings = ReadSettings();
            setupMode = Installer.IsSetup(root);
            assetRoot = root;
            try
            {
                // In setup mode assets go to a temp folder instead of the launcher folder. The
                // trailing backslash matters because the folder later serves as a base Uri;
                // without it, the last path segment would be dropped when the font path is
                // resolved.
                if (setupMode) assetRoot = Path.Combine(Path.GetTempPath(), "NortaTorSetup") + "\\";
                Installer.ExtractAssets(assetRoot);
            }
            catch (Exception e)
            {
                // A failed extraction is only logged; the window still opens, and at most the
                // display font is missing.
                Log("assets " + e.Message);
            }

            // Everything Find returns afterwards comes from this embedded XAML, so this load must
            // succeed before any other UI step.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.xaml"))
            {
                window = (Window)XamlReader.Load(stream);
            }
            // The font is resolved relative to assetRoot; the part after # names the family inside
            // the Assets folder.
            display = new FontFamily(new Uri(assetRoot), "./Assets/#Bebas Neue");
            Find<TextBlock>("PageTitle").FontFamily = display;
            Find<Button>("PlayButton").FontFamily = display;
            // HeroImage must be set before InitGlass, which copies its pixels as the backdrop for
            // every frosted panel.
            SetImage("HeroImage", "block-winter.jpg");
            InitGlass();

            Bind("Minimize", delegate { window.WindowState = WindowState.Minimized; });
            Bind("Maximize", delegate
            {
                window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
            });
            Bind("Close", delegate { window.Close(); });
            InitUi();
            InitMotion();
            Bind("OpenFolderButton", delegate { OpenFolder(); });
            Bind("VerifyButton", async delegate { await Verify(); });
            Bind("PlayButton", async delegate { await Primary(); });
            // Closing is vetoed while an update, verification or install runs, unless the user
            // already confirmed. The dialog text describes what is lost for that specific
            // operation. Confirming sets closeConfirmed and calls Close again, which passes this
            // check; after that, both cancellation sources are signalled so the background work
            // stops.
            window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (!closeConfirmed && (updating || verifying || installing))
                {
                    e.Cancel = true;
                    string loss = updating
                        ? "Загрузка встанет на паузу. Уже скачанное сохранится, и в следующий раз она продолжится с того же места."
                        : verifying ? "Проверка файлов остановится. Файлы игры при этом не меняются."
                        : "Установка прервётся, её можно будет начать заново.";
                    Ask("Закрыть лаунчер?", loss, "Закрыть", delegate
                    {
                        closeConfirmed = true;
                        window.Close();
                    }, updating ? "Продолжить загрузку" : "Не закрывать", null);
                    return;
                }
                if (verifyCancel != null) verifyCancel.Cancel();
                if (updateCancel != null) updateCancel.Cancel();
            };
            // Startup after the window appears. Setup mode only fetches the build size. Otherwise
            // any interrupted install transaction is recovered under its lock, the manifest is
            // loaded, and updates are checked, starting one automatically on first run or when
            // auto-update is on. An explicit --repair then runs verification, and damage found by
            // the load or the verification triggers an update limited to the bad paths.
            window.Loaded += async delegate
            {
                if (setupMode)
                {
                    Find<StackPanel>("LaunchLinks").Visibility = Visibility.Collapsed;
                    UpdateStatus();
                    await FetchForSetup();
                    return;
                }
                // Recovery must come before LoadManifest, because Installed counts a pending
                // transaction as not installed.
                if (InstallTransaction.Pending(root))
                {
                    try
                    {
                        using (InstallTransaction.Lock(root)) { InstallTransaction.Recover(root); }
                    }
                    catch (Exception e) { Log("install recovery " + e); Notice("Не удалось восстановить файлы после обновления. Закрой игру и повтори установку."); }
                }
                LoadManifest();
                CleanupOldLauncher();
                await CheckUpdates(firstRun || settings.autoUpdate);
                // Verify sets damaged and repairPaths, which the next line reads.
                if (repairRequested && !updating && manifest != null) await Verify();
                if (damaged && latest != null && !updating) await StartUpdate(repairPaths);
            };
            // Once a second the status is refreshed so a game started or closed outside the
            // launcher shows up. This is skipped while verification, launching or an update owns
            // the status line.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += delegate
            {
                if (!verifying && !launching && !updating) UpdateStatus();
            };
            timer.Start();
            // Created but not started here; StartUpdate starts it and stops it in its finally
            // block.
            progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            progressTimer.Tick += delegate { ShowProgress(); };
            Log("launcher opened " + Assembly.GetExecutingAssembly().GetName().Version + (setupMode ? " setup" : ""));
            new System.Windows.Application().Run(window);
            timer.Stop();
        }

        /// <summary>
        /// Loads the embedded resource "Assets." plus the name. OnLoad decodes everything before
        /// the using block closes the stream, and Freeze makes the bitmap read-only and shareable.
        /// </summary>
        void SetImage(string control, string resource)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Assets." + resource))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = s;
                bitmap.EndInit();
                bitmap.Freeze();
                Find<Image>(control).Source = bitmap;
            }
        }

        /// <summary>
        /// Returns defaults when the file is missing or unreadable, or when the width is outside
        /// 640–7680 or the height outside 480–4320. For example, a saved 800×400 fails the height
        /// check and yields new LaunchSettings. A valid file without a keys object gets an empty
        /// map, so later lookups need no null check.
        /// </summary>
        LaunchSettings ReadSettings()
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                var value = serializer.Deserialize<LaunchSettings>(File.ReadAllText(settingsPath));
                if (value != null && value.width >= 640 && value.width <= 7680
                    && value.height >= 480 && value.height <= 4320)
                {
                    if (value.keys == null) value.keys = new Dictionary<string, string>();
                    return value;
                }
            }
            catch { }
            return new LaunchSettings();
        }

        /// <summary>
        /// Local list of installed files; null means not installed or unreadable. A successful
        /// update replaces it with the updater's result.
        /// </summary>
        GameManifest manifest;
        LaunchSettings settings;
        CancellationTokenSource verifyCancel;
        /// <summary>
        /// damaged is set when the manifest fails to load or verification finds mismatches, and is
        /// cleared only after a successful update.
        /// </summary>
        bool verifying, launching, damaged;
        Process child;
        DispatcherTimer timer;
        TextBlock verifyText; ProgressBar verifyBar; TextBlock verifyPath;
        /// <summary>
        /// offline is set by a failed update check or a network error during an update and cleared
        /// by the next successful check; it changes only the wording of the ready and not-installed
        /// states.
        /// </summary>
        bool setupMode, installing, updating, checking, offline;
        readonly bool firstRun, selfUpdated, repairRequested;
        string assetRoot;
        string setupFolder;
        LatestInfo latest;
        GameUpdater updater;
        CancellationTokenSource updateCancel;
        DispatcherTimer progressTimer;
        /// <summary>
        /// Relative paths reported bad by the last verification; StartUpdate receives them as the
        /// repair set.
        /// </summary>
        List<string> repairPaths;
        /// <summary>
        /// lastNetwork, lastTick and speed hold the smoothed download rate that ShowProgress
        /// computes; StartUpdate resets all three.
        /// </summary>
        long lastNetwork;
        DateTime lastTick;
        double speed;
        bool closeConfirmed;
        /// <summary>
        /// Set by Setup so FetchForSetup can refresh the disk-space line once the size of the
        /// latest build arrives.
        /// </summary>
        Action refreshSetupSpace;
        Lens setupLens;
        /// <summary>
        /// The action id whose key is being captured. While it is non-null, CaptureKey and
        /// CaptureMouse consume input and Shortcuts does nothing.
        /// </summary>
        string listening;
        Button listeningChip;
        TextBlock bindNote;
        DispatcherTimer onlineTimer;
        /// <summary>
        /// Prevents overlapping stats requests when a timer tick arrives before the previous
        /// request returns.
        /// </summary>
        bool onlineBusy;

        /// <summary>
        /// Without a manifest file the game counts as not installed. A file that exists but cannot
        /// be read marks the game damaged and leaves manifest null. Installed then stays false, so
        /// Outdated becomes true whenever the latest build is known, and the next update downloads
        /// a fresh list.
        /// </summary>
        void LoadManifest()
        {
            manifest = null;
            if (!File.Exists(Path.Combine(root, "game-manifest.json")))
            {
                Find<TextBlock>("BuildCaption").Text = "Windows x64";
                UpdateStatus();
                return;
            }
            try
            {
                manifest = GameFiles.Load(root);
                Find<TextBlock>("BuildCaption").Text = "Сборка " + Tag(manifest.build);
                Log("manifest loaded " + manifest.build + " files=" + manifest.files.Length);
            }
            catch (Exception e)
            {
                damaged = true;
                Notice("Список файлов повреждён, лаунчер скачает его заново.");
                Log("manifest error " + e.Message);
            }
            UpdateStatus();
        }

        /// <summary>
        /// A launcher binary left over with the ".old" suffix may still be locked by the process
        /// that is exiting. A background task tries to delete it up to 10 times, waiting 1.5 s
        /// after each failure (about 15 s in total), and then gives up silently.
        /// </summary>
        static void CleanupOldLauncher()
        {
            var old = LauncherExe + ".old";
            if (!File.Exists(old)) return;
            Task.Run(async delegate
            {
                for (int i = 0; i < 10; i++)
                {
                    try { File.Delete(old); break; }
                    catch (Exception) { }
                    await Task.Delay(1500);
                }
            });
        }

        /// <summary>
        /// All three conditions must hold: a loaded manifest, manifest.CoreInstalled true for
        /// GameRoot, and no pending install transaction.
        /// </summary>
        bool Installed { get { return manifest != null && manifest.CoreInstalled(GameRoot) && !InstallTransaction.Pending(root); } }
        /// <summary>
        /// True whenever the server build is known and either nothing usable is installed or the
        /// build strings differ. Any difference counts, with no ordering of builds.
        /// </summary>
        bool Outdated { get { return latest != null && (!Installed || manifest.build != latest.build); } }
        /// <summary>
        /// A leftover Update folder marks an interrupted download, which switches the labels to the
        /// resume wording.
        /// </summary>
        bool HasPartial { get { return Directory.Exists(Path.Combine(root, "Update")); } }

        /// <summary>
        /// Prefers the cached child process; once it has exited, it is disposed and a scan by
        /// process name follows. Only a process whose main module path equals Exe counts, so a copy
        /// of the game in another folder is ignored. Reading MainModule can throw for processes
        /// this one cannot inspect; those are skipped and disposed. A match is cached in child.
        /// </summary>
        Process RunningGame()
        {
            if (child != null)
            {
                try { if (!child.HasExited) return child; } catch { }
                child.Dispose();
                child = null;
            }
            foreach (Process p in Process.GetProcessesByName("NortaTor"))
            {
                try { if (string.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase)) { child = p; return p; } }
                catch { }
                p.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Pulse is re-evaluated on every status change, so the dot blinks exactly while one of the
        /// busy flags is set.
        /// </summary>
        void Status(string text, Brush dot)
        {
            Find<TextBlock>("StatusText").Text = text;
            Find<Ellipse>("StatusDot").Fill = dot;
            Pulse(checking || updating || verifying || launching || installing);
        }

        /// <summary>
        /// Also sets the automation name, so assistive tools announce the current action rather
        /// than a stale label.
        /// </summary>
        void Primary(string text, string icon, bool enabled)
        {
            var button = Find<Button>("PlayButton");
            button.Content = text;
            button.IsEnabled = enabled;
            AutomationProperties.SetName(button, text);
            button.Tag = Geometry.Parse(icon);
        }

        /// <summary>
        /// Checks states in priority order: setup, update in progress, launch in progress, game
        /// running, first check without an install, outdated, damaged, ready, not installed. While
        /// updating only the button changes, because ShowProgress owns the status line. Example:
        /// installed, server build different and an Update folder present gives the paused status
        /// with the resume label.
        /// </summary>
        void UpdateStatus()
        {
            if (setupMode)
            {
                Status(installing ? "Устанавливаю…" : "Готово к установке", orange);
                Primary(installing ? "УСТАНОВКА" : "УСТАНОВИТЬ", DownloadIcon, !installing);
                return;
            }

            if (updating)
            {
                Primary("ПАУЗА", PauseIcon, true);
                return;
            }
            if (launching)
            {
                Status("Запускаю игру…", orange);
                Primary("ЗАПУСК", PlayIcon, false);
                return;
            }
            bool running = RunningGame() != null;
            if (running)
            {
                Status("Игра запущена", green);
                Primary("В ИГРЕ", RunningIcon, false);
                return;
            }

            // An installed game falls through to the states below during a check, so play stays
            // available while the server is queried.
            if (checking && !Installed)
            {
                Status("Проверяю обновления…", orange);
                Primary("СКАЧАТЬ", DownloadIcon, false);
                return;
            }
            if (Outdated)
            {
                Status(HasPartial ? "Загрузка на паузе"
                    : Installed ? "Доступно обновление " + Tag(latest.build) : "Игра не установлена", orange);
                Primary(HasPartial ? "ПРОДОЛЖИТЬ" : Installed ? "ОБНОВИТЬ" : "СКАЧАТЬ", DownloadIcon, true);
            }
            else if (damaged && Installed)
            {
                // Repair needs the server build, so without it the button shows the play label but
                // stays disabled.
                Status("Повреждены файлы", orange);
                Primary(latest != null ? "ВОССТАНОВИТЬ" : "ИГРАТЬ", latest != null ? DownloadIcon : PlayIcon, latest != null);
            }
            else if (Installed)
            {
                Status(offline ? "Готово · нет связи с сервером" : "Готово к запуску", green);
                Primary("ИГРАТЬ", PlayIcon, true);
            }
            else
            {
                Status(offline ? "Нет связи с сервером" : "Игра не установлена", orange);
                // The button is enabled when no check runs; with latest still null, Primary then
                // retries the check.
                Primary("СКАЧАТЬ", DownloadIcon, !checking);
            }
        }

        /// <summary>
        /// Click handler of the main button, in the same order as UpdateStatus. During an update it
        /// only cancels, which pauses the download. With no server info and nothing installed it
        /// retries the check. Otherwise it repairs or updates when needed, and plays the game if
        /// neither is needed.
        /// </summary>
        async Task Primary()
        {
            if (setupMode) { Setup(); return; }
            if (updating) { if (updateCancel != null) updateCancel.Cancel(); return; }
            if (latest == null && !Installed)
            {
                await CheckUpdates(true);
                return;
            }
            // When damaged, only the paths verification flagged are passed; null asks the updater
            // for a full update.
            if (Outdated || (damaged && latest != null)) await StartUpdate(damaged ? repairPaths : null);
            else await Play();
        }

        /// <summary>
        /// Walks to the innermost exception and turns common network failures into short user
        /// phrases. An HTTP error response takes precedence and shows its numeric code, so a 503
        /// reply yields the server-error text with 503. Socket errors read as an unresponsive
        /// server; anything else shows its own message.
        /// </summary>
        static string Reason(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            var web = e as WebException;
            if (web != null && web.Response is HttpWebResponse)
                return "сервер ответил ошибкой " + (int)((HttpWebResponse)web.Response).StatusCode + ".";
            if (web != null) switch (web.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "нет интернета или не найден адрес сервера.";
                case WebExceptionStatus.ConnectFailure: return "сервер не отвечает.";
                case WebExceptionStatus.Timeout: return "сервер слишком долго не отвечает.";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "не удалось установить защищённое соединение.";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return "соединение прервалось.";
            }
            if (e is System.Net.Sockets.SocketException) return "сервер не отвечает.";
            return e.Message;
        }

        /// <summary>
        /// Keeps only the part after the last space of a build string, so "beta 12" becomes "12". A
        /// build without spaces, or null, is returned unchanged.
        /// </summary>
        static string Tag(string build)
        {
            int i = build == null ? -1 : build.LastIndexOf(' ');
            return i >= 0 ? build.Substring(i + 1) : build;
        }

        /// <summary>
        /// Gb always gives one decimal in the current culture. Size switches units at 1 GiB:
        /// 536870912 bytes shows as 512 in megabytes, 2147483648 as 2.0 in gigabytes, or 2,0 in
        /// cultures that use a comma.
        /// </summary>
        static string Gb(long bytes) { return (bytes / 1024.0 / 1024 / 1024).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture); }
        static string Size(long bytes)
        {
            if (bytes < 1024L * 1024 * 1024)
                return (bytes / 1024.0 / 1024).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " МБ";
            return Gb(bytes) + " ГБ";
        }

        /// <summary>
        /// Setup needs the latest build only for its size. A failure is logged, and the page keeps
        /// showing just the free space.
        /// </summary>
        async Task FetchForSetup()
        {
            try
            {
                latest = await Task.Run(delegate { return GameUpdater.FetchLatest(CancellationToken.None); });
                if (refreshSetupSpace != null) refreshSetupSpace();
            }
            catch (Exception e) { Log("setup fetch " + e.Message); }
        }

        /// <summary>
        /// Builds the setup page in the content panel. The chosen folder persists in setupFolder
        /// across rebuilds. The install button sits on its own frosted face registered as
        /// setupLens, which Page drops when another page replaces this one.
        /// </summary>
        void Setup()
        {
            if (setupFolder == null) setupFolder = Installer.DefaultFolder();
            var panel = Page("Установка NortaTor", "Выбери папку для игры. Обновления будут скачиваться туда же.", "");
            panel.Children.Add(Text("Папка установки", 20, true));

            var path = Text(setupFolder, 15, false);
            panel.Children.Add(path);

            var space = Text("", 13, false);
            panel.Children.Add(space);

            // Reads the free space on the drive that holds setupFolder. Any error, such as a drive
            // that is not ready, blanks the line instead of failing the page.
            Action refresh = delegate
            {
                path.Text = setupFolder;
                try
                {
                    var drive = new DriveInfo(Path.GetPathRoot(setupFolder));
                    space.Text = (latest != null && latest.totalBytes > 0 ? "Для игры нужно " + Size(latest.totalBytes) + ". " : "") +
                        "Свободно " + Gb(drive.AvailableFreeSpace) + " ГБ.";
                }
                catch (Exception) { space.Text = ""; }
            };
            refreshSetupSpace = refresh;
            refresh();

            panel.Children.Add(Action("Выбрать другую папку", delegate
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Куда установить NortaTor" })
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Installer.Target turns the folder picked in the dialog into the folder
                        // actually used and displayed.
                        setupFolder = Installer.Target(dialog.SelectedPath);
                        refresh();
                    }
            }));

            var desktop = new CheckBox
            {
                Content = "Ярлык на рабочем столе", Style = (Style)window.FindResource("Switch"),
                IsChecked = true, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 3, 0, 18)
            };
            panel.Children.Add(desktop);

            var result = Text("", 14, false);
            // The checkbox is read when the button is clicked, not when the page is built.
            var install = Action("Установить", async delegate { await Install(desktop.IsChecked == true, result); });
            var shell = new Grid { Width = 178, Height = 46, HorizontalAlignment = HorizontalAlignment.Left, RenderTransformOrigin = new Point(.5, .5) };
            var face = new Border
            {
                Style = (Style)window.FindResource("Optical"), CornerRadius = new CornerRadius(18), Background = orange
            };
            // The button is made transparent so the tinted frosted face behind it in the same grid
            // cell shows through.
            install.Background = Brushes.Transparent;
            install.Foreground = new SolidColorBrush(Color.FromRgb(14, 26, 35));
            install.FontWeight = FontWeights.SemiBold;
            install.HorizontalAlignment = HorizontalAlignment.Stretch;
            install.Margin = new Thickness(0);
            shell.Children.Add(face);
            shell.Children.Add(install);
            panel.Children.Add(shell);
            panel.Children.Add(result);

            setupLens = AddLens(face, 18, .28, 0xDB9850);
            BindButtonMotion(shell, install, face);
        }

        /// <summary>
        /// The installing flag stops a second click from starting another install. The copy runs on
        /// a worker with the size of the latest build as the space requirement, or 0 when unknown.
        /// On success the installed launcher starts with --first-run and this window closes without
        /// the confirmation prompt. On failure the error is shown and the button is enabled again.
        /// </summary>
        async Task Install(bool desktop, TextBlock result)
        {
            if (installing) return;
            installing = true;
            UpdateStatus();
            result.Text = "Устанавливаю…";
            string folder = setupFolder;
            long need = latest != null ? latest.totalBytes : 0;
            try
            {
                string exe = await Task.Run(delegate
                {
                    return Installer.Install(folder, desktop, need);
                });
                Log("installed to " + folder);
                var info = new ProcessStartInfo(exe, "--first-run");
                info.UseShellExecute = false;
                info.WorkingDirectory = folder;
                Process.Start(info);
                closeConfirmed = true;
                window.Close();
            }
            catch (Exception e)
            {
                result.Text = "Не удалось установить: " + e.Message;
                Log("install error " + e);
                installing = false;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Skipped while a check or update runs, and in setup mode. After fetching the latest build
        /// it may hand over to a newer launcher and stop. Otherwise it starts the update only when
        /// autoStart is set, the game is outdated and the game is not running; an installed but
        /// outdated game just gets a notice. A failed fetch sets offline, keeps the previous latest
        /// value and offers a retry.
        /// </summary>
        async Task CheckUpdates(bool autoStart)
        {
            if (checking || updating || setupMode) return;
            checking = true;
            UpdateStatus();
            try
            {
                latest = await Task.Run(delegate { return GameUpdater.FetchLatest(CancellationToken.None); });
                offline = false;
                Log("latest " + latest.build);
                // selfUpdated is true for a launcher started with --updated, so such a run never
                // swaps itself again.
                if (!selfUpdated && GameUpdater.NewerLauncher(latest.launcher) && await SelfUpdate(latest.launcher)) return;
            }
            catch (Exception e)
            {
                offline = true;
                Log("update check failed " + e);
                Notice((Installed ? "Не удалось проверить обновления: " : "Не удалось связаться с сервером обновлений: ")
                    + Reason(e) + (Installed ? " Играть можно и так." : " Проверь интернет."), "Повторить", delegate { CheckUpdates(true); });
            }
            finally { checking = false; }
            UpdateStatus();
            // Starting an update also needs the game closed; with the game running, or without
            // autoStart, an installed game only gets a notice whose button opens the Updates page.
            if (Outdated && autoStart && RunningGame() == null)
                await StartUpdate(damaged ? repairPaths : null);
            else if (Outdated && Installed)
                Notice("Вышло обновление " + Tag(latest.build) + ". Нажми «Обновить».", "Что нового", delegate { Updates(); });
        }

        /// <summary>
        /// Downloads the announced launcher, then trusts the version inside the file rather than
        /// the announcement. A staged file that is not newer than the running assembly is deleted,
        /// and false lets the update check continue. Otherwise the files are swapped and the new
        /// exe starts with --updated, which waits up to 20 s in Main for this instance's mutex. The
        /// window then closes, and true tells CheckUpdates to stop.
        /// </summary>
        async Task<bool> SelfUpdate(LauncherInfo info)
        {
            try
            {
                Status("Обновляю лаунчер…", orange);
                string exe = LauncherExe;
                string staged = await Task.Run(delegate
                {
                    return GameUpdater.DownloadLauncher(info, exe, CancellationToken.None);
                });
                var version = AssemblyName.GetAssemblyName(staged).Version;
                var running = Assembly.GetExecutingAssembly().GetName().Version;
                if (version <= running)
                {
                    Log("launcher update skipped: server announced " + info.version + ", file is " + version);
                    try { File.Delete(staged); } catch { }
                    Status("Проверяю обновления…", orange);
                    return false;
                }
                GameUpdater.SwapLauncher(exe, staged);
                Log("launcher updated to " + info.version);
                var next = new ProcessStartInfo(exe, "--updated");
                next.UseShellExecute = false;
                next.WorkingDirectory = root;
                Process.Start(next);
                closeConfirmed = true;
                window.Close();
                return true;
            }
            catch (Exception e)
            {
                Log("launcher update failed " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Refuses while updating, without server info, during file verification, while the game
        /// runs, or when the launcher folder is not writable. The updater runs on a worker with
        /// snapshots of latest, manifest, the repair set and the token, while progressTimer polls
        /// its counters. Cancellation becomes a pause whose resume button reuses the same repair
        /// set, and other errors go to UpdateFailed. The finally block always clears the flag,
        /// hides the bar and disposes the token source.
        /// </summary>
        async Task StartUpdate(ICollection<string> repair)
        {
            if (updating || latest == null) return;
            if (verifying) { Notice("Дождись окончания проверки файлов."); return; }
            if (RunningGame() != null) { Notice("Закрой игру, чтобы скачать обновление."); return; }
            string problem = WriteProblem();
            if (problem != null)
            {
                Notice(problem, "Открыть папку", delegate { OpenFolder(); });
                return;
            }
            updating = true;
            updateCancel = new CancellationTokenSource();
            updater = new GameUpdater(root, Log);
            lastNetwork = 0;
            lastTick = DateTime.UtcNow;
            speed = 0;
            var bar = Find<ProgressBar>("UpdateBar");
            var detail = Find<TextBlock>("UpdateDetail");
            // Removes any value animation left from an earlier run; an active animation would keep
            // overriding the local Value and the bar would not restart at 0.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = 0;
            bar.Visibility = Visibility.Visible;
            detail.Text = "";
            detail.Visibility = Visibility.Visible;
            UpdateStatus();
            ShowProgress();
            progressTimer.Start();
            // Clears the old notice text and its action button.
            Notice("");
            var target = latest;
            var local = manifest;
            var token = updateCancel.Token;
            try
            {
                // Replaces the manifest only on success; after a pause or error the field keeps
                // the previous manifest.
                manifest = await Task.Run(delegate { return updater.Run(target, local, repair, token); });
                damaged = false;
                repairPaths = null;
                Find<TextBlock>("BuildCaption").Text = "Сборка " + Tag(manifest.build);
                // A null local manifest means this was a first install, which gets the installed
                // message instead of the update message.
                Notice(local == null ? "Игра установлена. Можно играть." : "Обновление " + Tag(manifest.build) + " установлено.");
            }
            catch (OperationCanceledException)
            {
                Notice("Загрузка на паузе. Уже скачанное сохранится.", "Продолжить", delegate { StartUpdate(repair); });
                Log("update paused");
            }
            catch (Exception e)
            {
                UpdateFailed(e, repair);
                Log("update error " + e);
            }
            finally
            {
                updating = false;
                progressTimer.Stop();
                bar.Visibility = Visibility.Collapsed;
                detail.Visibility = Visibility.Collapsed;
                updateCancel.Dispose(); updateCancel = null;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Called every 300 ms by progressTimer. A new rate sample is taken only after at least 0.9
        /// s. The first sample is used as is; later ones are blended 70 % old and 30 % new, so 10
        /// MB/s and a 20 MB/s sample give 13 MB/s. Counters are read with Interlocked because the
        /// worker writes them.
        /// </summary>
        void ShowProgress()
        {
            if (updater == null || !updating) return;
            var now = DateTime.UtcNow;
            double elapsed = (now - lastTick).TotalSeconds;
            long net = Interlocked.Read(ref updater.Network);
            if (elapsed >= 0.9)
            {
                double sample = (net - lastNetwork) / elapsed;
                speed = speed <= 0 ? sample : speed * .7 + sample * .3;
                lastNetwork = net;
                lastTick = now;
            }
            long total = Interlocked.Read(ref updater.Total);
            long done = Math.Max(0, Interlocked.Read(ref updater.Done));
            var bar = Find<ProgressBar>("UpdateBar");
            var detail = Find<TextBlock>("UpdateDetail");
            string stage = updater.Stage;
            // Only the download stage with a known total gets a determinate bar and a percentage;
            // every other stage shows an indeterminate bar and the current file.
            if (stage == "Скачиваю" && total > 0)
            {
                bar.IsIndeterminate = false;
                bar.Maximum = total;
                SetProgress(bar, Math.Min(total, done));
                // done is clamped to total, so the percentage never passes 100. The division is
                // integer, so 3 of 7 bytes shows 42.
                Status("Загрузка " + (Math.Min(total, done) * 100 / total) + "%", orange);
                string line = Size(done) + " из " + Size(total);
                // Rate and remaining time appear only above 64 KiB/s, so early or stalled samples
                // do not produce huge estimates.
                if (speed >= 64 * 1024)
                {
                    line += " · " + (speed / 1024 / 1024).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " МБ/с";
                    // Remaining bytes divided by bytes per second and by 60 gives minutes: 600 MB
                    // left at 5 MB/s gives 2. A value below 1 shows the under-a-minute text;
                    // anything else is rounded up.
                    double seconds = (total - done) / speed / 60;
                    line += seconds < 1 ? " · меньше минуты" : " · ещё " + Math.Ceiling(seconds) + " мин";
                }
                detail.Text = line;
            }
            else
            {
                bar.IsIndeterminate = true;
                Status(stage + "…", orange);
                string file = updater.Current ?? "";
                // A long path keeps its last 41 characters after an ellipsis, so the text is at
                // most 42 characters.
                detail.Text = file.Length > 42 ? "…" + file.Substring(file.Length - 41) : file;
            }
        }

        void Notice(string text) { Notice(text, null, null); }

        /// <summary>
        /// Tests write access by creating and deleting an empty probe file in the launcher folder,
        /// and returns null when both work. Access denied returns advice to move the folder or run
        /// as administrator; other I/O errors return their message. Exceptions of other types
        /// propagate to the caller.
        /// </summary>
        string WriteProblem()
        {
            try
            {
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return "Нет прав на запись в папку " + root.TrimEnd('\\') + ". Перенеси NortaTor в папку пользователя или запусти лаунчер от имени администратора.";
            }
            catch (IOException e){ return "Папка игры недоступна: " + e.Message; }
        }

        /// <summary>
        /// Picks the message and follow-up button from the exception and its innermost cause, in a
        /// fixed order. Access problems come first and re-probe the folder to tell a read-only
        /// folder from locked files. Next come the disk-space error (matched by its message
        /// prefix), network errors (which also set offline) and data validation errors. An
        /// InvalidOperationException is shown without a retry, and anything else gets a retry.
        /// Every retry reuses the same repair set.
        /// </summary>
        void UpdateFailed(Exception e, ICollection<string> repair)
        {
            Exception inner = e;
            while (inner.InnerException != null) inner = inner.InnerException;
            Action retry = delegate { StartUpdate(repair); };
            if (e is UnauthorizedAccessException || inner is UnauthorizedAccessException)
            {
                string reason = WriteProblem();
                if (reason == null) reason = "Нет доступа к файлам игры. Закрой программы, которые их используют, и повтори.";
                Notice(reason, "Открыть папку", delegate { OpenFolder(); });
            }
            else if (e.Message.StartsWith("Недостаточно места"))
                Notice(e.Message + " Освободи место и продолжи, скачанное сохранится.", "Продолжить", retry);
            else if (inner is WebException)
            {
                offline = true;
                Notice("Нет связи с сервером обновлений (" + Reason(e) + "). Скачанное сохранено, загрузка продолжится с того же места.", "Повторить", retry);
            }
            else if (e is InvalidDataException || inner is InvalidDataException)
                Notice("Файлы с сервера не прошли проверку: " + inner.Message + " Попробуй ещё раз.", "Повторить", retry);
            else if (e is InvalidOperationException)
                Notice(e.Message);
            else
                Notice("Загрузка не завершена: " + inner.Message, "Повторить", retry);
        }

        /// <summary>
        /// Logs live under per-user local data, the same folder Play passes to the game as
        /// -logFile. The test profile does not redirect it. The folder is created first so Explorer
        /// opens an existing path.
        /// </summary>
        void OpenLogs()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTor", "Logs");
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception e) { Notice("Не удалось открыть журналы: " + e.Message); }
        }

        /// <summary>
        /// Switches from home to the shared content page, clears its body and returns it for the
        /// caller to fill. An empty selected value hides the nav indicator, as the setup page does.
        /// Dropping setupLens keeps the lens list from gathering faces of discarded setup pages.
        /// </summary>
        StackPanel Page(string title, string subtitle, string selected)
        {
            if (setupLens != null) { lenses.Remove(setupLens); setupLens = null; }
            Find<Border>("NavIndicator").Visibility = selected == "" ? Visibility.Collapsed : Visibility.Visible;
            Find<Grid>("HomePage").Visibility = Visibility.Collapsed;
            Find<Grid>("ContentPage").Visibility = Visibility.Visible;
            Find<TextBlock>("PageTitle").Text = title;
            Find<TextBlock>("PageSubtitle").Text = subtitle;
            var body = Find<StackPanel>("PageBody");
            body.Children.Clear();
            Find<ScrollViewer>("PageScroll").ScrollToTop();
            SelectNav(selected);
            Reveal(Find<StackPanel>("PageHost"), 0, 24);
            return body;
        }

        /// <summary>
        /// The reveal animation plays only when home was hidden, so clicking Home while already
        /// there does not replay it.
        /// </summary>
        void Home()
        {
            Find<Border>("NavIndicator").Visibility = Visibility.Visible;
            bool appear = Find<Grid>("HomePage").Visibility != Visibility.Visible;
            Find<Grid>("HomePage").Visibility = Visibility.Visible;
            Find<Grid>("ContentPage").Visibility = Visibility.Collapsed;
            SelectNav("Home");
            if (appear)
            {
                Reveal(Find<StackPanel>("HeroText"), 0, 12);
                Reveal(Find<Grid>("LaunchBar"), 30, 24);
            }
        }

        /// <summary>
        /// Line height is 1.5 times the font size, so 20 px text gets 30 px lines; headings are
        /// white and semibold, other text muted.
        /// </summary>
        TextBlock Text(string value, int size, bool heading)
        {
            return new TextBlock
            {
                Text = value, FontSize = size, Foreground = heading ? Brushes.White : muted,
                TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5,
                Margin = new Thickness(0, 0, 0, 14), FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        Button Action(string value, RoutedEventHandler handler)
        {
            var button = new Button
            {
                Content = value, Style = (Style)window.FindResource("Ghost"), Foreground = orange,
                FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 18)
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Rebuilt from scratch on each visit. Release notes appear only when the server sent them,
        /// titled by whether the installed build equals the latest. Without server info, a retry
        /// card checks again without auto-start and rebuilds this page. A running verification gets
        /// its progress controls added again, so returning here shows live progress.
        /// </summary>
        void Updates()
        {
            var panel = Page("Обновления", manifest == null ? "Игра ещё не скачана." : "Установлена сборка " + Tag(manifest.build) + ".", "Updates");
            if (latest != null && latest.notes != null && latest.notes.Length > 0)
            {
                bool installed = manifest != null && manifest.build == latest.build;
                var notes = Card(panel, installed ? "В этой сборке" : "В обновлении " + Tag(latest.build), null);
                foreach (string note in latest.notes)
                    notes.Children.Add(new TextBlock { Text = "•  " + note, FontSize = 15, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, LineHeight = 23, Margin = new Thickness(0, 0, 0, 8) });
            }
            if (latest == null)
            {
                var retry = Card(panel, "Список изменений", "Сервер обновлений сейчас не отвечает, поэтому что нового — пока не видно. Установленная сборка запускается и без него.");
                retry.Children.Add(Ghost(checking ? "Проверяю…" : "Повторить", async delegate { await CheckUpdates(false); Updates(); }));
            }
            var services = Card(panel, "Как ставятся обновления",
                "При запуске лаунчер проверяет сервер и скачивает только изменённые файлы, а в больших файлах только изменённые части. Прерванная загрузка продолжится с того же места.");
            var row = new WrapPanel();
            // This button checks with auto-start. CheckUpdates awaits any update it starts, so the
            // rebuild usually happens only after that update has ended.
            row.Children.Add(Ghost(checking ? "Проверяю…" : "Проверить обновления", async delegate { await CheckUpdates(true); if (!updating) Updates(); }));
            row.Children.Add(Ghost("Проверить файлы", async delegate { await Verify(); }));
            services.Children.Add(row);
            // AddVerifyProgress reassigns the verify fields, so Verify's progress callback writes
            // into these newest controls.
            if (verifying) AddVerifyProgress(panel);
        }

        /// <summary>
        /// Opens the Game folder when it exists, otherwise the launcher folder; the path is quoted
        /// so spaces survive.
        /// </summary>
        void OpenFolder()
        {
            try
            {
                string path = Directory.Exists(GameRoot) ? GameRoot : root;
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                Log("game folder opened");
            }
            catch (Exception e) { Notice("Не удалось открыть папку: " + e.Message); }
        }

        /// <summary>
        /// Reads manifest.files for the bar maximum, so it needs a loaded manifest; both callers
        /// reach it only while a verification is running, which requires one.
        /// </summary>
        void AddVerifyProgress(StackPanel body)
        {
            verifyText = Text("Подготовка проверки…", 17, true);
            verifyPath = Text("", 12, false);
            verifyBar = new ProgressBar
            {
                Height = 5, Minimum = 0, Maximum = manifest.files.Length,
                Foreground = orange, Background = new SolidColorBrush(Color.FromRgb(47, 51, 55)), Margin = new Thickness(0, 8, 0, 14)
            };
            body.Children.Add(verifyText);
            body.Children.Add(verifyBar);
            body.Children.Add(verifyPath);
            body.Children.Add(Action("Остановить проверку",
                delegate { if (verifyCancel != null) verifyCancel.Cancel(); }));
        }

        /// <summary>
        /// A second request during a check just opens the Updates page with live progress.
        /// GameFiles.Verify runs on a worker; its callback reports at most every 120 ms plus once
        /// at the final count, and Progress, created on the UI thread, brings the count back there.
        /// The result sets damaged and repairPaths and builds a page listing up to 12 failures,
        /// with a repair button when the server is known. Cancellation returns home, and the
        /// finally block clears the flags and controls.
        /// </summary>
        async Task Verify()
        {
            if (verifying) { Updates(); return; }
            if (setupMode || updating)
            {
                Notice(updating ? "Дождись окончания загрузки." : "Сначала установи игру.");
                return;
            }
            if (manifest == null)
            {
                Notice("Игра ещё не скачана. Нажми «Скачать».");
                return;
            }

            verifying = true;
            verifyCancel = new CancellationTokenSource();
            Find<Button>("PlayButton").IsEnabled = false;
            Status("Проверяю файлы…", orange);
            var panel = Page("Проверка файлов",
                "Контрольные суммы SHA-256. Лаунчером можно пользоваться и во время проверки.", "Updates");
            AddVerifyProgress(panel);
            var clock = Stopwatch.StartNew();
            long last = 0;
            try
            {
                var progress = new Progress<int>(count =>
                {
                    if (verifyBar != null) { verifyBar.Value = count; verifyText.Text = "Проверено " + count + " из " + manifest.files.Length + " файлов"; }
                });
                VerifyResult result = await Task.Run(() =>
                    GameFiles.Verify(GameRoot, manifest, verifyCancel.Token, (count, bytes, path) =>
                    {
                        // With 3000 files the bar moves about every 120 ms and gets one more
                        // report at exactly 3000, so it always ends full.
                        if (clock.ElapsedMilliseconds - last > 120 || count == manifest.files.Length)
                        {
                            last = clock.ElapsedMilliseconds;
                            ((IProgress<int>)progress).Report(count);
                        }
                    }));
                // A clean result also clears repairPaths, so an earlier repair set is not reused.
                damaged = result.failures.Count > 0;
                repairPaths = damaged ? result.badPaths : null;
                panel = Page(damaged ? "Нужно восстановить файлы" : "Файлы в порядке",
                    "Проверено " + result.checkedFiles + " файлов за " +
                    clock.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " с.", "Updates");
                if (damaged)
                {
                    panel.Children.Add(Text("Несовпадений: " + result.failures.Count + ". Лаунчер скачает заново только эти файлы.", 17, true));
                    foreach (string failure in result.failures.Take(12))
                        panel.Children.Add(Text(failure, 13, false));
                    if (latest != null)
                        panel.Children.Add(Action("Восстановить файлы", async delegate { Home(); await StartUpdate(repairPaths); }));
                    else
                        panel.Children.Add(Text("Нет связи с сервером. Восстановление станет доступно, когда сервер ответит.", 14, false));
                    Notice("Найдены повреждённые или отсутствующие файлы.");
                }
                else
                {
                    panel.Children.Add(Text("Все файлы соответствуют сборке. Можно запускать игру.", 18, true));
                    Notice("Проверка завершена, все файлы на месте.");
                }
                panel.Children.Add(Action("На главную", delegate { Home(); }));
                Log("verify complete files=" + result.checkedFiles + " failures=" + result.failures.Count);
            }
            catch (OperationCanceledException)
            {
                Notice("Проверка остановлена. Файлы не изменялись.");
                Home();
                Log("verify cancelled");
            }
            catch (Exception e)
            {
                Notice("Проверка не завершена: " + e.Message);
                Log("verify error " + e.Message);
            }
            finally
            {
                verifying = false;
                verifyCancel.Dispose();
                verifyCancel = null;
                verifyBar = null;
                verifyText = null;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Ignored while another operation or the game is running. A missing or damaged install
        /// offers a fresh download, or verification when the server is unknown. Settings are
        /// written before the start, and the exe gets resolution and window-mode arguments plus a
        /// log file path. After 1.8 s an early exit is reported with its code; otherwise the
        /// launcher minimizes itself when that option is on.
        /// </summary>
        async Task Play()
        {
            if (launching || verifying || updating || RunningGame() != null) return;
            if (!Installed || damaged)
            {
                Notice("Не найдены файлы игры.",
                    latest != null ? "Скачать заново" : "Проверить файлы",
                    delegate { if (latest != null) StartUpdate(null); else Verify(); });
                UpdateStatus();
                return;
            }

            launching = true;
            UpdateStatus();
            try
            {
                string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTor", "Logs");
                Directory.CreateDirectory(logDirectory);
                SaveSettings();
                string args = LaunchArguments() + " -logFile \"" + Path.Combine(logDirectory, "Player.log") + "\"";
                child = Process.Start(new ProcessStartInfo
                {
                    FileName = Exe, Arguments = args, WorkingDirectory = GameRoot, UseShellExecute = false
                });
                Log("game started pid=" + child.Id + " build=" + manifest.build);
                Notice("Игра запускается в отдельном окне.");
                await Task.Delay(1800);
                if (child.HasExited)
                {
                    Notice("Игра закрылась при запуске (код " + child.ExitCode + "). Подробности в журнале.",
                        "Открыть журналы", delegate { OpenLogs(); });
                    Log("game early exit code=" + child.ExitCode);
                }
                else if (settings.minimize)
                    window.WindowState = WindowState.Minimized;
            }
            catch (Exception e)
            {
                Notice("Не удалось запустить игру: " + e.Message, "Проверить файлы", delegate { Verify(); });
                Log("game launch error " + e.Message);
            }
            finally
            {
                launching = false;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Headless check for scripts. It verifies the Game folder against the local manifest and
        /// writes the serialized result next to the launcher. Exit code 0 means no failures and 2
        /// means mismatches. Code 3 means the check could not run, with the error message written
        /// to the same file.
        /// </summary>
        static int VerifyCli()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                var result = GameFiles.Verify(Path.Combine(root, "Game"), GameFiles.Load(root), CancellationToken.None, null);
                File.WriteAllText(Path.Combine(root, "verification-result.json"), new JavaScriptSerializer().Serialize(result), Encoding.UTF8);
                return result.failures.Count == 0 ? 0 : 2;
            }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(root, "verification-result.json"), new JavaScriptSerializer().Serialize(new { error = e.Message }), Encoding.UTF8);
                return 3;
            }
        }

        /// <summary>
        /// Headless full update to the latest server build, logging to update-log.txt in the
        /// launcher folder. A manifest that is missing or unreadable is passed as null. Success
        /// writes the build, file count and byte counters and returns 0; any failure writes the
        /// error message and returns 3.
        /// </summary>
        static int UpdateCli()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string result = Path.Combine(root, "update-result.json");
            try
            {
                var target = GameUpdater.FetchLatest(CancellationToken.None);
                GameManifest local = null;
                try { if (File.Exists(Path.Combine(root, "game-manifest.json"))) local = GameFiles.Load(root); } catch (Exception) { }
                // The log delegate swallows its own write errors so logging cannot fail the
                // update.
                var updater = new GameUpdater(root, m => {
                    try { File.AppendAllText(Path.Combine(root, "update-log.txt"), DateTime.UtcNow.ToString("o") + " " + m + Environment.NewLine); } catch { }
                });
                var manifest = updater.Run(target, local, null, CancellationToken.None);
                File.WriteAllText(result, new JavaScriptSerializer().Serialize(new
                {
                    build = manifest.build,
                    files = updater.FilesTotal,
                    bytes = updater.Total,
                    network = updater.Network
                }), Encoding.UTF8);
                return 0;
            }
            catch (Exception e)
            {
                File.WriteAllText(result, new JavaScriptSerializer().Serialize(new { error = e.Message }), Encoding.UTF8);
                return 3;
            }
        }

        /// <summary>
        /// Only a copy marked by launcher.install is removed; otherwise the user is told to delete
        /// the folder, and the exit code is 1. --quiet skips only the confirmation, not the
        /// running-game check. Declining returns 0.
        /// </summary>
        static int Uninstall(bool quiet)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(Path.Combine(folder, Installer.Marker)))
            {
                MessageBox.Show("Эта копия NortaTor поставлена без установщика. Просто удали папку:\n" + folder, "NortaTor");
                return 1;
            }
            if (!quiet && MessageBox.Show("Удалить NortaTor вместе с файлами игры?\n" + folder,
                    "NortaTor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return 0;
            if (GameUpdater.GameRunning(folder))
            {
                MessageBox.Show("Сначала закрой игру.", "NortaTor");
                return 1;
            }
            try
            {
                Installer.Uninstall(folder);
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("Не удалось удалить: " + e.Message, "NortaTor");
                return 1;
            }
        }

        /// <summary>
        /// Entry point. Network configuration runs first for every mode, and the three command-line
        /// modes return before any window or mutex exists. For the window, a session-local named
        /// mutex allows one launcher at a time. Relaunches after install, self-update or with
        /// --repair wait up to 20 s for the previous instance to release it, while normal starts
        /// give up at once. An abandoned mutex counts as acquired. Startup errors go to a file
        /// under the test profile, or to a message box otherwise.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            GameUpdater.ConfigureNetwork();
            string first = args.Length > 0 ? args[0] : "";
            if (first == "--verify-cli") return VerifyCli();
            if (first == "--update-cli") return UpdateCli();
            if (first == "--uninstall") return Uninstall(args.Contains("--quiet"));
            bool repair = args.Contains("--repair");
            using (var mutex = new Mutex(false, "Local\\NortaTorLauncher" + (string.IsNullOrEmpty(TestProfile) ? "" : "Test")))
            {
                bool acquired;
                try
                {
                    // The 20000 ms wait covers the window between the old instance calling Close
                    // and releasing the mutex in its finally block.
                    acquired = mutex.WaitOne(first == "--updated" || first == "--first-run" || repair ? 20000 : 0);
                }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                {
                    if (string.IsNullOrEmpty(TestProfile)) MessageBox.Show("Лаунчер NortaTor уже открыт.", "NortaTor");
                    return 0;
                }
                try
                {
                    new LauncherApp(first == "--first-run", first == "--updated", repair).Run();
                    return 0;
                }
                catch (Exception e)
                {
                    if (!string.IsNullOrEmpty(TestProfile))
                    {
                        try
                        {
                            Directory.CreateDirectory(TestProfile);
                            File.WriteAllText(Path.Combine(TestProfile, "startup-error.txt"), e.ToString());
                        }
                        catch { }
                        return 1;
                    }
                    MessageBox.Show("Не удалось открыть лаунчер.\n" + e.Message, "NortaTor", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 1;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        // ---- Панель: навигация и статистика игроков -----------------------

        /// <summary>
        /// Polled by RefreshOnline every 20 seconds; of the counters returned, only online is
        /// displayed.
        /// </summary>
        const string StatsUrl = "https://launcher-api.example/game/auth/stats";

        /// <summary>
        /// Wires the navigation buttons, window-level key and mouse capture, and the stats timer.
        /// Preview events on the window arrive before any control sees the input, so capture works
        /// wherever focus is. The first stats request runs when the window loads and then every 20
        /// s.
        /// </summary>
        void InitUi()
        {
            Find<TextBlock>("BrandText").FontFamily = display;
            Bind("NavHome", delegate { Home(); });
            Bind("NavGraphics", delegate { Graphics(); });
            Bind("NavControls", delegate { Controls(); });
            Bind("NavUpdates", delegate { Updates(); });
            Bind("NavLauncher", delegate { LauncherPage(); });

            // Registered before InitMotion adds Shortcuts, so a captured key already has Handled
            // set when Shortcuts runs.
            window.PreviewKeyDown += CaptureKey;
            window.PreviewMouseDown += CaptureMouse;
            if (settings.keys == null) settings.keys = new Dictionary<string, string>();

            onlineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            onlineTimer.Tick += async delegate { await RefreshOnline(); };
            window.Loaded += async delegate { onlineTimer.Start(); await RefreshOnline(); };
            SelectNav("Home");
        }

        /// <summary>
        /// Resets every nav button's colours, then animates the indicator only when the selection
        /// actually changed. Any page switch also ends a pending key capture.
        /// </summary>
        void SelectNav(string selected)
        {
            foreach (string name in NavNames)
            {
                var button = Find<Button>("Nav" + name);
                if (button == null) continue;
                button.Background = Brushes.Transparent;
                button.Foreground = name == selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(225, 234, 242));
                button.FontWeight = name == selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
            bool moved = selectedNav != selected;
            selectedNav = selected;
            MoveNavIndicator(moved);
            // With null, the chip of the abandoned capture is relabeled from its saved binding.
            StopListening(null);
        }

        /// <summary>
        /// Adds a divider before every card except the first in the body; the title has less bottom
        /// space when a subtitle follows.
        /// </summary>
        StackPanel Card(StackPanel body, string title, string subtitle)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 36) };
            if (body.Children.Count > 0)
                body.Children.Add(new Rectangle { Height = 1, Fill = line, Margin = new Thickness(0, 0, 0, 28) });
            card.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, subtitle == null ? 14 : 4) });
            if (subtitle != null)
                card.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = muted,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, LineHeight = 20, Margin = new Thickness(0, 0, 0, 14) });
            body.Children.Add(card);
            return card;
        }

        TextBlock Hint(string value)
        {
            return new TextBlock { Text = value, FontSize = 13, Foreground = muted,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, LineHeight = 20, Margin = new Thickness(0, 4, 0, 0) };
        }

        TextBlock Label(string value)
        {
            return new TextBlock { Text = value, FontSize = 13, Foreground = muted, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 10) };
        }

        /// <summary>
        /// Every check writes settings to disk at once. IsChecked is set in the initializer before
        /// the handler is attached, so building the page does not save.
        /// </summary>
        RadioButton Segment(string text, string group, bool selected, Action pick)
        {
            var option = new RadioButton { Content = text, GroupName = group, IsChecked = selected, Style = (Style)window.FindResource("Segment") };
            option.Checked += delegate { pick(); SaveSettings(); };
            return option;
        }

        /// <summary>
        /// As with Segment, the initial value is set before the handlers are attached, so only user
        /// toggles save.
        /// </summary>
        CheckBox Switch(string text, bool value, Action<bool> set)
        {
            var control = new CheckBox { Content = text, IsChecked = value, Style = (Style)window.FindResource("Switch") };
            control.Checked += delegate { set(true); SaveSettings(); };
            control.Unchecked += delegate { set(false); SaveSettings(); };
            return control;
        }

        Button Ghost(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Style = (Style)window.FindResource("Ghost"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 8, 0) };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Writes two files: the launcher's own settings with every field, and the game file with
        /// fps, vsync and the effective key of every action, defaults included. Errors are logged
        /// and shown rather than thrown; this matters because segment and switch handlers call this
        /// directly.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                var serializer = new JavaScriptSerializer();
                File.WriteAllText(settingsPath, serializer.Serialize(settings), Encoding.UTF8);
                var keys = new List<object>();
                foreach (string[] action in AllActions) keys.Add(new { id = action[0], key = KeyOf(action[0]) });
                Directory.CreateDirectory(Path.GetDirectoryName(GameSettingsPath));
                // UTF8Encoding(false) writes no byte-order mark, unlike Encoding.UTF8 used for the
                // launcher's own file above.
                File.WriteAllText(GameSettingsPath,
                    serializer.Serialize(new { fps = settings.fps, vsync = settings.vsync, keys }),
                    new UTF8Encoding(false));
            }
            catch (Exception e) { Log("settings save failed " + e.Message); Notice("Не удалось сохранить настройки: " + e.Message); }
        }

        /// <summary>
        /// A saved override wins, and an empty one counts as none. Next comes the default from the
        /// tables, then "None", which KeyName shows as a dash. For example, "jump" with no saved
        /// key gives "Space".
        /// </summary>
        string KeyOf(string id)
        {
            string key;
            if (settings.keys != null && settings.keys.TryGetValue(id, out key) && !string.IsNullOrEmpty(key)) return key;
            foreach (string[] action in AllActions)
                if (action[0] == id) return action[2];
            return "None";
        }

        static readonly Dictionary<string, string> ModeNames = new Dictionary<string, string>
        {
            { "Defuse", "Закладка бомбы" }, { "RankedDefuse", "Соревновательный" },
            { "Allies", "Союзники" }, { "ArmsRace", "Гонка вооружений" },
            { "DeathMatch", "Бой насмерть" }, { "TeamDeathMatch", "Командный бой" },
            { "Duel", "Дуэль" }, { "SniperDuel", "Снайперская дуэль" }, { "ArcadeZones", "Аркада" },
        };

        /// <summary>
        /// Chooses the Russian plural form from the last digit and the last two digits. 1, 21 and
        /// 101 take the singular form. 2–4 and 22–24 take the few form, except 12–14. Everything
        /// else, including 0, 11 and 25, takes the many form.
        /// </summary>
        static string Players(int n)
        {
            int last = n % 10, lastTwo = n % 100;
            return n + " " + ((last == 1 && lastTwo != 11) ? "игрок"
                : (last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14)) ? "игрока" : "игроков");
        }

        /// <summary>
        /// Downloads and parses the stats on a worker; UI updates run after the await, back on the
        /// dispatcher. Any failure, including bad JSON, greys the dot and shows the unavailable
        /// text until the next tick.
        /// </summary>
        async Task RefreshOnline()
        {
            if (onlineBusy) return;
            onlineBusy = true;
            try
            {
                OnlineStats stats = await Task.Run(delegate
                {
                    using (var web = new WebClient { Encoding = Encoding.UTF8 })
                        return new JavaScriptSerializer().Deserialize<OnlineStats>(web.DownloadString(StatsUrl));
                });
                Find<Ellipse>("OnlineDot").Fill = green;
                Find<TextBlock>("OnlineText").Text = Players(stats.online) + " онлайн";
            }
            catch (Exception e)
            {
                Find<Ellipse>("OnlineDot").Fill = new SolidColorBrush(Color.FromRgb(92, 96, 102));
                Find<TextBlock>("OnlineText").Text = "Сервер недоступен";
                Log("stats " + e.Message);
            }
            finally { onlineBusy = false; }
        }

        // ---- Страница: графика ---------------------------------------------

        string WindowMode
        {
            // An explicit mode wins when it is one of the three known values; otherwise the
            // fullscreen flag chooses borderless or window.
            get
            {
                if (settings.mode == "exclusive" || settings.mode == "borderless" || settings.mode == "window") return settings.mode;
                return settings.fullscreen ? "borderless" : "window";
            }
        }

        /// <summary>
        /// Builds the resolution and window flags for the game's command line. For example,
        /// 1920×1080 exclusive gives "-screen-width 1920 -screen-height 1080 -screen-fullscreen 1
        /// -window-mode exclusive".
        /// </summary>
        string LaunchArguments()
        {
            string mode = WindowMode;
            string size = "-screen-width " + settings.width + " -screen-height " + settings.height;
            if (mode == "window") return size + " -screen-fullscreen 0 -window-mode windowed";
            return size + " -screen-fullscreen 1 -window-mode " + (mode == "exclusive" ? "exclusive" : "borderless");
        }

        /// <summary>
        /// Lists the standard sizes that fit the primary screen and puts the native size first when
        /// it is not already listed. 1920×1080 is assumed as native when the screen bounds cannot
        /// be read. On a 1680×1050 screen, 1280×720, 1366×768, 1600×900, 1024×768 and 1280×960
        /// remain, with 1680×1050 inserted first.
        /// </summary>
        static List<int[]> Resolutions()
        {
            int nativeW = 1920, nativeH = 1080;
            try
            {
                var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                nativeW = bounds.Width;
                nativeH = bounds.Height;
            }
            catch (Exception) { }
            var list = new List<int[]>();
            int[][] standard = { new[]{1280,720}, new[]{1366,768}, new[]{1600,900}, new[]{1920,1080}, new[]{2560,1440},
                new[]{3840,2160}, new[]{1024,768}, new[]{1280,960}, new[]{1440,1080} };
            foreach (int[] size in standard)
                if (size[0] <= nativeW && size[1] <= nativeH) list.Add(size);
            if (!list.Any(r => r[0] == nativeW && r[1] == nativeH)) list.Insert(0, new[] { nativeW, nativeH });
            return list;
        }

        /// <summary>
        /// Rebuilt on each visit. Every radio group reflects the current settings, and each pick
        /// saves at once.
        /// </summary>
        void Graphics()
        {
            var panel = Page("Графика", "Применяется при следующем запуске. Частота кадров и VSync меняются и в запущенной игре, когда вернёшься в её окно.", "Graphics");
            var screen = Card(panel, "Экран", null);
            screen.Children.Add(Label("РАЗРЕШЕНИЕ"));
            var wide = new WrapPanel();
            var stretched = new WrapPanel();
            foreach (int[] size in Resolutions())
            {
                int w = size[0], h = size[1];
                // 4:3 sizes go into the separate stretched group: 1024×768 matches because 1024·3
                // equals 768·4, while 1366×768 does not.
                bool fourByThree = w * 3 == h * 4;
                (fourByThree ? stretched : wide).Children.Add(Segment(w + " × " + h, "res",
                    settings.width == w && settings.height == h,
                    delegate { settings.width = w; settings.height = h; }));
            }
            screen.Children.Add(wide);
            if (stretched.Children.Count > 0) { screen.Children.Add(Label("4:3 (РАСТЯНУТОЕ)")); screen.Children.Add(stretched); }

            screen.Children.Add(Label("РЕЖИМ ОКНА"));
            var row = new WrapPanel();
            row.Children.Add(Segment("Окно", "mode", WindowMode == "window",
                delegate { settings.mode = "window"; settings.fullscreen = false; }));
            row.Children.Add(Segment("Без рамки", "mode", WindowMode == "borderless",
                delegate { settings.mode = "borderless"; settings.fullscreen = true; }));
            row.Children.Add(Segment("Полный экран", "mode", WindowMode == "exclusive",
                delegate { settings.mode = "exclusive"; settings.fullscreen = true; }));
            screen.Children.Add(row);
            screen.Children.Add(Hint("«Полный экран» — эксклюзивный режим: меньше задержка ввода, и в нём работает масштабирование драйвера (NIS, RSR). Alt\u2060+\u2060Enter в игре переключает окно и полный экран."));

            var fps = Card(panel, "Частота кадров", null);
            var frames = new WrapPanel();
            // fps encodes three cases: negative keeps the game's own value, 0 removes the limit,
            // and a positive number is the cap.
            frames.Children.Add(Segment("Как в игре", "fps", settings.fps < 0, delegate { settings.fps = -1; }));
            foreach (int value in new[] { 60, 120, 144, 165, 240, 360 })
                frames.Children.Add(Segment(value.ToString(), "fps", settings.fps == value, delegate { settings.fps = value; }));
            frames.Children.Add(Segment("Без ограничений", "fps", settings.fps == 0, delegate { settings.fps = 0; }));
            fps.Children.Add(frames);
            fps.Children.Add(Switch("Вертикальная синхронизация (VSync)", settings.vsync, v => settings.vsync = v));
            fps.Children.Add(Hint("«Без ограничений» снимает лимит FPS. С VSync кадры идут с частотой монитора, без разрывов, но с чуть большей задержкой. «Как в игре» берёт значение из настроек игры."));
            FrameGeneration(panel);
        }

        /// <summary>
        /// Collects the distinct DriverDesc values from the subkeys of this class key, reading only
        /// four-character subkey names. Any registry error yields a shorter or empty list instead
        /// of an exception.
        /// </summary>
        static string[] VideoCards()
        {
            var found = new List<string>();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (key != null) foreach (string id in key.GetSubKeyNames())
                    {
                        if (id.Length != 4) continue;
                        try
                        {
                            using (var child = key.OpenSubKey(id))
                            {
                                string name = child == null ? null : child.GetValue("DriverDesc") as string;
                                if (!string.IsNullOrEmpty(name) && !found.Contains(name)) found.Add(name);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return found.ToArray();
        }

        /// <summary>
        /// Picks one card to describe: the first that matches the first vendor check, else the
        /// first matching the second check, else any card, else a placeholder. The hints below
        /// follow whichever vendor branch matched.
        /// </summary>
        void FrameGeneration(StackPanel body)
        {
            string[] cards = VideoCards();
            string nvidia = cards.FirstOrDefault(n => n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0);
            string amd = cards.FirstOrDefault(n => n.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0);
            string gpu = nvidia ?? amd ?? cards.FirstOrDefault() ?? "не определена";
            var block = Card(body, "Генерация кадров и апскейл", "Видеокарта: " + gpu);
            if (nvidia != null)
            {
                block.Children.Add(new TextBlock { Text = "NVIDIA Smooth Motion", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
                block.Children.Add(Hint("Генерация кадров драйвера для RTX 40 и RTX 50. NVIDIA App → Графика → Настройки программ → добавь NortaTor.exe из папки игры → Smooth Motion: Вкл."));
                block.Children.Add(new TextBlock { Text = "NVIDIA Image Scaling", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
                block.Children.Add(Hint("Апскейл для любой GeForce. Включи «Масштабирование изображения» в NVIDIA App, затем выбери здесь разрешение ниже родного и режим «Полный экран»."));
            }
            else if (amd != null)
            {
                block.Children.Add(new TextBlock { Text = "AMD Fluid Motion Frames", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
                block.Children.Add(Hint("Генерация кадров драйвера для Radeon RX 6000 и новее. AMD Software: Adrenalin → Игры → NortaTor → AMD Fluid Motion Frames: Вкл."));
                block.Children.Add(new TextBlock { Text = "Radeon Super Resolution", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
                block.Children.Add(Hint("Апскейл FSR на уровне драйвера. Включи RSR там же, затем выбери здесь разрешение ниже родного и режим «Полный экран»."));
            }
            else
            {
                block.Children.Add(Hint("У драйвера этой видеокарты нет своей генерации кадров. Её добавляет программа Lossless Scaling (Steam): запусти игру в режиме «Без рамки» и включи LSFG."));
            }
            block.Children.Add(Hint("DLSS и FSR внутри самой игры недоступны: её движок (Unity, DirectX 11) их не поддерживает. Генерация кадров драйвера даёт похожую плавность. Задержка ввода с ней немного растёт, поэтому в соревновательных матчах её лучше выключать."));
        }

        // ---- Страница: управление -------------------------------------------

        static IEnumerable<string[]> AllActions
        {
            // A fixed concatenation order that SaveSettings, KeyOf and Assign's conflict search
            // all share.
            get { return Movement.Concat(Combat).Concat(Slots).Concat(Interface); }
        }

        /// <summary>
        /// Rebuilds every chip from the current bindings. Reset clears all overrides so KeyOf
        /// returns the defaults, saves, rebuilds the page, and then writes the note into the new
        /// page's note block.
        /// </summary>
        void Controls()
        {
            var panel = Page("Управление", "Нажми на клавишу и затем на новую кнопку клавиатуры или мыши. Esc отменяет. Изменения сразу сохраняются, игра подхватит их при возвращении в её окно.", "Controls");
            chips.Clear();
            bindNote = Hint("");
            bindNote.Foreground = orange;
            bindNote.Margin = new Thickness(0, 0, 0, 12);
            bindNote.Visibility = Visibility.Collapsed;
            panel.Children.Add(bindNote);
            BindGroup(panel, "Движение", Movement);
            BindGroup(panel, "Бой", Combat);
            BindGroup(panel, "Оружие", Slots);
            BindGroup(panel, "Интерфейс", Interface);
            var reset = Card(panel, "Сброс", "Вернуть раскладку как в игре: WASD, пробел, Ctrl, Shift, ЛКМ и ПКМ.");
            reset.Children.Add(Ghost("Сбросить управление", delegate
            {
                settings.keys = new Dictionary<string, string>();
                SaveSettings();
                Controls();
                Note("Управление сброшено.");
            }));
        }

        /// <summary>
        /// Each row has the label on the left and a chip in an auto-sized right column, registered
        /// in chips by id. Dividers appear only between rows.
        /// </summary>
        void BindGroup(StackPanel body, string title, string[][] actions)
        {
            var card = Card(body, title, null);
            for (int i = 0; i < actions.Length; i++)
            {
                string[] action = actions[i];
                string id = action[0];
                Grid row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = action[1], FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
                var chip = new Button { Content = KeyName(KeyOf(id)), Style = (Style)window.FindResource("KeyChip") };
                Grid.SetColumn(chip, 1);
                // id and chip are declared inside the loop body, so each click handler captures
                // its own row's values.
                chip.Click += delegate { StartListening(id, chip); };
                row.Children.Add(chip);
                chips[id] = chip;
                card.Children.Add(row);
                if (i < actions.Length - 1)
                    card.Children.Add(new Rectangle { Height = 1, Fill = line, Margin = new Thickness(0, 4, 0, 0) });
            }
        }

        /// <summary>
        /// Does nothing until Controls has created the note block; null or empty text hides it.
        /// </summary>
        void Note(string text)
        {
            if (bindNote == null) return;
            bindNote.Text = text ?? "";
            bindNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Only one chip listens at a time, so an earlier capture is cancelled first and its label
        /// restored.
        /// </summary>
        void StartListening(string id, Button chip)
        {
            StopListening(null);
            listening = id;
            listeningChip = chip;
            chip.Content = "Нажми клавишу…";
            chip.Background = orange;
            chip.Foreground = new SolidColorBrush(Color.FromRgb(13, 14, 16));
            Note(null);
        }

        /// <summary>
        /// Clears the local colour values so the chip style applies again, and relabels the chip
        /// from KeyOf, which already reflects any new assignment.
        /// </summary>
        void StopListening(string assigned)
        {
            if (listeningChip != null)
            {
                listeningChip.ClearValue(Control.BackgroundProperty);
                listeningChip.ClearValue(Control.ForegroundProperty);
                listeningChip.Content = KeyName(KeyOf(listening));
            }
            listening = null;
            listeningChip = null;
        }

        /// <summary>
        /// Assigning a key that another action uses swaps the two. The other action receives this
        /// action's previous key, its chip is relabeled and a note names the swap. For example,
        /// giving "jump" the key R moves "reload" to Space. Settings are saved before capture ends.
        /// </summary>
        void Assign(string unity)
        {
            string id = listening;
            if (id == null) return;
            string previous = KeyOf(id);
            string other = AllActions.Select(a => a[0]).FirstOrDefault(x => x != id && KeyOf(x) == unity);
            settings.keys[id] = unity;
            if (other != null)
            {
                settings.keys[other] = previous;
                Button chip;
                if (chips.TryGetValue(other, out chip)) chip.Content = KeyName(previous);
                string label = AllActions.First(a => a[0] == other)[1];
                Note(KeyName(unity) + " была на «" + label + "», теперь там " + KeyName(previous) + ".");
            }
            SaveSettings();
            StopListening(unity);
        }

        /// <summary>
        /// With Alt held, WPF reports Key.System and the real key in SystemKey. Escape cancels the
        /// capture. A key without a mapping keeps the capture open and shows a note.
        /// </summary>
        void CaptureKey(object sender, KeyEventArgs e)
        {
            if (listening == null) return;
            e.Handled = true;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { StopListening(null); return; }
            string unity = UnityKey(key);
            if (unity == null) { Note("Эту клавишу назначить нельзя."); return; }
            Assign(unity);
        }

        /// <summary>
        /// Handled consumes the click, so it reaches no control. The three main buttons and
        /// XButton1 have their own names; any other button falls into "Mouse4".
        /// </summary>
        void CaptureMouse(object sender, MouseButtonEventArgs e)
        {
            if (listening == null) return;
            e.Handled = true;
            string unity = e.ChangedButton == MouseButton.Left ? "Mouse0"
                : e.ChangedButton == MouseButton.Right ? "Mouse1"
                : e.ChangedButton == MouseButton.Middle ? "Mouse2"
                : e.ChangedButton == MouseButton.XButton1 ? "Mouse3" : "Mouse4";
            Assign(unity);
        }

        /// <summary>
        /// Maps WPF keys to the stored key names. Letters and F-keys use the enum name, top-row
        /// digits become "Alpha" plus the digit and numpad digits "Keypad" plus the digit, so
        /// Key.D7 gives "Alpha7". Unlisted keys return null.
        /// </summary>
        static string UnityKey(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return k.ToString();
            if (k >= Key.D0 && k <= Key.D9) return "Alpha" + (k - Key.D0);
            if (k >= Key.NumPad0 && k <= Key.NumPad9) return "Keypad" + (k - Key.NumPad0);
            if (k >= Key.F1 && k <= Key.F12) return k.ToString();
            switch (k)
            {
                case Key.Space: return "Space"; case Key.Tab: return "Tab";
                case Key.Return: return "Return"; case Key.Back: return "Backspace";
                case Key.CapsLock: return "CapsLock"; case Key.Delete: return "Delete";
                case Key.Insert: return "Insert"; case Key.Home: return "Home";
                case Key.End: return "End"; case Key.PageUp: return "PageUp";
                case Key.PageDown: return "PageDown"; case Key.Up: return "UpArrow";
                case Key.Down: return "DownArrow"; case Key.Left: return "LeftArrow";
                case Key.Right: return "RightArrow";
                case Key.LeftShift: return "LeftShift"; case Key.RightShift: return "RightShift";
                case Key.LeftCtrl: return "LeftControl"; case Key.RightCtrl: return "RightControl";
                case Key.LeftAlt: return "LeftAlt"; case Key.RightAlt: return "RightAlt";
                case Key.Oem3: return "BackQuote"; case Key.OemMinus: return "Minus";
                case Key.OemPlus: return "Equals"; case Key.Oem4: return "LeftBracket";
                case Key.Oem6: return "RightBracket"; case Key.Oem5: return "Backslash";
                case Key.Oem1: return "Semicolon"; case Key.Oem7: return "Quote";
                case Key.OemComma: return "Comma"; case Key.OemPeriod: return "Period";
                case Key.Oem2: return "Slash"; case Key.Multiply: return "KeypadMultiply";
                case Key.Add: return "KeypadPlus"; case Key.Subtract: return "KeypadMinus";
                case Key.Divide: return "KeypadDivide"; case Key.Decimal: return "KeypadPeriod";
            }
            return null;
        }

        /// <summary>
        /// Display label for a stored key. The explicit table is checked first. Then "Alpha3"
        /// becomes "3", "KeypadPlus" becomes "Num +", and any other name is shown as stored.
        /// </summary>
        static string KeyName(string unity)
        {
            switch (unity)
            {
                case "Mouse0": return "ЛКМ"; case "Mouse1": return "ПКМ"; case "Mouse2": return "Колесо";
                case "Mouse3": return "Мышь 4"; case "Mouse4": return "Мышь 5";
                case "Space": return "Пробел"; case "LeftControl": return "Левый Ctrl"; case "RightControl": return "Правый Ctrl";
                case "LeftShift": return "Левый Shift"; case "RightShift": return "Правый Shift";
                case "LeftAlt": return "Левый Alt"; case "RightAlt": return "Правый Alt";
                case "Return": return "Enter"; case "Backspace": return "Backspace"; case "CapsLock": return "Caps Lock";
                case "UpArrow": return "↑"; case "DownArrow": return "↓"; case "LeftArrow": return "←"; case "RightArrow": return "→";
                case "BackQuote": return "`"; case "Minus": return "-"; case "Equals": return "=";
                case "LeftBracket": return "["; case "RightBracket": return "]"; case "Backslash": return "\\";
                case "Semicolon": return ";"; case "Quote": return "'"; case "Comma": return ","; case "Period": return ".";
                case "Slash": return "/"; case "PageUp": return "Page Up"; case "PageDown": return "Page Down"; case "None": return "—";
            }
            if (unity.StartsWith("Alpha")) return unity.Substring(5);
            if (unity.StartsWith("Keypad")) return "Num " + unity.Substring(6).Replace("Multiply", "*").Replace("Plus", "+").Replace("Minus", "-").Replace("Divide", "/").Replace("Period", ".");
            return unity;
        }

        // ---- Страница: лаунчер ----------------------------------------------

        void LauncherPage()
        {
            // Both switches save at once. The file card's subtitle shows the build and GameRoot
            // only when a manifest is loaded.
            var panel = Page("Лаунчер", "Загрузка обновлений и поведение окна лаунчера.", "Launcher");
            var behavior = Card(panel, "Поведение", null);
            behavior.Children.Add(Switch("Скачивать обновления автоматически", settings.autoUpdate, v => settings.autoUpdate = v));
            behavior.Children.Add(Switch("Сворачивать лаунчер, когда игра запущена", settings.minimize, v => settings.minimize = v));
            var files = Card(panel, "Файлы игры", manifest == null ? "Игра ещё не установлена." : "Сборка " + Tag(manifest.build) + " · " + GameRoot);
            var row = new WrapPanel();
            row.Children.Add(Ghost("Проверить файлы", async delegate { await Verify(); }));
            row.Children.Add(Ghost("Открыть папку игры", delegate { OpenFolder(); }));
            row.Children.Add(Ghost("Журналы", delegate
            {
                // Opens the same log folder as OpenLogs, creating it first.
                try { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTor", "Logs"); Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
                catch (Exception e) { Notice("Не удалось открыть журналы: " + e.Message); }
            }));
            files.Children.Add(row);
            var account = Card(panel, "Аккаунт", "Вход только через Google, в самой игре. Лаунчер не спрашивает пароль и не хранит данные аккаунта.");
            account.Children.Add(Hint("Версия лаунчера " + Assembly.GetExecutingAssembly().GetName().Version));
        }

        // ---- Оформление: системная анимация -------------------------------

        static bool Motion
        {
            // Follows the Windows client-area animation setting; it is read on each call, so a
            // change applies to the next animation.
            get { return SystemParameters.ClientAreaAnimation; }
        }

        // Если в Windows анимация выключена, все длительности становятся нулевыми.
        static Duration Ms(int ms)
        {
            return new Duration(TimeSpan.FromMilliseconds(Motion ? ms : 0));
        }

        /// <summary>
        /// Shared quartic ease-out for Tween, the progress bar and the indicator width.
        /// </summary>
        static readonly IEasingFunction Out = new QuarticEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// With motion off both the duration and the delay become zero, so the end value applies at
        /// once. A null from starts the animation at the current value.
        /// </summary>
        static void Tween(Animatable target, DependencyProperty property, double? from, double to, int ms, int delay = 0)
        {
            var anim = new DoubleAnimation
            {
                To = to, Duration = Ms(ms), EasingFunction = Out,
                BeginTime = TimeSpan.FromMilliseconds(Motion ? delay : 0)
            };
            if (from != null) anim.From = from.Value;
            target.BeginAnimation(property, anim);
        }

        /// <summary>
        /// The same as the overload above, for UIElement targets.
        /// </summary>
        static void Tween(UIElement target, DependencyProperty property, double? from, double to, int ms, int delay = 0)
        {
            var anim = new DoubleAnimation
            {
                To = to, Duration = Ms(ms), EasingFunction = Out,
                BeginTime = TimeSpan.FromMilliseconds(Motion ? delay : 0)
            };
            if (from != null) anim.From = from.Value;
            target.BeginAnimation(property, anim);
        }

        // ---- Оформление: появление ----------------------------------------

        static void Reveal(FrameworkElement element, int delay = 0, double rise = 14)
        {
            // Reuses the element's TranslateTransform unless it is missing or frozen; a frozen one
            // cannot be animated, so it is replaced. Opacity starts at 0.22 and the element rises
            // from rise pixels below. With motion off both start at their final values.
            var slide = element.RenderTransform as TranslateTransform;
            if (slide == null || slide.IsFrozen)
            {
                slide = new TranslateTransform();
                element.RenderTransform = slide;
            }
            Tween(element, UIElement.OpacityProperty, Motion ? 0.22 : 1, 1, 200, delay);
            Spring(slide, TranslateTransform.YProperty, Motion ? rise : 0, 0, 390, delay);
        }

        /// <summary>
        /// Clamps the window to the work area, at most 94 % of its width and 92 % of its height. A
        /// 1366×728 work area therefore caps the window at about 1284×670. The method optionally
        /// places the window off-screen for scripted captures, then wires resizing, maximizing and
        /// keyboard shortcuts.
        /// </summary>
        void InitMotion()
        {
            Rect area = SystemParameters.WorkArea;
            window.MinWidth = Math.Min(window.MinWidth, area.Width);
            window.MinHeight = Math.Min(window.MinHeight, area.Height);
            window.Width = Math.Min(window.Width, area.Width * 0.94);
            window.Height = Math.Min(window.Height, area.Height * 0.92);

            if (!string.IsNullOrEmpty(TestProfile)
                && Environment.GetEnvironmentVariable("NORTATOR_LAUNCHER_OFFSCREEN") == "1")
            {
                // Scripted screenshots: the window is placed off-screen and is not activated.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = -20000;
                window.Top = 0;
                window.ShowActivated = false;
                double scriptedWidth, scriptedHeight;
                if (double.TryParse(Environment.GetEnvironmentVariable("NORTATOR_LAUNCHER_W"),
                    out scriptedWidth)) window.Width = scriptedWidth;
                if (double.TryParse(Environment.GetEnvironmentVariable("NORTATOR_LAUNCHER_H"),
                    out scriptedHeight)) window.Height = scriptedHeight;
            }

            // The hero layout and the indicator position both depend on the window width, so both
            // are refreshed on every resize.
            window.SizeChanged += delegate { FitHero(); MoveNavIndicator(false); };
            window.StateChanged += delegate
            {
                bool max = window.WindowState == WindowState.Maximized;
                // While maximized, the root grid gets a 7 px margin, and the icon and tooltip
                // switch to restore.
                Find<Grid>("Root").Margin = max ? new Thickness(7) : new Thickness(0);
                Find<System.Windows.Shapes.Path>("MaximizeIcon").Data =
                    Geometry.Parse(max
                        ? "M 2,0 L 11,0 11,9 M 0,2 L 9,2 9,11 0,11 Z"
                        : "M 0,0 L 11,0 11,11 0,11 Z");
                Find<Button>("Maximize").ToolTip = max ? "Свернуть в окно" : "Развернуть";
            };
            window.PreviewKeyDown += Shortcuts;

            window.Loaded += delegate
            {
                FitHero();
                BindButtonMotion();
                Reveal(Find<Grid>("LaunchBar"), 45, 35);
                Reveal(Find<StackPanel>("HeroText"), 0, 6);
                MoveNavIndicator(false);
                // The button takes focus only when the window is activated on show, which is false
                // in the off-screen mode.
                if (window.ShowActivated)
                    Find<Button>("PlayButton").Focus();
            };
        }

        /// <summary>
        /// Below 1040 px of width it uses a compact layout: smaller margins, a 35 pt title and a
        /// narrower play shell.
        /// </summary>
        void FitHero()
        {
            var page = Find<Grid>("HomePage");
            bool tight = window.ActualWidth < 1040;
            page.Margin = tight ? new Thickness(25, 84, 25, 24) : new Thickness(37, 94, 37, 32);
            Find<TextBlock>("HeroTitle").FontSize = tight ? 35 : 46;
            Find<Grid>("PlayShell").Width = tight ? 174 : 200;
        }

        // ---- Оформление: пружина ------------------------------------------

        // Базовое значение сразу ставится в итоговое; поверх идут кадры с перелётом
        // за цель на 7,5 % и возвратом, после чего анимация снимается.
        static void Spring(Animatable target, DependencyProperty prop, double from, double to, int duration, int delay = 0)
        {
            // Clearing the old animation first lets a new spring interrupt one in progress, and
            // the caller passes the visible mid-animation value as from. For example, a scale
            // going from 1 to 1.045 peaks near 1.048 at 63 % of the duration.
            target.BeginAnimation(prop, null);
            target.SetValue(prop, to);
            // With motion off, or when the distance is negligible, only the final value is set.
            if (!Motion || Math.Abs(from - to) < .001) return;

            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = Ms(duration), BeginTime = TimeSpan.FromMilliseconds(delay),
                FillBehavior = FillBehavior.Stop
            };
            const double overshoot = .075;
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(from, KeyTime.FromPercent(0)));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(to + (to - from) * overshoot, KeyTime.FromPercent(.63), new CubicEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromPercent(1), new SineEase { EasingMode = EasingMode.EaseInOut }));
            target.BeginAnimation(prop, anim);
        }

        // ---- Оформление: индикатор страниц --------------------------------

        void MoveNavIndicator(bool animate)
        {
            // Places the indicator at the selected button's X position relative to NavHost and
            // matches its width. It returns early while the button is not yet loaded, which is why
            // Loaded and SizeChanged call it again. The width animates from the old width only
            // when that width was already measured.
            var host = Find<Grid>("NavHost");
            var indicator = Find<Border>("NavIndicator");
            var position = Find<TranslateTransform>("NavIndicatorX");
            var selected = Find<Button>("Nav" + selectedNav);
            if (selected == null || !selected.IsLoaded) return;

            double target = selected.TranslatePoint(new Point(), host).X;
            if (animate) Spring(position, TranslateTransform.XProperty, position.X, target, 350, 0);
            else { position.BeginAnimation(TranslateTransform.XProperty, null); position.X = target; }
            double width = indicator.ActualWidth;
            indicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            indicator.Width = selected.ActualWidth;
            if (animate && Motion && width > 0)
                indicator.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(width, selected.ActualWidth, Ms(190)) { EasingFunction = Out, FillBehavior = FillBehavior.Stop });
        }

        // ---- Оформление: кнопки -------------------------------------------

        void BindButtonMotion()
        {
            // Applies press and hover motion to the main play button and its frosted face.
            BindButtonMotion(Find<Grid>("PlayShell"), Find<Button>("PlayButton"), Find<Border>("PlayGlass"));
        }

        /// <summary>
        /// Gives the shell a fresh ScaleTransform. Hover springs to 1.045, a mouse press to 0.92
        /// and Space or Enter to 0.94. Release returns to 1.045 or 1 depending on whether the
        /// cursor is still over the button. Each change springs from the current scale.
        /// </summary>
        void BindButtonMotion(Grid shell, Button play, Border face)
        {
            var scale = new ScaleTransform(1, 1);
            shell.RenderTransform = scale;

            Action<double, int> weight = (value, ms) =>
            {
                if (!Motion) value = 1;
                Spring(scale, ScaleTransform.ScaleXProperty, scale.ScaleX, value, ms);
                Spring(scale, ScaleTransform.ScaleYProperty, scale.ScaleY, value, ms);
            };
            play.MouseEnter += delegate { weight(1.045, 240); };
            play.MouseLeave += delegate { weight(1.00, 240); };
            play.PreviewMouseLeftButtonDown += delegate { weight(0.92, 110); };
            play.PreviewMouseLeftButtonUp += delegate { weight(play.IsMouseOver ? 1.045 : 1.00, 300); };
            play.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if ((e.Key == Key.Space || e.Key == Key.Return) && !e.IsRepeat) weight(0.94, 100);
            };
            play.PreviewKeyUp += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Space || e.Key == Key.Return) weight(1.00, 270);
            };

            // Блик на рамке следует за курсором; при уходе мыши рамка возвращается к исходной.
            Brush resting = face.BorderBrush;
            var glint = new GradientStop(Color.FromArgb(255, 255, 255, 238), .50);
            var light = new LinearGradientBrush
            {
                StartPoint = new Point(0, .15), EndPoint = new Point(1, .85),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(110, 239, 181, 114), 0), glint,
                    new GradientStop(Color.FromArgb(130, 234, 188, 128), 1)
                }
            };
            // The cursor's horizontal fraction moves the bright stop, kept within 0.01–0.99; a
            // cursor at 150 of 200 px sets the offset to 0.75.
            play.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (!Motion || play.ActualWidth < 1) return;
                Point at = e.GetPosition(play);
                double x = Clamp(at.X / play.ActualWidth, 0, 1);
                glint.Offset = Math.Max(.01, Math.Min(.99, x));
                face.BorderBrush = light;
            };
            play.MouseLeave += delegate { face.BorderBrush = resting; };
        }

        // ---- Оформление: клавиатура и окно --------------------------------

        void Shortcuts(object sender, KeyEventArgs e)
        {
            // Ignored during key capture or when the key is already handled. With the dialog open
            // only Escape acts, as the secondary button. Ctrl with 1–5 on the top row or numpad
            // opens the NavNames entry at that index, so Ctrl+3 opens Controls. A plain Escape on
            // a content page returns home.
            if (listening != null || e.Handled) return;
            if (Find<Grid>("Dialog").Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { e.Handled = true; if (dialogCancel != null) dialogCancel(); }
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                int page = e.Key >= Key.D1 && e.Key <= Key.D5 ? e.Key - Key.D1
                    : e.Key >= Key.NumPad1 && e.Key <= Key.NumPad5 ? e.Key - Key.NumPad1 : -1;
                if (page >= 0) { e.Handled = true; Navigate(NavNames[page]); }
                return;
            }
            if (e.Key == Key.Escape && Find<Grid>("ContentPage").Visibility == Visibility.Visible) { e.Handled = true; Home(); }
        }

        void Navigate(string name)
        {
            switch (name)
            {
                case "Home": Home(); break;
                case "Graphics": Graphics(); break;
                case "Controls": Controls(); break;
                case "Updates": Updates(); break;
                case "Launcher": LauncherPage(); break;
            }
        }

        // ---- Оформление: состояния ----------------------------------------

        bool pulsing;

        /// <summary>
        /// Acts only when the state changes, so repeated Status calls do not restart the blink. The
        /// blink fades to 35 % opacity over 800 ms and back, forever.
        /// </summary>
        void Pulse(bool on)
        {
            if (pulsing == on) return;
            pulsing = on;
            var dot = Find<Ellipse>("StatusDot");
            if (!on || !Motion)
            {
                dot.BeginAnimation(UIElement.OpacityProperty, null);
                dot.Opacity = 1;
                return;
            }
            dot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.35, new Duration(TimeSpan.FromMilliseconds(800)))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase()
            });
        }

        /// <summary>
        /// Jumps straight to the value when motion is off or the change exceeds half the range, as
        /// after a reset to 0. Smaller steps animate over 280 ms.
        /// </summary>
        static void SetProgress(ProgressBar bar, double value)
        {
            if (!Motion || Math.Abs(value - bar.Value) > bar.Maximum * .5)
            {
                bar.BeginAnimation(RangeBase.ValueProperty, null);
                bar.Value = value;
                return;
            }
            bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(value, new Duration(TimeSpan.FromMilliseconds(280))) { EasingFunction = Out });
        }

        // ---- Оформление: диалог и всплывающее сообщение -------------------

        Action dialogCancel;

        /// <summary>
        /// Fills the shared overlay dialog and attaches one-shot handlers. close detaches both, so
        /// a later Ask never fires older callbacks. Escape through dialogCancel behaves like the
        /// secondary button. Focus starts on the secondary button.
        /// </summary>
        void Ask(string title, string text, string primary, Action yes, string secondary, Action no)
        {
            Find<TextBlock>("DialogTitle").Text = title;
            Find<TextBlock>("DialogText").Text = text;
            var yesButton = Find<Button>("DialogPrimary");
            var noButton = Find<Button>("DialogSecondary");
            yesButton.Content = primary;
            noButton.Content = secondary;
            RoutedEventHandler onYes = null, onNo = null;
            Action close = delegate
            {
                yesButton.Click -= onYes;
                noButton.Click -= onNo;
                dialogCancel = null;
                HideDialog();
            };
            onYes = delegate { close(); yes(); };
            onNo = delegate { close(); if (no != null) no(); };
            yesButton.Click += onYes;
            noButton.Click += onNo;
            dialogCancel = delegate { onNo(null, null); };
            var cover = Find<Grid>("Dialog");
            cover.Visibility = Visibility.Visible;
            Tween(cover, UIElement.OpacityProperty, 0, 1, 200);
            var scale = Find<ScaleTransform>("DialogScale");
            Tween(scale, ScaleTransform.ScaleXProperty, .96, 1, 260);
            Tween(scale, ScaleTransform.ScaleYProperty, .96, 1, 260);
            noButton.Focus();
        }

        void HideDialog()
        {
            Find<Grid>("Dialog").Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One side notice with an optional action button. The previous handler is always detached
        /// first, so only the latest action can run. The button appears only when both a label and
        /// a callback are given; an empty text with no action clears the notice.
        /// </summary>
        void Notice(string text, string action, Action run)
        {
            Find<TextBlock>("SideNotice").Text = text ?? "";
            var button = Find<Button>("NoticeAction");
            if (noticeHandler != null) button.Click -= noticeHandler;
            noticeHandler = null;
            if (string.IsNullOrEmpty(action) || run == null) { button.Visibility = Visibility.Collapsed; return; }
            button.Content = action;
            button.Visibility = Visibility.Visible;
            noticeHandler = delegate { run(); };
            button.Click += noticeHandler;
        }
        RoutedEventHandler noticeHandler;

        // ---- Оформление: матовые плашки -----------------------------------

        // Каждая плашка получает свой участок фоновой картинки: у краёв он смещён
        // (преломление), смешан с оттенком плашки и подсвечен светлой кромкой.

        byte[] scenePixels;
        /// <summary>
        /// Size of the Bgra32 copy of the hero image. InitGlass fills the pixels once, and
        /// SampleLens reads them from worker threads. rendering blocks overlapping passes, and
        /// geometryChanged records requests that arrive during a pass.
        /// </summary>
        int sceneWidth, sceneHeight;
        DispatcherTimer lensTimer;
        bool rendering, geometryChanged;

        /// <summary>
        /// Converts the hero image to Bgra32 and keeps its pixels. A Background-priority 70 ms
        /// timer debounces redraws: each ScheduleGlass restarts it, and its tick renders once.
        /// Without a bitmap source no timer or lens is created, so no glass is drawn.
        /// </summary>
        void InitGlass()
        {
            var source = Find<Image>("HeroImage").Source as BitmapSource;
            if (source == null) return;
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            sceneWidth = converted.PixelWidth;
            sceneHeight = converted.PixelHeight;
            scenePixels = new byte[sceneWidth * sceneHeight * 4];
            converted.CopyPixels(scenePixels, sceneWidth * 4, 0);

            lensTimer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(70)
            };
            lensTimer.Tick += delegate { lensTimer.Stop(); RefreshGlass(); };

            AddLens("NavGlass", 25, 0.31, 0x142331);
            AddLens("WindowGlass", 16, 0.35, 0x182634);
            AddLens("ToolsGlass", 22, 0.39, 0x182637);
            AddLens("PlayGlass", 22, 0.39, 0xCB883B);
            AddLens("SheetGlass", 28, 0.14, 0x10202B);
            AddLens("DialogPanel", 24, 0.12, 0x10202B);

            window.SizeChanged += delegate { ScheduleGlass(); };
            window.DpiChanged += delegate
            {
                foreach (var lens in lenses) lens.PreviousScene = System.Windows.Size.Empty;
                ScheduleGlass();
            };
            window.Loaded += delegate { ScheduleGlass(); };
            window.Closed += delegate { lensTimer.Stop(); };
        }

        void AddLens(string name, double radius, double transmission, int tint)
        {
            AddLens(Find<Border>(name), radius, transmission, tint);
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer: bits 16–23 are red, 8–15 green and 0–7 blue. Size and
        /// visibility changes of the face schedule a redraw.
        /// </summary>
        Lens AddLens(Border border, double radius, double transmission, int tint)
        {
            var lens = new Lens
            {
                Face = border, Radius = radius, Transmission = transmission,
                Tint = Color.FromRgb((byte)(tint >> 16), (byte)(tint >> 8), (byte)tint)
            };
            lenses.Add(lens);
            border.SizeChanged += delegate { ScheduleGlass(); };
            border.IsVisibleChanged += delegate { ScheduleGlass(); };
            return lens;
        }

        /// <summary>
        /// Restarting the timer delays rendering until 70 ms pass without new changes.
        /// geometryChanged makes a pass already running schedule another when it finishes.
        /// </summary>
        void ScheduleGlass()
        {
            if (lensTimer == null || !window.IsLoaded) return;
            geometryChanged = true;
            lensTimer.Stop();
            lensTimer.Start();
        }

        static double Clamp(double x, double lo, double hi) { return Math.Min(hi, Math.Max(lo, x)); }

        /// <summary>
        /// async void, so exceptions are caught and logged here. For each visible lens at least 2
        /// px in each direction, it sums visual offsets up to Root to find the rectangle. Unchanged
        /// rectangles and scene sizes are skipped. The pixels render on a worker, and the frozen
        /// brush is assigned back on the UI thread. If the window unloads during a render, the pass
        /// stops.
        /// </summary>
        async void RefreshGlass()
        {
            if (rendering || !window.IsLoaded) return;
            rendering = true;
            geometryChanged = false;
            try
            {
                var rootElement = Find<Grid>("Root");
                var scene = new Size(rootElement.ActualWidth, rootElement.ActualHeight);
                double dpi = VisualTreeHelper.GetDpi(rootElement).PixelsPerDip;
                foreach (Lens lens in lenses.ToArray())
                {
                    if (!lens.Face.IsVisible || lens.Face.ActualWidth < 2 || lens.Face.ActualHeight < 2) continue;
                    var offset = new Point();
                    FrameworkElement walk = lens.Face;
                    while (walk != rootElement && walk != null)
                    {
                        offset += VisualTreeHelper.GetOffset(walk);
                        walk = VisualTreeHelper.GetParent(walk) as FrameworkElement;
                    }
                    var rect = new Rect(offset, new Size(lens.Face.ActualWidth, lens.Face.ActualHeight));
                    if (rect == lens.Previous && scene == lens.PreviousScene) continue;

                    // Only the lens, rectangle, scene size and dpi go to the worker; the shared
                    // scene pixels are not written after InitGlass.
                    var rendered = await Task.Run(delegate { return SampleLens(lens, rect, scene, dpi); });
                    if (!window.IsLoaded) return;
                    lens.Face.Background = rendered;
                    lens.Previous = rect;
                    lens.PreviousScene = scene;
                }
            }
            catch (Exception e) { Log("glass " + e.Message); }
            finally
            {
                rendering = false;
                if (geometryChanged) ScheduleGlass();
            }
        }

        /// <summary>
        /// Renders one frosted rectangle. Each output pixel samples the hero image as scaled to
        /// cover the root and centred, shifted toward the panel centre near the rounded edge,
        /// blended with the tint by the transmission and brightened along the rim.
        /// </summary>
        ImageBrush SampleLens(Lens lens, Rect rect, Size scene, double dpi)
        {
            // The scale is capped at dpi and at 1.5, and keeps width·height·scale² near 220000. A
            // 400×200 panel at dpi 1.25 gives sqrt(220000/80000) ≈ 1.66, so 1.25 applies and the
            // bitmap is 500×250.
            double scale = Math.Min(1.5, Math.Min(dpi, Math.Sqrt(220000 / (rect.Width * rect.Height))));
            int width = Math.Max(2, (int)Math.Ceiling(rect.Width * scale));
            int height = Math.Max(2, (int)Math.Ceiling(rect.Height * scale));
            int stride = width * 4;
            var pixels = new byte[stride * height];
            // A 1200×700 root over a 1920×1080 image gives zoom = max(0.625, 0.648) ≈ 0.648, a
            // scaled width of about 1244 and left ≈ −22, cropping equally at both sides.
            double zoom = Math.Max(scene.Width / sceneWidth, scene.Height / sceneHeight);
            double left = (scene.Width - sceneWidth * zoom) / 2, top = (scene.Height - sceneHeight * zoom) / 2;
            double radius = Math.Min(lens.Radius, Math.Min(rect.Width, rect.Height) * .5);
            // The bezel is at most 13 px or 7 % of the short side; softness is the remaining
            // corner radius, at least 2. refract caps the edge displacement at 96 px.
            double bezel = Math.Min(13, 0.07 * Math.Min(rect.Width, rect.Height)), softness = Math.Max(2, radius - bezel);
            double refract = Math.Min(96, Math.Min(rect.Width, rect.Height) * .95);
            int target = 0;

            for (int y = 0; y < height; y++)
            {
                double py = (y + .5) * rect.Height / height, v = py / rect.Height - .5;
                for (int x = 0; x < width; x++)
                {
                    double px = (x + .5) * rect.Width / width, u = px / rect.Width - .5;
                    // qx, qy and distance form the signed distance to a rounded rectangle inset by
                    // the bezel: negative inside, zero on the inset edge and positive in the bezel
                    // band.
                    double qx = Math.Abs(px - rect.Width / 2) - (rect.Width / 2 - bezel - softness);
                    double qy = Math.Abs(py - rect.Height / 2) - (rect.Height / 2 - bezel - softness);
                    double distance = Math.Sqrt(Math.Max(0, qx) * Math.Max(0, qx) + Math.Max(0, qy) * Math.Max(0, qy))
                        + Math.Min(0, Math.Max(qx, qy)) - softness;
                    // Logistic rim factor: about 0.07 deep inside, 0.535 on the inset edge and
                    // approaching 1 toward the border, so refraction, transmission and lift all
                    // concentrate at the edge.
                    double rim = 1 - .93 / (1 + Math.Exp(Clamp(distance / 3.2, -16, 16)));
                    // Near the edge more of the scene shows through: a transmission of 0.31 at
                    // edge 1 becomes 0.31 + 0.69·0.64 ≈ 0.75.
                    double edge = Math.Min(1, rim * 1.15), transmission = lens.Transmission + (1 - lens.Transmission) * .64 * edge;
                    // Extra brightness of up to edge·(10 + 20·…), stronger toward the top left,
                    // where v and u are negative.
                    double lift = edge * (10 + 20 * Math.Max(0, -v - .25 * u));
                    double sceneX = rect.Left + px - left, sceneY = rect.Top + py - top;

                    // Channels follow BGRA order. Displacement is negative, so samples come from
                    // closer to the centre. Blue uses −refract+8, green −refract+4 and red
                    // −refract, so the channels split slightly at the rim.
                    for (int part = 0; part < 3; part++)
                    {
                        double displacement = (-refract + (2 - part) * 4) * rim;
                        int sx = (int)Clamp((sceneX + u * displacement) / zoom, 0, sceneWidth - 1);
                        int sy = (int)Clamp((sceneY + v * displacement) / zoom, 0, sceneHeight - 1);
                        // The tint channel is chosen in the same B, G, R order as the pixel bytes.
                        int frost = part == 0 ? lens.Tint.B : part == 1 ? lens.Tint.G : lens.Tint.R;
                        pixels[target + part] = (byte)Clamp(scenePixels[(sy * sceneWidth + sx) * 4 + part] * transmission
                            + frost * (1 - transmission) + lift, 0, 255);
                    }
                    pixels[target + 3] = 255;
                    target += 4;
                }
            }

            // Created at 96 dpi and stretched with Fill, so the brush covers the face whatever the
            // render scale; freezing both lets them pass from the worker to the UI thread.
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            bitmap.Freeze();
            var result = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
            result.Freeze();
            return result;
        }
    }
}
