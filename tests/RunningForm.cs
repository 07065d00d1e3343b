using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZAPERTOBHOD.Tests
{
    /// <summary>
    /// Runs Form1 as Program does, with Application.Run on an STA thread, and lets a test read and
    /// click its controls through Invoke. The stand-ins of stubs/ take the place of the Windows
    /// programs, as the start command sets them up. Every form runs on the same thread: Mono's
    /// WindowsFormsSynchronizationContext posts the continuations of awaits to the first thread
    /// that ran a message loop, so a form on a later thread would never resume after an await.
    /// </summary>
    public sealed class RunningForm : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public static readonly string BinFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
        public static readonly string[] SupportFiles =
        {
            "WinDivert.dll", "WinDivert64.sys", "cygwin1.dll", "ipset-discord.txt", "list-discord.txt",
            "list-general.txt", "quic_initial_www_google_com.bin", "tls_clienthello_www_google_com.bin",
            "winws.exe", "COD_FIXv2.bat", "VPN.bat"
        };

        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private Form1 form;

        static RunningForm()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Stubs, "appdata"));
            var uiThread = new Thread(() =>
            {
                foreach (var work in uiWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            uiThread.IsBackground = true;
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        public RunningForm()
        {
            var shown = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                form = new Form1();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
                ended.Set();
            });
            Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "Form1 was not shown.");
        }

        /// <summary>
        /// Fills bin/ beside the test assembly with the eleven support files, winws.exe from
        /// stubs/, and gives the stand-ins a fresh state folder.
        /// </summary>
        public static string PrepareFilesAndState()
        {
            Directory.CreateDirectory(BinFolder);
            foreach (var file in SupportFiles.Where(name => name != "winws.exe"))
            {
                File.WriteAllBytes(Path.Combine(BinFolder, file), new byte[0]);
            }
            File.Copy(Path.Combine(Stubs, "winws.exe"), Path.Combine(BinFolder, "winws.exe"), true);
            string state = Path.Combine(Path.GetTempPath(), "zapret-stubs-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STUB_STATE", state);
            return state;
        }

        public string Output => OnForm(() => Find("cmdOutputBox").Text);

        public bool Visible(string controlName) => OnForm(() => Find(controlName).Visible);

        public void Click(string buttonName) => OnForm(() => { ((Button)Find(buttonName)).PerformClick(); return true; });

        /// <summary>Waits for the condition, and fails with the output box's text when it never holds.</summary>
        public void WaitFor(Func<string, bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition(Output))
            {
                Assert.True(DateTime.Now < end, "Timed out. Output box:\n" + Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>True when Application.Run has returned within the given time.</summary>
        public bool Ended(int seconds) => ended.Wait(TimeSpan.FromSeconds(seconds));

        public void Dispose()
        {
            if (!ended.IsSet)
            {
                form.BeginInvoke((MethodInvoker)form.Close);
                ended.Wait(TimeSpan.FromSeconds(30));
            }
        }

        private Control Find(string name) => form.Controls.Find(name, true).Single();

        private T OnForm<T>(Func<T> read) => (T)form.Invoke(read);

        private static string FindStubs()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string stubs = Path.Combine(dir.FullName, "stubs");
                if (Directory.Exists(stubs))
                {
                    return stubs;
                }
            }
            throw new DirectoryNotFoundException("stubs/ was not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
