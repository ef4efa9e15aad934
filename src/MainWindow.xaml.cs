/*
 * Shows a window that lists Markdown notes found in two folders, opens one as plain text, and runs
 * a pausable elapsed-time clock beside it. Clicking a name in the list calls DisplayFileContent,
 * which fills currentContent. The back button, resizing and overlay toggling rebuild the view from
 * currentContent, or from the list when it is empty. A key chosen through the keybind button
 * becomes a global hotkey. HwndHook receives that hotkey and switches an overlay mode. Overlay
 * mode hides the controls, lets mouse input through, and tints the background by the transparency
 * slider.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Documents;

namespace Wc3Gymnasium
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks once per second on the UI thread; it only redraws the label, while the shown time
        /// is computed from startTime.
        /// </summary>
        private DispatcherTimer timer;
        private DateTime startTime;
        private bool running = true;
        /// <summary>
        /// Elapsed time frozen at the moment of pausing, used to shift startTime back on resume.
        /// </summary>
        private TimeSpan pausedTime = TimeSpan.Zero;
        private bool overlayMode = false;
        private int fontSize = 12;
        /// <summary>
        /// Order sets priority: DisplayFileContent opens a name from the first folder that has it,
        /// so C:\wc3gymnasium wins over the application folder.
        /// </summary>
        private string[] rootFolders = new string[]
        {
            @"C:\wc3gymnasium",
            AppDomain.CurrentDomain.BaseDirectory
        };
        /// <summary>
        /// Empty means the file list is showing; resize and overlay toggling use this to decide
        /// what to redraw.
        /// </summary>
        private string currentContent = "";
        const int WS_EX_TRANSPARENT = 0x00000020;
        const int GWL_EXSTYLE = (-20);
        /// <summary>
        /// Stays null until a key is captured, so the hotkey is not registered and overlay mode
        /// cannot be entered before then.
        /// </summary>
        private System.Windows.Forms.Keys? keybind = null;
        private bool waitingForKeybind = false;
        /// <summary>
        /// Identifies the single hotkey registration, so it can be replaced in OnPreviewKeyDown and
        /// removed on close.
        /// </summary>
        const int HOTKEY_ID = 9000;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        private IntPtr _windowHandle;
        private HwndSource _source;

        private bool isDarkMode = false;


        public MainWindow()
        {
            InitializeComponent();
            InitializeTimer();
            ShowFileList();

            this.MouseLeftButtonDown += MainWindow_MouseLeftButtonDown;
            this.MouseLeftButtonUp += MainWindow_MouseLeftButtonUp;
            this.MouseMove += MainWindow_MouseMove;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            this.SizeChanged += MainWindow_SizeChanged;
            ContentBox.PreviewMouseDown += ContentBox_PreviewMouseDown;
            

            ApplyTheme();

            // A caption height of 0 leaves no system drag area, so moving the window relies on
            // DragMove in the mouse-down handler; the 5-pixel border keeps edge resizing.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(5)
            });
        }



        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists only once the window is shown, which is why the hook is
            // attached here rather than in the constructor.
            _windowHandle = new WindowInteropHelper(this).Handle;
            _source = HwndSource.FromHwnd(_windowHandle);
            _source.AddHook(HwndHook);
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            _source.RemoveHook(HwndHook);
            UnregisterHotKey(_windowHandle, HOTKEY_ID);
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x0312 is the Windows hotkey message; wParam carries the id passed to
            // RegisterHotKey.
            if (msg == 0x0312 && wParam.ToInt32() == HOTKEY_ID)
            {
                // The high word of lParam holds the virtual key code and the low word holds the
                // modifiers, so shifting by 16 isolates the key.
                int virtualKeyCode = (lParam.ToInt32() >> 16) & 0xFFFF;
                if (keybind.HasValue && virtualKeyCode == (int)keybind.Value)
                {
                    ToggleOverlayMode();
                }
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void InitializeTimer()
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
            startTime = DateTime.Now;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (running)
            {
                // Wall-clock difference, so late or skipped ticks do not make the clock drift; the
                // hh format shows only the hours part, without days.
                TimeSpan elapsed = DateTime.Now - startTime;
                TimerLabel.Text = elapsed.ToString(@"hh\:mm\:ss");
            }
        }

        private void ShowFileList()
        {
            currentContent = "";
            ContentBox.Document.Blocks.Clear();

            var files = new HashSet<string>();

            foreach (var folder in rootFolders)
            {
                if (Directory.Exists(folder))
                {
                    // Names are stored without extension and merged into a set, so a note present
                    // in both folders is listed once.
                    var mdFiles = Directory.GetFiles(folder, "*.md")
                                           .Select(Path.GetFileNameWithoutExtension);
                    files.UnionWith(mdFiles);
                }
            }

            foreach (var file in files.OrderBy(f => f))
            {
                var paragraph = new Paragraph(new Run(file))
                {
                    Margin = new Thickness(0, 0, 0, 5)
                };
                ContentBox.Document.Blocks.Add(paragraph);
            }

            ContentBox.PreviewMouseDown += ContentBox_PreviewMouseDown;

            BackButton.Content = "Builds";
            BackButton.IsEnabled = false;
        }

        private void ContentBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The back button's caption doubles as the mode flag: "Builds" is set only by
            // ShowFileList, so clicks on an opened note are ignored here.
            if (BackButton.Content.ToString() == "Builds")
            {
                // Snapping to text returns the nearest text position even when the click lands
                // between lines.
                var position = ContentBox.GetPositionFromPoint(e.GetPosition(ContentBox), true);
                if (position != null)
                {
                    var paragraph = position.Paragraph;
                    if (paragraph != null && paragraph.Inlines.FirstInline is Run run)
                    {
                        // The paragraph text is the bare file name as written by ShowFileList;
                        // DisplayFileContent adds ".md" back.
                        string fileName = run.Text;
                        DisplayFileContent(fileName);
                        e.Handled = true;
                    }

                }
            }
        }

        private void FileListItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock tb)
            {
                string fileName = tb.Text;
                DisplayFileContent(fileName);
            }
        }

        private void DisplayFileContent(string fileName)
        {
            foreach (var folder in rootFolders)
            {
                string filePath = Path.Combine(folder, fileName + ".md");
                // If no folder holds the file, the loop ends without changing the view or
                // currentContent.
                if (File.Exists(filePath))
                {
                    currentContent = File.ReadAllText(filePath);
                    ContentBox.Document.Blocks.Clear();
                    ContentBox.Document.Blocks.Add(new Paragraph(new Run(currentContent)));
                    BackButton.Content = "← Back";
                    BackButton.IsEnabled = true;
                    return;
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            ShowFileList();
        }

        private void IncreaseFontSize_Click(object sender, RoutedEventArgs e)
        {
            fontSize += 1;
            UpdateFontSize();
        }

        private void DecreaseFontSize_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the size at 8 or more; increasing has no upper limit.
            if (fontSize > 8)
            {
                fontSize -= 1;
                UpdateFontSize();
            }
        }
        private void UpdateFontSize()
        {
            ContentBox.Document.FontSize = fontSize;
        }
        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.Opacity = e.NewValue;
        }

        private void PauseTimer_Click(object sender, MouseButtonEventArgs e)
        {
            if (running)
            {
                timer.Stop();
                running = false;
                // Example: started at 10:00:00 and paused at 10:05:00 gives 5 minutes; resuming at
                // 10:20:00 sets startTime to 10:15:00, so the next tick shows 00:05:01.
                pausedTime = DateTime.Now - startTime;
                PausePlayButton.Text = "▶️";
            }
            else
            {
                timer.Start();
                running = true;
                startTime = DateTime.Now - pausedTime;
                PausePlayButton.Text = "⏸️";
            }
        }

        private void ResetTimer_Click(object sender, MouseButtonEventArgs e)
        {
            startTime = DateTime.Now;
            running = true;
            pausedTime = TimeSpan.Zero;
            // Restarts even from a paused state, and the label is zeroed at once instead of
            // waiting for the next tick.
            timer.Start();
            TimerLabel.Text = "00:00:00";
            PausePlayButton.Text = "⏸️";
        }

        private void KeybindButton_Click(object sender, RoutedEventArgs e)
        {
            waitingForKeybind = true;
            KeybindButton.Content = "Press a key";
        }


        private void OpenGym_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://trainer.example/learn-warcraft-3/") { UseShellExecute = true });
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (waitingForKeybind)
            {
                // KeyInterop gives the Win32 virtual key code, and Forms.Keys values equal those
                // codes, so the cast keeps the number HwndHook compares against.
                keybind = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(e.Key);
                waitingForKeybind = false;
                KeybindButton.Content = e.Key.ToString();

                // The old registration is removed first so the id is free; modifiers of 0 mean the
                // key fires alone, from any application.
                UnregisterHotKey(_windowHandle, HOTKEY_ID);
                RegisterHotKey(_windowHandle, HOTKEY_ID, 0, (uint)keybind.Value);


                e.Handled = true;
            }
        }

        private void ToggleAppearanceMode_Click(object sender, MouseButtonEventArgs e)
        {
            isDarkMode = !isDarkMode;
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            if (isDarkMode)
            {
                // In overlay mode the background is set below from the slider instead of an opaque
                // colour.
                if (!overlayMode)
                {
                    MainGrid.Background = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
                ContentBox.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                PausePlayButton.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                ResetButton.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                TimerLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                ThemeToggle.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);



            }
            else
            {
                if (!overlayMode)
                {
                    MainGrid.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                }
                ContentBox.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                PausePlayButton.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                ResetButton.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                TimerLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                ThemeToggle.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            if (overlayMode)
            {
                // Example: a slider value of 0.5 gives 127.5, which the byte cast truncates to
                // 127.
                byte alpha = (byte)(255 * TransparencySlider.Value);
                System.Windows.Media.Color overlayColor = isDarkMode
                    ? System.Windows.Media.Color.FromArgb(alpha, 0, 0, 0)
                    : System.Windows.Media.Color.FromArgb(alpha, 255, 255, 255);
                MainGrid.Background = new SolidColorBrush(overlayColor);
            }
        }

        private void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which is true inside this handler.
            this.DragMove();
        }

        private void MainWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void MainWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // While the overlay is shown the content is left as is; otherwise it is rebuilt from
            // currentContent, or from the file list when nothing is open.
            if (!overlayMode)
            {
                if (!string.IsNullOrEmpty(currentContent))
                {
                    ContentBox.Document.Blocks.Clear();
                    ContentBox.Document.Blocks.Add(new Paragraph(new Run(currentContent)));
                }
                else
                {
                    ShowFileList();
                }
            }
        }

        private void ToggleOverlayMode()
        {
            overlayMode = !overlayMode;

            if (overlayMode)
            {
                ControlGrid.Visibility = Visibility.Collapsed;
                TimerGrid.Visibility = Visibility.Collapsed;
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // WS_EX_TRANSPARENT lets mouse input pass to windows underneath, and the controls
                // are collapsed, so only the hotkey can leave this mode.
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);

                this.Background = System.Windows.Media.Brushes.Transparent;
                byte alpha = (byte)(255 * TransparencySlider.Value);
                System.Windows.Media.Color overlayColor = isDarkMode
                    ? System.Windows.Media.Color.FromArgb(alpha, 0, 0, 0)
                    : System.Windows.Media.Color.FromArgb(alpha, 255, 255, 255);
                MainGrid.Background = new SolidColorBrush(overlayColor);


                ResizeMode = ResizeMode.NoResize;
                ContentBox.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            else
            {
                ControlGrid.Visibility = Visibility.Visible;
                TimerGrid.Visibility = Visibility.Visible;

                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle & ~WS_EX_TRANSPARENT);

                // ApplyTheme runs after overlayMode is cleared, so it restores an opaque
                // background instead of the tinted one.
                ApplyTheme();

                ResizeMode = ResizeMode.CanResizeWithGrip;
                ContentBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }

            // Rebuilds the document after the layout change, the same way the resize handler does.
            if (!string.IsNullOrEmpty(currentContent))
            {
                ContentBox.Document.Blocks.Clear();
                ContentBox.Document.Blocks.Add(new Paragraph(new Run(currentContent)));
            }
            else
            {
                ShowFileList();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
