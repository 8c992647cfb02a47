// A small working replacement for the ProgressDialog of Ookii.Dialogs.Wpf, which no package
// registry here serves. It holds only what EldeTix calls: a WPF window with a text, a progress bar
// and a Cancel button, whose DoWork handlers run on a worker thread and which closes when they
// end. The window is built only inside Show and ShowDialog.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Ookii.Dialogs.Wpf
{
    public enum ProgressBarStyle
    {
        ProgressBar,
        MarqueeProgressBar,
    }

    public class ProgressDialog
    {
        private Window _window;
        private TextBlock _textBlock;
        private TextBlock _timeRemainingBlock;
        private ProgressBar _progressBar;
        private Stopwatch _elapsed = new Stopwatch();
        private string _windowTitle = "";
        private string _text = "";

        public event DoWorkEventHandler DoWork;

        public bool ShowTimeRemaining { get; set; }

        public ProgressBarStyle ProgressBarStyle { get; set; } = ProgressBarStyle.ProgressBar;

        public bool CancellationPending { get; private set; }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                _windowTitle = value;
                OnWindowThread(() => _window.Title = value);
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                OnWindowThread(() => _textBlock.Text = value);
            }
        }

        /// <summary>
        /// May be called from the worker thread; the window is updated on its own thread.
        /// </summary>
        public void ReportProgress(int percentProgress)
        {
            TimeSpan elapsed = _elapsed.Elapsed;
            OnWindowThread(() =>
            {
                _progressBar.Value = percentProgress;
                if (ShowTimeRemaining && percentProgress > 0 && percentProgress <= 100)
                {
                    TimeSpan remaining = TimeSpan.FromTicks(elapsed.Ticks * (100 - percentProgress) / percentProgress);
                    _timeRemainingBlock.Text = "Time remaining: " + remaining.ToString(@"hh\:mm\:ss");
                }
            });
        }

        /// <summary>
        /// Shows the dialog modeless and starts the work with the given argument.
        /// </summary>
        public void Show(object argument)
        {
            CreateWindow(null, argument);
            _window.Show();
        }

        /// <summary>
        /// Shows the dialog modal to its owner, and returns when the work has ended.
        /// </summary>
        public void ShowDialog(Window owner)
        {
            CreateWindow(owner, null);
            _window.ShowDialog();
        }

        private void OnWindowThread(Action action)
        {
            if (_window != null)
            {
                _window.Dispatcher.BeginInvoke(action);
            }
        }

        private void CreateWindow(Window owner, object argument)
        {
            CancellationPending = false;
            _textBlock = new TextBlock { Text = _text, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            _progressBar = new ProgressBar { Height = 18, Minimum = 0, Maximum = 100, IsIndeterminate = ProgressBarStyle == ProgressBarStyle.MarqueeProgressBar };
            _timeRemainingBlock = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Visibility = ShowTimeRemaining ? Visibility.Visible : Visibility.Collapsed };
            Button cancelButton = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            cancelButton.Click += (sender, e) => CancellationPending = true;

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(_textBlock);
            panel.Children.Add(_progressBar);
            panel.Children.Add(_timeRemainingBlock);
            panel.Children.Add(cancelButton);

            _window = new Window
            {
                Title = _windowTitle,
                Content = panel,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };

            // The work starts once the window is on screen; its end closes the window on the
            // window's own thread, where the worker was started.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => DoWork?.Invoke(this, e);
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (_window.IsVisible)
                {
                    _window.Close();
                }
            };
            _window.Closing += (sender, e) => CancellationPending = true;
            _window.ContentRendered += (sender, e) =>
            {
                _elapsed.Restart();
                worker.RunWorkerAsync(argument);
            };
        }
    }
}
