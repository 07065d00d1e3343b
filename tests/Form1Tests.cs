/*
 * Exercises Form1 end to end by clicking its buttons through RunningForm and checking three
 * things: the output box text, control visibility, and the processes, files and log that the
 * stubs/ programs leave behind. xUnit builds a new instance for each test. Field initialisers
 * therefore refill bin/ and pick a new state folder, and the constructor clears log.txt. Dispose
 * then kills any winws or Discord process the test left running. The permanent-bypass tests share
 * InstallPermanentBypass, and the Warzone test uses WaitForClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZAPERTOBHOD.Tests
{
    /// <summary>
    /// One test a job of Form1, each through its buttons as a user clicks them, with the
    /// stand-ins of stubs/ in place of cmd.exe, sc, net, winws.exe, the chat client and the game
    /// launcher. Tests run as root, as CI does, so the administrator check passes.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Each test gets its own state folder, under which the service and steam files asserted
        /// below are written.
        /// </summary>
        private readonly string state = RunningForm.PrepareFilesAndState();
        /// <summary>
        /// This is the log beside the test assembly; the Warzone test reads it to check the order
        /// of steps.
        /// </summary>
        private readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");

        public Form1Tests()
        {
            // The old log is deleted so that the IndexOf checks only see lines from this test;
            // File.Delete does nothing when the file is absent.
            File.Delete(logFile);
        }

        public void Dispose()
        {
            // Leftover processes would break the Assert.Single and Assert.Empty process counts in
            // the next test.
            foreach (var process in Process.GetProcessesByName("winws").Concat(Process.GetProcessesByName("Discord")))
            {
                process.Kill();
                // The wait keeps a dying process from still being listed by name when the next
                // test starts.
                process.WaitForExit(5000);
            }
        }

        [Fact]
        public void StartUpReportsEachPresentFileAndHidesTheProgressBar()
        {
            using (var app = new RunningForm())
            {
                string output = app.Output;
                foreach (var file in RunningForm.SupportFiles)
                {
                    Assert.Contains($"Файл {file} уже существует.", output);
                }
                Assert.False(app.Visible("progressBar"));
            }
        }

        [Fact]
        public void TemporaryBypassRunsWinwsWithFourProfilesUntilDisabled()
        {
            using (var app = new RunningForm())
            {
                app.Click("btnTemporaryBypass");
                // Multiline makes ^ match at every line start, so the wait ends once four lines
                // begin with "winws: ", one per profile.
                app.WaitFor(output => Regex.Matches(output, "^winws: ", RegexOptions.Multiline).Count == 4, 30);
                Assert.Single(Process.GetProcessesByName("winws"));
                Assert.True(app.Visible("btnDisableTemporaryBypass"));
                Assert.False(app.Visible("btnTemporaryBypass"));

                app.Click("btnDisableTemporaryBypass");
                // The end of disabling is detected by the start button reappearing, not by output
                // text.
                app.WaitFor(output => app.Visible("btnTemporaryBypass"), 30);
                Assert.Empty(Process.GetProcessesByName("winws"));
                Assert.All(new[] { "btnPermanentBypass", "btnRemoveBypass", "btnWarzoneFix" }, name => Assert.True(app.Visible(name)));
                Assert.False(app.Visible("btnDisableTemporaryBypass"));
            }
        }

        [Fact]
        public void TemporaryBypassWithoutWinwsSaysItWasNotFound()
        {
            using (var app = new RunningForm())
            {
                // Removed after the start-up check, which would try to download it again.
                File.Delete(Path.Combine(RunningForm.BinFolder, "winws.exe"));
                app.Click("btnTemporaryBypass");
                app.WaitFor(output => output.Contains("Ошибка: Файл winws.exe не найден в папке 'bin'."), 30);
                Assert.Empty(Process.GetProcessesByName("winws"));
            }
        }

        [Fact]
        public void PermanentBypassInstallsAndStartsTheZapretService()
        {
            using (var app = new RunningForm())
            {
                InstallPermanentBypass(app);
                string commandLine = File.ReadAllText(Path.Combine(state, "services", "zapret"));
                // The command line must start with a quoted path ending in winws.exe, followed by
                // the TCP port filter.
                Assert.Matches("^\"[^\"]*winws\\.exe\" --wf-tcp=80,443 ", commandLine);
                // Three " --new " separators divide the command line into four profiles.
                Assert.Equal(3, Regex.Matches(commandLine, " --new ").Count);
                Assert.Equal(3, Regex.Matches(commandLine, Regex.Escape($" --hostlist=\"{RunningForm.BinFolder}\\list-general.txt\" ")).Count);
                // GetProcessById throws if no process has that id, so a stale pid fails here.
                int pid = int.Parse(File.ReadAllText(Path.Combine(state, "services", "zapret.pid")));
                Assert.Equal("winws", Process.GetProcessById(pid).ProcessName);
            }
        }

        [Fact]
        public void RemoveBypassDeletesTheServiceAndStopsItsWinws()
        {
            using (var app = new RunningForm())
            {
                InstallPermanentBypass(app);
                app.Click("btnRemoveBypass");
                app.WaitFor(output => output.Contains("Обход (автозапуск) успешно удален."), 60);
                Assert.False(File.Exists(Path.Combine(state, "services", "zapret")));
                Assert.Empty(Process.GetProcessesByName("winws"));
            }
        }

        [Fact]
        public void WarzoneFixRestartsTheClientLaunchesTheGameAndEnds()
        {
            // The client is launched through its updater, and this waits only for the updater to
            // exit; WaitForClient then finds the client itself.
            Process.Start(Path.Combine(RunningForm.Stubs, "appdata", "Discord", "Update.exe"), "--processStart Discord.exe").WaitForExit();
            int oldClient = WaitForClient().Id;
            using (var app = new RunningForm())
            {
                app.Click("btnWarzoneFix");
                // The fix ends the application on its own, and the form must close within 120
                // seconds.
                Assert.True(app.Ended(120), "The application did not end.");
            }
            Assert.NotEqual(oldClient, WaitForClient().Id);
            Assert.Empty(Process.GetProcessesByName("winws"));
            string log = File.ReadAllText(logFile);
            int start = log.IndexOf("Начало фикса Warzone.");
            int restart = log.IndexOf("Discord.exe перезапущен.");
            int launch = log.IndexOf("Запуск Call of Duty: Warzone через Steam.");
            // A missing line gives -1, which fails either start >= 0 or the ordering, and the
            // whole log becomes the failure message.
            Assert.True(start >= 0 && start < restart && restart < launch, log);
            Assert.Equal("1962663", File.ReadAllText(Path.Combine(state, "steam.log")).Trim());
        }

        /// <summary>The one running client stand-in, once it has become the process named Discord.</summary>
        private static Process WaitForClient()
        {
            // The loop polls 50 times at 100 ms, giving about five seconds before timing out.
            for (int i = 0; i < 50; i++)
            {
                Process[] clients = Process.GetProcessesByName("Discord");
                if (clients.Length > 0)
                {
                    // Assert.Single fails if more than one process named Discord is running.
                    return Assert.Single(clients);
                }
                System.Threading.Thread.Sleep(100);
            }
            throw new TimeoutException("No process named Discord is running.");
        }

        private static void InstallPermanentBypass(RunningForm app)
        {
            app.Click("btnPermanentBypass");
            // Creating and starting the service is allowed up to 60 seconds before WaitFor fails
            // with the output text.
            app.WaitFor(output => output.Contains("Сервис успешно создан и запущен."), 60);
        }
    }
}
