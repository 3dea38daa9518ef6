/*
 * Runs the youtube-dl and ffmpeg executables as hidden child processes and passes what they print
 * to a WPF view through property-change and progress events. Each version query starts its own
 * short-lived process. Update, download and stop share the single process field, so a new job is
 * ignored while the stored process is still running. Output is read line by line on a background
 * thread. In video downloads, percentage lines become progress events and other lines go to Output
 * and the logger, while mp3 downloads put every line into Output.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ytdl
{
    class Downloader : INotifyPropertyChanged
    {
        private string ytexe;
        private string ffexe;
        private string ytDlVer;
        private string ffVer;
        /// <summary>
        /// The one long-running process shared by UpdateYt, Stop and both downloads; the busy
        /// checks treat a null or already exited process as idle.
        /// </summary>
        private Process p;
        private ILogger logger;
        private string output;

        public event PropertyChangedEventHandler PropertyChanged;
        public delegate void ProgressChangedEventHandler(double progress);
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Read from the assembly metadata on every get rather than stored, so it never raises a
        /// change notification.
        /// </summary>
        public string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        public string YtDlVersion { get { return ytDlVer; } set { ytDlVer = value; OnPropertyChanged("YtDlVersion"); } }
        public string FFVersion { get { return ffVer; } set { ffVer = value; OnPropertyChanged("FFVersion"); } }
        public string Output { get { return output; } set { output = value; OnPropertyChanged("Output"); } }

        /// <summary>
        /// Captures the percentage from progress lines, for example "[download]  42.5% of ..."
        /// gives 42.5, and an integer such as "[download] 100%" also matches because the fraction
        /// is optional.
        /// </summary>
        private readonly Regex reDownload = new Regex(@"\[download\]\s*(?<progress>[0-9]+(?:\.[0-9]+)?)\s*\%", RegexOptions.Compiled);

        /// <summary>
        /// The default paths are relative, so they resolve against the current working directory.
        /// </summary>
        public Downloader(ILogger logger)
        {
            this.logger = logger;
            this.ytexe = ".\\youtube-dl.exe";
            this.ffexe = ".\\ffmpeg.exe";
        }

        public Downloader(string yt, string ff, ILogger logger)
        {
            this.logger = logger;
            this.ytexe = yt;
            this.ffexe = ff;
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot turn the call into a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Applies the Windows command-line quoting rules: backslashes are literal unless they
        /// precede a quote, so a run of n backslashes before an embedded quote becomes 2n+1 and a
        /// trailing run becomes 2n, keeping the closing quote a delimiter. For example a\"b becomes
        /// "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string Quote(string arg)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Returns a message string instead of throwing when the file is absent, otherwise the
        /// trimmed output of --version. The task is created cold and started explicitly so the
        /// blocking reads run on a pool thread, and stdout is read to the end before WaitForExit so
        /// a full pipe cannot stall the child.
        /// </summary>
        public async Task<string> ytVersion()
        {
            if (!File.Exists(ytexe))
                return ("Oops: \"" + ytexe + "\" does not exists !");

            var si = new ProcessStartInfo();
            si.FileName = ytexe;
            si.Arguments = "--version";
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            var t = new Task<string>(() =>
            {
                var proc = new Process() { StartInfo = si };
                proc.Start();
                var v = proc.StandardOutput.ReadToEnd().Trim();
                proc.WaitForExit();
                proc.Close();
                return v;
            });
            t.Start();
            return await t;
        }

        /// <summary>
        /// Returns the third space-separated word of the -version output, which for a first line of
        /// the form "ffmpeg version X ..." is X.
        /// </summary>
        public async Task<string> ffVersion()
        {
            if (!File.Exists(ffexe))
                return ("Oops: \"" + ffexe + "\" does not exists !");

            var si = new ProcessStartInfo();
            si.FileName = ffexe;
            si.Arguments = "-version";
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            var t = new Task<string>(() =>
            {
                var proc = new Process();
                proc.StartInfo = si;
                proc.Start();
                var v = proc.StandardOutput.ReadToEnd().Split(' ')[2];
                proc.WaitForExit();
                proc.Close();
                return v;
            });
            t.Start();
            return await t;
        }

        /// <summary>
        /// The updater is stored in p, so downloads refuse to start while it runs. After it exits,
        /// p still holds it, and the busy checks count that as idle because HasExited is true.
        /// </summary>
        public async Task UpdateYt()
        {
            var si = new ProcessStartInfo();
            si.FileName = ytexe;
            si.Arguments = "--update";
            si.RedirectStandardOutput = true;
            si.CreateNoWindow = true;
            si.UseShellExecute = false;
            if ((p != null) && !p.HasExited)
                return;
            p = new Process() { StartInfo = si };
            await Task.Run(() =>
              {
                  p.Start();
                  p.WaitForExit();
              });
        }

        public async Task Stop()
        {
            await Task.Run(() =>
            {
                try
                {
                    // When nothing is running, this returns early, but the finally block still
                    // sets p to null.
                    if ((p == null) || (p.HasExited))
                        return;
                    p.Kill();
                    // A timed wait leaves the output's end to the download: two untimed waits race.
                    p.WaitForExit(int.MaxValue);
                }
               catch (Exception e)
                {
                    logger.Log(e.Message);
                }
                finally
                {
                    p = null;
                }
            });
        }

        /// <summary>
        /// The --newline flag makes youtube-dl print each progress update on its own line, so
        /// OutputDataReceived fires once per update and the regex can see it.
        /// </summary>
        public async Task DownloadVideo(string url, string outFile)
        {
            if ((p != null) && !p.HasExited)
                return;
            p = new Process();
            p.StartInfo = new ProcessStartInfo()
            {
                FileName = ytexe,
                Arguments = "--newline -o " + Quote(outFile) + " " + Quote(url),
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Runs on a reader thread, and a null Data marks the end of the stream. Exceptions are
            // caught and shown in a message box so that a bad line does not escape on that thread.
            p.OutputDataReceived += (s, e) =>
            {
                try
                {
                    if (e.Data == null)
                        return;
                    var match = reDownload.Match(e.Data);
                    if (match.Success)
                    {
                        double progress;
                        // The invariant culture makes "42.5" parse as 42.5 even where the system
                        // decimal separator is a comma.
                        if (double.TryParse(match.Groups["progress"].Value, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out progress))
                            ProgressChanged?.Invoke(progress);
                    }
                    else
                    {
                        this.Output = e.Data;
                        this.logger.Log(e.Data);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace, ex.GetType().ToString());
                }
            };
            // The lambda works on this local copy because Stop may set p to null while the
            // download is still running.
            var proc = p;
            await Task.Run(() =>
            {
                proc.Start();
                // Asynchronous line reading can only begin after Start; it feeds the
                // OutputDataReceived handler above.
                proc.BeginOutputReadLine();
                proc.WaitForExit();
                // WaitForExit happens before the field is cleared, so the busy check above holds
                // for the whole run. Stop clears it too, so it is cleared here only if it still
                // holds this process.
                this.Output = "[Done]";
                proc.Close();
                System.Threading.Interlocked.CompareExchange(ref p, null, proc);
            });
        }

        /// <summary>
        /// Passes the ffmpeg path together with -x --audio-format mp3, so youtube-dl extracts the
        /// audio and converts it with the configured ffmpeg. Without --newline, no progress events
        /// are raised.
        /// </summary>
        public async Task DownloadMp3(string url, string outFile)
        {
            if ((p != null) && !p.HasExited)
                return;
            p = new Process();
            p.StartInfo = new ProcessStartInfo()
            {
                FileName = ytexe,
                Arguments = "-o " + Quote(outFile) + " --ffmpeg-location " + Quote(ffexe) + " -x --audio-format mp3 " + Quote(url),
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            p.OutputDataReceived += (s, e) =>
            {
                // Every line is copied to Output, including the null that marks the end of the
                // stream.
                this.Output = e.Data;
            };
            var proc = p;
            await Task.Run(() =>
            {
                proc.Start();
                proc.BeginOutputReadLine();
                proc.WaitForExit();
                this.Output = "[Done]";
                proc.Close();
                System.Threading.Interlocked.CompareExchange(ref p, null, proc);
            });
        }
    }
}
