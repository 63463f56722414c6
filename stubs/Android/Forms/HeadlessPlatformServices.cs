/*
 * Part of the stand-in for Xamarin.Forms.Platform.Android: the platform services Xamarin.Forms
 * runs on (Device.PlatformServices), without a screen. The UI thread is the SynchronizationContext
 * the host had installed when it called Forms.Init; timer ticks are posted to it with
 * TimerTick.Marker. Native sizes are estimates (text about 8 px per character and 20 px per line,
 * entries and pickers 40 px high, images 40x40, anything else 100x40) so that layouts get sizes.
 * Opening a URI is shown to the host; the user store is a folder under the app's personal folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Xamarin.Forms' platform services on the stand-in phone.
    /// </summary>
    internal sealed class HeadlessPlatformServices : IPlatformServices
    {
        const double CharacterWidth = 8;
        const double LineHeight = 20;
        const double ControlHeight = 40;

        static readonly HttpClient http = new HttpClient();

        readonly SynchronizationContext ui;
        readonly int uiThreadId;
        readonly HashSet<Timer> timers = new HashSet<Timer>();

        /// <summary>
        /// Services whose main thread is <paramref name="ui"/>.
        /// </summary>
        /// <param name="ui">Where work for the main thread is posted.</param>
        /// <param name="uiThreadId">The managed id of the main thread.</param>
        public HeadlessPlatformServices(SynchronizationContext ui, int uiThreadId)
        {
            this.ui = ui;
            this.uiThreadId = uiThreadId;
        }

        /// <inheritdoc />
        public bool IsInvokeRequired => Thread.CurrentThread.ManagedThreadId != uiThreadId;

        /// <inheritdoc />
        public string RuntimePlatform => Device.Android;

        /// <inheritdoc />
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        /// <inheritdoc />
        public void BeginInvokeOnMainThread(Action action)
        {
            ui.Post(_ => action(), null);
        }

        /// <inheritdoc />
        public Ticker CreateTicker()
        {
            return new HeadlessTicker(ui);
        }

        /// <inheritdoc />
        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <inheritdoc />
        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        /// <inheritdoc />
        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <inheritdoc />
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Subtitle:
                    return 16;
                default:
                    return 14;
            }
        }

        /// <inheritdoc />
        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        /// <inheritdoc />
        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                return null;
            }
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        /// <inheritdoc />
        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new HeadlessIsolatedStorage();
        }

        /// <inheritdoc />
        public void OpenUriAction(Uri uri)
        {
            Phone.Show("open " + uri);
        }

        /// <inheritdoc />
        public void QuitApplication()
        {
            Phone.Show("quit");
        }

        /// <summary>
        /// Calls <paramref name="callback"/> on the main thread every <paramref name="interval"/>
        /// until it returns false. Each tick is posted with <see cref="TimerTick.Marker"/>; the
        /// next interval starts when the tick has run.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                bool again;
                try
                {
                    again = callback();
                }
                catch
                {
                    Stop(timer);
                    throw;
                }

                if (again)
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    Stop(timer);
                }
            }, TimerTick.Marker));

            lock (timers)
            {
                timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        void Stop(Timer timer)
        {
            lock (timers)
            {
                timers.Remove(timer);
            }
            timer.Dispose();
        }

        /// <summary>
        /// An estimate of the size a native view would ask for.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            Size size;
            switch (view)
            {
                case Label label:
                    size = MeasureText(label.Text ?? label.FormattedText?.ToString(), widthConstraint);
                    break;
                case Button button:
                    size = MeasureText(button.Text, widthConstraint);
                    size = new Size(Math.Min(size.Width + 2 * CharacterWidth, Fit(widthConstraint)), Math.Max(size.Height, ControlHeight));
                    break;
                case Editor editor:
                    size = MeasureText(editor.Text, widthConstraint);
                    size = new Size(Math.Max(size.Width, Math.Min(100, widthConstraint)), Math.Max(size.Height, ControlHeight));
                    break;
                case Entry entry:
                    size = new Size(MeasureField(entry.Text, entry.Placeholder, widthConstraint), ControlHeight);
                    break;
                case SearchBar searchBar:
                    size = new Size(MeasureField(searchBar.Text, searchBar.Placeholder, widthConstraint), ControlHeight);
                    break;
                case Picker picker:
                    size = new Size(MeasureField(picker.SelectedItem?.ToString(), picker.Title, widthConstraint), ControlHeight);
                    break;
                case DatePicker _:
                case TimePicker _:
                    size = new Size(MeasureField(null, null, widthConstraint), ControlHeight);
                    break;
                case Image _:
                case ImageButton _:
                    size = new Size(40, 40);
                    break;
                default:
                    size = new Size(100, 40);
                    break;
            }
            return new SizeRequest(size);
        }

        static double Fit(double constraint)
        {
            return double.IsInfinity(constraint) || double.IsNaN(constraint) || constraint <= 0 ? double.PositiveInfinity : constraint;
        }

        /// <summary>
        /// Text wrapped to the width: 8 px per character, 20 px per line.
        /// </summary>
        static Size MeasureText(string text, double widthConstraint)
        {
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            var width = Fit(widthConstraint);
            var perLine = double.IsInfinity(width) ? int.MaxValue : Math.Max(1, (int)(width / CharacterWidth));
            var longest = lines.Max(line => line.Length);
            var count = lines.Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine));
            return new Size(Math.Min(longest, perLine) * CharacterWidth, count * LineHeight);
        }

        /// <summary>
        /// The width of an edit field: its text or placeholder, at least 100 px, within the
        /// constraint.
        /// </summary>
        static double MeasureField(string text, string placeholder, double widthConstraint)
        {
            var length = Math.Max(text?.Length ?? 0, placeholder?.Length ?? 0);
            return Math.Min(Math.Max(100, length * CharacterWidth), Fit(widthConstraint));
        }
    }

    /// <summary>
    /// The animation ticker: while enabled, signals about 60 times a second, each tick posted to
    /// the main thread with <see cref="TimerTick.Marker"/> (one tick at a time).
    /// </summary>
    internal sealed class HeadlessTicker : Ticker
    {
        readonly SynchronizationContext ui;
        Timer timer;
        int pending;

        public HeadlessTicker(SynchronizationContext ui)
        {
            this.ui = ui;
        }

        protected override void EnableTimer()
        {
            timer?.Dispose();
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref pending, 1) == 1)
                {
                    return;
                }
                ui.Post(__ =>
                {
                    Volatile.Write(ref pending, 0);
                    SendSignals(-1);
                }, TimerTick.Marker);
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>
    /// The app's user store: files under ".config/.isolated-storage" in the personal folder (the
    /// folder the Android head's AndroidIsolatedStorage uses; .NET gives an empty path when it does
    /// not exist, and then the store is under the current directory).
    /// </summary>
    internal sealed class HeadlessIsolatedStorage : IIsolatedStorageFile
    {
        static string Root
        {
            get
            {
                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var root = Path.GetFullPath(Path.Combine(personal, ".config", ".isolated-storage"));
                Directory.CreateDirectory(root);
                return root;
            }
        }

        static string FullPath(string path)
        {
            return Path.Combine(Root, path ?? string.Empty);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(FullPath(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(FullPath(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(FullPath(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(FullPath(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access, share));
        }
    }
}
