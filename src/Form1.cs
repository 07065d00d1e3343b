/*
 * Runs a Windows Forms window that, for an administrator only, fetches helper files into a bin
 * folder next to the executable and then drives the winws.exe tool from there. The tool can run as
 * a child process, be installed as an auto-start Windows service, or be removed again. Service and
 * connection changes go through command lines run by ExecuteCommandAsync under cmd.exe, whose
 * output lines are marshalled onto the UI thread into cmdOutputBox. ToggleButtons picks which
 * buttons are visible for an AppMode, and SetButtonsEnabled greys all of them out while a long
 * operation runs. The temporary mode keeps its process in a field so the matching disable path can
 * kill it. A timed sequence (WarzoneFixAsync) stops services, runs the tool, restarts another
 * program, opens a shell URI and exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZAPERTOBHOD
{
    /// <summary>
    /// Holds all state as instance fields and does all work in its own async methods. Click
    /// handlers start those methods on the UI thread, so code after each await resumes there and
    /// can touch controls directly. Code that runs on pool threads reaches the controls through
    /// Invoke or BeginInvoke.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The cmd.exe wrapper started by StartTemporaryBypassProcessAsync. It is not winws.exe
        /// itself, so killing it leaves the child running, which is why the disable path also kills
        /// winws by name. Each new start disposes the previous instance.
        /// </summary>
        private Process temporaryBypassProcess;
        /// <summary>
        /// Passed to cmdkey /delete in DisableVpnAsync.
        /// </summary>
        private string serverAddress;
        /// <summary>
        /// Cleared by DisableVpnAsync once the disconnect commands have run.
        /// </summary>
        private bool isVpnConnected;
        /// <summary>
        /// Mirrors the TemporaryBypassEnabled mode. It is set when TemporaryBypassAsync starts and
        /// cleared on every path that returns the buttons to Normal.
        /// </summary>
        private bool isTemporaryBypassEnabled;
        private CancellationTokenSource cts = new CancellationTokenSource();

        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanel;
        private Button btnTemporaryBypass;
        private Button btnPermanentBypass;
        private Button btnRemoveBypass;
        private Button btnWarzoneFix;
        private Button btnDisableTemporaryBypass;
        private Button btnDisableVpn;
        /// <summary>
        /// Shared log of command output and status lines for every operation. It is read-only for
        /// the user and only ever appended to.
        /// </summary>
        private RichTextBox cmdOutputBox;
        /// <summary>
        /// Reused with two different ranges: Maximum equals the file count during the download, and
        /// 100 during WarzoneFixAsync. Values must stay inside the current range.
        /// </summary>
        private ProgressBar progressBar;

        public Form1()
        {
            InitializeComponent();
            this.BackColor = Color.Black;
            // Sets the Normal layout before the privilege check, so the buttons are in a known
            // state even when the window is about to close.
            ToggleButtons(AppMode.Normal);
            // Stopping and deleting services and killing other processes need elevation. Without
            // it the form warns and closes, and Load is never hooked, so no download starts.
            if (!IsAdministrator())
            {
                MessageBox.Show("Пожалуйста, запустите приложение с правами администратора.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            // The download is deferred to Load rather than run here, so it starts only for an
            // administrator.
            Load += Form1_Load;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Fire-and-forget. Load cannot await, so any exception that escapes this task is
            // unobserved. The progressBar.Invoke inside needs the window handle, which exists by
            // the time Load is raised.
            CheckAndDownloadFilesAsync();
        }

        /// <summary>
        /// Makes sure each file in the table exists under bin. Files that are missing are
        /// downloaded, their SHA-256 is checked, and they are written to disk; each file advances
        /// the progress bar by one step. A file that fails is reported in a message box and
        /// skipped, so the loop continues with the rest.
        /// </summary>
        private async Task CheckAndDownloadFilesAsync()
        {
            // AppDomain.CurrentDomain.BaseDirectory is the folder of the executable, so bin sits
            // beside it. Every other method builds the same path to find these files.
            string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // Each entry is a target name under bin, a download URL and the expected hash. The
            // hash is compared case-insensitively against the lowercase hex produced by
            // ComputeSHA256Hash.
            var files = new (string fileName, string url, string expectedHash)[]
            {
                ("WinDivert.dll", "https://raw.githubusercontent.com/privatro/obhod/main/bin/WinDivert.dll", "expectedhash1"),
                ("WinDivert64.sys", "https://raw.githubusercontent.com/privatro/obhod/main/bin/WinDivert64.sys", "expectedhash2"),
                ("cygwin1.dll", "https://raw.githubusercontent.com/privatro/obhod/main/bin/cygwin1.dll", "expectedhash3"),
                ("ipset-discord.txt", "https://raw.githubusercontent.com/privatro/obhod/main/bin/ipset-discord.txt", "expectedhash4"),
                ("list-discord.txt", "https://raw.githubusercontent.com/privatro/obhod/main/bin/list-discord.txt", "expectedhash5"),
                ("list-general.txt", "https://raw.githubusercontent.com/privatro/obhod/main/bin/list-general.txt", "expectedhash6"),
                ("quic_initial_www_google_com.bin", "https://raw.githubusercontent.com/privatro/obhod/main/bin/quic_initial_www_google_com.bin", "expectedhash7"),
                ("tls_clienthello_www_google_com.bin", "https://raw.githubusercontent.com/privatro/obhod/main/bin/tls_clienthello_www_google_com.bin", "expectedhash8"),
                ("winws.exe", "https://raw.githubusercontent.com/privatro/obhod/main/bin/winws.exe", "expectedhash9"),
                ("COD_FIXv2.bat", "https://raw.githubusercontent.com/privatro/obhod/main/COD_FIXv2.bat", "expectedhash10"),
                ("VPN.bat", "https://raw.githubusercontent.com/privatro/obhod/main/VPN.bat", "expectedhash11")
            };

            // Maximum is files.Length (11 entries), so after the loop's one increment per entry
            // the bar ends exactly full.
            progressBar.Invoke((MethodInvoker)delegate
            {
                progressBar.Visible = true;
                progressBar.Minimum = 0;
                progressBar.Maximum = files.Length;
                progressBar.Value = 0;
            });

            using (HttpClient client = new HttpClient())
            {
                foreach (var file in files)
                {
                    string filePath = Path.Combine(folderPath, file.fileName);
                    // A file that is already present is counted as done without downloading it or
                    // checking its hash.
                    if (!File.Exists(filePath))
                    {
                        try
                        {
                            // The whole file is held in memory, which is required because the hash
                            // must be checked before anything is written.
                            byte[] data = await client.GetByteArrayAsync(file.url);
                            string computedHash = ComputeSHA256Hash(data);
                            // A mismatch throws into the catch below, so the bytes are never
                            // written and the next run will try the download again.
                            if (!string.Equals(computedHash, file.expectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException($"Хеш-сумма файла {file.fileName} не совпадает.");
                            }
                            // Writing on a pool thread keeps the UI responsive for larger files.
                            await Task.Run(() => File.WriteAllBytes(filePath, data));
                            cmdOutputBox.Invoke((MethodInvoker)delegate
                            {
                                cmdOutputBox.AppendText($"Файл {file.fileName} успешно загружен.\n");
                            });
                        }
                        catch (Exception ex)
                        {
                            // The message box is modal, so the loop pauses on each failed file
                            // until the user dismisses it.
                            MessageBox.Show($"Ошибка при загрузке файла {file.fileName}: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        cmdOutputBox.Invoke((MethodInvoker)delegate
                        {
                            cmdOutputBox.AppendText($"Файл {file.fileName} уже существует.\n");
                        });
                    }

                    // Runs for downloaded, skipped and failed files alike, so Value never exceeds
                    // Maximum.
                    progressBar.Invoke((MethodInvoker)delegate
                    {
                        progressBar.Value++;
                    });
                }
            }

            progressBar.Invoke((MethodInvoker)delegate
            {
                progressBar.Visible = false;
            });

            // Теперь, когда файлы загружены, можно активировать UI
            ToggleButtons(AppMode.Normal);
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters. BitConverter gives pairs joined by
        /// dashes, for example bytes AB 01 become "AB-01", which turns into "ab01" after the dashes
        /// are removed and the text is lowered.
        /// </summary>
        private string ComputeSHA256Hash(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(data);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Visibility only: Normal shows the four action buttons, and each other mode shows just
        /// its matching disable button. Enabled state is handled separately by SetButtonsEnabled.
        /// </summary>
        private void ToggleButtons(AppMode mode)
        {
            switch (mode)
            {
                case AppMode.Normal:
                    btnTemporaryBypass.Visible = true;
                    btnPermanentBypass.Visible = true;
                    btnRemoveBypass.Visible = true;
                    btnWarzoneFix.Visible = true;
                    btnDisableVpn.Visible = false;
                    btnDisableTemporaryBypass.Visible = false;
                    break;
                case AppMode.VpnEnabled:
                    btnTemporaryBypass.Visible = false;
                    btnPermanentBypass.Visible = false;
                    btnRemoveBypass.Visible = false;
                    btnWarzoneFix.Visible = false;
                    btnDisableVpn.Visible = true;
                    btnDisableTemporaryBypass.Visible = false;
                    break;
                case AppMode.TemporaryBypassEnabled:
                    btnTemporaryBypass.Visible = false;
                    btnPermanentBypass.Visible = false;
                    btnRemoveBypass.Visible = false;
                    btnWarzoneFix.Visible = false;
                    btnDisableVpn.Visible = false;
                    btnDisableTemporaryBypass.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Checks the current Windows token for the built-in Administrators role, which an
        /// unelevated process under UAC does not report.
        /// </summary>
        private bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private async Task StopAndDeleteServicesAsync()
        {
            // The lists "zapret", "WinDivert" and "WinDivert14" appear here and twice below. Keep
            // them in step, or one path will leave a driver service behind.
            string[] services = new string[] { "zapret", "WinDivert", "WinDivert14" };
            // Each name gets a stop and then a delete. A service that does not exist just prints
            // an error line through ExecuteCommandAsync and does not throw, so the loop carries
            // on.
            foreach (var service in services)
            {
                await ExecuteCommandAsync($"net stop \"{service}\"");
                await ExecuteCommandAsync($"sc delete \"{service}\"");
                cmdOutputBox.Invoke((MethodInvoker)delegate
                {
                    cmdOutputBox.AppendText($"Сервис {service} остановлен и удален.\n");
                });
            }
        }

        /// <summary>
        /// Runs one command line through cmd.exe without a window and streams both stdout and
        /// stderr into cmdOutputBox, with stderr lines prefixed. The task ends when the process
        /// exits. The exit code is never read, so a failing command only shows up as output text.
        /// </summary>
        private async Task ExecuteCommandAsync(string command)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "cmd.exe";
                // /c makes cmd.exe exit after the command, which is what lets the wait below
                // finish.
                process.StartInfo.Arguments = $"/c {command}";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.OutputDataReceived += (sender, args) =>
                {
                    // Data is null at end of stream. That null, and blank lines, are skipped so no
                    // empty rows are appended.
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        // Invoke blocks the reader thread until the UI thread appends the line.
                        // This works because callers await this method, which leaves the UI thread
                        // free to pump messages.
                        this.Invoke((Action)(() => cmdOutputBox.AppendText($"{args.Data}\n")));
                    }
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        this.Invoke((Action)(() => cmdOutputBox.AppendText($"Ошибка: {args.Data}\n")));
                    }
                };

                process.Start();
                // The asynchronous line readers can only be started after Start, and they must be
                // running before the wait or the event handlers never fire.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Process.WaitForExitAsync does not exist on .NET Framework, so it is looked
                // up by reflection and the blocking WaitForExit on a pool thread is the fallback.
                var waitForExitAsync = typeof(Process).GetMethod("WaitForExitAsync", Type.EmptyTypes);
                if (waitForExitAsync != null)
                {
                    await (Task)waitForExitAsync.Invoke(process, null);
                }
                else
                {
                    await Task.Run(() => process.WaitForExit());
                }
            }
        }

        /// <summary>
        /// Switches the form to temporary mode first. It then clears any installed services and any
        /// running winws, so the new instance does not compete with an old one, and starts the
        /// tool. An exception from any step puts the form back into Normal mode.
        /// </summary>
        private async Task TemporaryBypassAsync()
        {
            try
            {
                ToggleButtons(AppMode.TemporaryBypassEnabled);
                isTemporaryBypassEnabled = true;

                await StopAndDeleteServicesAsync();
                KillProcesses("winws");

                await StartTemporaryBypassProcessAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при выполнении временного обхода: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ToggleButtons(AppMode.Normal);
                isTemporaryBypassEnabled = false;
            }
        }

        /// <summary>
        /// Names are matched without the .exe extension. Each match is killed and waited for in
        /// turn; a failure on one, such as access denied or an already exited process, is logged
        /// and the loop moves on. When nothing matches, nothing is printed.
        /// </summary>
        private void KillProcesses(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process proc in processes)
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit();
                    cmdOutputBox.Invoke((MethodInvoker)delegate
                    {
                        cmdOutputBox.AppendText($"Процесс {processName} завершен.\n");
                    });
                }
                catch (Exception ex)
                {
                    cmdOutputBox.Invoke((MethodInvoker)delegate
                    {
                        cmdOutputBox.AppendText($"Не удалось завершить процесс {processName}: {ex.Message}\n");
                    });
                }
            }
        }

        /// <summary>
        /// Everything runs inside Task.Run, so every control access here goes through Invoke or
        /// BeginInvoke. The method returns once the process has started, not when it ends.
        /// </summary>
        private async Task StartTemporaryBypassProcessAsync()
        {
            await Task.Run(() =>
            {
                string binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
                string winwsPath = Path.Combine(binPath, "winws.exe");
                // When winws.exe is missing, only a message is shown. The caller sees no
                // exception, so the form goes back to Normal mode here.
                if (!File.Exists(winwsPath))
                {
                    cmdOutputBox.Invoke((MethodInvoker)delegate
                    {
                        cmdOutputBox.AppendText($"Ошибка: Файл winws.exe не найден в папке 'bin'. Пожалуйста, убедитесь, что файл существует.\n");
                        ToggleButtons(AppMode.Normal);
                        isTemporaryBypassEnabled = false;
                    });
                    return;
                }

                // Four filter profiles separated by --new, covering UDP 443, UDP 50000-50100, TCP
                // 80 and TCP 443, each pointing at the list and sample files fetched into bin. The
                // same argument set is built again in PermanentBypassAsync and WarzoneFixAsync and
                // should be kept identical.
                string finalArgs = $"\"{winwsPath}\" --wf-tcp=80,443 --wf-udp=443,50000-50100 " +
                                   $"--filter-udp=443 --hostlist=\"{Path.Combine(binPath, "list-general.txt")}\" " +
                                   "--dpi-desync=fake --dpi-desync-repeats=6 " +
                                   $"--dpi-desync-fake-quic=\"{Path.Combine(binPath, "quic_initial_www_google_com.bin")}\" " +
                                   "--new --filter-udp=50000-50100 " +
                                   $"--ipset=\"{Path.Combine(binPath, "ipset-discord.txt")}\" " +
                                   "--dpi-desync=fake --dpi-desync-any-protocol --dpi-desync-cutoff=d3 " +
                                   "--dpi-desync-repeats=6 --new --filter-tcp=80 " +
                                   $"--hostlist=\"{Path.Combine(binPath, "list-general.txt")}\" " +
                                   "--dpi-desync=fake,split2 --dpi-desync-autottl=2 " +
                                   "--dpi-desync-fooling=md5sig --new --filter-tcp=443 " +
                                   $"--hostlist=\"{Path.Combine(binPath, "list-general.txt")}\" " +
                                   "--dpi-desync=fake,split --dpi-desync-autottl=2 --dpi-desync-repeats=6 " +
                                   "--dpi-desync-fooling=badseq " +
                                   $"--dpi-desync-fake-tls=\"{Path.Combine(binPath, "tls_clienthello_www_google_com.bin")}\"";

                // cmd.exe first runs chcp 866 and then, through &, the tool. This makes the
                // console code page match the 866 encoding used to decode the redirected streams,
                // so non-ASCII output is not garbled.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C chcp 866 & " + finalArgs,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(866),
                    StandardErrorEncoding = Encoding.GetEncoding(866)
                };

                try
                {
                    // The previous wrapper is only disposed, not killed. Any still-running winws
                    // was already ended by name in TemporaryBypassAsync.
                    temporaryBypassProcess?.Dispose();
                    temporaryBypassProcess = new Process { StartInfo = psi };
                    // BeginInvoke does not wait for the UI thread, which DisableTemporaryBypassAsync
                    // blocks in WaitForExit until the last (null) line has been handled.
                    temporaryBypassProcess.OutputDataReceived += (sender, args) =>
                    {
                        this.BeginInvoke((MethodInvoker)delegate
                        {
                            if (!string.IsNullOrEmpty(args.Data))
                                cmdOutputBox.AppendText($"{args.Data}\n");
                        });
                    };
                    temporaryBypassProcess.ErrorDataReceived += (sender, args) =>
                    {
                        this.BeginInvoke((MethodInvoker)delegate
                        {
                            if (!string.IsNullOrEmpty(args.Data))
                                cmdOutputBox.AppendText($"Ошибка: {args.Data}\n");
                        });
                    };

                    temporaryBypassProcess.Start();
                    temporaryBypassProcess.BeginOutputReadLine();
                    temporaryBypassProcess.BeginErrorReadLine();

                    // Not awaited. The wait runs detached, and its result is never observed.
                    Task.Run(() => temporaryBypassProcess.WaitForExit());
                }
                catch (Exception ex)
                {
                    // Reached when Start fails. Because the failure is caught here,
                    // TemporaryBypassAsync's own catch never sees it, so the reset to Normal mode
                    // has to happen in this handler.
                    cmdOutputBox.Invoke((MethodInvoker)delegate
                    {
                        cmdOutputBox.AppendText($"Ошибка при выполнении обхода: {ex.Message}\n");
                        ToggleButtons(AppMode.Normal);
                        isTemporaryBypassEnabled = false;
                    });
                }
            });
        }

        /// <summary>
        /// Disconnects a dial-up entry by name with rasdial, then removes the stored credential for
        /// serverAddress with cmdkey. Both run through PowerShell inside cmd.exe. The button shows
        /// a wait text and is disabled while this happens, and is restored on both success and
        /// failure.
        /// </summary>
        private async Task DisableVpnAsync()
        {
            try
            {
                btnDisableVpn.Enabled = false;
                btnDisableVpn.Text = "Ждите...";

                string serviceName = "СлучайныйVPN";
                string disconnectCommand = $"powershell -Command \"rasdial '{serviceName}' /disconnect\"";
                await ExecuteCommandAsync(disconnectCommand);

                string deleteSavedIpCommand = $"powershell -Command \"cmdkey /delete:{serverAddress}\"";
                await ExecuteCommandAsync(deleteSavedIpCommand);

                // Direct access is fine here because the await above resumes on the UI thread.
                cmdOutputBox.AppendText("VPN отключен.\n");
                Log("VPN отключен.");

                ToggleButtons(AppMode.Normal);
                isVpnConnected = false;

                btnDisableVpn.Text = "Отключить VPN";
                btnDisableVpn.Enabled = true;

                MessageBox.Show("VPN успешно отключен.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при отключении VPN: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnDisableVpn.Enabled = true;
                btnDisableVpn.Text = "Отключить VPN";
            }
        }

        /// <summary>
        /// Tears down in this order: installed services, any winws found by name, then the cmd.exe
        /// wrapper held in temporaryBypassProcess. After that the form returns to Normal mode.
        /// Killing by name covers the child process that killing the wrapper would leave behind.
        /// </summary>
        private async Task DisableTemporaryBypassAsync()
        {
            try
            {
                btnDisableTemporaryBypass.Enabled = false;
                btnDisableTemporaryBypass.Text = "Ждите...";

                await StopAndDeleteServicesAsync();
                KillProcesses("winws");
                // Null when temporary mode never started. HasExited is usually true here already,
                // since cmd.exe tends to exit once winws has been killed above.
                if (temporaryBypassProcess != null && !temporaryBypassProcess.HasExited)
                {
                    try
                    {
                        temporaryBypassProcess.Kill();
                        temporaryBypassProcess.WaitForExit();
                        cmdOutputBox.AppendText("Временный обход успешно завершен.\n");
                    }
                    catch (Exception ex)
                    {
                        cmdOutputBox.AppendText($"Ошибка при завершении временного обхода: {ex.Message}\n");
                    }
                }

                ToggleButtons(AppMode.Normal);
                isTemporaryBypassEnabled = false;

                btnDisableTemporaryBypass.Text = "Отключить временный обход";
                btnDisableTemporaryBypass.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при отключении временного обхода: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnDisableTemporaryBypass.Enabled = true;
                btnDisableTemporaryBypass.Text = "Отключить временный обход";
            }
        }

        /// <summary>
        /// async void handlers pass unhandled exceptions to the UI thread. The awaited methods
        /// catch everything themselves, so nothing escapes here.
        /// </summary>
        private async void btnTemporaryBypass_Click(object sender, EventArgs e)
        {
            await TemporaryBypassAsync();
        }

        private async void btnDisableTemporaryBypass_Click(object sender, EventArgs e)
        {
            await DisableTemporaryBypassAsync();
        }

        private void PermanentBypass()
        {
            MessageBox.Show("Постоянный обход выполнен.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void RemoveBypass()
        {
            MessageBox.Show("Обход удален.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void VpnFix()
        {
            MessageBox.Show("VPN фикс выполнен.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void WarzoneFix()
        {
            MessageBox.Show("Warzone фикс выполнен.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async void btnPermanentBypass_Click(object sender, EventArgs e)
        {
            await PermanentBypassAsync();
        }

        /// <summary>
        /// Replaces the auto-start service. It stops and deletes the old one, waits a second,
        /// creates it with start= auto and the full tool command line, sets a description and
        /// starts it. All buttons are disabled for the duration and re-enabled in finally even if a
        /// step throws.
        /// </summary>
        private async Task PermanentBypassAsync()
        {
            try
            {
                SetButtonsEnabled(false);

                // The trailing backslash lets the strings below simply concatenate file names. For
                // example, a base of C:\App\ gives C:\App\bin\ and then
                // C:\App\bin\list-general.txt.
                string binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin\\");

                string args = $"--wf-tcp=80,443 --wf-udp=443,50000-50100 " +
                              $"--filter-udp=443 --hostlist=\"{binPath}list-general.txt\" " +
                              "--dpi-desync=fake --dpi-desync-repeats=6 " +
                              $"--dpi-desync-fake-quic=\"{binPath}quic_initial_www_google_com.bin\" " +
                              $"--new --filter-udp=50000-50100 --ipset=\"{binPath}ipset-discord.txt\" " +
                              "--dpi-desync=fake --dpi-desync-any-protocol --dpi-desync-cutoff=d3 " +
                              "--dpi-desync-repeats=6 --new --filter-tcp=80 " +
                              $"--hostlist=\"{binPath}list-general.txt\" " +
                              "--dpi-desync=fake,split2 --dpi-desync-autottl=2 --dpi-desync-fooling=md5sig " +
                              "--new --filter-tcp=443 " +
                              $"--hostlist=\"{binPath}list-general.txt\" " +
                              "--dpi-desync=fake,split --dpi-desync-autottl=2 --dpi-desync-repeats=6 " +
                              "--dpi-desync-fooling=badseq " +
                              $"--dpi-desync-fake-tls=\"{binPath}tls_clienthello_www_google_com.bin\"";

                // Echoes the exact arguments so the command line stored in the service can be
                // checked against what was intended.
                cmdOutputBox.AppendText($"Финальные аргументы: {args}\n\n");

                string serviceName = "zapret";

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Остановка старого сервиса, если он существует...\n");
                cmdOutputBox.AppendText("===============================================\n");

                await ExecuteCommandAsync($"net stop \"{serviceName}\"");
                await ExecuteCommandAsync($"sc delete \"{serviceName}\"");

                // The pause gives the service manager time to finish removing the old entry before
                // a service with the same name is created again.
                await Task.Delay(1000);

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Создание нового сервиса...\n");
                cmdOutputBox.AppendText("===============================================\n");

                // The binPath= and start= syntax of sc needs the space after the equals sign. The
                // executable path is wrapped in escaped quotes inside the outer quotes, and the
                // quotes in args are escaped the same way, so spaces in the paths survive in the
                // stored command line.
                string createCommand = $"sc create {serviceName} binPath= \"\\\"{Path.Combine(binPath, "winws.exe")}\\\" {args.Replace("\"", "\\\"")}\" DisplayName= \"zapret\" start= auto";
                // With binPath C:\App\bin\, the stored command line starts with
                // "C:\App\bin\winws.exe" --wf-tcp=80,443 and keeps each list path in its own
                // quotes.
                await ExecuteCommandAsync(createCommand);

                await ExecuteCommandAsync($"sc description {serviceName} \"zapret DPI bypass software\"");

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Запуск сервиса...\n");
                cmdOutputBox.AppendText("===============================================\n");

                // Because start= auto was set, the service also starts on every boot until
                // RemoveBypassAsync deletes it.
                await ExecuteCommandAsync($"sc start {serviceName}");

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Сервис успешно создан и запущен.\n");
                cmdOutputBox.AppendText("===============================================\n");
            }
            catch (Exception ex)
            {
                cmdOutputBox.AppendText($"Ошибка при установке постоянного обхода: {ex.Message}\n");
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        private async void btnRemoveBypass_Click(object sender, EventArgs e)
        {
            await RemoveBypassAsync();
        }

        /// <summary>
        /// Changes Enabled only, so the visible set chosen by ToggleButtons is kept. Passing true
        /// re-enables hidden buttons as well, but they stay hidden.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnTemporaryBypass.Enabled = enabled;
            btnPermanentBypass.Enabled = enabled;
            btnRemoveBypass.Enabled = enabled;
            btnWarzoneFix.Enabled = enabled;
            btnDisableVpn.Enabled = enabled;
            btnDisableTemporaryBypass.Enabled = enabled;
        }

        /// <summary>
        /// Removes the same three services as StopAndDeleteServicesAsync, with banner output, after
        /// a two-second pause. Buttons are disabled throughout and re-enabled in finally.
        /// </summary>
        private async Task RemoveBypassAsync()
        {
            try
            {
                SetButtonsEnabled(false);

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Выполняем удаление обхода (автозапуска)\n");
                cmdOutputBox.AppendText("===============================================\n");

                await Task.Delay(2000);

                string[] services = new string[] { "zapret", "WinDivert", "WinDivert14" };
                foreach (var service in services)
                {
                    await ExecuteCommandAsync($"net stop \"{service}\"");
                    await ExecuteCommandAsync($"sc delete \"{service}\"");
                }

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Обход (автозапуск) успешно удален.\n");
                cmdOutputBox.AppendText("===============================================\n");
            }
            catch (Exception ex)
            {
                cmdOutputBox.AppendText($"Ошибка при удалении обхода: {ex.Message}\n");
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        private async void btnWarzoneFix_Click(object sender, EventArgs e)
        {
            await WarzoneFixAsync();
        }

        /// <summary>
        /// A fixed timed script that takes about 48.5 seconds of delays plus command time. It
        /// clears the services, starts winws directly, restarts another program through its
        /// updater, then kills winws and clears the services again, moving the progress bar through
        /// 10, 25, 35, 50, 60, 80, 90 and 100. Finally it opens a shell URI and exits the
        /// application. Each early return and exception still passes through finally, which
        /// re-enables the buttons and hides the bar.
        /// </summary>
        private async Task WarzoneFixAsync()
        {
            try
            {
                SetButtonsEnabled(false);

                // Sets the range to 0 to 100 because UpdateProgressBar clamps to exactly that
                // range.
                progressBar.Invoke((MethodInvoker)delegate
                {
                    progressBar.Visible = true;
                    progressBar.Minimum = 0;
                    progressBar.Maximum = 100;
                    progressBar.Value = 0;
                });

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Запуск фикса Warzone...\n");
                cmdOutputBox.AppendText("===============================================\n");
                Log("Начало фикса Warzone.");

                cmdOutputBox.AppendText("Остановка и удаление сервисов...\n");
                Log("Остановка сервисов zapret, WinDivert, WinDivert14.");
                // The same service list as StopAndDeleteServicesAsync, inlined here so each step
                // is also written to the log file.
                string[] services = new string[] { "zapret", "WinDivert", "WinDivert14" };
                foreach (var service in services)
                {
                    await ExecuteCommandAsync($"net stop \"{service}\"");
                    await ExecuteCommandAsync($"sc delete \"{service}\"");
                    cmdOutputBox.AppendText($"Сервис {service} остановлен и удален.\n");
                    Log($"Сервис {service} остановлен и удален.");
                }
                UpdateProgressBar(10);

                await Task.Delay(1000);

                cmdOutputBox.AppendText("Запуск winws.exe с заданными аргументами...\n");
                Log("Запуск winws.exe.");
                string binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin\\");
                string winwsArgs = $"--wf-tcp=80,443 --wf-udp=443,50000-50100 " +
                                   $"--filter-udp=443 --hostlist=\"{binPath}list-general.txt\" " +
                                   "--dpi-desync=fake --dpi-desync-repeats=6 " +
                                   $"--dpi-desync-fake-quic=\"{binPath}quic_initial_www_google_com.bin\" " +
                                   $"--new --filter-udp=50000-50100 --ipset=\"{binPath}ipset-discord.txt\" " +
                                   "--dpi-desync=fake --dpi-desync-any-protocol --dpi-desync-cutoff=d3 " +
                                   "--dpi-desync-repeats=6 --new --filter-tcp=80 " +
                                   $"--hostlist=\"{binPath}list-general.txt\" " +
                                   "--dpi-desync=fake,split2 --dpi-desync-autottl=2 --dpi-desync-fooling=md5sig " +
                                   "--new --filter-tcp=443 " +
                                   $"--hostlist=\"{binPath}list-general.txt\" " +
                                   "--dpi-desync=fake,split --dpi-desync-autottl=2 --dpi-desync-repeats=6 " +
                                   "--dpi-desync-fooling=badseq " +
                                   $"--dpi-desync-fake-tls=\"{binPath}tls_clienthello_www_google_com.bin\"";
                // Returning here skips the rest of the script. The finally block still hides the
                // bar and re-enables the buttons.
                string winwsFullPath = Path.Combine(binPath, "winws.exe");
                if (!File.Exists(winwsFullPath))
                {
                    cmdOutputBox.AppendText($"Ошибка: Файл {winwsFullPath} не найден.\n");
                    Log($"Ошибка: Файл {winwsFullPath} не найден.");
                    return;
                }
                // Started directly rather than through cmd.exe and not stored in a field, so it is
                // later stopped by name in KillProcesses.
                Process winwsProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = winwsFullPath,
                    Arguments = winwsArgs,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Minimized
                });
                // Process.Start returns null when no new process is started. The script stops here
                // rather than continuing without the tool.
                if (winwsProcess == null)
                {
                    cmdOutputBox.AppendText("Ошибка: Не удалось запустить winws.exe.\n");
                    Log("Ошибка: Не удалось запустить winws.exe.");
                    return;
                }
                cmdOutputBox.AppendText("winws.exe запущен.\n");
                Log("winws.exe запущен.");
                UpdateProgressBar(25);

                await Task.Delay(1500);

                cmdOutputBox.AppendText("Завершение процессов Discord.exe...\n");
                Log("Завершение процессов Discord.exe.");
                KillProcesses("Discord");
                UpdateProgressBar(35);

                await Task.Delay(1000);

                cmdOutputBox.AppendText("Перезапуск Discord.exe...\n");
                Log("Перезапуск Discord.exe.");
                // The updater is looked up in the per-user local application data folder; when it
                // is missing, the script logs an error and continues.
                string discordUpdatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord\\Update.exe");
                if (File.Exists(discordUpdatePath))
                {
                    Process.Start(discordUpdatePath, "--processStart Discord.exe");
                    cmdOutputBox.AppendText("Discord.exe перезапущен.\n");
                    Log("Discord.exe перезапущен.");
                }
                else
                {
                    cmdOutputBox.AppendText("Ошибка: Discord\\Update.exe не найден.\n");
                    Log("Ошибка: Discord\\Update.exe не найден.");
                }
                UpdateProgressBar(50);

                // winws stays active for these 15 seconds after the restart, and is then killed
                // and the services cleared.
                await Task.Delay(15000);

                cmdOutputBox.AppendText("Завершение процесса winws.exe...\n");
                Log("Завершение процесса winws.exe.");
                KillProcesses("winws");
                await StopAndDeleteServicesAsync();
                UpdateProgressBar(60);

                // This wait, together with the two short ones below, only advances the progress
                // bar; no work happens during it.
                await Task.Delay(25000);
                UpdateProgressBar(80);

                await Task.Delay(2000);
                UpdateProgressBar(90);

                await Task.Delay(1000);

                cmdOutputBox.AppendText("===============================================\n");
                cmdOutputBox.AppendText("Фикс Warzone успешно выполнен.\n");
                cmdOutputBox.AppendText("===============================================\n");
                Log("Фикс Warzone успешно выполнен.");
                UpdateProgressBar(100);

                cmdOutputBox.AppendText("Запуск Call of Duty: Warzone через Steam...\n");
                Log("Запуск Call of Duty: Warzone через Steam.");
                // UseShellExecute is required so the shell resolves the URI scheme to its
                // registered handler.
                Process.Start(new ProcessStartInfo { FileName = "steam://run/1962663", UseShellExecute = true });

                await Task.Delay(2000);
                // Ends the message loop two seconds after the launch. The finally block still runs
                // when this method unwinds.
                Application.Exit();
            }
            catch (Exception ex)
            {
                cmdOutputBox.AppendText($"Ошибка при выполнении фикса Warzone: {ex.Message}\n");
                Log($"Ошибка при выполнении фикса Warzone: {ex.Message}");
            }
            finally
            {
                SetButtonsEnabled(true);
                progressBar.Invoke((MethodInvoker)delegate
                {
                    progressBar.Visible = false;
                });
            }
        }

        /// <summary>
        /// Clamps to 0..100, not to the bar's current Maximum, so it is only valid while the range
        /// is 0 to 100. For example, 120 becomes 100 and -5 becomes 0; outside the range, setting
        /// Value would throw ArgumentOutOfRangeException.
        /// </summary>
        private void UpdateProgressBar(int percentage)
        {
            if (percentage > 100) percentage = 100;
            if (percentage < 0) percentage = 0;
            progressBar.Invoke((MethodInvoker)delegate
            {
                progressBar.Value = percentage;
            });
        }

        /// <summary>
        /// Appends one line, stamped with local time, to log.txt beside the executable. The file is
        /// opened and closed on every call, and any I/O error is swallowed so logging can never
        /// abort an operation.
        /// </summary>
        private void Log(string message)
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            string logMessage = $"{DateTime.Now}: {message}\n";
            try
            {
                File.AppendAllText(logFile, logMessage);
            }
            catch
            {
                // Игнорируем ошибки логирования
            }
        }

        private async void btnDisableVpn_Click(object sender, EventArgs e)
        {
            await DisableVpnAsync();
        }

        /// <summary>
        /// Disposes designer-tracked components before the base form releases its controls and
        /// window handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The three button layouts that ToggleButtons knows how to show.
        /// </summary>
        private enum AppMode
        {
            Normal,
            VpnEnabled,
            TemporaryBypassEnabled
        }

        /// <summary>
        /// Lays out a fixed 400 by 510 window. A single-column table of six 50-pixel rows (300
        /// pixels, matching the panel height) holds the buttons in the order temporary, permanent,
        /// remove, the timed fix, disable temporary and disable VPN. The output box sits below it
        /// at y 330 and the hidden progress bar at y 470. Every button shares one flat blue style
        /// and is bound to its async click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.ClientSize = new Size(400, 510);
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.cmdOutputBox);
            this.Controls.Add(this.progressBar);
            this.Name = "Form1";
            this.Text = "BY Jalribex";
            this.Opacity = 0.9;
            this.BackColor = Color.FromArgb(45, 45, 48);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.ResumeLayout(false);

            // tableLayoutPanel
            this.tableLayoutPanel = new TableLayoutPanel();
            this.btnTemporaryBypass = new Button();
            this.btnPermanentBypass = new Button();
            this.btnRemoveBypass = new Button();
            this.btnWarzoneFix = new Button();
            this.btnDisableTemporaryBypass = new Button();
            this.btnDisableVpn = new Button();
            this.cmdOutputBox = new RichTextBox();
            this.progressBar = new ProgressBar();
            this.SuspendLayout();
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.RowCount = 6;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < this.tableLayoutPanel.RowCount; i++)
            {
                this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            }
            this.tableLayoutPanel.Controls.Add(this.btnTemporaryBypass, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.btnPermanentBypass, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.btnRemoveBypass, 0, 2);
            this.tableLayoutPanel.Controls.Add(this.btnWarzoneFix, 0, 3);
            this.tableLayoutPanel.Controls.Add(this.btnDisableTemporaryBypass, 0, 4);
            this.tableLayoutPanel.Controls.Add(this.btnDisableVpn, 0, 5);
            this.tableLayoutPanel.Location = new Point(20, 20);
            this.tableLayoutPanel.Size = new Size(360, 300);
            this.tableLayoutPanel.TabIndex = 0;
            this.tableLayoutPanel.BackColor = Color.Transparent;

            // btnTemporaryBypass
            this.btnTemporaryBypass.Dock = DockStyle.Fill;
            this.btnTemporaryBypass.Name = "btnTemporaryBypass";
            this.btnTemporaryBypass.Text = "Временный обход";
            this.btnTemporaryBypass.BackColor = Color.FromArgb(28, 151, 234);
            this.btnTemporaryBypass.ForeColor = Color.White;
            this.btnTemporaryBypass.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnTemporaryBypass.FlatStyle = FlatStyle.Flat;
            this.btnTemporaryBypass.FlatAppearance.BorderSize = 0;
            this.btnTemporaryBypass.Click += new EventHandler(this.btnTemporaryBypass_Click);

            // btnPermanentBypass
            this.btnPermanentBypass.Dock = DockStyle.Fill;
            this.btnPermanentBypass.Name = "btnPermanentBypass";
            this.btnPermanentBypass.Text = "Постоянный обход (автозапуск)";
            this.btnPermanentBypass.BackColor = Color.FromArgb(28, 151, 234);
            this.btnPermanentBypass.ForeColor = Color.White;
            this.btnPermanentBypass.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnPermanentBypass.FlatStyle = FlatStyle.Flat;
            this.btnPermanentBypass.FlatAppearance.BorderSize = 0;
            this.btnPermanentBypass.Click += new EventHandler(this.btnPermanentBypass_Click);

            // btnRemoveBypass
            this.btnRemoveBypass.Dock = DockStyle.Fill;
            this.btnRemoveBypass.Name = "btnRemoveBypass";
            this.btnRemoveBypass.Text = "Удалить обход (автозапуск)";
            this.btnRemoveBypass.BackColor = Color.FromArgb(28, 151, 234);
            this.btnRemoveBypass.ForeColor = Color.White;
            this.btnRemoveBypass.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnRemoveBypass.FlatStyle = FlatStyle.Flat;
            this.btnRemoveBypass.FlatAppearance.BorderSize = 0;
            this.btnRemoveBypass.Click += new EventHandler(this.btnRemoveBypass_Click);

            // btnWarzoneFix
            this.btnWarzoneFix.Dock = DockStyle.Fill;
            this.btnWarzoneFix.Name = "btnWarzoneFix";
            this.btnWarzoneFix.Text = "Warzone (фикс-костыль)";
            this.btnWarzoneFix.BackColor = Color.FromArgb(28, 151, 234);
            this.btnWarzoneFix.ForeColor = Color.White;
            this.btnWarzoneFix.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnWarzoneFix.FlatStyle = FlatStyle.Flat;
            this.btnWarzoneFix.FlatAppearance.BorderSize = 0;
            this.btnWarzoneFix.Click += new EventHandler(this.btnWarzoneFix_Click);

            // btnDisableTemporaryBypass
            this.btnDisableTemporaryBypass.Dock = DockStyle.Fill;
            this.btnDisableTemporaryBypass.Name = "btnDisableTemporaryBypass";
            this.btnDisableTemporaryBypass.Text = "Отключить временный обход";
            this.btnDisableTemporaryBypass.BackColor = Color.FromArgb(28, 151, 234);
            this.btnDisableTemporaryBypass.ForeColor = Color.White;
            this.btnDisableTemporaryBypass.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnDisableTemporaryBypass.FlatStyle = FlatStyle.Flat;
            this.btnDisableTemporaryBypass.FlatAppearance.BorderSize = 0;
            this.btnDisableTemporaryBypass.Visible = false;
            this.btnDisableTemporaryBypass.Click += new EventHandler(this.btnDisableTemporaryBypass_Click);

            // btnDisableVpn
            this.btnDisableVpn.Dock = DockStyle.Fill;
            this.btnDisableVpn.Name = "btnDisableVpn";
            this.btnDisableVpn.Text = "Отключить VPN";
            this.btnDisableVpn.BackColor = Color.FromArgb(28, 151, 234);
            this.btnDisableVpn.ForeColor = Color.White;
            this.btnDisableVpn.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnDisableVpn.FlatStyle = FlatStyle.Flat;
            this.btnDisableVpn.FlatAppearance.BorderSize = 0;
            this.btnDisableVpn.Click += new EventHandler(this.btnDisableVpn_Click);

            // cmdOutputBox
            this.cmdOutputBox.Location = new Point(20, 330);
            this.cmdOutputBox.Name = "cmdOutputBox";
            this.cmdOutputBox.ReadOnly = true;
            this.cmdOutputBox.Size = new Size(360, 130);
            this.cmdOutputBox.TabIndex = 1;
            this.cmdOutputBox.Text = "";
            this.cmdOutputBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.cmdOutputBox.BackColor = Color.FromArgb(30, 30, 30);
            this.cmdOutputBox.ForeColor = Color.White;
            this.cmdOutputBox.BorderStyle = BorderStyle.FixedSingle;

            // progressBar
            this.progressBar.Location = new Point(20, 470);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(360, 20);
            this.progressBar.TabIndex = 2;
            this.progressBar.Visible = false;
            this.progressBar.BackColor = Color.LightGray;
            this.progressBar.ForeColor = Color.Blue;

            // Form1
            this.ClientSize = new Size(400, 510);
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.cmdOutputBox);
            this.Controls.Add(this.progressBar);
            this.Name = "Form1";
            this.Text = "BY Jalribex";
            this.Opacity = 0.9;
            this.BackColor = Color.FromArgb(45, 45, 48);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
