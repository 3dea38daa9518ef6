/*
 * Hosts the window that drives one Downloader, binds it as DataContext for the version and output
 * displays, and turns button clicks into update, download and stop calls while toggling the
 * buttons. Log messages from any thread are put in a synchronized queue. A 20 ms timer takes one
 * message per tick onto the UI thread and appends it, time-stamped, to the log list. Binary
 * versions are looked up when the window loads and again after an update.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Xml.Schema;

namespace ytdl
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window, ILogger
    {
        private Downloader d;
        /// <summary>
        /// Synchronized because Log is called from pool threads, such as version continuations and
        /// the downloader's output handler, while the timer thread dequeues.
        /// </summary>
        private Queue logQueue;
        private System.Timers.Timer logTimer;

        public MainWindow()
        {
            InitializeComponent();
            Title = Assembly.GetExecutingAssembly().GetName().Name + " version " + Assembly.GetExecutingAssembly().GetName().Version;
            d = new Downloader(this);
            // Progress is raised on the process reader thread, so the bar update is posted to the
            // dispatcher.
            d.ProgressChanged += p => this.Dispatcher.InvokeAsync(() => progressBar.Value = p);

            DataContext = d;
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so a first real argument overrides the default
            // Desktop output folder.
            if (args.Length >= 2)
                outFolderTextBox.Text = args[1];
            else
                outFolderTextBox.Text = Environment.GetEnvironmentVariable("userprofile") + "\\Desktop\\";
            // youtube-dl output template naming the file after the video title and its extension.
            outFileTextBox.Text = "%(title)s.%(ext)s";
            logQueue = Queue.Synchronized(new Queue());
            logTimer = new System.Timers.Timer();
            logTimer.AutoReset = true;
            // With one message per tick, about fifty lines per second reach the list, and any
            // burst waits in the queue.
            logTimer.Interval = 20;
            logTimer.Elapsed += LogTimer_Elapsed;
            logTimer.Start();
        }

        private void LogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if(logQueue.Count>0)
            {
                var msg = logQueue.Dequeue();
                Dispatcher.Invoke(()=>
                {
                    // Whitespace-only messages are dropped here on the UI thread, after they have
                    // been dequeued.
                    if (((string)msg).Trim() == string.Empty)
                        return;
                    int index = logListBox.Items.Add(DateTime.Now + "   " + msg);
                    object item = logListBox.Items.GetItemAt(index);
                    logListBox.ScrollIntoView(item);
                });
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log("Looking up binaries versions");
            UpdateBinariesVersions();
        }

        /// <summary>
        /// Both queries run at the same time, and their continuations run off the UI thread. They
        /// only set bound properties and call Log, which just enqueues.
        /// </summary>
        private void UpdateBinariesVersions()
        {
            d.ytVersion().ContinueWith(t =>
            {
                d.YtDlVersion = t.Result;
                Log(t.Result);
            });
            d.ffVersion().ContinueWith(t =>
            {
                d.FFVersion = t.Result;
                Log(t.Result);
            }
            );
        }

        private void UpdBtn_Click(object sender, RoutedEventArgs e)
        {
            d.YtDlVersion = "Updating...";
            Log("Updating youtube-dl.exe...");
            // Task.Run with a lambda that returns a Task unwraps it, so the continuation runs only
            // after the update process has exited, and then the versions are queried again.
            Task.Run(() => { return d.UpdateYt(); })
            .ContinueWith(t => { UpdateBinariesVersions(); });
        }

        private void DefaultBtn_Click(object sender, RoutedEventArgs e)
        {
            outFileTextBox.Text = "%(title)s.%(ext)s";
        }

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowser = new FolderBrowserDialog();
            folderBrowser.Description = "Specify the path of the destination folder";
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                outFolderTextBox.Text = folderBrowser.SelectedPath;
            }
        }

        private void VideoDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = urlTextBox.Text;
            string outFile = outFolderTextBox.Text + "\\" + outFileTextBox.Text;
            Log("Trying to download " + url);
            stopBtn.IsEnabled = true;
            mp3DownloadBtn.IsEnabled = false;
            videoDownloadBtn.IsEnabled = false;
            logListBox.Focus();
            // Invoked from the UI thread, the async lambda starts at once, and its await resumes
            // on the UI thread, so the buttons can be changed afterward. On an exception, only a
            // log entry is written and the buttons keep their state.
            this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    await d.DownloadVideo(url, outFile);
                    stopBtn.IsEnabled = false;
                    mp3DownloadBtn.IsEnabled = true;
                    videoDownloadBtn.IsEnabled = true;
                }
                catch (Exception err)
                {
                    Log("Exception(" + err.GetType() + ") : " + err.Message);
                }
            });
        }

        private void Mp3DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = urlTextBox.Text;
            string outFile = outFolderTextBox.Text + "\\" + outFileTextBox.Text;
            Log("Trying to download " + url + " and to convert to mp3");
            stopBtn.IsEnabled = true;
            mp3DownloadBtn.IsEnabled = false;
            videoDownloadBtn.IsEnabled = false;
            this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    await d.DownloadMp3(url, outFile);
                    stopBtn.IsEnabled = false;
                    mp3DownloadBtn.IsEnabled = true;
                    videoDownloadBtn.IsEnabled = true;
                }
                catch (Exception err)
                {
                    Log("Exception(" + err.GetType() + ") : " + err.Message);
                }
            });
        }

        /// <summary>
        /// Stop is disabled right away. The download buttons come back once the kill has finished,
        /// and the pending download's await then also completes.
        /// </summary>
        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            stopBtn.IsEnabled = false;
            this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    await d.Stop();
                    mp3DownloadBtn.IsEnabled = true;
                    videoDownloadBtn.IsEnabled = true;
                }
                catch (Exception err)
                {
                    Log("Exception(" + err.GetType() + ") : " + err.Message);
                }
            });
        }

        #region Interface Implementation ILogger

        /// <summary>
        /// Setting the selected tab when focus is true needs the UI thread, while enqueuing works
        /// from any thread.
        /// </summary>
        public void Log(object msg, bool focus = false)
        {
            if (focus)
                tabs.SelectedItem = logTabItem;
            logQueue.Enqueue(msg);
        }

        public void Err(object msg, bool focus = true)
        {
            Log(msg, focus);
        }

        /// <summary>
        /// Stopping the timer ends the dispatcher calls that drain the queue once the window is
        /// gone.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            logTimer.Stop();
        }
        #endregion
    }
}
