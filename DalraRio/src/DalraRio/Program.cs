/*
 * Runs the WPF desktop window that edits per-game key bindings, launches a bundled Python engine
 * as a child process for casting, offline input tests and benchmarks, and manages the phone's USB
 * driver through an elevated setup helper. Settings flow from Preferences into the controls at
 * construction and back through Save. A session starts by writing one JSON config line to the
 * child's stdin, after which each stdout line is parsed as a tagged event on the UI thread. The
 * fields child, stopping and driverBusy gate which actions are allowed. Driver scans run on a
 * timer while the Session or Drivers page is shown, and a failed connection can trigger an
 * automatic WinUSB repair that reconnects once it succeeds.
 */
namespace DalraRio
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using LicenseActivation;
    using Microsoft.Win32;

    /// <summary>
    /// Owns the main window and every piece of session, driver and benchmark state; all members run
    /// on the UI thread except the background waits, which marshal back through the dispatcher.
    /// </summary>
    public class Desktop
    {
        /// <summary>
        /// Loaded during field initialisation, so the stored settings exist before the constructor
        /// body copies them into the controls.
        /// </summary>
        private readonly Preferences prefs = Preferences.Load();
        private readonly Window window;
        /// <summary>
        /// Install directory of the running assembly; the runtime, engine, drivers and android
        /// folders used below are all resolved relative to it.
        /// </summary>
        private readonly string root = Path.GetDirectoryName(typeof(Desktop).Assembly.Location);
        /// <summary>
        /// Null whenever no session runs. Every process callback compares its own process against
        /// this field, so output from an ended or replaced process is dropped.
        /// </summary>
        private Process child;
        /// <summary>
        /// True from a user stop request until Ended finishes; it suppresses STATUS and benchmark
        /// events and marks the exit as intended rather than failed.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Set when the window is closed during a session; Ended then closes the window again once
        /// the child is gone.
        /// </summary>
        private bool closePending;
        /// <summary>
        /// Set by an ERROR line so that Ended keeps the specific message instead of overwriting it
        /// with a generic outcome.
        /// </summary>
        private bool error;
        /// <summary>
        /// Stays false until the constructor finishes, so Save ignores the control events raised
        /// while the initial values are being applied.
        /// </summary>
        private bool ready;
        /// <summary>
        /// The position of each entry must match the item order of the Rotation combo box, because
        /// the selected index is used to pick the mode string.
        /// </summary>
        private static readonly string[] Modes = new string[]
        {"auto", "none", "ccw", "half", "cw"};
        /// <summary>
        /// The binding waiting for a key press; non-null means window-level key capture is active.
        /// </summary>
        private Binding rebinding;
        private bool benchmarkRunning;
        private bool benchmarkFinished;
        private BenchmarkResult benchmarkResult;
        /// <summary>
        /// The only phone found by the last scan, or null when none or several were found; driver
        /// actions act on it.
        /// </summary>
        private UsbPhone driverPhone;
        /// <summary>
        /// The phone seen when the last connection attempt was checked; Ended compares it with
        /// driverPhone to decide on an automatic repair.
        /// </summary>
        private UsbPhone connectionPhone;
        /// <summary>
        /// An accessory-mode phone whose regular-mode return is awaited until restoreDeadline so
        /// file transfer can be restored automatically.
        /// </summary>
        private UsbPhone waitingForRegular;
        private DateTime restoreDeadline;
        /// <summary>
        /// Text after "DRIVER " from the engine; MatchingPhone treats "accessory" as requiring an
        /// accessory-mode phone.
        /// </summary>
        private string driverFailureMode;
        /// <summary>
        /// Instance of a phone that has a driver installed but could not be opened; PhoneStatus
        /// clears it once a scan shows a different phone or none.
        /// </summary>
        private string failedUsbInstance;
        /// <summary>
        /// The phone a driver setup result notice belongs to; the notice is hidden when that
        /// phone's scanned state changes.
        /// </summary>
        private UsbPhone noticePhone;
        private bool driverBusy;
        private bool needsDriver;
        private bool closing;
        /// <summary>
        /// Benchmark kind carried through an automatic driver repair, so the reconnect after setup
        /// resumes the same benchmark.
        /// </summary>
        private string pendingPhoneBenchmark;
        /// <summary>
        /// Non-null while a Pro sign-in is waiting; sessions cannot start and a second Activate
        /// click cancels it.
        /// </summary>
        private CancellationTokenSource proSignIn;

        /// <summary>
        /// Loads the window from the embedded XAML, merges saved custom games, copies stored
        /// settings into the controls, then wires the handlers. Event handlers that would save or
        /// re-render are mostly attached after the initial values are set, and ready is set last.
        /// </summary>
        public Desktop()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The XAML is an embedded resource named Main.xaml; Find only works after this load
            // because it looks names up in this window.
            using (Stream xaml = assembly.GetManifestResourceStream("Main.xaml"))
            {
                window = (Window)XamlReader.Load(xaml);
            }

            // Older or hand-edited settings may lack the list; an empty one keeps later AddGame
            // and Start serialisation from seeing null.
            if (prefs.CustomGames == null)
            {
                prefs.CustomGames = new List<Preferences.CustomGame>();
            }
            // Null entries are skipped, and a saved game whose id is already in the list is not
            // added twice.
            foreach (Preferences.CustomGame saved in prefs.CustomGames)
            {
                Game custom = saved == null ? null : prefs.MakeGame(saved);
                if (custom != null && !availableGames.Any(game => game.Id == custom.Id))
                {
                    availableGames.Add(custom);
                }
            }

            Find<ComboBox>("Games").ItemsSource = availableGames;
            // Falls back to the first built-in game when the stored id no longer exists, so
            // Selected is never null afterwards.
            Find<ComboBox>("Games").SelectedItem = availableGames.FirstOrDefault(game => game.Id == prefs.GameId) ?? Game.All[0];
            Find<Button>("AddGame").Click += (sender, args) => AddGame();
            Find<CheckBox>("DetectGame").IsChecked = prefs.DetectGame;
            // Prefers the saved mode string; without one, the older numeric Rotation maps 1 to
            // "cw", 2 to "none" and anything else to "auto". An unknown string gives index -1,
            // which Math.Max turns into 0 ("auto").
            Find<ComboBox>("Rotation").SelectedIndex = Math.Max(0, Array.IndexOf(Modes,
                prefs.OrientationMode ?? (prefs.Rotation == 1 ? "cw" : prefs.Rotation == 2 ? "none" : "auto")));
            Slider slider = Find<Slider>("Sensitivity");
            slider.ValueChanged += (sender, args) =>
                Find<TextBlock>("SensValue").Text = Sensitivity().ToString("0.00", CultureInfo.InvariantCulture);
            // Inverse of Sensitivity: the stored value is clamped to 0.02..10 and mapped
            // logarithmically onto 0..100. A sensitivity of 1 gives 100·ln(50)/ln(500) ≈ 62.95,
            // which Sensitivity maps back to 1.000.
            slider.Value = 100 * Math.Log(Math.Max(0.02, Math.Min(10, prefs.Sensitivity)) / 0.02) / Math.Log(500);
            Find<TextBlock>("SensValue").Text = Sensitivity().ToString("0.00", CultureInfo.InvariantCulture);
            Find<CheckBox>("Overlay").IsChecked = prefs.Overlay;
            Find<ComboBox>("CaptureEdge").ItemsSource = Edges;
            // A stored edge outside Edges falls back to 1920; EditionChanged later replaces the
            // list and may lower this choice.
            Find<ComboBox>("CaptureEdge").SelectedItem = Edges.Contains(prefs.CaptureEdge) ? prefs.CaptureEdge : 1920;
            Find<ComboBox>("CaptureMbps").ItemsSource = Rates;
            // A stored rate outside Rates falls back to 24 Mbps.
            Find<ComboBox>("CaptureMbps").SelectedItem = Rates.Contains(prefs.CaptureMbps) ? prefs.CaptureMbps : 24;
            Find<Button>("ExportLayout").Click += (sender, args) => ExportLayout();
            Find<Button>("ImportLayout").Click += (sender, args) => ImportLayout();
            Find<CheckBox>("Fsr").IsChecked = prefs.Fsr;
            CheckBox ultra = Find<CheckBox>("UltraLatency");
            ultra.IsChecked = prefs.UltraLatency;
            Find<CheckBox>("FrameSync").IsChecked = prefs.FrameSync;
            // Attached after IsChecked is set, so the explicit UltraChanged call below applies the
            // initial state instead.
            ultra.Checked += (sender, args) => UltraChanged();
            ultra.Unchecked += (sender, args) => UltraChanged();
            Find<Button>("ActivatePro").Click += (sender, args) => SignIn();
            // Runs after the stored values are applied so that without a valid license it can
            // force Ultra off and trim the capture edge list.
            EditionChanged();
            UltraChanged();
            // The same button starts a real session when idle and requests a stop when a session
            // exists.
            Find<Button>("Connect").Click += (sender, args) =>
            {
                if (child == null)
                {
                    Start(false);
                }
                else
                {
                    Stop();
                }
            };
            Find<Button>("Test").Click += (sender, args) => Start(true);
            Help();
            Find<ComboBox>("Games").SelectionChanged += (sender, args) =>
            {
                EndCapture();
                FillBindings();
            };
            // With no session this opens the offline preview in overlay mode; during a session it
            // sends the "edit" command on stdin unless a stop is already underway.
            Find<Button>("EditLayout").Click += (sender, args) =>
            {
                if (child == null)
                {
                    Start(true, true);
                }
                else if (!stopping)
                {
                    try
                    {
                        child.StandardInput.WriteLine("edit");
                        child.StandardInput.Flush();
                    }
                    catch (IOException ex)
                    {
                        Detail(ex.Message);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Detail(ex.Message);
                    }
                }
            };
            // Asks first, then drops the game's key map, layout and applied-catalog entry so
            // Resolve and Screen fall back to the defaults on the re-render.
            Find<Button>("Reset").Click += (sender, args) =>
            {
                if (MessageBox.Show(window, "Restore default keys and positions and remove custom touches for "
                    + Selected.Title + "?", "Restore layout", MessageBoxButton.OKCancel, MessageBoxImage.Question) !=
                    MessageBoxResult.OK)
                {
                    return;
                }
                EndCapture();
                prefs.Keys.Remove(Selected.Id);
                prefs.Layouts.Remove(Selected.Id);
                prefs.AppliedCatalog.Remove(Selected.Id);
                FillBindings();
                Save();
            };
            Find<Button>("Setup").Click += (sender, args) =>
            {
                EndCapture();
                Setup();
            };
            // Preview handling sees keys before any focused control, so capture works wherever
            // focus is inside the window.
            window.PreviewKeyDown += CaptureRebinding;
            // Losing focus cancels a pending key capture, so a key pressed in another app cannot
            // be bound on return.
            window.Deactivated += (sender, args) =>
            {
                if (rebinding != null)
                {
                    EndCapture();
                    FillBindings();
                }
            };
            // With a session running the close is cancelled and turned into a stop; Ended calls
            // Close again once the child exits, and that second pass saves. Without a session any
            // pending sign-in is cancelled and settings are saved.
            window.Closing += (sender, args) =>
            {
                if (child != null)
                {
                    args.Cancel = true;
                    closePending = true;
                    Stop();
                }
                else
                {
                    if (proSignIn != null)
                    {
                        proSignIn.Cancel();
                    }
                    Save();
                }
            };
            Styled();
            FillBindings();
            ready = true;
        }

        /// <summary>
        /// Casts the combo selection; callers rely on the constructor having guaranteed a
        /// selection.
        /// </summary>
        private Game Selected
        {
            get { return (Game)Find<ComboBox>("Games").SelectedItem; }
        }

        /// <summary>
        /// Looks an element up by its XAML name; a missing name yields null, and an element of
        /// another type makes the cast throw.
        /// </summary>
        private T Find<T>(string name)
            where T : FrameworkElement
        {
            return (T)window.FindName(name);
        }

        private static Brush Brush(string color)
        {
            return (Brush)new BrushConverter().ConvertFromString(color);
        }

        /// <summary>
        /// Maps slider 0..100 exponentially onto 0.02..10: 0.02·500^(v/100), rounded to three
        /// decimals. Slider 0 gives 0.02, 50 gives about 0.447, 100 gives 10.
        /// </summary>
        private double Sensitivity()
        {
            return Math.Round(0.02 * Math.Pow(500, Find<Slider>("Sensitivity").Value / 100), 3);
        }

        /// <summary>
        /// Starts with the built-in games; saved and newly created custom games are appended, and
        /// the Games combo is bound to this collection.
        /// </summary>
        private readonly ObservableCollection<Game> availableGames =
            new ObservableCollection<Game>(Game.All);

        /// <summary>
        /// Ultra mode and upscaling exclude each other: while Ultra is checked the upscaling box is
        /// disabled and dimmed, but its checked value is kept for when Ultra is cleared.
        /// </summary>
        private void UltraChanged()
        {
            bool standard = !(Find<CheckBox>("UltraLatency").IsChecked ?? false);
            CheckBox upscaling = Find<CheckBox>("Fsr");
            upscaling.IsEnabled = standard;
            upscaling.Opacity = standard ? 1 : .45;
        }

        /// <summary>
        /// Copies the control values into prefs and writes them. The game id is stored only when no
        /// session runs, because PROFILE events change the selection during a session and Ended
        /// restores the stored game afterwards. Write failures are reported in the detail line, not
        /// thrown.
        /// </summary>
        private void Save()
        {
            if (!ready)
            {
                return;
            }
            if (child == null)
            {
                prefs.GameId = Selected.Id;
            }
            prefs.OrientationMode = Modes[Find<ComboBox>("Rotation").SelectedIndex];
            prefs.Sensitivity = Sensitivity();
            prefs.Overlay = Find<CheckBox>("Overlay").IsChecked ?? false;
            prefs.Fsr = Find<CheckBox>("Fsr").IsChecked ?? false;
            prefs.DetectGame = Find<CheckBox>("DetectGame").IsChecked ?? false;
            prefs.UltraLatency = Find<CheckBox>("UltraLatency").IsChecked ?? false;
            prefs.FrameSync = Find<CheckBox>("FrameSync").IsChecked ?? false;
            prefs.CaptureEdge = (int)Find<ComboBox>("CaptureEdge").SelectedItem;
            prefs.CaptureMbps = (int)Find<ComboBox>("CaptureMbps").SelectedItem;
            try
            {
                prefs.Save();
            }
            catch (Exception ex)
            {
                Detail("Preferences could not be saved. " + ex.Message);
            }
        }

        private void Detail(string text)
        {
            Find<TextBlock>("Detail").Text = text;
        }

        private void Status(string text, string brush)
        {
            Find<TextBlock>("Status").Text = text;
            Find<System.Windows.Shapes.Ellipse>("Light").Fill = Brush(brush);
        }

        /// <summary>
        /// Handles a key press while a binding waits for capture. The event is marked handled so
        /// the key does not also reach a control. Esc cancels, keys without a scan code keep
        /// capture active, and a scan already used by another action is refused.
        /// </summary>
        private void CaptureRebinding(object sender, KeyEventArgs args)
        {
            if (rebinding == null)
            {
                return;
            }
            args.Handled = true;
            if (args.Key == Key.Escape)
            {
                EndCapture();
                FillBindings();
                return;
            }
            int scan;
            // PhysicalKeys.Codes maps WPF keys to scan codes; keys missing from it cannot be
            // bound.
            if (!PhysicalKeys.Codes.TryGetValue(args.Key, out scan))
            {
                Find<TextBlock>("BindHint").Text = "Choose a supported key, or press Esc to cancel.";
                return;
            }
            Dictionary<string, int> all = prefs.Resolve(Selected);
            Dictionary<string, CustomTouch> custom = prefs.Screen(Selected).extras ??
                new Dictionary<string, CustomTouch>();
            // Duplicates are checked against both the regular key map and the custom touches,
            // excluding the action being rebound, so pressing its current key again is accepted.
            // This keeps every scan code tied to one action, which Start relies on when it inverts
            // the map.
            if (all.Any(pair => pair.Value == scan && pair.Key != rebinding.Action)
                || custom.Any(pair => pair.Value != null && pair.Value.scan == scan && pair.Key != rebinding.Action))
            {
                Find<TextBlock>("BindHint").Text = "That key is already assigned. Choose another key or press Esc.";
                return;
            }
            // Custom touches keep their scan on their own CustomTouch entry; other actions go into
            // the resolved map, which is then stored whole under the game id.
            if (custom.ContainsKey(rebinding.Action))
            {
                custom[rebinding.Action].scan = scan;
            }
            else
            {
                all[rebinding.Action] = scan;
                prefs.Keys[Selected.Id] = all;
            }
            EndCapture();
            FillBindings();
            Save();
        }

        private void EndCapture()
        {
            rebinding = null;
            Find<TextBlock>("BindHint").Text = "Select a key to rebind it.";
        }

        /// <summary>
        /// Rebuilds the binding list for the selected game: one row per built-in action followed by
        /// one per non-null custom touch. Each row shows the resolved key, or "Press a key" for the
        /// binding under capture. The buttons are disabled while a session runs.
        /// </summary>
        private void FillBindings()
        {
            StackPanel panel = Find<StackPanel>("Bindings");
            panel.Children.Clear();
            // Upgrade phones that were saved before a profile added controls.
            prefs.ApplyDefaultLayout(Selected);
            Dictionary<string, int> resolved = prefs.Resolve(Selected);
            Find<TextBlock>("BindingsProfile").Text = Selected.Title;
            Dictionary<string, CustomTouch> extras = prefs.Screen(Selected).extras ??
                new Dictionary<string, CustomTouch>();
            // Index counts only non-null extras, so custom touches are numbered in the order the
            // dictionary yields them.
            foreach (Binding binding in Selected.Keys.Concat(extras.Where(pair => pair.Value != null)
                .Select((pair, index) => new Binding(CustomTouch.Label(pair.Key, index), pair.Key, pair.Value.scan))))
            {
                DockPanel row = new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 1),
                };
                // A resolved entry wins; otherwise the binding's own default scan is shown.
                int scan = resolved.ContainsKey(binding.Action) ? resolved[binding.Action] : binding.Scan;
                bool capturing = rebinding != null && rebinding.Action == binding.Action;
                Button pick = new Button
                {
                    Content = capturing ? "Press a key" : PhysicalKeys.Label(scan),
                    MinWidth = 76,
                    Padding = new Thickness(7, 3, 7, 3),
                    Margin = new Thickness(6, 2, 0, 2),
                    FontSize = 12,
                    Background = Brush(capturing ? "#485C36" : "#292E30"),
                    IsEnabled = child == null,
                };
                // Starting capture re-renders so the clicked row shows its capture state, then
                // focuses the window so PreviewKeyDown receives the next key.
                pick.Click += (sender, args) =>
                {
                    rebinding = binding;
                    Find<TextBlock>("BindHint").Text = "Press a keyboard key. Esc cancels. Use the on-screen editor for mouse buttons.";
                    FillBindings();
                    window.Focus();
                };
                DockPanel.SetDock(pick, Dock.Right);
                row.Children.Add(pick);
                row.Children.Add(new TextBlock
                {
                    Text = binding.Label,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                });
                panel.Children.Add(new Border
                {
                    Child = row,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = Brush("#313638"),
                    Padding = new Thickness(1, 3, 1, 3),
                });
            }
        }

        /// <summary>
        /// Toggles the controls that must not change during a session. Restore file transfer also
        /// stays off while a driver setup runs, and Connect is re-enabled because Stop disables it.
        /// </summary>
        private void SessionControls(bool running)
        {
            Find<Button>("ActivatePro").IsEnabled = !running;
            Find<Button>("RestoreFiles").IsEnabled = !running && !driverBusy;
            BenchButtons(running);
            Find<StackPanel>("Options").IsEnabled = !running;
            Find<Button>("Test").IsEnabled = !running;
            Find<Button>("Reset").IsEnabled = !running;
            Find<Button>("Connect").Content = running ? "End session" : "Connect phone";
            Find<Button>("Connect").IsEnabled = true;
            FillBindings();
        }

        /// <summary>
        /// Writes the selected game's resolved keys and screen layout as a versioned JSON package.
        /// The package carries the profile id that ImportLayout later requires to match.
        /// </summary>
        private void ExportLayout()
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "DalraRio layout (*.dalrario)|*.dalrario",
                DefaultExt = ".dalrario",
                FileName = Selected.Id + "-layout.dalrario",
            };
            if (dialog.ShowDialog(window) != true)
            {
                return;
            }
            var screen = prefs.Screen(Selected);
            var package = new
            {
                format = "dalrario-layout",
                version = 1,
                profile = Selected.Id,
                keys = prefs.Resolve(Selected),
                templates = screen.points,
                extras = screen.extras,
            };
            // Writing to a uniquely named temporary file first means a failed write never leaves a
            // half-written layout in place of an existing one.
            string temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, Preferences.Json.Serialize(package), new UTF8Encoding(false));
                if (File.Exists(dialog.FileName))
                {
                    // File.Replace swaps an existing target in one step and File.Move handles a
                    // new name; if either throws, the finally block removes the temporary file.
                    File.Replace(temporary, dialog.FileName, null);
                }
                else
                {
                    File.Move(temporary, dialog.FileName);
                }
                Find<TextBlock>("ShareStatus").Text = "Saved " + Path.GetFileName(dialog.FileName);
            }
            catch (Exception ex)
            {
                Find<TextBlock>("ShareStatus").Text = ex.Message;
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Reads a layout package and hands it to the engine for preview instead of applying it
        /// directly; the engine reports the accepted layout back as a LAYOUT line. Files over 64
        /// KB, or exported from another game profile, are rejected with the reason shown in the
        /// share status.
        /// </summary>
        private void ImportLayout()
        {
            if (stopping || driverBusy)
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "DalraRio layout (*.dalrario)|*.dalrario",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(window) != true)
            {
                return;
            }
            try
            {
                if (new FileInfo(dialog.FileName).Length > 65536)
                {
                    throw new InvalidDataException("Layout files must be 64 KB or smaller.");
                }
                var package = Preferences.Json.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(dialog.FileName));
                if (package == null || !package.ContainsKey("profile") ||
                    !string.Equals(package["profile"] as string, Selected.Id, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Select the game profile this layout was exported from.");
                }
                // With no session the package goes into a new preview's config; during a session
                // it is sent as a command.
                if (child == null)
                {
                    Start(true, imported: package);
                }
                else
                {
                    // Base64 keeps the JSON on one line, so the line-based stdin protocol sees the
                    // whole package as one "import" command.
                    string update = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        Preferences.Json.Serialize(package)));
                    child.StandardInput.WriteLine("import " + update);
                    child.StandardInput.Flush();
                }
                Find<TextBlock>("ShareStatus").Text = "Opening layout preview…";
            }
            catch (Exception ex)
            {
                Find<TextBlock>("ShareStatus").Text = ex.Message;
            }
        }

        /// <summary>
        /// Starts the Python engine for a cast (preview false), an offline input test, a layout
        /// editor (overlay), an import preview or a benchmark. driverPhone is the instance expected
        /// after an automatic repair. A cast first checks the connected phone and may start a
        /// driver repair instead of a session.
        /// </summary>
        private void Start(bool preview, bool overlay = false, object imported = null, string benchmarkKind = null,
            string driverPhone = null)
        {
            // Only one child process at a time, and none while the elevated driver helper runs.
            if (child != null || driverBusy)
            {
                return;
            }
            if (proSignIn != null)
            {
                Detail("Finish or cancel the Pro sign-in before starting a session.");
                return;
            }
            // Starting any session abandons a pending wait to restore file transfer.
            waitingForRegular = null;
            if (!preview)
            {
                // Only a user-started connection resets the repair record; a reconnect after
                // repair keeps it, so the same phone is not repaired again in a loop.
                if (driverPhone == null)
                {
                    attemptedRepairs.Clear();
                }
                // Stored before the phone check because that check can start a repair, whose
                // completion reads this value to resume the benchmark; it is cleared once the
                // session actually starts.
                pendingPhoneBenchmark = benchmarkKind;
                connectionPhone = null;
                if (!VerifyPhoneConnection(driverPhone))
                {
                    return;
                }
            }
            pendingPhoneBenchmark = null;
            if (benchmarkKind != null)
            {
                BenchStart(benchmarkKind);
            }
            DisplayIdle();
            needsDriver = false;
            if (!preview)
            {
                failedUsbInstance = null;
            }
            EndCapture();
            Save();
            // The engine expects the key map inverted: scan code text to action. Resolve giving
            // scan 30 to "fire" yields "30" → "fire"; ToDictionary requires every scan code to be
            // unique.
            var keys = prefs.Resolve(Selected).ToDictionary(
                pair => pair.Value.ToString(CultureInfo.InvariantCulture), pair => pair.Key);
            var profiles = new Dictionary<string, object>();
            var gameFocus = Find<TextBlock>("GameFocusStatus");
            gameFocus.Visibility = Visibility.Collapsed;
            // Automatic game detection only applies to real casts; it sends every game's keys and
            // layout so the engine can switch profiles itself, first upgrading each to its current
            // default layout.
            if (prefs.DetectGame && !preview && benchmarkKind == null)
            {
                gameFocus.Text = "Waiting for Android's active game report.";
                gameFocus.Visibility = Visibility.Visible;
                foreach (Game game in availableGames)
                {
                    prefs.ApplyDefaultLayout(game);
                    profiles[game.Id] = new
                    {
                        keys = prefs.Resolve(game).ToDictionary(
                            pair => pair.Value.ToString(CultureInfo.InvariantCulture), pair => pair.Key),
                        screen = prefs.Screen(game),
                    };
                }
            }
            // The whole session configuration is one JSON object written as the first stdin line.
            // Ultra latency is never requested for a preview.
            string config = Preferences.Json.Serialize(new
            {
                game = Selected.Id,
                rotationMode = prefs.OrientationMode,
                gameProfiles = profiles,
                customGames = prefs.CustomGames,
                sensitivity = Sensitivity(),
                overlay = prefs.Overlay,
                device = sessionPair,
                accessoryId = accessoryInstance,
                keymap = keys,
                preview = preview,
                layout = prefs.Screen(Selected),
                overlayMode = overlay,
                imported = imported,
                fsr = prefs.Fsr,
                ultralatency = prefs.UltraLatency && !preview,
                captureEdge = prefs.CaptureEdge,
                captureMbps = prefs.CaptureMbps,
                frameSync = prefs.FrameSync,
                benchmark = benchmarkKind,
                license = prefs.License,
            });
            Find<TextBlock>("QualityStatus").Text = preview ? "Capture quality applies during USB casting."
                : "Waiting for the phone encoder.";
            // Runs the bundled interpreter from the engine folder: -B skips bytecode files, -u
            // unbuffers output so lines arrive as they are printed, and UserWarning messages are
            // silenced so stderr keeps real errors.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"),
                "-B -W ignore::UserWarning -u -c \"import desktop; raise SystemExit(desktop.main())\"");
            start.WorkingDirectory = Path.Combine(root, "engine");
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            Process proc = new Process();
            proc.StartInfo = start;
            // Assigned before Start so the output callbacks, which check child through WhenActive,
            // accept the first lines.
            child = proc;
            stopping = false;
            error = false;
            lastError = "";
            SessionControls(true);
            Status(preview ? "Opening input test" : "Looking for phone", "#A18836");
            Detail(preview ? "Offline input test. To send touches to your phone, end the test and choose Connect phone."
                : "Approve DalraRio Cast on your phone. Click the cast to touch, or press the backtick key to lock the mouse.");
            if (benchmarkKind != null)
            {
                Status("Starting benchmark", "#C9A45B");
                Detail(benchmarkKind == "pc"
                    ? "Playing the reference clip. End session cancels the benchmark."
                    : "Approve screen sharing, then keep the camera moving on the phone. End session cancels the benchmark.");
            }
            // Stdout lines are events parsed by Progress; stderr only keeps its most recent line,
            // which Ended shows when the process fails without an ERROR line.
            proc.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    WhenActive(proc, () => Progress(e.Data));
                }
            };
            proc.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    WhenActive(proc, () => lastError = e.Data);
                }
            };
            try
            {
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.StandardInput.WriteLine(config);
                proc.StandardInput.Flush();
                // A background task waits for the exit so the UI thread never blocks; Ended runs
                // through WhenActive, and only if this process is still the current child.
                Task.Factory.StartNew(() =>
                {
                    proc.WaitForExit();
                    int code = proc.ExitCode;
                    WhenActive(proc, () => Ended(proc, code));
                });
            }
            catch (Exception ex)
            {
                // Start can fail after CreateProcess succeeds, for example DLL
                // or policy failures. Avoid orphaning a visible pairing helper.
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                    }
                }
                catch (InvalidOperationException) { }
                // Clears the session state that was set up before Start failed, and ends any
                // benchmark started above with the error text.
                child = null;
                proc.Dispose();
                SessionControls(false);
                Status("Could not start", "#9C553D");
                Detail(ex.Message);
                BenchDone(ex.Message);
            }
        }

        /// <summary>
        /// Queues an action onto the UI thread and runs it only if process is still the current
        /// child, so late output from an ended session cannot change the state of a newer one.
        /// Nothing is queued once dispatcher shutdown has begun.
        /// </summary>
        private void WhenActive(Process process, Action action)
        {
            if (window.Dispatcher.HasShutdownStarted)
            {
                return;
            }
            window.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (child == process)
                {
                    action();
                }
            }));
        }

        /// <summary>
        /// Dispatches one engine stdout line by its tag prefix; the text after the tag and its
        /// space is the payload. Lines with no known tag are ignored.
        /// </summary>
        private void Progress(string line)
        {
            // Matches every benchmark tag, so this check must stay ahead of any other tag that
            // could start with the same letters.
            if (line.StartsWith("BENCH"))
            {
                Bench(line);
                return;
            }
            if (line.StartsWith("FOCUS "))
            {
                Find<TextBlock>("GameFocusStatus").Text = line.Substring(6);
                return;
            }
            if (line.StartsWith("PROFILE "))
            {
                // A detected profile only changes the combo selection; Save keeps the stored game
                // during a session, so Ended later restores it.
                Game detected = availableGames.FirstOrDefault(game => game.Id == line.Substring(8));
                if (detected != null)
                {
                    Find<ComboBox>("Games").SelectedItem = detected;
                    Detail("Detected " + detected.Title + ".");
                }
                return;
            }
            if (line.StartsWith("LAYOUT "))
            {
                // A missing profile means the selected game; an update for an unknown game id is
                // dropped, otherwise its layout and keys are replaced and saved.
                LayoutUpdate update = Preferences.Json.Deserialize<LayoutUpdate>(line.Substring(7));
                string id = update.profile ?? Selected.Id;
                if (!availableGames.Any(game => game.Id == id))
                {
                    return;
                }
                prefs.Layouts[id] = new ScreenLayout { points = update.points, extras = update.extras, templates = update.templates };
                prefs.Keys[id] = update.keys;
                FillBindings();
                Save();
                return;
            }
            if (line.StartsWith("DISPLAY "))
            {
                DisplayOrientation(line.Substring(8));
                return;
            }
            if (line.StartsWith("QUALITY "))
            {
                Find<TextBlock>("QualityStatus").Text = line.Substring(8);
                return;
            }
            if (line.StartsWith("PRO "))
            {
                Find<TextBlock>("EditionStatus").Text = line.Substring(4);
                return;
            }
            if (line.StartsWith("SHARE "))
            {
                Find<TextBlock>("ShareStatus").Text = line.Substring(6);
                return;
            }
            // Marks the session as needing a driver repair, which Ended acts on after the child
            // exits.
            if (line.StartsWith("DRIVER "))
            {
                needsDriver = true;
                driverFailureMode = line.Substring(7);
                RefreshDriver();
                // Recorded after the rescan so it names the phone that scan found; while the same
                // instance remains the only phone, PhoneStatus shows it as installed but
                // unopenable.
                failedUsbInstance = driverPhone == null ? null : driverPhone.Instance;
                return;
            }
            if (line.StartsWith("ERROR "))
            {
                error = true;
                Status("Connection issue", "#F19D7F");
                Detail(line.Substring(6));
                return;
            }
            // Status text is ignored once a stop was requested, so the display keeps "Ending
            // session".
            if (line.StartsWith("STATUS ") && !stopping)
            {
                string state = line.Substring(7);
                if (state == "Casting over USB")
                {
                    // Hardware negotiation recovers from transient driver
                    // attachment races, so do not keep warning from app memory.
                    needsDriver = false;
                    failedUsbInstance = null;
                    RefreshDriver();
                }
                if (state == "Waiting for USB reconnect")
                {
                    DisplayIdle();
                    // Re-check now instead of waiting for driver-page polling,
                    // so a fixed driver is announced while cast is still running.
                    RefreshDriver();
                    Find<TextBlock>("QualityStatus").Text = "Waiting for the phone encoder.";
                }
                Status(state, state == "Waiting for USB reconnect" ? "#C9A45B" : "#497E43");
                return;
            }
            if (line.StartsWith("DETAIL "))
            {
                Detail(line.Substring(7));
                return;
            }
            if (line.StartsWith("INPUT "))
            {
                Detail(line.EndsWith("Captured")
                    ? "Mouse locked for aiming. Press the backtick key to release."
                    : "Mouse unlocked. Focus the viewer to use game keys or click to touch.");
            }
        }

        /// <summary>
        /// Runs on the UI thread after the child exits. It clears the session, restores the stored
        /// game selection, picks the idle or failure message, settles any benchmark, then either
        /// finishes a pending window close or starts an automatic driver repair.
        /// </summary>
        private void Ended(Process process, int status)
        {
            Find<TextBlock>("GameFocusStatus").Visibility = Visibility.Collapsed;
            // Read before child is cleared, because SessionControls(false) and other calls below no
            // longer see a session.
            bool benchmarking = benchmarkRunning;
            child = null;
            process.Dispose();
            Game detected = availableGames.FirstOrDefault(game => game.Id == prefs.GameId);
            if (detected != null)
            {
                Find<ComboBox>("Games").SelectedItem = detected;
            }
            SessionControls(false);
            DisplayIdle();
            // A non-zero exit is reported as a failure only if no ERROR line already explained it
            // and the user did not stop the session.
            if (!error && status != 0 && !stopping)
            {
                Status("Session failed", "#AE583D");
                Detail(string.IsNullOrEmpty(lastError) ? "The USB worker exited unexpectedly." : lastError);
            }
            else if (!error)
            {
                Status("Idle", "#88968D");
                Detail("Session ended. You can reconnect or test another layout.");
            }
            if (benchmarking)
            {
                // The benchmark ends with an empty message only on a clean exit, which lets
                // BenchDone keep results that BENCHDONE delivered; a stop or failure passes its
                // reason.
                BenchDone(stopping ? "Benchmark canceled." : (error || status != 0 ? Find<TextBlock>("Detail").Text : ""));
                if (!error && status == 0 && !stopping)
                {
                    Detail(benchmarkFinished
                        ? "Benchmark finished. Review your results under Benchmark & tune."
                        : "Benchmark canceled.");
                }
            }
            // Taken before stopping is reset; a user stop never triggers a repair.
            bool repair = needsDriver && !stopping;
            stopping = false;
            if (closePending)
            {
                // Closing takes priority over driver repair.
                window.Close();
                return;
            }
            // The repair is automatic only when the phone checked at connect time and the phone
            // now scanned match the reported failure mode; otherwise the Session page shows the
            // driver banner for the user to act on.
            if (repair)
            {
                pendingPhoneBenchmark = benchmarking ? "phone" : null;
                Page("Session");
                if (MatchingPhone(connectionPhone, driverPhone, driverFailureMode))
                {
                    CompleteWinUsbRepair(driverPhone);
                }
            }
        }

        /// <summary>
        /// Asks the child to end by sending "stop" and closing stdin, then arms an 8 second timer.
        /// If the same process is still current when the timer fires, it is killed; Ended does the
        /// cleanup either way.
        /// </summary>
        private void Stop()
        {
            if (child == null || stopping)
            {
                return;
            }
            stopping = true;
            Status("Ending session", "#A18836");
            Find<Button>("Connect").IsEnabled = false;
            Process proc = child;
            try
            {
                // Closing stdin as well lets the engine see end of input; a pipe that already
                // broke is ignored because the timer still covers the exit.
                proc.StandardInput.WriteLine("stop");
                proc.StandardInput.Close();
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                if (child == proc)
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Modal dialog that creates a custom game from a title and a built-in game whose controls
        /// it starts from, then selects and saves the new profile.
        /// </summary>
        private void AddGame()
        {
            var box = new Window
            {
                Title = "Add game profile",
                Owner = window,
                Width = 390,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = window.Background,
                Foreground = window.Foreground,
            };
            StyleWindow(box);
            StackPanel stack = new StackPanel { Margin = new Thickness(20) };
            box.Content = stack;
            stack.Children.Add(new TextBlock { Text = "Game title" });
            var name = new TextBox { MaxLength = 64, Margin = new Thickness(0, 5, 0, 12) };
            stack.Children.Add(name);
            stack.Children.Add(new TextBlock { Text = "Start with controls from" });
            // Preselects the built-in game the selected profile derives from (its Template), or
            // the selected game itself when it is built in.
            var basis = new ComboBox
            {
                ItemsSource = Game.All,
                DisplayMemberPath = "Title",
                SelectedItem = Game.All.FirstOrDefault(game => game.Id == (Selected.Template ?? Selected.Id)),
                Margin = new Thickness(0, 5, 0, 12),
            };
            stack.Children.Add(basis);
            var add = new Button
            {
                Content = "Create profile",
                IsDefault = true,
                IsEnabled = false,
            };
            stack.Children.Add(add);
            // Create stays disabled for blank titles and for a title equal, ignoring case, to any
            // listed game, so "Racer" and "racer" cannot both exist.
            name.TextChanged += (sender, args) =>
                add.IsEnabled = name.Text.Trim().Length > 0 &&
                    !availableGames.Any(game => string.Equals(game.Title, name.Text.Trim(),
                        StringComparison.OrdinalIgnoreCase));
            add.Click += (sender, args) =>
            {
                Game added = prefs.AddGame(name.Text.Trim(), (Game)basis.SelectedItem);
                availableGames.Add(added);
                Find<ComboBox>("Games").SelectedItem = added;
                Save();
                box.Close();
            };
            box.Loaded += (sender, args) => name.Focus();
            box.ShowDialog();
        }

        /// <summary>
        /// Modal setup guide that also edits the manual USB ID override saved as prefs.Device.
        /// </summary>
        private void Setup()
        {
            var box = new Window
            {
                Title = "Phone setup",
                Width = 500,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                Owner = window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#1B1E20"),
                Foreground = Brush("#E6EDE7"),
                FontFamily = window.FontFamily,
            };
            // Shares the main window's resources so its buttons and text use the same styles.
            box.Resources.MergedDictionaries.Add(window.Resources);
            StyleWindow(box);
            StackPanel stack = new StackPanel { Margin = new Thickness(23) };
            Action<string, string> line = (title, text) =>
            {
                stack.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4) });
                stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 14) });
            };
            line("Install DalraRio Cast", "If DalraRio Cast is already installed on your phone, use it. For a new installation, copy the included APK to the phone and open it in Android’s Files app. The companion requires Android 11 or later.");
            var openApk = new Button
            {
                Content = "Open APK folder",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16),
            };
            openApk.Click += (sender, args) =>
                Process.Start("explorer.exe", "\"" + Path.Combine(root, "android") + "\"");
            stack.Children.Add(openApk);
            line("Connect the cable", "Unlock the phone, connect a USB data cable and choose Connect phone. Choose DalraRio Cast when Android asks and enable Always open if offered. Tap Start on the screen-sharing prompt.");
            line("Set up the USB driver", "Open USB drivers in the sidebar. DalraRio identifies the phone interface, shows the current driver and guides the WinUSB installation. File transfer and accessory mode may each need setup.");
            line("USB device ID", "Your original OnePlus / OPPO identifier and Android accessory mode are detected automatically. For another phone, enter its hexadecimal vendor and product IDs from Device Manager, for example 04E8:6860.");
            var device = new TextBox
            {
                Text = prefs.Device,
                MaxLength = 9,
                Padding = new Thickness(6),
                Width = 150,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            stack.Children.Add(device);
            var done = new Button { Content = "Done", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(20, 6, 20, 6),
                Margin = new Thickness(0, 16, 0, 0) };
            done.Click += (sender, args) =>
            {
                string value = device.Text.Trim().ToUpperInvariant();
                // Input is trimmed and upper-cased before the check, so "04e8:6860" is accepted
                // and stored as "04E8:6860". An empty value is allowed and clears the override,
                // which lets automatic detection take over.
                if (value != "" && !Regex.IsMatch(value, "^[A-F0-9]{4}:[A-F0-9]{4}$"))
                {
                    MessageBox.Show(box, "Enter the USB ID as four hex digits, a colon, and four hex digits.");
                    return;
                }
                prefs.Device = value;
                Save();
                box.Close();
            };
            stack.Children.Add(done);
            box.Content = stack;
            box.ShowDialog();
        }

        /// <summary>
        /// Requests a dark title bar once the window handle exists, which is why the call waits for
        /// SourceInitialized.
        /// </summary>
        private static void StyleWindow(Window target)
        {
            target.SourceInitialized += (sender, args) =>
            {
                int useDarkTitleBar = 1;
                IntPtr handle = new WindowInteropHelper(target).Handle;
                // Tries DWM attribute 20 and, when that call returns a failure HRESULT, retries
                // with 19, the value older Windows 10 builds used for the same dark mode setting.
                if (DwmSetWindowAttribute(handle, 20, ref useDarkTitleBar, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(handle, 19, ref useDarkTitleBar, sizeof(int));
                }
            };
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Entry point. A named mutex in the Local namespace allows one instance per user session;
        /// a second launch shows a message and exits.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            bool created;
            // The mutex is held until Run returns, because the using block only ends after the
            // window closes.
            using (Mutex singleInstance = new Mutex(true, @"Local\DalraRioDesktop.Instance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("DalraRio Desktop is already open.");
                    return;
                }
                Application app = new Application();
                Desktop desktop = new Desktop();
                app.Run(desktop.window);
            }
        }

        /// <summary>
        /// Allowed capture edge lengths in pixels and bitrates in Mbps; EditionChanged swaps in a
        /// shorter edge list without a license.
        /// </summary>
        private static readonly int[] Edges = { 1280, 1600, 1920, 2560 };
        private static readonly int[] Rates = { 8, 12, 16, 24, 32, 48 };

        /// <summary>
        /// Wires the help and benchmark buttons. The phone benchmark runs as a real cast and the
        /// "pc" benchmark as a preview, which is why only the phone run goes through the USB check.
        /// </summary>
        private void Help()
        {
            Find<Button>("InputDelayHelp").Click += (sender, args) =>
            {
                StackPanel panel = Find<StackPanel>("InputDelayPanel");
                panel.Visibility = panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                if (panel.Visibility == Visibility.Visible)
                {
                    panel.BringIntoView();
                }
            };
            Find<Button>("LocateInputPad").Click += (sender, args) =>
            {
                string harness = Path.Combine(root, "android", "DalraRio-Input-Test.html");
                Process.Start("explorer.exe", "/select,\"" + harness + "\"");
            };
            Find<Button>("OpenTimingReports").Click += (sender, args) =>
            {
                string folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "DalraRioDesktop", "diagnostics");
                if (Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                }
                else
                {
                    Find<TextBlock>("BenchStatus").Text = "Press F3 in the cast to check latency. Press it again to save your first report.";
                }
            };
            Find<Button>("BenchToggle").Click += (sender, args) =>
            {
                Border panel = Find<Border>("BenchPanel");
                panel.Visibility = panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                if (panel.Visibility == Visibility.Visible)
                {
                    panel.BringIntoView();
                }
            };
            Find<Button>("BenchPhone").Click += (sender, args) => Start(false, benchmarkKind: "phone");
            Find<Button>("BenchReplay").Click += (sender, args) => Start(true, benchmarkKind: "pc");
            // Applying does nothing until a finished benchmark has produced its two recommended
            // rows.
            Find<Button>("BenchFast").Click += (sender, args) =>
            {
                if (benchmarkResult != null) Apply(benchmarkResult.fast);
            };
            Find<Button>("BenchPicture").Click += (sender, args) =>
            {
                if (benchmarkResult != null) Apply(benchmarkResult.picture);
            };
        }

        private void BenchButtons(bool running)
        {
            Find<Button>("BenchPhone").IsEnabled = Find<Button>("BenchReplay").IsEnabled = !running;
            Find<WrapPanel>("BenchApply").IsEnabled = !running;
        }

        /// <summary>
        /// Resets the benchmark panel for a new run; results from the previous run are dropped.
        /// </summary>
        private void BenchStart(string kind)
        {
            benchmarkRunning = true;
            benchmarkFinished = false;
            benchmarkResult = null;
            Find<StackPanel>("BenchRows").Children.Clear();
            Find<WrapPanel>("BenchApply").Visibility = Visibility.Collapsed;
            Find<TextBlock>("BenchStatus").Text = kind == "pc" ? "Starting the PC replay…" : "Waiting for the phone…";
            Find<TextBlock>("BenchAdvice").Text = "";
        }

        /// <summary>
        /// Formats one measured row, for example "1920 × 1080  ·  59.8 FPS  ·  12.34 ms p95  ·  3
        /// missed frames  ·  audio unavailable". Audio drops are only shown when audio was present
        /// and reported as working.
        /// </summary>
        private static string BenchRow(BenchmarkRow row)
        {
            return row.width + " × " + row.height + "  ·  " + row.fps.ToString("0.0", CultureInfo.InvariantCulture)
                + " FPS  ·  " + row.p95.ToString("0.00", CultureInfo.InvariantCulture) + " ms p95  ·  "
                + row.drops + " missed frames  ·  "
                + (row.audio > 0 && row.audio_ok ? row.audioDrops + " audio drops" : "audio unavailable");
        }

        /// <summary>
        /// Names the tested mode; capture edge and bitrate are appended only for rows where capture
        /// settings were part of the test.
        /// </summary>
        private static string ModeDescription(BenchmarkRow row)
        {
            string output = row.ultra ? "Ultra 120" : row.fsr ? "Standard with GPU upscaling" : "Standard scaling";
            return row.capture ? output + " · " + row.edge + " px cap · " + row.rate + " Mbps" : output;
        }

        /// <summary>
        /// Applies one benchmark event: BENCHSTEP updates the status, BENCHROW adds a result row or
        /// its invalidity reason, and BENCHDONE stores the result and shows the two recommendations
        /// with their apply buttons.
        /// </summary>
        private void Bench(string line)
        {
            // Ignore an event left by a stop request that raced process exit.
            if (!benchmarkRunning || stopping)
            {
                return;
            }
            if (line.StartsWith("BENCHSTEP "))
            {
                Find<TextBlock>("BenchStatus").Text = line.Substring(10);
            }
            else if (line.StartsWith("BENCHROW "))
            {
                var row = Preferences.Json.Deserialize<BenchmarkRow>(line.Substring(9));
                StackPanel rows = Find<StackPanel>("BenchRows");
                rows.Children.Add(new TextBlock
                {
                    Text = row.name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
                });
                rows.Children.Add(new TextBlock
                {
                    Text = row.valid ? BenchRow(row) : row.reason,
                    Foreground = Brush("#AFBBB3"), TextWrapping = TextWrapping.Wrap,
                });
            }
            else if (line.StartsWith("BENCHDONE "))
            {
                benchmarkFinished = true;
                benchmarkResult = Preferences.Json.Deserialize<BenchmarkResult>(line.Substring(10));
                Find<TextBlock>("BenchStatus").Text = benchmarkResult.local ? "PC replay complete" : "Phone benchmark complete";
                // Without both recommendations the apply buttons stay hidden, so Apply never
                // receives a result missing either choice.
                if (benchmarkResult.fast == null || benchmarkResult.picture == null)
                {
                    Find<TextBlock>("BenchAdvice").Text = "No mode sustained smooth playback in this run. Keep the scene moving and run another test.";
                    return;
                }
                Find<TextBlock>("BenchAdvice").Text = "Lowest latency selects " + ModeDescription(benchmarkResult.fast) +
                    ". Best picture selects " + ModeDescription(benchmarkResult.picture) + ".\n" +
                    (benchmarkResult.local ? "The replay tunes desktop playback. Test your phone to compare its encoder settings."
                        : benchmarkResult.picture.capture ? "Capture settings are confirmed by the phone. Picture ranking favors source detail among smooth runs."
                            : "The phone used its current encoder settings. These recommendations tune desktop playback.");
                Find<WrapPanel>("BenchApply").Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Closes the benchmark state exactly once. A non-empty message, or a run that never
        /// reached BENCHDONE, discards the result and hides the apply buttons; a clean finish keeps
        /// them.
        /// </summary>
        private void BenchDone(string message)
        {
            if (!benchmarkRunning)
            {
                return;
            }
            benchmarkRunning = false;
            if (!benchmarkFinished || message.Length > 0)
            {
                benchmarkResult = null;
                Find<WrapPanel>("BenchApply").Visibility = Visibility.Collapsed;
                Find<TextBlock>("BenchStatus").Text = message.Length > 0 ? message : "Benchmark stopped before completion.";
            }
        }

        /// <summary>
        /// Copies a recommended mode into the controls and saves it for the next cast. Nothing
        /// changes during a session, driver setup or for an invalid row.
        /// </summary>
        private void Apply(BenchmarkRow row)
        {
            if (row == null || child != null || driverBusy || !row.valid)
            {
                return;
            }
            Find<CheckBox>("UltraLatency").IsChecked = row.ultra;
            // Upscaling only applies outside Ultra mode, whose checkbox disables it, so its value
            // is left alone when Ultra is chosen.
            if (!row.ultra)
            {
                Find<CheckBox>("Fsr").IsChecked = row.fsr;
            }
            // Capture edge and bitrate are applied only from phone runs, because a PC replay does
            // not measure the phone encoder.
            if (row.capture && !benchmarkResult.local)
            {
                Find<ComboBox>("CaptureEdge").SelectedItem = row.edge;
                Find<ComboBox>("CaptureMbps").SelectedItem = row.rate;
            }
            Save();
            Find<TextBlock>("BenchStatus").Text = "Applied for the next cast · " + ModeDescription(row);
        }

        /// <summary>
        /// Wires navigation and driver buttons, starts the periodic driver scan through Page, and
        /// stops the timer for good when the window closes.
        /// </summary>
        private void Styled()
        {
            StyleWindow(window);
            Find<Button>("RestoreFiles").Click += (sender, args) => OfferFileTransferRestore();
            Find<Button>("SessionNav").Click += (sender, args) => Page("Session");
            Find<Button>("ControlsNav").Click += (sender, args) => Page("Controls");
            Find<Button>("DriverNav").Click += (sender, args) => Page("Drivers");
            // The banner button repairs directly when the phone can be repaired and no session
            // runs; otherwise it opens the Drivers page for the full details.
            Find<Button>("SessionDriverAction").Click += (sender, args) =>
            {
                if (driverPhone != null && driverPhone.CanRepair && child == null)
                {
                    RepairPhone(true);
                }
                else
                {
                    Page("Drivers");
                }
            };
            Find<Button>("DriverRefresh").Click += (sender, args) => RefreshDriver();
            Find<Button>("DriverAction").Click += (sender, args) => RepairPhone();
            Find<Button>("DriverReset").Click += (sender, args) => ResetDriver();
            // Each tick rescans only when no driver setup and no session are running; the timer
            // runs only while Page keeps it started.
            scanTimer.Tick += (sender, args) =>
            {
                if (!driverBusy && child == null)
                {
                    RefreshDriver();
                }
            };
            window.Closed += (sender, args) =>
            {
                closing = true;
                scanTimer.Stop();
            };
            Page("Session");
        }

        /// <summary>
        /// A regular-mode phone is restored right away. An accessory-mode phone must first be
        /// reconnected in regular mode, so this records it and allows two minutes for RefreshDriver
        /// to see it come back.
        /// </summary>
        private void OfferFileTransferRestore()
        {
            if (child != null || driverBusy || driverPhone == null)
            {
                return;
            }
            if (driverPhone.Accessory)
            {
                waitingForRegular = driverPhone;
                restoreDeadline = DateTime.UtcNow.AddMinutes(2);
                Detail("Unplug and reconnect the same phone to this USB port. Unlock it and select File transfer on Android.");
                return;
            }
            RestoreFileTransfer(driverPhone);
        }

        /// <summary>
        /// Shows one of the three pages and highlights its nav button. Leaving a page cancels key
        /// capture. Driver scanning runs while the Session or Drivers page is visible and pauses on
        /// Controls.
        /// </summary>
        private void Page(string name)
        {
            if (rebinding != null)
            {
                EndCapture();
                FillBindings();
            }
            activePage = name;
            string[][] pages = new string[][]
            {
                new[] { "Session", "SessionNav", "SessionPage" },
                new[] { "Controls", "ControlsNav", "ControlsPage" },
                new[] { "Drivers", "DriverNav", "DriversPage" },
            };
            foreach (string[] page in pages)
            {
                bool selected = page[0] == name;
                Find<FrameworkElement>(page[2]).Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                Find<Button>(page[1]).Background = Brush(selected ? "#303932" : "#00191C1E");
                Find<Button>(page[1]).Foreground = Brush(selected ? "#D2F4B3" : "#BAC4BF");
            }
            Find<TextBlock>("PageTitle").Text = name == "Session" ? "Session" : name == "Controls" ? "Key bindings" : "USB drivers";
            Find<Border>("SessionDriverBanner").Visibility = name == "Session" ? Visibility.Visible : Visibility.Collapsed;
            if (name == "Drivers" || name == "Session")
            {
                RefreshDriver();
                scanTimer.Start();
            }
            else
            {
                scanTimer.Stop();
            }
        }

        private void DisplayIdle()
        {
            // No phone or one that ignored the rotation request cannot report a
            // known size, so never leave the previous phone posing as current.
            Find<TextBlock>("DisplayTitle").Text = "Awaiting phone";
            Find<TextBlock>("DisplayMeta").Text = "DalraRio Cast over USB";
            AnimateDisplay(-9, 1);
        }

        /// <summary>
        /// Animates the phone art over 220 ms. The DeviceArt element's RenderTransform must be a
        /// TransformGroup holding a ScaleTransform first and a RotateTransform second; width scales
        /// both axes equally.
        /// </summary>
        private void AnimateDisplay(double angle, double width)
        {
            TransformGroup group = (TransformGroup)Find<FrameworkElement>("DeviceArt").RenderTransform;
            ScaleTransform artScale = (ScaleTransform)group.Children[0];
            RotateTransform artRotation = (RotateTransform)group.Children[1];
            Duration duration = new Duration(TimeSpan.FromMilliseconds(220));
            artRotation.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(angle, duration));
            artScale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(width, duration));
            artScale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(width, duration));
        }

        /// <summary>
        /// Updates the display card from a DISPLAY JSON report. Unparseable reports and ones with
        /// non-positive size or rotation outside 0, 90, 180 and 270 are ignored, which keeps the
        /// previous display.
        /// </summary>
        private void DisplayOrientation(string json)
        {
            DisplayReport report;
            try
            {
                report = Preferences.Json.Deserialize<DisplayReport>(json);
            }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            if (report == null || report.width <= 0 || report.height <= 0 ||
                report.degrees < 0 || report.degrees > 270 || report.degrees % 90 != 0)
            {
                return;
            }
            bool portrait = report.height > report.width;
            // Hardware portrait scans a landscape panel. Rotate the Generic_16
            // body only by the remaining screen offset, not by a second full
            // 90 degrees, and keep its landscape panel aspect.
            bool hardwarePortrait = report.degrees % 180 != 0;
            // Equal width and height reads as square, but square is still treated as landscape for
            // the art below.
            string label = report.height == report.width ? "Square display"
                : portrait ? "Portrait" : "Landscape";
            Find<TextBlock>("DisplayTitle").Text = report.preview ? "Input test" : label;
            string size = report.preview
                ? "Simulated " + label.ToLowerInvariant()
                : report.width + " × " + report.height;
            Find<TextBlock>("DisplayMeta").Text = size + "  ·  " + report.degrees + "°"
                + (report.estimated ? " (estimated)" : "")
                + (report.applied != report.degrees ? "  ·  Touch " + report.applied + "°" : "");
            // A 1080 × 2400 report at 0° is portrait on unrotated hardware, giving 90 − 0 = 90° at
            // scale .73; 2400 × 1080 at 90° gives 90 − 90 = 0° at scale 1; 2400 × 1080 at 0° gives
            // 0°.
            AnimateDisplay((hardwarePortrait != portrait ? 90 : 0) - report.degrees, portrait ? .73 : 1);
        }

        /// <summary>
        /// Rescans USB phones and updates the driver UI, unless a driver setup is running. It also
        /// completes a pending file-transfer restore when the awaited phone reappears in regular
        /// mode.
        /// </summary>
        private void RefreshDriver()
        {
            if (driverBusy)
            {
                return;
            }
            List<UsbPhone> phones;
            try
            {
                phones = ScanPhones();
            }
            catch (Win32Exception ex)
            {
                // Windows' device-tree services can legitimately be denied in
                // nonadministrative sessions. A scan failure means "unknown",
                // not "no phone detected".
                PhoneStatus(new List<UsbPhone>());
                DriverStatus("USB driver check unavailable", "USB drivers", false,
                    "Open USB drivers to retry the Windows device scan.");
                Info("Windows device scan failed. " + ex.Message);
                return;
            }
            PhoneStatus(phones);
            // Once the deadline passes the wait ends quietly. A regular-mode phone before then
            // ends the wait: it is restored automatically only if it is on the same non-empty port
            // and the last segment of its instance path matches; otherwise the user is asked to
            // restore manually.
            if (waitingForRegular != null)
            {
                if (DateTime.UtcNow >= restoreDeadline)
                {
                    waitingForRegular = null;
                }
                else if (driverPhone != null && !driverPhone.Accessory)
                {
                    UsbPhone expected = waitingForRegular;
                    waitingForRegular = null;
                    if (!string.IsNullOrEmpty(expected.Port) && expected.Port == driverPhone.Port)
                    {
                        string expectedId = expected.Instance.Split('\\').Last();
                        string regularId = driverPhone.Instance.Split('\\').Last();
                        if (expectedId == regularId)
                        {
                            RestoreFileTransfer(driverPhone);
                            return;
                        }
                    }
                    Detail("Select Restore file transfer for the phone now shown.");
                }
            }
        }

        /// <summary>
        /// Resets all driver controls, then describes the scanned phone only when exactly one was
        /// found; zero or several give an "unknown" verdict. The action button, reset button and
        /// restore button are enabled from the single phone's state.
        /// </summary>
        private void PhoneStatus(List<UsbPhone> phones)
        {
            Button action = Find<Button>("DriverAction");
            Button restore = Find<Button>("RestoreFiles");
            restore.Visibility = Visibility.Collapsed;
            action.IsEnabled = false;
            driverPhone = null;
            Find<Button>("DriverReset").IsEnabled = false;
            action.Content = "Install casting driver";

            UsbPhone displayed = phones.Count == 1 ? phones[0] : null;
            if (displayed == null || !string.Equals(displayed.Instance, failedUsbInstance, StringComparison.OrdinalIgnoreCase))
            {
                failedUsbInstance = null;
            }
            // A result notice stays only while it belongs to the same phone instance with
            // unchanged service, problem code, started and known flags.
            if (noticePhone != null && (displayed == null ||
                !string.Equals(displayed.Instance, noticePhone.Instance, StringComparison.OrdinalIgnoreCase) ||
                displayed.Service != noticePhone.Service || displayed.Problem != noticePhone.Problem ||
                displayed.Started != noticePhone.Started || displayed.StatusKnown != noticePhone.StatusKnown))
            {
                SetNotice(null);
            }

            if (displayed == null)
            {
                bool multiple = phones.Count > 1;
                string verdict = multiple ? "Driver status unknown · multiple interfaces" : "Driver status unknown · no phone detected";
                string hint = multiple ? "Leave one phone connected or select its USB ID in Phone setup guide." :
                    "Connect an unlocked Android phone with a USB data cable. If it stays undetected, select File transfer on the phone.";
                DriverStatus(verdict, multiple ? "USB drivers" : null, false, hint);
                Info(verdict + "\n" + hint);
                return;
            }
            UsbPhone phone = driverPhone = displayed;
            // Restore is offered for a known, non-file-transfer state except when the Windows
            // problem code is 22 or 14, whose own messages below ask to enable the device or
            // restart.
            restore.Visibility = phone.StatusKnown && phone.Problem != 22 && phone.Problem != 14 && !phone.FileTransferReady ?
                Visibility.Visible : Visibility.Collapsed;
            restore.IsEnabled = child == null && !driverBusy;
            string mode = phone.Accessory ? "Accessory mode" : "Regular USB mode";
            string driver = string.IsNullOrEmpty(phone.Service) ? "No driver assigned" : phone.Service;
            string driverVerdict = phone.DriverVerdict;
            string next = phone.SetupAction;
            // A recorded open failure means the driver looks ready but the engine could not use
            // it, so such a phone is not reported as working.
            bool busy = failedUsbInstance != null;
            bool works = phone.Ready && !busy;
            string status;
            // The branches run from most to least specific, so order decides which message wins:
            // ready, ready but unopenable, unknown status, code 22, code 14, file-transfer driver,
            // no driver or code 28, a compatible driver that failed, then any other driver.
            if (works)
            {
                status = driver + " is running.";
            }
            else if (phone.Ready)
            {
                // Outcomes cannot be observed mid-driver, but a persistent
                // failure after queued I/O cancellation requires the same
                // diagnosis as a connection that failed to negotiate.
                driverVerdict = "Casting driver installed · phone could not be opened";
                status = driver + " is running. Close any other USB casting app, reconnect, and try Connect phone.";
            }
            else if (!phone.StatusKnown)
            {
                status = "Open USB drivers and select Refresh to retry the Windows check.";
            }
            else if (phone.Problem == 22)
            {
                status = "Enable this phone interface in Device Manager, then select Refresh.";
            }
            else if (phone.Problem == 14)
            {
                status = "Restart Windows, then reconnect this phone.";
            }
            else if (phone.FileTransferReady)
            {
                status = "Installing WinUSB switches this interface from file transfer to casting.";
            }
            else if (phone.Problem == 28 || string.IsNullOrEmpty(phone.Service))
            {
                status = "Install WinUSB for this USB mode and approve the Windows prompt.";
            }
            else if (phone.CompatibleDriver && !phone.WpdClass)
            {
                status = driver + " failed to start. Repair the driver and approve the Windows prompt.";
            }
            else
            {
                status = "Windows is using " + driver + ". Install WinUSB to enable casting.";
            }
            if (phone.Problem != 0)
            {
                status += " (Windows code " + phone.Problem + ")";
            }
            string detail = phone.Name + " · " + mode + " · " + status;
            // The banner has no button when the phone works; otherwise it offers the phone's setup
            // action when idle, or a link to the Drivers page.
            DriverStatus(driverVerdict, works ? null : child == null && next != null ? next : "USB drivers", works, detail);
            Info(driverVerdict + "\n" + detail + "\nUSB ID " + phone.Pair + " · " + driver);
            action.Content = !phone.Ready ? next ?? "Install casting driver" : "Connect phone";
            action.IsEnabled = child == null && (phone.Ready || phone.CanRepair);
            Find<Button>("DriverReset").IsEnabled = child == null && phone.SupportsTestReset && phone.Ready;
        }

        /// <summary>
        /// Scans with the manual USB ID, if set. With no override and no result, it rescans with
        /// the last regular-mode ID so the phone can still be found after changing interface.
        /// </summary>
        private List<UsbPhone> ScanPhones()
        {
            List<UsbPhone> phones = UsbDevices.Scan(prefs.Device);
            if (phones.Count == 0 && string.IsNullOrEmpty(prefs.Device) && !string.IsNullOrEmpty(prefs.LastPhone))
            {
                // Accessory mode usually moves a phone to a different native
                // interface. Keep its regular USB port identifiable for the
                // later file-transfer restore right after Windows reconfigures it.
                return UsbDevices.Scan(prefs.LastPhone);
            }
            return phones;
        }

        private void Info(string message)
        {
            Find<TextBlock>("DriverInfo").Text = message;
        }

        /// <summary>
        /// Shows the same message on both the session and driver pages and records which phone it
        /// belongs to; a null or empty message hides both.
        /// </summary>
        private void SetNotice(UsbPhone phone, string message = null)
        {
            noticePhone = phone;
            foreach (string name in new[] { "SessionDriverResult", "DriverResult" })
            {
                TextBlock notice = Find<TextBlock>(name);
                notice.Text = message ?? "";
                notice.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Updates the Session page banner. A non-null action gives warning colours and a button
        /// with that text; otherwise working or neutral colours are used and the button is hidden.
        /// </summary>
        private void DriverStatus(string verdict, string action, bool works, string info)
        {
            // The session page only repeats hardware problems the user needs to
            // notice. Discovery still updates DriverInfo for the full Drivers page.
            TextBlock health = Find<TextBlock>("SessionDriverHealth");
            TextBlock detail = Find<TextBlock>("SessionDriverDetail");
            Button repair = Find<Button>("SessionDriverAction");
            Border banner = Find<Border>("SessionDriverBanner");
            health.Text = verdict;
            detail.Text = info;
            detail.Visibility = string.IsNullOrEmpty(info) ? Visibility.Collapsed : Visibility.Visible;
            Find<FrameworkElement>("SessionDriverIcon").Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
            health.Foreground = Brush(action != null ? "#FFE2A1" : works ? "#C6E9B9" : "#C7CFCC");
            banner.Background = Brush(action != null ? "#3A2E20" : works ? "#243027" : "#252A2B");
            banner.BorderBrush = Brush(action != null ? "#916A37" : works ? "#445C47" : "#414749");
            repair.Content = action;
            repair.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Checks the phone before a cast and fills sessionPair and accessoryInstance for the
        /// config. Returns false when a repair was started or the expected phone after repair is
        /// missing. Scan failures let an ordinary connect proceed with the configured ID.
        /// </summary>
        private bool VerifyPhoneConnection(string expectedInstance)
        {
            sessionPair = prefs.Device;
            accessoryInstance = "";
            try
            {
                List<UsbPhone> phones = ScanPhones();
                // After an automatic repair exactly one phone with the same instance must be
                // present; anything else stops the reconnect.
                if (expectedInstance != null && (phones.Count != 1 ||
                    !string.Equals(expectedInstance, phones[0].Instance, StringComparison.OrdinalIgnoreCase)))
                {
                    Page("Session");
                    Detail("The phone changed during driver setup. Connect the intended phone and try again.");
                    return false;
                }
                connectionPhone = phones.Count == 1 ? phones[0] : null;
                // Several phones, or one not ready, divert to an automatic repair attempt, which
                // CompleteWinUsbRepair skips unless the single scanned phone can be repaired and
                // has not been tried yet.
                if (phones.Count > 1 || (phones.Count == 1 && !phones[0].Ready))
                {
                    Page("Session");
                    CompleteWinUsbRepair(connectionPhone);
                    return false;
                }
                // A regular-mode phone's ID becomes the session ID and the remembered last phone;
                // an accessory-mode phone is passed by instance, keeping the manual or remembered
                // regular ID.
                if (phones.Count == 1)
                {
                    if (!phones[0].Accessory)
                    {
                        sessionPair = phones[0].Pair;
                        prefs.LastPhone = sessionPair;
                    }
                    else
                    {
                        accessoryInstance = phones[0].Instance;
                        // Android changes this phone's USB ID after accepting
                        // the accessory handshake. Reusing the verified regular
                        // ID lets the later Python attempt refer to the freshly
                        // repaired phone even when its serial number is hidden.
                        if (string.IsNullOrEmpty(sessionPair))
                        {
                            sessionPair = prefs.LastPhone;
                        }
                    }
                }
            }
            catch (Win32Exception)
            {
                // A repaired phone can immediately expose a new USB interface and
                // Windows may expire its stable instance ID before hardware scan.
                // Let Python keep scanning the configured stable USB ID. Never do
                // this for an ordinary connection, because the user has not yet
                // been asked to approve WinUSB installation.
                if (expectedInstance != null)
                {
                    Detail("Windows could not verify the repaired phone. Reconnect and try again.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether the phone seen at connect time is the one now scanned in the mode the
        /// failure reported. Identical instances match; a regular-mode phone also matches an
        /// accessory-mode phone on the same non-empty port.
        /// </summary>
        private static bool MatchingPhone(UsbPhone expected, UsbPhone current, string mode)
        {
            if (expected == null || current == null ||
                current.Accessory != (mode == "accessory"))
            {
                return false;
            }
            if (string.Equals(expected.Instance, current.Instance, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // New Android accessory interfaces get fresh driver instance IDs
            // after firmware switches mode. The hardware port is the reliable
            // identity for one stable naked-USB cable.
            return !expected.Accessory && current.Accessory && !string.IsNullOrEmpty(expected.Port) &&
                string.Equals(expected.Port, current.Port, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts an automatic repair for expected at most once per instance: HashSet.Add returns
        /// false for an instance already tried, until a user-started connect clears the set.
        /// </summary>
        private void CompleteWinUsbRepair(UsbPhone expected)
        {
            if (expected == null || driverPhone == null || !driverPhone.CanRepair ||
                !string.Equals(driverPhone.Instance, expected.Instance, StringComparison.OrdinalIgnoreCase) ||
                !attemptedRepairs.Add(expected.Instance))
            {
                return;
            }
            RepairPhone(true, true);
        }

        /// <summary>
        /// Encodes a value as UTF-8 base64 so instance IDs and service names pass to the helper as
        /// single tokens without spaces or quoting.
        /// </summary>
        private static string Base64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Rescans and repairs the selected phone only if it is still the same instance with the
        /// same service. A phone that is already ready connects instead, unless resumeAfter is set.
        /// configOnly marks an automatic repair, which keeps the repair record and reconnects after
        /// success.
        /// </summary>
        private void RepairPhone(bool resumeAfter = false, bool configOnly = false)
        {
            if (driverBusy || child != null || driverPhone == null)
            {
                return;
            }
            UsbPhone selected = driverPhone;
            // Do not let a refresh that failed to see the phone overwrite the
            // known hardware state while it is still elevating.
            RefreshDriver();
            UsbPhone current = driverPhone;
            // Any change between selection and rescan, such as a different phone or a new driver,
            // aborts instead of repairing the wrong device.
            if (current == null || !current.Instance.Equals(selected.Instance, StringComparison.OrdinalIgnoreCase) ||
                selected.Service != current.Service)
            {
                return;
            }
            if (current.Ready)
            {
                if (!resumeAfter)
                {
                    Page("Session");
                    Start(false);
                }
                return;
            }
            if (!current.CanRepair)
            {
                return;
            }
            // A manual repair resets the record to this phone, so the automatic retry after it
            // does not repair again.
            if (!configOnly)
            {
                attemptedRepairs.Clear();
                attemptedRepairs.Add(current.Instance);
            }
            // A per-phone manual override must never become the home phone.
            if (!current.Accessory)
            {
                prefs.LastPhone = current.Pair;
            }
            Save();
            // Argument order is install flag, base64 instance, USB ID, then base64 service or "-"
            // when no driver is assigned.
            string args = "--install " + Base64(current.Instance) + " " + current.Pair + " "
                + (current.Service.Length == 0 ? "-" : Base64(current.Service));
            LaunchSetup(current, args, false, configOnly);
        }

        /// <summary>
        /// Asks the helper to reinstall the file-transfer driver for a regular-mode phone;
        /// accessory-mode phones are handled by OfferFileTransferRestore, and phones already in
        /// file-transfer mode only get a message.
        /// </summary>
        private void RestoreFileTransfer(UsbPhone phone)
        {
            if (driverBusy || child != null || phone.Accessory)
            {
                return;
            }
            if (phone.FileTransferReady)
            {
                Detail("Windows already sees the phone in file-transfer mode.");
                return;
            }
            LaunchSetup(phone, "--restore-mtp " + Base64(phone.Instance) + " " + phone.Pair + " " +
                (phone.Service.Length == 0 ? "-" : Base64(phone.Service)), false, false);
        }

        /// <summary>
        /// Detaches the casting driver from a ready phone that supports a test reset, after a fresh
        /// rescan confirms the same instance and service and the user confirms.
        /// </summary>
        private void ResetDriver()
        {
            if (child != null || driverBusy || driverPhone == null)
            {
                return;
            }
            UsbPhone selected = driverPhone;
            RefreshDriver();
            UsbPhone current = driverPhone;
            if (current == null || !current.SupportsTestReset || !current.Ready ||
                current.Instance != selected.Instance || current.Service != selected.Service)
            {
                return;
            }
            string warning = "Disconnect " + current.Description + " from " + current.Service + " in " +
                (current.Accessory ? "accessory" : "regular USB") + " mode to test driver repair?\n\n" +
                "After the reset, select Install casting driver to enable casting again.";
            if (MessageBox.Show(window, warning, "Reset phone driver",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            LaunchSetup(current, "--reset-driver " + Base64(current.Instance) + " " + current.Service, true);
        }

        /// <summary>
        /// Runs the setup helper elevated, disables every driver and session control while it runs,
        /// and waits for its exit on a background task. The exit code then goes to
        /// DriverSetupFinished on the UI thread.
        /// </summary>
        private void LaunchSetup(UsbPhone phone, string args, bool reset, bool connectAfter = false)
        {
            // The runas verb needs UseShellExecute, which triggers the Windows elevation prompt.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "drivers", "DalraRioUsbSetup.exe"), args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Environment.SystemDirectory,
            };
            bool restoring = args.StartsWith("--restore-mtp ", StringComparison.Ordinal);
            string action = restoring ? "Restoring USB file transfer" : reset ? "Resetting phone driver" : "Installing casting driver";
            SetNotice(null);
            waitingForRegular = null;
            // Set before launching so scans and other driver actions stay blocked until the
            // helper's exit is handled.
            driverBusy = true;
            Find<Button>("RestoreFiles").IsEnabled = false;
            DriverStatus(action, null, false, phone.Name + " · Approve the Windows prompt to continue.");
            Find<Button>("DriverReset").IsEnabled = false;
            Find<Button>("DriverAction").IsEnabled = false;
            Find<Button>("DriverRefresh").IsEnabled = false;
            Find<Button>("Test").IsEnabled = false;
            Find<Button>("Connect").IsEnabled = false;
            Info(action + " for " + phone.Name + ".");
            Process process;
            try
            {
                // The launcher is a replaceable delegate, Process.Start by default; a null result
                // is treated like a missing file (error 2).
                process = launchDriverHelper(info);
                if (process == null)
                {
                    throw new Win32Exception(2);
                }
            }
            catch (Win32Exception ex)
            {
                driverBusy = false;
                Find<Button>("DriverRefresh").IsEnabled = true;
                SessionControls(false);
                RefreshDriver();
                // Error 1223 is Windows' cancelled-operation code, which is what a declined
                // elevation prompt produces.
                string message = ex.NativeErrorCode == 1223
                    ? "Windows approval canceled. Select the setup action to try again."
                    : "Could not start USB setup. " + ex.Message;
                if (driverPhone != null && driverPhone.Instance == phone.Instance)
                {
                    SetNotice(driverPhone, message);
                }
                Detail(message);
                return;
            }
            DriverStatus(action, null, false, phone.Name + " · Waiting for Windows to verify the new driver.");
            // The waiting task owns the process and disposes it. Once the window is closing
            // nothing is posted, and the posted delegate checks closing again because Closed may
            // run before it.
            Task.Factory.StartNew(delegate
            {
                using (Process completed = process)
                {
                    completed.WaitForExit();
                    int status = completed.ExitCode;
                    if (!closing && !window.Dispatcher.HasShutdownStarted)
                    {
                        window.Dispatcher.BeginInvoke((Action)delegate
                        {
                            if (closing)
                            {
                                return;
                            }
                            driverBusy = false;
                            Find<Button>("DriverRefresh").IsEnabled = true;
                            SessionControls(false);
                            RefreshDriver();
                            DriverSetupFinished(phone, status, restoring, reset, connectAfter);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Turns the helper's exit code into a message for restore, reset or install. A successful
        /// install on the expected, now ready phone reconnects at once when connectAfter is set.
        /// Messages are attached as notices only when the scanned phone is the one that was set up.
        /// </summary>
        private void DriverSetupFinished(UsbPhone expected, int status, bool restoring, bool reset,
            bool connectAfter)
        {
            bool current = driverPhone != null && string.Equals(driverPhone.Instance, expected.Instance, StringComparison.OrdinalIgnoreCase);
            string message;
            if (restoring)
            {
                const int rebootRequired = 3010;
                const int deviceNotReady = 21;
                const int noCompatibleDriver = unchecked((int)0xE0000228);
                // Success counts only when the same phone now shows file-transfer readiness; exit
                // 0 without it asks for a reconnect, and other codes get a specific hint or the
                // Windows error text.
                message = status == 0 && current && driverPhone.FileTransferReady ?
                    "File transfer restored. Unlock the phone and open it in File Explorer." :
                    status == rebootRequired ? "Restart Windows to finish restoring file transfer." :
                    status == deviceNotReady ? "Unlock the phone and choose File transfer to make it appear in File Explorer." :
                    status == noCompatibleDriver ? "No compatible file-transfer driver was found. Select File transfer on the phone and try again." :
                    status == 0 ? "Reconnect the same phone to verify file transfer." :
                    "File transfer could not be verified. " + new Win32Exception(status).Message;
            }
            else if (reset)
            {
                message = status == 0 ?
                    "Driver reset finished. Install the casting driver when you are ready." :
                    status == 3010 ? "Restart Windows to finish the driver reset." :
                    "Driver reset could not be verified. " + new Win32Exception(status).Message;
            }
            else if (status == 0)
            {
                if (current && driverPhone.Ready)
                {
                    if (connectAfter)
                    {
                        Page("Session");
                        Start(false, benchmarkKind: pendingPhoneBenchmark, driverPhone: expected.Instance);
                        return;
                    }
                    else
                    {
                        message = "Setup complete. Select Connect phone to cast.";
                    }
                }
                else
                {
                    message = "Windows could not verify a running casting driver. Reconnect the phone and check again.";
                }
            }
            else
            {
                const int rebootRequired = 3010;
                const int elementNotFound = 1168;
                const int timeout = 1460;
                // Code 5 is access denied; a timeout is treated like an unverified driver, and
                // unknown codes show the Windows message plus the code in hex.
                message = status == rebootRequired ? "Restart Windows to finish installing the casting driver." :
                    status == 5 ? "Windows denied permission to install the driver. Use an administrator account." :
                    status == timeout || status == 0 ? "Windows could not verify a running casting driver. Reconnect the phone and check again." :
                    status == elementNotFound ? "The selected phone or driver changed. Reconnect the phone and try again." :
                    "Windows could not install WinUSB. " + new Win32Exception(status).Message + " (0x" + status.ToString("X8") + ")";
            }
            if (current)
            {
                SetNotice(driverPhone, message);
            }
            Detail(message);
        }

        /// <summary>
        /// Rechecked from the stored license on every read, including its signature.
        /// </summary>
        private bool IsPro
        {
            get { return ValidLicense(prefs.License); }
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores the padding: a 10-character value
        /// gets (4 − 2) % 4 = 2 "=", a 12-character value none.
        /// </summary>
        private static byte[] Base64Url(string value)
        {
            return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/')
                + new string('=', (4 - value.Length % 4) % 4));
        }

        /// <summary>
        /// A license is valid when its text has the expected three-part shape, its payload matches
        /// the expected lifetime text with a 36-character id, and the signature verifies as RSA
        /// over SHA-256 with the public key from the embedded resource. Malformed base64 or key
        /// data returns false instead of throwing.
        /// </summary>
        private static bool ValidLicense(string license)
        {
            // Format DALRARIO1.payload.signature, with both parts base64url and at most 1024
            // characters in total. \A and \z reject any trailing newline.
            if (string.IsNullOrEmpty(license) || license.Length > 1024
                || !Regex.IsMatch(license, @"\ADALRARIO1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\z"))
            {
                return false;
            }
            try
            {
                var parts = license.Split('.');
                byte[] payload = Base64Url(parts[1]);
                if (!Regex.IsMatch(Encoding.ASCII.GetString(payload), @"\ADalraRio Pro lifetime [0-9a-f-]{36}\z"))
                {
                    return false;
                }
                // Public key only: licenses can be verified here but not signed.
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalraRioLicense"))
                using (StreamReader reader = new StreamReader(resource))
                using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key in memory only, without a persisted key
                    // container.
                    provider.PersistKeyInCsp = false;
                    var key = Preferences.Json.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                    provider.ImportParameters(new RSAParameters
                    {
                        Modulus = Base64Url(key["n"]),
                        Exponent = Base64Url(key["e"]),
                    });
                    // VerifyData hashes the payload bytes with SHA-256 and checks the signature
                    // against them; RSACryptoServiceProvider uses PKCS#1 v1.5 padding here.
                    return provider.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Base64Url(parts[2]));
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the license state to the controls. Without Pro, Ultra is disabled and unchecked
        /// and the edge list stops at 1920; the stored Ultra choice is kept for a later activation.
        /// </summary>
        private void EditionChanged()
        {
            bool pro = IsPro;
            CheckBox ultra = Find<CheckBox>("UltraLatency");
            ultra.IsEnabled = pro;
            ultra.IsChecked = pro && prefs.UltraLatency;
            ComboBox edge = Find<ComboBox>("CaptureEdge");
            edge.ItemsSource = pro ? Edges : new[] { 1280, 1600, 1920 };
            // A stored edge from Edges is kept with Pro and capped at 1920 without it, so 2560
            // becomes 1920; any other stored value becomes 1920.
            edge.SelectedItem = Array.Exists(Edges, candidate => candidate == prefs.CaptureEdge)
                ? (pro ? prefs.CaptureEdge : Math.Min(prefs.CaptureEdge, 1920)) : 1920;
            Find<TextBlock>("EditionStatus").Text = pro ? "Pro license saved • internet required to cast"
                : "Free • up to 1080p at 30 FPS";
            Find<Button>("ActivatePro").Content = pro ? "Switch Pro account" : "Activate Pro";
        }

        /// <summary>
        /// Driver rescan interval; Page starts and stops it.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer scanTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        private string lastError = "";
        /// <summary>
        /// Instances that have already had an automatic repair, compared ignoring case like Windows
        /// instance IDs.
        /// </summary>
        private readonly HashSet<string> attemptedRepairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly, so another launcher can replace Process.Start for starting the driver
        /// helper.
        /// </summary>
        private Func<ProcessStartInfo, Process> launchDriverHelper = Process.Start;
        private string activePage = "Session";
        /// <summary>
        /// USB ID and accessory instance sent in the session config; VerifyPhoneConnection fills
        /// both before each cast.
        /// </summary>
        private string sessionPair = "";
        private string accessoryInstance = "";
        /// <summary>
        /// Toggles a browser sign-in: the first click opens the activation URL and waits up to five
        /// minutes for the callback off the UI thread, a second click cancels. A returned license
        /// must validate before it is saved, and a null license is stored as no license. The
        /// finally block always clears the pending state and refreshes the edition controls.
        /// </summary>
        private async void SignIn()
        {
            if (child != null)
            {
                return;
            }
            if (proSignIn != null)
            {
                proSignIn.Cancel();
                return;
            }
            var pending = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            proSignIn = pending;
            Find<Button>("ActivatePro").Content = "Cancel sign-in";
            try
            {
                string license;
                using (var signIn = new ActivationListener())
                {
                    var browser = new ProcessStartInfo(signIn.Url) { UseShellExecute = true };
                    Process.Start(browser);
                    Detail("Continue in the DalraRio Cast browser tab and confirm activation.");
                    license = await Task.Run(() => signIn.WaitForCallback(pending.Token));
                }
                // A cancellation that arrived just as the callback returned still ends the sign-in
                // without saving.
                pending.Token.ThrowIfCancellationRequested();
                if (license != null && !ValidLicense(license))
                {
                    throw new InvalidDataException("DalraRio did not return a valid Pro license.");
                }
                // The previous license is put back if saving fails, so the in-memory state matches
                // what is stored.
                string previous = prefs.License;
                prefs.License = license;
                try
                {
                    prefs.Save();
                }
                catch
                {
                    prefs.License = previous;
                    throw;
                }
                Detail(license == null ? "Signed in. That account has no active DalraRio Pro license."
                    : "DalraRio Pro is active. Sign-in is saved on this PC.");
            }
            catch (OperationCanceledException)
            {
                Detail("Sign-in ended. Choose Activate Pro to try again.");
            }
            catch (Exception ex)
            {
                Detail("Could not activate Pro. " + ex.Message);
            }
            finally
            {
                proSignIn = null;
                pending.Dispose();
                EditionChanged();
            }
        }
    }
}
