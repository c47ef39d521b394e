/*
 * Main window of the tool: a button panel sits above a read-only log box, and every task button
 * goes through RunAction. RunAction checks the saved licence, the accounts file and the needed
 * runtimes. It then makes sure, on a worker thread, that a browser is listening on debugging port
 * 9222, and starts the bundled Node script with the chosen mode. Script output is streamed line by
 * line into the log box, and the process's exit clears the shared busy flag and currentProcess.
 * Stopping writes a stop-marker file and may kill the process. Browser discovery prefers
 * environment overrides, then a bundled copy, then installed Edge or Chrome.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ICNetHotTool
{
    public class MainForm : Form
    {
        /// <summary>
        /// All paths are resolved against the application base directory rather than the working
        /// directory, so starting the tool from a shortcut with another start folder still finds
        /// the script and runtimes.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static field initializers run in declaration order, so BaseDir must stay above these
        /// lines; otherwise Path.Combine inside FindNodeExe gets null and type initialization
        /// fails. Both runtime paths are fixed once per run, so a runtime installed later is only
        /// seen after a restart.
        /// </summary>
        private static readonly string NodeExe = FindNodeExe();
        private static readonly string PythonExe = FindPythonExe();
        private static readonly string ScriptPath = Path.Combine(BaseDir, "ic-auto-tool.js");
        private static readonly string AccountsFile = Path.Combine(BaseDir, "accounts.local.json");
        private static readonly string LogFile = Path.Combine(BaseDir, "ic-auto-tool.log");
        private static readonly string LicenseFile = Path.Combine(BaseDir, "license.dat");
        /// <summary>
        /// Presence of this file is the stop signal. RunAction deletes it before each start, while
        /// StopTask and OnFormClosing write it.
        /// </summary>
        private static readonly string StopFile = Path.Combine(BaseDir, ".ic-loop-stop");

        /// <summary>
        /// The port here must match the --remote-debugging-port value that EnsureBrowser passes
        /// when it launches the browser.
        /// </summary>
        private const string CdpCheckUrl = "http://127.0.0.1:9222/json/version";

        private TextBox logBox;
        private Label statusLabel;
        private Label licenseLabel;
        private Button btnLicense;
        private Button btnStatus;
        private Button btnOnce;
        private Button btnMulti;
        private Button btnUpdate;
        private Button btnCheck;
        private Button btnBrowser;
        private Button btnAccounts;
        private Button btnLog;
        private Button btnStop;
        private CheckBox chkSchedule;
        private DateTimePicker dtpSchedule;

        /// <summary>
        /// Set only in StartNode and cleared on exit or on a failed start; it is read by StopTask
        /// and OnFormClosing on the UI thread.
        /// </summary>
        private Process currentProcess;
        /// <summary>
        /// True from SetBusy(true) in RunAction until the process exits or the launch fails;
        /// RunAction and StartBrowserOnly refuse to start while it is set.
        /// </summary>
        private bool busy;

        public MainForm()
        {
            Text = "IC网热卖自动化工具";
            Size = new Size(1000, 700);
            MinimumSize = new Size(860, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;

            logBox = new TextBox();
            logBox.Multiline = true;
            logBox.ReadOnly = true;
            logBox.Dock = DockStyle.Fill;
            logBox.ScrollBars = ScrollBars.Both;
            logBox.WordWrap = false;
            logBox.BackColor = Color.White;
            logBox.Font = new Font("Microsoft YaHei UI", 9F);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            // The four docked rows take 26 + 26 + 38 + 90 = 180 px, plus 8 px padding top and
            // bottom = 196, which leaves a few pixels spare within 204.
            top.Height = 204;
            top.Padding = new Padding(8);

            FlowLayoutPanel scheduleRow = new FlowLayoutPanel();
            scheduleRow.Dock = DockStyle.Top;
            scheduleRow.Height = 38;
            scheduleRow.WrapContents = false;
            scheduleRow.Padding = new Padding(0, 2, 0, 0);

            chkSchedule = new CheckBox();
            chkSchedule.Text = "定时启动（到点自动多账号发）";
            chkSchedule.AutoSize = true;
            chkSchedule.Checked = false;
            chkSchedule.Margin = new Padding(4, 8, 12, 0);

            Label lblAt = new Label();
            lblAt.Text = "启动时间：";
            lblAt.AutoSize = true;
            lblAt.Margin = new Padding(4, 10, 0, 0);

            dtpSchedule = new DateTimePicker();
            dtpSchedule.Format = DateTimePickerFormat.Custom;
            dtpSchedule.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            dtpSchedule.ShowUpDown = true;
            dtpSchedule.Width = 190;
            // The default is five minutes ahead; RunAction treats any time within 5 seconds of now
            // as "start immediately".
            dtpSchedule.Value = DateTime.Now.AddMinutes(5);
            dtpSchedule.Enabled = false;
            dtpSchedule.Margin = new Padding(0, 6, 6, 0);

            scheduleRow.Controls.Add(chkSchedule);
            scheduleRow.Controls.Add(lblAt);
            scheduleRow.Controls.Add(dtpSchedule);

            chkSchedule.CheckedChanged += delegate(object sender, EventArgs e)
            {
                // The picker stays disabled while a task runs, which is the same rule SetBusy
                // applies.
                dtpSchedule.Enabled = chkSchedule.Checked && !busy;
            };

            FlowLayoutPanel buttonRow = new FlowLayoutPanel();
            buttonRow.Dock = DockStyle.Top;
            buttonRow.Height = 90;
            // Each button takes 118 x 40 px including margins, so the ten buttons wrap into two
            // rows (80 px) inside the 90 px height. AutoScroll is off, so a third row would be
            // clipped rather than scrollable.
            buttonRow.WrapContents = true;
            buttonRow.AutoScroll = false;
            buttonRow.Padding = new Padding(0, 4, 0, 0);

            btnStatus = MakeButton("刷新状态");
            btnOnce = MakeButton("当前号发一轮");
            btnMulti = MakeButton("多账号自动发");
            btnUpdate = MakeButton("更新库存时间");
            btnCheck = MakeButton("检查账号登录");
            btnBrowser = MakeButton("启动受控浏览器");
            btnAccounts = MakeButton("账号管理");
            btnLog = MakeButton("打开日志");
            btnStop = MakeButton("停止任务");
            btnStop.BackColor = Color.FromArgb(255, 230, 230);
            // Stop is enabled only while busy; SetBusy flips it opposite to the task buttons.
            btnStop.Enabled = false;
            // SetBusy never touches this button or the log button, so licence info stays reachable
            // during a task.
            btnLicense = MakeButton("授权信息");

            buttonRow.Controls.Add(btnStatus);
            buttonRow.Controls.Add(btnOnce);
            buttonRow.Controls.Add(btnMulti);
            buttonRow.Controls.Add(btnUpdate);
            buttonRow.Controls.Add(btnCheck);
            buttonRow.Controls.Add(btnBrowser);
            buttonRow.Controls.Add(btnAccounts);
            buttonRow.Controls.Add(btnLog);
            buttonRow.Controls.Add(btnStop);
            buttonRow.Controls.Add(btnLicense);

            licenseLabel = new Label();
            licenseLabel.Dock = DockStyle.Top;
            licenseLabel.Height = 26;
            licenseLabel.TextAlign = ContentAlignment.MiddleLeft;
            licenseLabel.Padding = new Padding(4, 0, 0, 0);
            licenseLabel.Text = "授权：校验中…";
            licenseLabel.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Top;
            statusLabel.Height = 26;
            statusLabel.Text = "工具已启动。受控浏览器状态：检测中…";
            statusLabel.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);

            // With Dock = Top, the control added last is laid out first and ends up topmost. The
            // visible order is therefore status label, licence label, schedule row, then button
            // row.
            top.Controls.Add(buttonRow);
            top.Controls.Add(scheduleRow);
            top.Controls.Add(licenseLabel);
            top.Controls.Add(statusLabel);

            // The Fill control is added before the Top panel so the panel is docked first and the
            // log box takes only the remaining area; reversing the order would let the log box sit
            // under the panel.
            Controls.Add(logBox);
            Controls.Add(top);

            // The mode string is passed straight to the script as its command argument. The busy,
            // licence and file checks all live in RunAction.
            btnStatus.Click += delegate { RunAction("status"); };
            btnOnce.Click += delegate { RunAction("once"); };
            btnMulti.Click += delegate { RunAction("multi"); };
            btnUpdate.Click += delegate { RunAction("update"); };
            btnCheck.Click += delegate { RunAction("check-accounts"); };
            btnBrowser.Click += delegate { StartBrowserOnly(); };
            btnAccounts.Click += delegate { OpenAccountManager(); };
            btnLog.Click += delegate { OpenLogFile(); };
            btnStop.Click += delegate { StopTask(); };
            btnLicense.Click += delegate { ShowLicenseInfo(); };

            // Runs on Shown so the window is visible, and its handle exists for the BeginInvoke
            // calls made by the background status probe.
            Shown += delegate
            {
                AppendLog("IC网热卖自动化工具已启动。");

                RefreshLicenseLabel();
                // This result is only used for the startup log line; the label itself was already
                // set by RefreshLicenseLabel, which reads the licence file on its own.
                LicenseCheck lic = LicenseStore.CheckSaved(LicenseFile);
                if (lic.Ok)
                {
                    if (lic.Permanent)
                    {
                        AppendLog("授权校验通过：" + lic.PlanName + "，永久有效（不过期），机器码 " + lic.MachineCode);
                    }
                    else
                    {
                        AppendLog("授权校验通过：" + lic.PlanName + "，到期 " + lic.ExpiresLocal.ToString("yyyy-MM-dd HH:mm")
                            + "（剩余 " + LicenseVerifier.DaysLeft(lic.SecondsRemaining) + " 天），机器码 " + lic.MachineCode);
                    }
                }
                else
                {
                    AppendLog("授权校验未通过：" + lic.Message);
                }

                AppendLog("使用顺序：1) 打开“账号管理”添加 IC 账号  2) 检查账号登录  3) 多账号自动发");
                AppendLog("脚本目录：" + BaseDir + "   受控浏览器：Edge/Chrome CDP 9222");
                AppendLog("Node：" + NodeExe);
                AppendLog("Python：" + PythonExe);
                // Discovery here only reports what would be used; nothing is launched until
                // EnsureBrowser runs.
                BrowserInfo info = FindBrowser();
                if (info == null)
                {
                    AppendLog("浏览器：未找到 Microsoft Edge 或 Google Chrome（需要先安装）");
                }
                else
                {
                    AppendLog("浏览器：" + info.Name + "  " + info.Exe);
                }
                // The probe runs off the UI thread because IsCdpUp can block for up to 1.5 s.
                CheckBrowserStatusAsync();
            };
        }

        private Button MakeButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 112;
            button.Height = 34;
            button.Margin = new Padding(3);
            button.UseVisualStyleBackColor = true;
            return button;
        }

        /// <summary>
        /// Search order is the bundled runtime, then the two standard install folders. When none
        /// exists, the bundled path is still returned so RunAction's File.Exists check fails and
        /// its message shows the expected location.
        /// </summary>
        private static string FindNodeExe()
        {
            string bundled = Path.Combine(BaseDir, "runtime\\node.exe");
            if (File.Exists(bundled))
            {
                return bundled;
            }
            string[] candidates = new string[]
            {
                @"C:\Program Files\nodejs\node.exe",
                @"C:\Program Files (x86)\nodejs\node.exe"
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return bundled;
        }

        /// <summary>
        /// The IC_PYTHON variable is consulted only when the bundled runtime is absent, and only if
        /// it names an existing file; PATH is not searched. Like FindNodeExe, a miss returns the
        /// bundled path.
        /// </summary>
        private static string FindPythonExe()
        {
            string bundled = Path.Combine(BaseDir, "runtime\\python\\python.exe");
            if (File.Exists(bundled))
            {
                return bundled;
            }
            string env = Environment.GetEnvironmentVariable("IC_PYTHON");
            if (!string.IsNullOrEmpty(env) && File.Exists(env))
            {
                return env;
            }
            return bundled;
        }

        /// <summary>
        /// Holds one launch choice. ProfileDir is a separate user-data folder under BaseDir, so the
        /// controlled browser's cookies and settings live apart from the user's normal profile and
        /// persist between runs.
        /// </summary>
        private class BrowserInfo
        {
            public string Name;
            public string Exe;
            public string ProfileDir;
        }

        /// <summary>
        /// Empty or null entries are skipped. The first existing file wins, and null is returned
        /// when none exist.
        /// </summary>
        private static string FirstExisting(string[] paths)
        {
            foreach (string path in paths)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the App Paths registry key whose default value holds the executable path. Each
        /// root, 64-bit view first and then WOW6432Node, is tried under HKLM and then HKCU. Any
        /// registry error is swallowed and the search moves on, so a missing or inaccessible key
        /// just yields null.
        /// </summary>
        private static string FindBrowserFromRegistry(string exeName)
        {
            string[] roots = new string[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + exeName
            };
            foreach (string root in roots)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key != null)
                        {
                            // GetValue(null) reads the key's default (unnamed) value.
                            string value = key.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                value = value.Trim();
                                // This strips a quoted path: for a value like "C:\b\e.exe" with
                                // quotes, the closing quote is at index 11, so Substring(1, 10)
                                // gives C:\b\e.exe. end > 1 rejects an empty pair of quotes. An
                                // unquoted value that has arguments fails File.Exists and is
                                // skipped.
                                if (value.StartsWith("\""))
                                {
                                    int end = value.IndexOf('"', 1);
                                    if (end > 1)
                                    {
                                        value = value.Substring(1, end - 1);
                                    }
                                }
                                if (File.Exists(value))
                                {
                                    return value;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                // This is the same parsing as the HKLM block above, applied to the per-user hive;
                // a change to one block needs the same change in the other.
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root))
                    {
                        if (key != null)
                        {
                            string value = key.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                value = value.Trim();
                                if (value.StartsWith("\""))
                                {
                                    int end = value.IndexOf('"', 1);
                                    if (end > 1)
                                    {
                                        value = value.Substring(1, end - 1);
                                    }
                                }
                                if (File.Exists(value))
                                {
                                    return value;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The profile folder depends on the name: exactly "Chrome" gets the chrome profile, and
        /// any other name gets the edge profile.
        /// </summary>
        private static BrowserInfo MakeBrowser(string name, string exe)
        {
            BrowserInfo info = new BrowserInfo();
            info.Name = name;
            info.Exe = exe;
            info.ProfileDir = Path.Combine(BaseDir, name == "Chrome" ? ".chrome-cdp-profile" : ".edge-cdp-profile");
            return info;
        }

        private static BrowserInfo FindBundledBrowser()
        {
            string exe = Path.Combine(BaseDir, @"browser\chrome.exe");
            if (!File.Exists(exe))
            {
                return null;
            }
            BrowserInfo info = MakeBrowser("Chrome", exe);
            // The display name is replaced after MakeBrowser has already chosen the chrome profile
            // folder, so the profile stays the same; Name is only used in log and status text.
            info.Name = "内置 Chromium 109";
            return info;
        }

        /// <summary>
        /// When the ProgramFiles(x86) variable is absent, as on 32-bit Windows, this falls back to
        /// the plain Program Files folder, so both Edge candidates may point to the same place.
        /// </summary>
        private static string GetProgramFilesX86()
        {
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(pf86))
            {
                return pf86;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        /// <summary>
        /// Edge checks the x86 folder first, then the 64-bit folder, then the per-user install, and
        /// only then the registry.
        /// </summary>
        private static BrowserInfo FindEdge()
        {
            string[] candidates = new string[]
            {
                Path.Combine(GetProgramFilesX86(), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")
            };
            string exe = FirstExisting(candidates);
            if (exe == null)
            {
                exe = FindBrowserFromRegistry("msedge.exe");
            }
            if (exe != null)
            {
                return MakeBrowser("Edge", exe);
            }
            return null;
        }

        /// <summary>
        /// Unlike FindEdge, Chrome checks the 64-bit folder before the x86 one.
        /// </summary>
        private static BrowserInfo FindChrome()
        {
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(GetProgramFilesX86(), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe")
            };
            string exe = FirstExisting(candidates);
            if (exe == null)
            {
                exe = FindBrowserFromRegistry("chrome.exe");
            }
            if (exe != null)
            {
                return MakeBrowser("Chrome", exe);
            }
            return null;
        }

        /// <summary>
        /// Precedence is: an IC_BROWSER_EXE override that exists; then, only when IC_BROWSER is
        /// unset, the bundled browser; then the preferred browser with the other as fallback. An
        /// IC_BROWSER value other than chrome or edge skips the bundled copy and falls through to
        /// Edge-then-Chrome.
        /// </summary>
        private static BrowserInfo FindBrowser()
        {
            string prefer = (Environment.GetEnvironmentVariable("IC_BROWSER") ?? "").Trim().ToLowerInvariant();
            string exeOverride = Environment.GetEnvironmentVariable("IC_BROWSER_EXE");
            if (!string.IsNullOrEmpty(exeOverride) && File.Exists(exeOverride))
            {
                // The name only selects the profile folder. An explicit preference wins; otherwise
                // a path containing "chrome" in any case means Chrome. For example,
                // C:\Tools\Chromium\chrome.exe with no preference gives "Chrome", while any other
                // path gives "Edge".
                string name = prefer == "chrome" ? "Chrome" : (prefer == "edge" ? "Edge" : (exeOverride.ToLowerInvariant().Contains("chrome") ? "Chrome" : "Edge"));
                return MakeBrowser(name, exeOverride);
            }

            if (string.IsNullOrEmpty(prefer))
            {
                BrowserInfo bundled = FindBundledBrowser();
                if (bundled != null)
                {
                    return bundled;
                }
            }
            if (prefer == "chrome")
            {
                BrowserInfo chrome = FindChrome();
                if (chrome != null)
                {
                    return chrome;
                }
                return FindEdge();
            }
            if (prefer == "edge")
            {
                BrowserInfo edge = FindEdge();
                if (edge != null)
                {
                    return edge;
                }
                return FindChrome();
            }

            BrowserInfo defaultEdge = FindEdge();
            if (defaultEdge != null)
            {
                return defaultEdge;
            }
            return FindChrome();
        }

        /// <summary>
        /// Any successful response within the timeout counts as running. Connection failures,
        /// timeouts and error statuses all make GetResponse throw, so they return false. Proxy is
        /// null so the loopback request is not sent through a system proxy. This call can block
        /// about 1.5 s, so it belongs off the UI thread.
        /// </summary>
        private static bool IsCdpUp()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(CdpCheckUrl);
                req.Timeout = 1500;
                req.ReadWriteTimeout = 1500;
                req.Proxy = null;
                using (WebResponse res = req.GetResponse())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private void SetStatusText(string text)
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not wait, so worker threads calling this are not blocked on the
                // UI.
                BeginInvoke(new Action<string>(SetStatusText), text);
                return;
            }
            statusLabel.Text = text;
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself via BeginInvoke. Null
        /// text is dropped silently.
        /// </summary>
        private void AppendLog(string text)
        {
            if (text == null)
            {
                return;
            }
            if (logBox.InvokeRequired)
            {
                // A line that arrives after the window is closed has nowhere to go and is dropped.
                try
                {
                    logBox.BeginInvoke(new Action<string>(AppendLog), text);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            // This bounds memory use: once the text passes 500,000 characters, only the last
            // 300,000 are kept. For example, at 500,001 characters keep = 200,001, and the
            // Substring leaves exactly 300,000.
            if (logBox.TextLength > 500000)
            {
                int keep = logBox.TextLength - 300000;
                if (keep < 0)
                {
                    keep = 0;
                }
                logBox.Text = logBox.Text.Substring(keep);
            }
            logBox.AppendText(text + Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest line in view.
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// Must run on the UI thread. Every caller is either a UI event or a BeginInvoke callback,
        /// and the stop button is enabled exactly when the task buttons are not.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            btnStatus.Enabled = !value;
            btnOnce.Enabled = !value;
            btnMulti.Enabled = !value;
            btnUpdate.Enabled = !value;
            btnCheck.Enabled = !value;
            btnBrowser.Enabled = !value;
            btnAccounts.Enabled = !value;
            btnStop.Enabled = value;
            chkSchedule.Enabled = !value;
            dtpSchedule.Enabled = !value && chkSchedule.Checked;
        }

        private void RefreshLicenseLabel()
        {
            // This guards a call made before the label exists. Each call re-reads the licence
            // file, so the label reflects any activation that was just saved.
            if (licenseLabel == null)
            {
                return;
            }
            if (licenseLabel.InvokeRequired)
            {
                licenseLabel.BeginInvoke(new Action(RefreshLicenseLabel));
                return;
            }
            LicenseCheck check = LicenseStore.CheckSaved(LicenseFile);
            if (check.Ok)
            {
                licenseLabel.ForeColor = Color.FromArgb(0, 110, 60);
                if (check.Permanent)
                {
                    licenseLabel.Text = "授权：" + check.PlanName + " · 永久有效（不过期） · 机器码 " + check.MachineCode;
                }
                else
                {
                    licenseLabel.Text = "授权：" + check.PlanName + " · 到期 " + check.ExpiresLocal.ToString("yyyy-MM-dd HH:mm")
                        + "（剩 " + LicenseVerifier.DaysLeft(check.SecondsRemaining) + " 天） · 机器码 " + check.MachineCode;
                }
            }
            else
            {
                licenseLabel.ForeColor = Color.Firebrick;
                licenseLabel.Text = "授权未通过：" + check.Message;
            }
        }

        /// <summary>
        /// Returns true at once for a valid saved licence. Otherwise the activation dialog is shown
        /// modally; a cancel returns false. After OK, the saved file is read again, and that second
        /// check alone decides the result and the log message.
        /// </summary>
        private bool EnsureActivated()
        {
            LicenseCheck current = LicenseStore.CheckSaved(LicenseFile);
            if (current.Ok)
            {
                RefreshLicenseLabel();
                return true;
            }
            AppendLog("授权校验未通过：" + current.Message);
            using (ActivationForm dialog = new ActivationForm(current.Message))
            {
                DialogResult result = dialog.ShowDialog(this);
                if (result != DialogResult.OK)
                {
                    RefreshLicenseLabel();
                    return false;
                }
            }
            LicenseCheck recheck = LicenseStore.CheckSaved(LicenseFile);
            RefreshLicenseLabel();
            if (recheck.Ok)
            {
                AppendLog("授权已更新：" + recheck.Message);
                return true;
            }
            AppendLog("授权仍未通过：" + recheck.Message);
            return false;
        }

        private void ShowLicenseInfo()
        {
            LicenseCheck check = LicenseStore.CheckSaved(LicenseFile);
            string text = "产品：IC网热卖自动化工具";
            // A missing machine code is shown as a read-failure note instead of an empty value.
            text += "\r\n本机机器码：" + (check.MachineCode.Length > 0 ? check.MachineCode : "（读取失败）");
            text += "\r\n授权状态：" + (check.Ok ? check.PlanName : "未激活或已失效");
            text += "\r\n" + check.Message + "\r\n";
            if (check.Ok)
            {
                text += "授权编号：" + check.LicenseId + "\r\n";
            }
            text += "\r\n换电脑、重装系统或续期，请把上面的机器码发给卖家微信：13000000000 重新获取激活码。";
            MessageBox.Show(text, "IC网热卖自动化工具 - 授权信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Activation is offered only after the info box closes, and only when the licence is
            // not valid.
            if (!check.Ok)
            {
                EnsureActivated();
            }
        }

        private void CheckBrowserStatusAsync()
        {
            // Fire-and-forget: nothing waits for the result, and the label is updated through
            // SetStatusText's marshalling.
            BackgroundRunner.Run(delegate
            {
                bool up = IsCdpUp();
                SetStatusText(up ? "受控浏览器：已运行（CDP 9222）" : "受控浏览器：未运行（启动任务时会自动拉起）");
            });
        }

        /// <summary>
        /// Blocking call, so it is run only on worker threads from RunAction and StartBrowserOnly.
        /// If the port already answers it returns at once. Otherwise it finds a browser, prepares
        /// its profile folder, launches it with the debugging port and polls until the port answers
        /// or the attempts run out.
        /// </summary>
        private bool EnsureBrowser()
        {
            if (IsCdpUp())
            {
                SetStatusText("受控浏览器：已运行（CDP 9222）");
                return true;
            }
            BrowserInfo browser = FindBrowser();
            if (browser == null)
            {
                AppendLog("找不到可用浏览器：内置 Chromium 目录缺失，且系统没有 Edge/Chrome。");
                AppendLog("请重新完整解压本工具（应有 browser\\chrome.exe），或安装 Edge/Chrome 后重试。");
                SetStatusText("受控浏览器：未找到内置 Chromium/Edge/Chrome");
                return false;
            }
            AppendLog("受控浏览器未运行，正在启动 " + browser.Name + "…");
            try
            {
                if (!Directory.Exists(browser.ProfileDir))
                {
                    Directory.CreateDirectory(browser.ProfileDir);
                }
                // The debugging port must match CdpCheckUrl. The profile path is quoted because
                // BaseDir may contain spaces. The last argument opens the trading site's home page
                // in the new window.
                string arguments = "--remote-debugging-port=9222 --user-data-dir=\"" + browser.ProfileDir + "\" " +
                    "--no-first-run --no-default-browser-check --window-size=1400,1000 https://www.ic.net.cn/";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = browser.Exe;
                psi.Arguments = arguments;
                // The browser is started through the shell and not tracked, so it keeps running
                // after a task ends or the tool closes.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                AppendLog("启动 " + browser.Name + " 失败：" + ex.Message);
                return false;
            }
            // Each attempt sleeps 1 s and then probes for up to 1.5 s, so the worst case before
            // giving up is roughly 20 x 2.5 = 50 s.
            for (int i = 0; i < 20; i++)
            {
                System.Threading.Thread.Sleep(1000);
                if (IsCdpUp())
                {
                    SetStatusText("受控浏览器：已启动（CDP 9222）");
                    AppendLog("受控浏览器已启动（" + browser.Name + "）。若停在登录页，请在浏览器窗口手动登录。");
                    return true;
                }
            }
            AppendLog("启动受控浏览器超时，请检查浏览器窗口。");
            return false;
        }

        private void ShowAccountsError(string message)
        {
            // Line breaks are flattened for the one-line log entry, while the dialog shows the
            // message with its breaks.
            AppendLog("账号文件检查失败：" + message.Replace("\r", " ").Replace("\n", " "));
            MessageBox.Show(message, "IC网热卖自动化工具 - 账号文件有问题", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Checks the file's shape before a multi-account run: it must be an object with a
        /// non-empty "accounts" array, where each item is an object with a non-empty user and pass.
        /// It stops at the first problem and shows one message for it.
        /// </summary>
        private bool AccountsFileReady()
        {
            if (!File.Exists(AccountsFile))
            {
                ShowAccountsError("找不到账号文件：\r\n" + AccountsFile + "\r\n\r\n请先在“账号管理”里添加账号。");
                return false;
            }

            string text;
            try
            {
                text = File.ReadAllText(AccountsFile, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ShowAccountsError("读取账号文件失败：" + ex.Message);
                return false;
            }

            object root;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // DeserializeObject turns JSON objects into Dictionary<string, object> and arrays
                // into object[], which the casts below rely on.
                root = serializer.DeserializeObject(text);
            }
            catch (Exception ex)
            {
                string pos = "";
                try
                {
                    // This pulls the first parenthesised number out of the parser's error message
                    // as a rough position hint. If the pattern is missing, or this step fails, the
                    // message is shown without a position.
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                        ex.Message ?? "", @"\((\d+)\)");
                    if (m.Success)
                    {
                        pos = "\r\n错误位置大约在第 " + m.Groups[1].Value + " 个字符附近。";
                    }
                }
                catch
                {
                }
                ShowAccountsError("账号文件格式有问题。\r\n请点主界面的“账号管理”打开窗口，核对或重新保存账号。" + pos);
                return false;
            }

            System.Collections.Generic.Dictionary<string, object> dict = root as System.Collections.Generic.Dictionary<string, object>;
            if (dict == null)
            {
                ShowAccountsError("accounts.local.json 顶层格式不正确。");
                return false;
            }
            object accountsObj;
            if (!dict.TryGetValue("accounts", out accountsObj))
            {
                ShowAccountsError("accounts.local.json 缺少 accounts 数组。");
                return false;
            }
            // A value that is not an array becomes null here and gets the same "list is empty"
            // message as an empty array.
            object[] accounts = accountsObj as object[];
            if (accounts == null || accounts.Length == 0)
            {
                ShowAccountsError("账号列表为空。\r\n请点“账号管理”添加 IC 账号。");
                return false;
            }
            for (int i = 0; i < accounts.Length; i++)
            {
                System.Collections.Generic.Dictionary<string, object> account = accounts[i] as System.Collections.Generic.Dictionary<string, object>;
                if (account == null)
                {
                    ShowAccountsError("第 " + (i + 1) + " 个账号格式不正确。");
                    return false;
                }
                object user;
                object pass;
                // Convert.ToString turns a numeric JSON value into its digits, so a numeric user
                // passes; a missing key, null or empty string fails.
                if (!account.TryGetValue("user", out user) || user == null || string.IsNullOrEmpty(Convert.ToString(user)))
                {
                    ShowAccountsError("第 " + (i + 1) + " 个账号缺少 user。");
                    return false;
                }
                if (!account.TryGetValue("pass", out pass) || pass == null || string.IsNullOrEmpty(Convert.ToString(pass)))
                {
                    ShowAccountsError("第 " + (i + 1) + " 个账号（" + Convert.ToString(user) + "）的密码为空。\r\n请点“账号管理”修改该账号的密码。");
                    return false;
                }
            }
            AppendLog("账号文件检查通过，共 " + accounts.Length + " 个账号。");
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: busy, licence, accounts file (multi and check-accounts
        /// only), script, Node, and Python (once and multi only). All of them run before SetBusy,
        /// so any early return leaves the buttons usable. After that, the browser is ensured on a
        /// worker thread and the script is started back on the UI thread.
        /// </summary>
        private void RunAction(string mode)
        {
            if (busy)
            {
                MessageBox.Show("已有任务在运行，请等待完成或先停止。", "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!EnsureActivated())
            {
                return;
            }
            if (mode == "multi" || mode == "check-accounts")
            {
                if (!AccountsFileReady())
                {
                    return;
                }
            }
            if (!File.Exists(ScriptPath))
            {
                MessageBox.Show("找不到自动化脚本：" + ScriptPath, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!File.Exists(NodeExe))
            {
                MessageBox.Show("找不到 Node.js 运行环境。\r\n请确认已完整解压本工具（应有 runtime\\node.exe）。\r\n\r\n当前查找：" + NodeExe, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (mode == "once" || mode == "multi")
            {
                if (!File.Exists(PythonExe))
                {
                    MessageBox.Show("找不到 Python 运行环境。\r\n请确认已完整解压本工具（应有 runtime\\python\\python.exe）。\r\n\r\n当前查找：" + PythonExe, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            string nodeMode = mode;
            string scheduleArg = null;
            // The schedule only affects the multi mode; every other mode ignores the checkbox.
            if (mode == "multi" && chkSchedule.Checked)
            {
                DateTime when = dtpSchedule.Value;
                // For example, a picker value of 10:00:03 at 09:59:59 is not after 10:00:04, so
                // the user is asked to start now. A Yes answer keeps nodeMode as "multi" with no
                // time argument.
                if (when <= DateTime.Now.AddSeconds(5))
                {
                    DialogResult go = MessageBox.Show("定时时间已经过去或即将到达，\r\n是否立即开始多账号自动发？", "IC网热卖自动化工具", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (go != DialogResult.Yes)
                    {
                        return;
                    }
                }
                else
                {
                    nodeMode = "multi-at";
                    // The time goes to the script in the picker's own local format.
                    scheduleArg = when.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }

            try
            {
                // A marker left by an earlier stop is removed so the new run does not see it at
                // once; a failed delete is ignored.
                if (File.Exists(StopFile))
                {
                    File.Delete(StopFile);
                }
            }
            catch
            {
            }

            // Busy is set before the worker starts, so repeat clicks are rejected during the
            // possibly long browser startup.
            SetBusy(true);
            AppendLog("========================================");
            if (scheduleArg != null)
            {
                AppendLog("定时启动多账号任务：" + scheduleArg);
                AppendLog("到点前请保持受控 Edge 打开；要取消请点“停止任务”。");
            }
            else
            {
                AppendLog("启动任务：" + nodeMode);
            }

            // EnsureBrowser can block for tens of seconds, so it runs here, and each outcome is
            // posted back to the UI thread.
            BackgroundRunner.Run(delegate
            {
                bool ok = EnsureBrowser();
                if (!ok)
                {
                    BeginInvoke(new Action(() =>
                    {
                        AppendLog("任务未启动：受控浏览器不可用。");
                        SetBusy(false);
                    }));
                    return;
                }
                // StartNode runs on the UI thread, so currentProcess and busy are only touched
                // there. nodeMode and scheduleArg are captured as they were when the task started.
                BeginInvoke(new Action(() => { StartNode(nodeMode, scheduleArg); }));
            });
        }

        private void StartNode(string mode, string arg)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = NodeExe;
                // Builds the command line from the quoted script path, the mode and an optional
                // quoted argument. For example, mode once with no argument gives the quoted script
                // path followed by " once".
                psi.Arguments = "\"" + ScriptPath + "\" " + mode + (string.IsNullOrEmpty(arg) ? "" : " \"" + arg + "\"");
                psi.WorkingDirectory = BaseDir;
                // Shell execute must be off for output redirection; CreateNoWindow hides the
                // console.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Non-ASCII output shows correctly only if the script writes UTF-8, because both
                // streams are decoded that way.
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;

                Process process = new Process();
                process.StartInfo = psi;
                // These handlers run on thread-pool threads, and AppendLog marshals to the UI.
                // Null Data marks the end of a stream, so it is skipped.
                process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        AppendLog(e.Data);
                    }
                };
                process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        AppendLog("[err] " + e.Data);
                    }
                };
                // Without EnableRaisingEvents the Exited handler never fires, and busy would stay
                // set.
                process.EnableRaisingEvents = true;
                process.Exited += delegate(object s, EventArgs e)
                {
                    // Exited arrives on another thread, so the cleanup is posted to the UI thread;
                    // after the window is closed there is nothing to post to, and it is skipped.
                    // If reading ExitCode fails, a plain "task ended" line is logged instead.
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                AppendLog("任务结束，退出码：" + process.ExitCode);
                            }
                            catch
                            {
                                AppendLog("任务结束。");
                            }
                            currentProcess = null;
                            SetBusy(false);
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                };
                // Assigned before Start, so StopTask and closing can see the process as soon as it
                // runs.
                currentProcess = process;
                if (!process.Start())
                {
                    AppendLog("无法启动 Node 进程。");
                    currentProcess = null;
                    SetBusy(false);
                    return;
                }
                // Asynchronous reading can only begin after Start; it feeds the two DataReceived
                // handlers above.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                AppendLog("启动任务异常：" + ex.Message);
                currentProcess = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Launches or confirms the browser without setting busy, so only this button is disabled
        /// meanwhile. Afterwards it is re-enabled unless a task has become busy in the meantime.
        /// </summary>
        private void StartBrowserOnly()
        {
            if (busy)
            {
                return;
            }
            btnBrowser.Enabled = false;
            AppendLog("检查/启动受控浏览器…");
            BackgroundRunner.Run(delegate
            {
                bool ok = EnsureBrowser();
                BeginInvoke(new Action(() =>
                {
                    btnBrowser.Enabled = !busy;
                    AppendLog(ok ? "受控浏览器就绪。" : "受控浏览器启动失败。");
                }));
            });
        }

        private void OpenAccountManager()
        {
            try
            {
                // The dialog is modal. Changed only triggers a log line; the file is read again by
                // AccountsFileReady on the next run.
                using (AccountManagerForm dialog = new AccountManagerForm(AccountsFile))
                {
                    dialog.ShowDialog(this);
                    if (dialog.Changed)
                    {
                        AppendLog("账号管理：账号文件已更新。");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开账号管理失败：" + ex.Message, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenLogFile()
        {
            try
            {
                // This opens the log file in the base folder, not the contents of the on-screen
                // log box.
                if (!File.Exists(LogFile))
                {
                    MessageBox.Show("日志文件还不存在：\r\n" + LogFile, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Process.Start("notepad.exe", LogFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("打不开日志文件：" + ex.Message, "IC网热卖自动化工具", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stopping has two stages: the stop-marker file first, then an optional kill. Choosing No
        /// leaves the process running, and busy stays set until the Exited handler clears it.
        /// </summary>
        private void StopTask()
        {
            if (!busy)
            {
                return;
            }
            try
            {
                File.WriteAllText(StopFile, "stop", Encoding.UTF8);
            }
            catch
            {
            }
            AppendLog("已发送停止信号。");
            if (currentProcess != null && !currentProcess.HasExited)
            {
                DialogResult result = MessageBox.Show("是否立即强制结束当前任务？\r\n选“否”则等待本轮安全结束。", "停止任务", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // HasExited is checked again because the process may have ended while the
                        // question was open.
                        if (!currentProcess.HasExited)
                        {
                            // Kill ends only the Node process; the browser keeps running. The
                            // Exited handler still fires and resets busy.
                            currentProcess.Kill();
                        }
                        AppendLog("已强制结束任务进程。");
                    }
                    catch (Exception ex)
                    {
                        AppendLog("强制结束失败：" + ex.Message);
                    }
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing while idle goes straight through. While busy, it asks first; a No sets
            // Cancel and keeps the window open.
            if (busy)
            {
                DialogResult result = MessageBox.Show("当前有任务在运行，退出将强制结束任务。确定退出吗？", "确认退出", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // The stop marker is written before the kill, and failures of either step are
                // ignored so closing always proceeds.
                try
                {
                    File.WriteAllText(StopFile, "stop", Encoding.UTF8);
                }
                catch
                {
                }
                try
                {
                    if (currentProcess != null && !currentProcess.HasExited)
                    {
                        currentProcess.Kill();
                    }
                }
                catch
                {
                }
            }
            base.OnFormClosing(e);
        }
    }
}
