/*
 * Shows a borderless, animated window that installs the app or applies a downloaded update, then
 * offers to launch it. The constructor builds the whole visual tree in code, and once the window
 * has loaded it schedules Start after a short delay. Start either copies the embedded setup.exe
 * resource to a temp file or uses the --update path, then runs it silently. While it runs, Start
 * polls the install folder size and the elapsed time to drive a bar that only moves forward.
 * Afterwards it checks the exit code and whether Cartouche.exe exists. The shared flags busy and
 * ready decide what the close button, Escape, Enter and the main button do, and Failed or Reveal
 * bring the button back for a retry or a launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using Path = System.IO.Path;

namespace Cartouche.Installer
{
    /// <summary>
    /// The installer window: a borderless night-coloured card with the violet
    /// gradient, a glowing progress bar and the wordmark. It unpacks the embedded
    /// setup to a temp file and runs it silently, or runs a downloaded update
    /// (--update), then turns into a confirmation with a Launch button.
    /// </summary>
    public class InstallerWindow : Window
    {
        static readonly WpfColor Night = WpfColor.FromRgb(11, 10, 20);
        static readonly WpfColor Ink = WpfColor.FromRgb(246, 243, 255);
        static readonly WpfColor Brand = WpfColor.FromRgb(139, 123, 255);
        static readonly WpfColor Brand2 = WpfColor.FromRgb(211, 107, 255);
        /// <summary>
        /// Lock file path in the temp folder. Start writes it only during an update, with this
        /// process id, and deletes it in its finally block.
        /// </summary>
        static readonly string Lock = Path.Combine(Path.GetTempPath(), "cartouche-updating.json");
        /// <summary>
        /// Full track width in pixels: Progress multiplies the fraction by it, and the light sweep
        /// travels up to it.
        /// </summary>
        const double BarWidth = 340;

        /// <summary>
        /// Decided once in the constructor from the UI culture; T uses it to pick between each
        /// French and English string pair.
        /// </summary>
        readonly bool fr;
        readonly TextBlock status, percent;
        readonly Border fill, button, close;
        readonly TextBlock buttonText;
        readonly bool preview;
        readonly string update;   // downloaded installer to run instead of the embedded one
        readonly string version;  // this release's number; --version overrides
        readonly bool quiet;      // --quiet: after an update, close instead of launching
        /// <summary>
        /// busy is true from Start's entry until success or Failed. ready is true only after a
        /// finished install or preview, and it turns the button and Enter into Launch instead of a
        /// retry.
        /// </summary>
        bool busy, ready;
        /// <summary>
        /// Last fraction passed to Progress. Start resets it to 0 on each run.
        /// </summary>
        double shown; // progress only moves forward

        string T(string french, string english) => fr ? french : english;

        static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(a, name);
            return i > 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        /// <summary>
        /// Rebuilds the colour with the given alpha from 0 to 255, so 176 is about 69 % opaque.
        /// </summary>
        static Brush Solid(WpfColor color, byte alpha)
            => new SolidColorBrush(WpfColor.FromArgb(alpha, color.R, color.G, color.B));

        /// <summary>
        /// OnLoad reads the whole resource stream during EndInit, so the image no longer needs the
        /// stream afterwards. Freeze makes it read-only and usable from any thread.
        /// </summary>
        static BitmapImage Picture(string name)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        public InstallerWindow()
        {
            fr = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";
            status = new TextBlock();
            percent = new TextBlock();
            fill = new Border();
            button = new Border();
            buttonText = new TextBlock();
            close = new Border();
            // Presence of the flag anywhere after the program path. It makes Start simulate the
            // install and makes Launch just close.
            preview = Array.IndexOf(Environment.GetCommandLineArgs(), "--preview") > 0;
            update = Arg("--update");
            // Shown only in the footer; the temp setup file name always uses Build.Version.
            version = Arg("--version") ?? Build.Version; // stamped per release; --version overrides
            quiet = Array.IndexOf(Environment.GetCommandLineArgs(), "--quiet") > 0;

            Title = "Cartouche";
            Width = 664;
            Height = 468;
            WindowStyle = WindowStyle.None;
            // WPF only allows a transparent window when WindowStyle is None, which the line above
            // sets.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Icon = Picture("icon.png");
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");

            var card = new Border
            {
                Margin = new Thickness(40),
                CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(Night),
                BorderBrush = Solid(Colors.White, 30),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 36, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black,
                },
            };
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // swallowing it keeps a quick click from crashing the window.
            card.MouseLeftButtonDown += (_, __) => { try { DragMove(); } catch (InvalidOperationException) { } };
            Content = card; // transparent window + Border = no square corners, soft glass

            var stage = new Grid();
            // A radius of 25, just inside the card's 26, keeps the glows from spilling past the
            // rounded border.
            RoundClip(stage, 25);
            card.Child = stage;
            // Two soft lights behind the content.
            stage.Children.Add(Glow(Brand, 102, new WpfPoint(0.5, 0.28), 0.62));
            // Arguments are the peak alpha, the centre in relative brush coordinates and the
            // radius; this second glow sits at the bottom-right corner.
            stage.Children.Add(Glow(Brand2, 46, new WpfPoint(0.92, 1.0), 0.55));

            // The auto row holds the main content and the star row takes the remaining height,
            // where the footer is centred.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            stage.Children.Add(grid);

            var center = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 30, 0, 0) };
            grid.Children.Add(center);

            // Icon, with a slow breathing pulse.
            var icon = new Image { Source = Picture("icon.png"), Width = 112, Height = 112, HorizontalAlignment = HorizontalAlignment.Center };
            icon.Effect = new DropShadowEffect { BlurRadius = 46, ShadowDepth = 0, Opacity = 0.75, Color = Brand };
            icon.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
            var scale = new ScaleTransform(1, 1);
            icon.RenderTransform = scale;
            // One animation drives both X and Y so they stay in step: 1.8 s growing to 104.5 % and
            // 1.8 s back, forever.
            var pulse = new DoubleAnimation(1, 1.045, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            center.Children.Add(icon);

            // Letter-spaced wordmark.
            var word = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
            // Each letter is its own TextBlock, and the 7 px right margin gives the letter
            // spacing.
            foreach (var ch in "CARTOUCHE")
                word.Children.Add(new TextBlock
                {
                    Text = ch.ToString(),
                    FontFamily = new FontFamily("Segoe UI Black, Segoe UI"),
                    FontWeight = FontWeights.Black,
                    FontSize = 21,
                    Foreground = new SolidColorBrush(Ink),
                    Margin = new Thickness(0, 0, 7, 0),
                });
            center.Children.Add(word);

            status.Text = update != null ? T("Mise à jour de Cartouche…", "Updating Cartouche…") : T("Tous tes jeux, une seule console.", "All your games, one console.");
            status.FontSize = 14;
            status.Foreground = Solid(Ink, 176);
            status.HorizontalAlignment = HorizontalAlignment.Center;
            status.Margin = new Thickness(0, 8, 0, 0);
            center.Children.Add(status);

            // The bar: track, glowing gradient fill, one repeating light sweep.
            var bar = new Grid { Width = BarWidth, Height = 6, Margin = new Thickness(0, 26, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            // The track fills the bar grid; fill is drawn over it and starts at width 0.
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Solid(Colors.White, 28) });
            fill.CornerRadius = new CornerRadius(3);
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fill.Width = 0;
            fill.Background = new LinearGradientBrush(Brand, Brand2, 0);
            fill.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9, Color = Brand2 };
            var sweep = new Rectangle { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
            var sheen = new LinearGradientBrush { StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(1, 0) };
            sheen.GradientStops.Add(new GradientStop(WpfColor.FromArgb(0, 255, 255, 255), 0));
            sheen.GradientStops.Add(new GradientStop(WpfColor.FromArgb(144, 255, 255, 255), 0.5));
            sheen.GradientStops.Add(new GradientStop(WpfColor.FromArgb(0, 255, 255, 255), 1));
            sweep.Fill = sheen;
            // Starting at -90, the 90 px sweep is fully out of view. Because it lives inside
            // fill's clipper, it shows only over the filled part and repeats every 1.6 s.
            var shine = new TranslateTransform(-90, 0);
            sweep.RenderTransform = shine;
            shine.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-90, BarWidth, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever });
            var clipper = new Grid();
            // Clips the sweep to fill's rounded shape, which changes as fill widens.
            RoundClip(clipper, 3);
            clipper.Children.Add(sweep);
            fill.Child = clipper;
            bar.Children.Add(fill);
            center.Children.Add(bar);

            percent.FontSize = 12.5;
            percent.Foreground = Solid(Ink, 128);
            percent.HorizontalAlignment = HorizontalAlignment.Center;
            percent.Margin = new Thickness(0, 10, 0, 0);
            percent.Text = " "; // reserve the line so the layout never jumps
            center.Children.Add(percent);

            buttonText.FontSize = 15;
            buttonText.FontWeight = FontWeights.Bold;
            buttonText.Foreground = Brushes.White;
            button.Child = buttonText;
            button.CornerRadius = new CornerRadius(15);
            button.Padding = new Thickness(30, 12, 30, 12);
            button.Margin = new Thickness(0, 14, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Background = new LinearGradientBrush(Brand, Brand2, 0);
            button.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 4, Opacity = 0.55, Color = Brand };
            button.Cursor = Cursors.Hand;
            button.Visibility = Visibility.Collapsed;
            button.MouseEnter += (_, __) => button.Opacity = 0.92;
            button.MouseLeave += (_, __) => button.Opacity = 1;
            // Handling the press stops it from bubbling to the card and starting a window drag,
            // which would swallow the click.
            button.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // Retries through Start when not ready. Start ignores calls while busy, so a double
            // click can't run two installs.
            button.MouseLeftButtonUp += (_, __) => { if (ready) Launch(); else Start(); };
            center.Children.Add(button);

            // Close button: works only while nothing is being installed.
            var mark = new TextBlock { Text = "✕", FontSize = 13, Foreground = Solid(Ink, 153), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            close.Child = mark;
            close.Width = 34;
            close.Height = 34;
            close.CornerRadius = new CornerRadius(17);
            close.Background = Brushes.Transparent;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(0, 14, 14, 0);
            close.Cursor = Cursors.Hand;
            close.MouseEnter += (_, __) => close.Background = Solid(Colors.White, 20);
            close.MouseLeave += (_, __) => close.Background = Brushes.Transparent;
            close.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // Ignored while busy, matching the dimmed look Start gives the close button.
            close.MouseLeftButtonUp += (_, __) => { if (!busy) Close(); };
            stage.Children.Add(close);

            var footer = new TextBlock
            {
                Text = "Lumen Studio  ·  v" + version,
                FontSize = 11,
                Foreground = Solid(Ink, 85),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(footer, 1);
            grid.Children.Add(footer);

            // Enter launches only once ready, and Escape closes only while nothing is running.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return && ready) Launch();
                if (e.Key == Key.Escape && !busy) Close();
            };

            // A glide up from 14 px plus a fade — the window settles in, not blinks in.
            card.Opacity = 0;
            var rise = new TranslateTransform(0, 14);
            card.RenderTransform = rise;
            // Runs the entrance animation, then starts the install 650 ms later. The timer stops
            // itself so Start fires only once.
            Loaded += (_, __) =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = ease });
                rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
                var later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
                later.Tick += (sender, args) => { later.Stop(); Start(); };
                later.Start();
            };
        }

        /// <summary>
        /// Recomputes the clip on every size change, with the radius capped at half the smaller
        /// side. For the 6 px bar, min(3, 6/2) = 3 gives a pill; at fill width 0 the radius becomes
        /// 0.
        /// </summary>
        static void RoundClip(FrameworkElement element, double radius)
        {
            element.SizeChanged += (_, __) =>
            {
                var r = Math.Min(radius, Math.Min(element.ActualWidth, element.ActualHeight) / 2);
                element.Clip = new RectangleGeometry(new WpfRect(0, 0, element.ActualWidth, element.ActualHeight), r, r);
            };
        }

        /// <summary>
        /// A radial brush fading from the given alpha at the centre to transparent at the edge.
        /// RadiusY is 1.25 times RadiusX, so 0.62 becomes 0.775, a taller oval. Turning off hit
        /// testing lets clicks reach the card for dragging.
        /// </summary>
        static Rectangle Glow(WpfColor color, byte alpha, WpfPoint centre, double radius)
        {
            var brush = new RadialGradientBrush { Center = centre, GradientOrigin = centre, RadiusX = radius, RadiusY = radius * 1.25 };
            brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(alpha, color.R, color.G, color.B), 0));
            brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(0, color.R, color.G, color.B), 1));
            return new Rectangle { Fill = brush, IsHitTestVisible = false };
        }

        /// <summary>
        /// Clamps value to the range [shown, 1]. With shown at 0.4, an input of 0.3 stays 0.4 and
        /// an input of 1.2 becomes 1. The width then animates from its current animated value to
        /// value × BarWidth over 380 ms. The label rounds the value, so 0.08 shows "8 %".
        /// </summary>
        void Progress(double value)
        {
            value = Math.Max(shown, Math.Min(1.0, value));
            shown = value;
            fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(value * BarWidth, TimeSpan.FromMilliseconds(380)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            percent.Text = $"{(int)Math.Round(value * 100)} %";
        }

        /// <summary>
        /// Start checks this folder for Cartouche.exe to confirm success, and Launch runs it from
        /// here.
        /// </summary>
        static string InstallFolder()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Build.Folder);

        /// <summary>
        /// Sums the length of every file in the tree and returns 0 for a missing folder. A file
        /// that vanishes or can't be read is skipped. An error while enumerating ends the sum at
        /// what was counted so far, so IO and access errors never escape.
        /// </summary>
        static long SizeOf(string folder)
        {
            long size = 0;
            try
            {
                if (!Directory.Exists(folder)) return 0;
                foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    try { size += new FileInfo(f).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return size;
        }

        /// <summary>
        /// async void: every failure inside the try is reported through Failed rather than thrown
        /// to the caller.
        /// </summary>
        async void Start()
        {
            // Guards against re-entry from the button, the load timer or a retry while an install
            // is running.
            if (busy) return;
            busy = true;
            ready = false;
            shown = 0;
            // Removing the running width animation lets the local value 0 take effect; otherwise
            // the animation's held value from a previous run would override the reset.
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            fill.Width = 0;
            button.Visibility = Visibility.Collapsed;
            close.Opacity = 0.35; // nothing cancels a half-done install
            status.Text = T("Préparation…", "Getting ready…");
            Progress(0.02);

            if (preview)
            {
                status.Text = T("Installation de Cartouche…", "Installing Cartouche…");
                // Twenty-four 250 ms steps reach 24/25 = 0.96 after 6 s, then a 3 s pause before
                // the bar completes.
                for (int i = 1; i <= 24; i++) { await Task.Delay(250); Progress(i / 25.0); }
                await Task.Delay(3000);
                Progress(1);
                busy = false; ready = true; close.Opacity = 1;
                status.Text = T("C'est prêt. Bon jeu !", "All set. Have fun!");
                buttonText.Text = T("Lancer Cartouche", "Launch Cartouche");
                Reveal();
                return;
            }

            // Either the downloaded update as given, or a temp file that the else branch below
            // fills from the embedded resource.
            var setup = update ?? Path.Combine(Path.GetTempPath(), "Cartouche-Setup-" + Build.Version + ".exe");
            int exit;
            try
            {
                if (update != null)
                {
                    // The app asked us to update: let it exit first.
                    if (!File.Exists(update)) throw new FileNotFoundException(T("la mise à jour téléchargée est introuvable", "the downloaded update is missing"));
                    // An optional --wait pid lets Start wait up to 20 s for that process to exit.
                    // An unknown pid throws ArgumentException, which is ignored, and a timeout
                    // simply carries on.
                    if (int.TryParse(Arg("--wait") ?? "", out var pid))
                        await Task.Run(() => { try { Process.GetProcessById(pid).WaitForExit(20000); } catch (ArgumentException) { } catch (InvalidOperationException) { } });
                }
                else
                {
                    // Copies the embedded setup off the UI thread with a 1 MiB buffer, so the
                    // window keeps animating.
                    await Task.Run(() =>
                    {
                        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.exe"))
                        using (var target = File.Create(setup))
                        {
                            source.CopyTo(target, 1 << 20);
                        }
                    });
                }

                // While updating, park a lock file naming this process.
                if (update != null)
                {
                    // The file content is a small JSON object such as {"pid":4321}; a failed write
                    // is ignored and the update goes on.
                    try { File.WriteAllText(Lock, "{\"pid\":" + Process.GetCurrentProcess().Id + "}"); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }

                Progress(0.08);
                status.Text = update != null ? T("Mise à jour de Cartouche…", "Updating Cartouche…") : T("Installation de Cartouche…", "Installing Cartouche…");
                var folder = InstallFolder();
                // An empty folder means a fresh install, whose progress is read from the bytes written.
                var starting = SizeOf(folder) == 0;
                var t0 = DateTime.UtcNow;
                // /S runs the setup silently, and updates also pass --updated. UseShellExecute
                // false starts the file directly.
                var info = new ProcessStartInfo(setup, update != null ? "--updated /S" : "/S") { UseShellExecute = false };
                using var process = Process.Start(info);
                while (!process.HasExited)
                {
                    await Task.Delay(250);
                    // Fraction of the expected installed size, compared with Build.InstalledBytes.
                    // Half written gives 0.5, and the bar shows 0.08 + 0.88 × 0.5 = 0.52.
                    double byBytes = starting ? (double)SizeOf(folder) / Build.InstalledBytes : 0;
                    // Time-based estimate that approaches but never reaches 1: after 7 s it is
                    // about 0.63, after 14 s about 0.86. Scaled by 0.85 and capped at 0.99, an
                    // update's bar stops near 0.08 + 0.88 × 0.85 ≈ 0.83 until the setup exits.
                    double byTime = 1 - Math.Exp(-(DateTime.UtcNow - t0).TotalSeconds / 7); // asymptote, never a fake finish
                    // On an update byBytes stays 0, so only the time curve moves the bar. Progress
                    // also never lets it go backwards.
                    Progress(0.08 + 0.88 * Math.Min(0.99, Math.Max(byBytes, byTime * 0.85)));
                }
                // Read only after the loop has seen HasExited.
                exit = process.ExitCode;
            }
            catch (Exception e)
            {
                // Covers a missing update, a failed copy and a failed process start; the finally
                // block still cleans up before this returns.
                Failed(e.Message);
                return;
            }
            finally
            {
                // The temp setup is deleted only when it was extracted here; a downloaded update
                // file is left where it is. The lock file is removed only after an update.
                if (update == null) { try { File.Delete(setup); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                if (update != null) { try { File.Delete(Lock); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }

            // Success needs both exit code 0 and Cartouche.exe present in the install folder;
            // either failing shows the code and offers a retry.
            if (exit != 0 || !File.Exists(Path.Combine(InstallFolder(), "Cartouche.exe")))
            {
                Failed(T("L'installeur s'est arrêté (code ", "The installer stopped (code ") + exit + ").");
                return;
            }
            Progress(1);
            busy = false; ready = true; close.Opacity = 1;
            if (update != null)
            {
                status.Text = T("Cartouche est à jour.", "Cartouche is up to date.");
                // After an update no button appears. Start launches the app after 900 ms, or with
                // --quiet closes after 1400 ms.
                var bye = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(quiet ? 1400 : 900) };
                bye.Tick += (_, __) => { bye.Stop(); if (quiet) Close(); else Launch(); };
                bye.Start();
                return;
            }
            status.Text = T("C'est prêt. Bon jeu !", "All set. Have fun!");
            buttonText.Text = T("Lancer Cartouche", "Launch Cartouche");
            Reveal();
        }

        /// <summary>
        /// Clearing both flags makes the button read "Try again" and call Start, and it re-enables
        /// close and Escape.
        /// </summary>
        void Failed(string why)
        {
            busy = false;
            ready = false;
            close.Opacity = 1;
            status.Text = T("L'installation n'a pas abouti. ", "Installing didn't work. ") + why;
            buttonText.Text = T("Réessayer", "Try again");
            Reveal();
        }

        /// <summary>
        /// The button fades in over 300 ms. Activate and Focus bring the window forward so the
        /// Enter key reaches its KeyDown handler.
        /// </summary>
        void Reveal()
        {
            button.Opacity = 0;
            button.Visibility = Visibility.Visible;
            button.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            Activate();
            Focus();
        }

        void Launch()
        {
            // Preview ends here without starting any process.
            if (preview) { Close(); return; }
            try
            {
                // Shell execution with the install folder as working directory. A failure goes to
                // Failed, which clears ready, so the button then reruns the install.
                Process.Start(new ProcessStartInfo(Path.Combine(InstallFolder(), "Cartouche.exe")) { UseShellExecute = true, WorkingDirectory = InstallFolder() });
            }
            catch (Exception e)
            {
                Failed(e.Message);
                return;
            }
            // A graceful hand-off: the window fades out before Cartouche takes over.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            // The window closes only after the 260 ms fade completes, not at its start.
            fade.Completed += (_, __) => Close();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
