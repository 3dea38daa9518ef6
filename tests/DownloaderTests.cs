/*
 * A shared fixture uses ffmpeg to make a short MP4 clip and serves it from a loopback
 * HttpListener, and the tests run Downloader against those local URLs. xUnit creates one
 * ClipServer for the test class, passes it to each test's constructor and disposes it after the
 * last test. Serve answers the clip path with the whole file and the stall path with an endless
 * trickle, and it signals StallAsked when the stall path is first requested. The tests check
 * version output, quoting of the output folder, Stop ending a running download, and updating
 * yt-dlp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ytdl.Tests
{
    /// <summary>
    /// Makes a 2-second clip with ffmpeg and serves it on 127.0.0.1. /stall.mp4 sends one byte a
    /// second and never ends, so that a download is in progress until it is stopped.
    /// </summary>
    public class ClipServer : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path holds the clip and every test's output folder, so
        /// Dispose removes all of them at once.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Url;
        public readonly string StallUrl;
        /// <summary>
        /// TrySetResult is used so that later requests for the stall path do not throw once the
        /// task is already complete.
        /// </summary>
        public readonly TaskCompletionSource<bool> StallAsked = new TaskCompletionSource<bool>();
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] clip;

        public ClipServer()
        {
            Directory.CreateDirectory(Dir);
            var ff = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
                "-loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -f lavfi -i sine=duration=2 -shortest -c:v libx264 -c:a aac clip.mp4")
            { WorkingDirectory = Dir, UseShellExecute = false });
            // The process must exit before the clip is read, because ffmpeg writes clip.mp4 into
            // Dir.
            ff.WaitForExit();
            clip = File.ReadAllBytes(Path.Combine(Dir, "clip.mp4"));
            // Binding port 0 makes the OS choose a free port, which is read and then released so
            // that HttpListener can use it in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Url = root + "clip.mp4";
            StallUrl = root + "stall.mp4";
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.ContentType = "video/mp4";
                if (ctx.Request.Url.AbsolutePath == "/stall.mp4")
                {
                    StallAsked.TrySetResult(true);
                    // A declared length of 1 << 30 (1,073,741,824 bytes) sent at one byte a second
                    // makes the client see a download that is far from complete.
                    ctx.Response.ContentLength64 = 1 << 30;
                    // Trickle is not awaited, so the loop keeps accepting other requests while the
                    // stalled response goes on.
                    _ = Trickle(ctx.Response.OutputStream);
                    continue;
                }
                ctx.Response.ContentLength64 = clip.Length;
                await ctx.Response.OutputStream.WriteAsync(clip, 0, clip.Length);
                ctx.Response.Close();
            }
        }

        private static async Task Trickle(Stream stream)
        {
            try
            {
                while (true)
                {
                    await stream.WriteAsync(new byte[1], 0, 1);
                    await Task.Delay(1000);
                }
            }
            catch (Exception)
            {
                // The client went away, or the listener was closed.
            }
        }

        public void Dispose()
        {
            // Closing the listener makes IsListening false, and any pending Trickle write then
            // fails and is caught.
            listener.Close();
            Directory.Delete(Dir, true);
        }
    }

    public class DownloaderTests : IClassFixture<ClipServer>
    {
        private class RecordingLogger : ILogger
        {
            public readonly List<object> Messages = new List<object>();
            /// <summary>
            /// Several threads may log at once, so the list is locked.
            /// </summary>
            public void Log(object msg, bool focus = false) { lock (Messages) Messages.Add(msg); }
            public void Err(object msg, bool focus = true) { Log(msg, focus); }
        }

        private readonly ClipServer server;

        public DownloaderTests(ClipServer server)
        {
            this.server = server;
        }

        private Downloader NewDownloader(string yt = "/usr/bin/yt-dlp")
        {
            return new Downloader(yt, "/usr/bin/ffmpeg", new RecordingLogger());
        }

        private string Folder(string name)
        {
            return Path.Combine(server.Dir, name);
        }

        private async Task AssertDownloadsMp3(Downloader d, string folder)
        {
            await d.DownloadMp3(server.Url, folder + "/%(title)s.%(ext)s");
            // The test expects the clip's title to come from the URL's file name, which makes the
            // output clip.mp3.
            Assert.True(File.Exists(Path.Combine(folder, "clip.mp3")), "no clip.mp3 in " + folder);
            Assert.Equal("[Done]", d.Output);
        }

        [Fact]
        public async Task Versions()
        {
            Assert.Matches(@"^\d{4}\.\d{2}\.\d{2}", await NewDownloader().ytVersion());
            Assert.Matches(@"^\d+\.", await NewDownloader().ffVersion());
            var missing = Folder("no-such-yt");
            Assert.Equal("Oops: \"" + missing + "\" does not exists !", await NewDownloader(missing).ytVersion());
        }

        [Fact]
        public async Task DownloadMp3QuotesTheFolder()
        {
            // The space and the quotes in the folder name check how the path is quoted on the
            // command line.
            await AssertDownloadsMp3(NewDownloader(), Folder("out \"mp3\" dir"));
        }

        [Fact]
        public async Task StopEndsTheRunningDownloadAndFreesTheDownloader()
        {
            var d = NewDownloader();
            var first = d.DownloadMp3(server.StallUrl, Folder("stalled") + "/%(title)s.%(ext)s");
            // Waiting for the stall request, for up to 60 seconds, makes sure Stop is called while
            // a download is running.
            Assert.True(await Task.WhenAny(server.StallAsked.Task, Task.Delay(60000)) == server.StallAsked.Task, "the stalling path was never asked");

            var busy = d.DownloadMp3(server.Url, Folder("busy") + "/%(title)s.%(ext)s");
            // A second call made while a download runs returns a finished task, and the check at
            // 152 confirms that it created no folder.
            Assert.True(busy.IsCompleted, "a download started while another runs");

            var stopping = new TaskCompletionSource<Task>();
            // The stopped download's task goes on only once Stop is over.
            d.PropertyChanged += (s, e) => { if (d.Output == "[Done]") stopping.Task.Result.Wait(); };
            stopping.SetResult(d.Stop());
            var stopped = Task.WhenAll(stopping.Task.Result, first);
            Assert.True(await Task.WhenAny(stopped, Task.Delay(60000)) == stopped, "Stop did not end the download");
            await stopped;
            Assert.False(Directory.Exists(Folder("busy")));
            // A later download on the same instance shows that Stop left the downloader usable.
            await AssertDownloadsMp3(d, Folder("after stop"));
        }

        [Fact]
        public async Task UpdateYtWaitsForTheUpdateToEnd()
        {
            var d = NewDownloader();
            await d.UpdateYt();
            // Awaiting UpdateYt before downloading checks that the update has finished before
            // yt-dlp is used again.
            await AssertDownloadsMp3(d, Folder("after update"));
        }
    }
}
