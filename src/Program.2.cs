/*
 * Shows a status window for a local instrument data service: it displays the address and
 * connection code tablets enter, the instrument and client status, and a few actions, while the
 * service itself does all data reading. Main keeps to one window per session through a named mutex
 * and otherwise brings the existing window forward. MainForm polls the service's loopback HTTP API
 * off the UI thread and marshals each result back to Show, which rebuilds every label from that
 * one dictionary. The first poll after the window appears may start the service, first through a
 * scheduled task and then by launching the bundled Python script directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// 瞳视配仪器数据服务 · 状态窗口
/// 只管显示连接码和本机里运行的服务，读取/接收仪器数据由服务自己做。
/// </summary>
internal static class Program {
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

    [STAThread]
    static void Main() {
        // 已经打开一个就把它拉到前面
        bool created; var mutex = new Mutex(true, @"Local\TalmetorInstrSvcWindow", out created);
        // The mutex was already owned by another process, so this instance only tries to find that
        // window by its exact title, restores and focuses it, and exits.
        if (!created) {
            IntPtr h = FindWindow(null, MainForm.TITLE);
            if (h != IntPtr.Zero) { ShowWindow(h, 9 /*SW_RESTORE*/); SetForegroundWindow(h); }
            return;
        }
        // The call is wrapped because failure to mark the process DPI aware only costs sharper
        // text, not startup.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        // This keeps the mutex reachable until Run returns, so the garbage collector cannot
        // release it while the window is open.
        GC.KeepAlive(mutex);
    }
}

internal class MainForm : Form {
    public const string TITLE = "瞳视配仪器数据服务";
    const string TASK = "TalmetorInstrSvc";
    readonly string appDir, dataDir;
    /// <summary>
    /// The default port is replaced in the constructor by whatever ReadPort finds in the service
    /// configuration.
    /// </summary>
    int port = 8809;
    static readonly Color Brand = Color.FromArgb(14, 116, 128);
    static readonly Color Ink = Color.FromArgb(30, 41, 59);
    static readonly Color Muted = Color.FromArgb(100, 116, 139);
    static readonly Color Bad = Color.FromArgb(200, 40, 40);
    static readonly Color Good = Color.FromArgb(22, 140, 80);

    Label lblStatus, lblIp, lblIpMore, lblCode, lblDevice, lblClients, lblHint, lblVer;
    Button btnNewCode, btnCopy, btnLogs;
    System.Windows.Forms.Timer timer;
    Dictionary<string, object> info;     // 最近一次拿到的状态
    /// <summary>
    /// This guards against overlapping refreshes; it is set on the UI thread before queueing and
    /// cleared in the marshalled callback or when marshalling fails.
    /// </summary>
    volatile bool busy;
    /// <summary>
    /// This stays true only until the first result is shown, so a null result on the very first
    /// poll reads as "starting" rather than "not running".
    /// </summary>
    bool starting = true;
    string startError = "";

    public MainForm() {
        appDir = AppDomain.CurrentDomain.BaseDirectory;
        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talmetor\InstrSvc");
        Text = TITLE;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        port = ReadPort();
        BuildUi();
        timer = new System.Windows.Forms.Timer();
        timer.Interval = 5000;
        timer.Tick += (s, e) => Refresh(false);
        // The first refresh passes true so it may start the service; the timer begins only after
        // that, and ticks that arrive while a refresh is busy are skipped.
        Shown += (s, e) => { Refresh(true); timer.Start(); };
    }

    // ---------- 界面 ----------
    float S(float v) { using (var g = CreateGraphics()) return v * g.DpiX / 96f; }

    Label L(Control parent, string text, float pt, FontStyle st, Color c) {
        var l = new Label();
        l.AutoSize = true;
        l.Text = text;
        l.Font = new Font("Microsoft YaHei UI", pt, st);
        l.ForeColor = c;
        l.Margin = new Padding(0, (int)S(2), 0, (int)S(2));
        // A height of zero leaves height unlimited, so long text wraps at the scaled width instead
        // of widening the form.
        l.MaximumSize = new Size((int)S(520), 0);
        parent.Controls.Add(l);
        return l;
    }

    Button B(Control parent, string text, EventHandler onClick) {
        var b = new Button();
        b.Text = text;
        b.AutoSize = true;
        b.Padding = new Padding((int)S(8), (int)S(3), (int)S(8), (int)S(3));
        b.Margin = new Padding(0, 0, (int)S(10), 0);
        b.Click += onClick;
        parent.Controls.Add(b);
        return b;
    }

    void BuildUi() {
        var pad = (int)S(24);
        var head = new FlowLayoutPanel();
        head.FlowDirection = FlowDirection.TopDown;
        head.WrapContents = false;
        head.AutoSize = true;
        head.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        head.BackColor = Brand;
        head.Dock = DockStyle.Top;
        head.Padding = new Padding(pad, (int)S(16), pad, (int)S(14));
        L(head, TITLE, 15, FontStyle.Bold, Color.White);
        lblStatus = L(head, "正在检查服务…", 10, FontStyle.Regular, Color.FromArgb(220, 240, 242));

        var body = new FlowLayoutPanel();
        body.FlowDirection = FlowDirection.TopDown;
        body.WrapContents = false;
        body.AutoSize = true;
        body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        body.Dock = DockStyle.Top;
        body.Padding = new Padding(pad, (int)S(16), pad, (int)S(18));

        L(body, "在平板上连接这台电脑时填写：", 10, FontStyle.Regular, Muted);
        var grid = new TableLayoutPanel();
        grid.ColumnCount = 2;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.Margin = new Padding(0, (int)S(8), 0, 0);
        L(grid, "电脑地址", 10, FontStyle.Regular, Muted);
        L(grid, "连接码", 10, FontStyle.Regular, Muted);
        lblIp = L(grid, "—", 24, FontStyle.Bold, Ink);
        lblIp.Margin = new Padding(0, 0, (int)S(36), 0);
        lblCode = L(grid, "— — — —", 30, FontStyle.Bold, Brand);
        // The negative top margin lifts the larger code font so it lines up with the address
        // beside it.
        lblCode.Margin = new Padding(0, (int)S(-4), 0, 0);
        body.Controls.Add(grid);
        lblIpMore = L(body, "", 9, FontStyle.Regular, Muted);

        var actions = new FlowLayoutPanel();
        actions.AutoSize = true;
        actions.WrapContents = false;
        actions.Margin = new Padding(0, (int)S(6), 0, (int)S(10));
        btnNewCode = B(actions, "换一个连接码", (s, e) => NewCode());
        btnCopy = B(actions, "复制地址和连接码", (s, e) => Copy());
        body.Controls.Add(actions);

        lblDevice = L(body, "", 10, FontStyle.Regular, Ink);
        lblClients = L(body, "", 9.5f, FontStyle.Regular, Muted);
        lblHint = L(body, "平板 App：物联网 → 添加设备 → 选莫廷生物测量仪 → 连接设置里点「查找电脑」→ 选这台电脑 → 输入上面的连接码。\r\n只允许同一局域网内的平板访问，不对外网开放。关掉这个窗口不影响服务，电脑开机后会自动运行。", 9.5f, FontStyle.Regular, Muted);
        lblHint.Margin = new Padding(0, (int)S(10), 0, (int)S(2));

        var foot = new FlowLayoutPanel();
        foot.AutoSize = true;
        foot.WrapContents = false;
        foot.Margin = new Padding(0, (int)S(12), 0, 0);
        btnLogs = B(foot, "打开日志目录", (s, e) => OpenLogs());
        lblVer = L(foot, "", 9, FontStyle.Regular, Muted);
        lblVer.Margin = new Padding(0, (int)S(6), 0, 0);
        body.Controls.Add(foot);

        Controls.Add(body);
        // Both panels dock to the top, and the control added last docks outermost, so head is
        // added after body to appear above it.
        Controls.Add(head);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size((int)S(580), 0);
        // Both buttons stay disabled until Show receives valid info from the service.
        btnNewCode.Enabled = btnCopy.Enabled = false;
    }

    /// <summary>
    /// This reads the "port" value from api_config.json in the shared data directory and falls back
    /// to 8809 when the file is missing, unreadable or has no port.
    /// </summary>
    int ReadPort() {
        try {
            string p = Path.Combine(dataDir, "api_config.json");
            if (File.Exists(p)) {
                var js = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
                if (js != null && js.ContainsKey("port")) return Convert.ToInt32(js["port"]);
            }
        } catch { }
        return 8809;
    }

    // ---------- 与服务通讯 ----------
    string Http(string method, string path, int timeoutMs) {
        // The request targets only loopback on the configured port, and setting Proxy to null
        // keeps system proxy settings from intercepting it.
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        req.Method = method;
        req.Proxy = null;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.Headers["X-Instr-Local"] = "1";
        // A POST here sends no body, so an explicit zero length lets the request go out without
        // opening a request stream.
        if (method == "POST") req.ContentLength = 0;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    /// <summary>
    /// Any failure, whether a timeout, refused connection, HTTP error or bad JSON, becomes null,
    /// which callers treat as "service not reachable".
    /// </summary>
    Dictionary<string, object> GetInfo() {
        try {
            var js = new JavaScriptSerializer();
            return js.Deserialize<Dictionary<string, object>>(Http("GET", "/api/v1/local/info", 2500));
        } catch { return null; }
    }

    static void Run(string exe, string args, string wd) {
        var si = new System.Diagnostics.ProcessStartInfo(exe, args);
        si.CreateNoWindow = true;
        si.UseShellExecute = false;
        si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        if (wd != null) si.WorkingDirectory = wd;
        var pr = System.Diagnostics.Process.Start(si);
        // Only schtasks is waited for, up to 8 seconds, so the task has been asked to run before
        // polling begins; the Python service is left running.
        if (exe.EndsWith("schtasks.exe", StringComparison.OrdinalIgnoreCase)) pr.WaitForExit(8000);
    }

    /// <summary>
    /// This polls twice a second for up to the given seconds; each GetInfo may itself wait 2.5 s,
    /// so the real wait can be longer than the nominal value.
    /// </summary>
    Dictionary<string, object> WaitInfo(int seconds) {
        for (int i = 0; i < seconds * 2; i++) {
            var d = GetInfo();
            if (d != null) return d;
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>
    /// This escalates in steps: check for a running service, ask the scheduled task and poll 8 s,
    /// then launch pythonw with the script directly and poll 10 s. Each failure path records a
    /// message in startError for Show to display.
    /// </summary>
    Dictionary<string, object> EnsureRunning() {
        var d = GetInfo();
        if (d != null) return d;
        // 优先让任务计划去起，失败再直接起
        try { Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Run /TN " + TASK, null); } catch { }
        d = WaitInfo(8);
        if (d != null) return d;
        string pw = Path.Combine(appDir, @"python\pythonw.exe");
        string api = Path.Combine(appDir, "biodetector_api.py");
        if (!File.Exists(pw) || !File.Exists(api)) { startError = "程序文件不完整，请重新安装"; return null; }
        try {
            // The trailing backslash is trimmed from the data path because a backslash before the
            // closing quote would escape the quote in the command line.
            Run(pw, "\"" + api + "\" --data \"" + dataDir.TrimEnd('\\') + "\" --log \"" + Path.Combine(dataDir, @"logs\instr-svc.log") + "\"", appDir);
        } catch (Exception ex) { startError = "启动失败：" + ex.Message; return null; }
        d = WaitInfo(10);
        if (d == null) startError = "服务没能启动，请点「打开日志目录」查看原因，或重新安装";
        return d;
    }

    // ---------- 刷新 ----------
    void Refresh(bool ensure) {
        if (busy) return;
        busy = true;
        ThreadPool.QueueUserWorkItem(delegate {
            var d = ensure ? EnsureRunning() : GetInfo();
            try {
                BeginInvoke((MethodInvoker)delegate {
                    busy = false;
                    starting = false;
                    Show(d);
                });
            } catch { busy = false; }
        });
    }

    /// <summary>
    /// A missing key, a null value or a null dictionary all give an empty string, which lets Show
    /// read optional fields without checks.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) {
        object v;
        return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v) : "";
    }

    /// <summary>
    /// Only elements that deserialized as dictionaries are kept; strings are excluded because they
    /// are enumerable too.
    /// </summary>
    static List<Dictionary<string, object>> Arr(Dictionary<string, object> d, string k) {
        var r = new List<Dictionary<string, object>>();
        object v;
        if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string)) {
            foreach (object o in (System.Collections.IEnumerable)v) {
                var item = o as Dictionary<string, object>;
                if (item != null) r.Add(item);
            }
        }
        return r;
    }

    static List<string> StrArr(Dictionary<string, object> d, string k) {
        var r = new List<string>();
        object v;
        if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string)) {
            foreach (object o in (System.Collections.IEnumerable)v)
                if (o != null) r.Add(Convert.ToString(o));
        }
        return r;
    }

    /// <summary>
    /// The value is given in whole seconds: 45 shows "just now", 125 shows 2 minutes and 7300 shows
    /// 2 hours.
    /// </summary>
    static string Ago(int sec) {
        if (sec < 60) return "刚刚";
        if (sec < 3600) return (sec / 60) + " 分钟前";
        return (sec / 3600) + " 小时前";
    }

    void Show(Dictionary<string, object> d) {
        info = d;
        if (d == null) {
            // startError is read here before the fallback below sets it, so the first failed poll
            // after startup shows no reason and later ones show "not responding".
            lblStatus.Text = starting ? "正在启动服务…" : "● 服务没有运行" + (startError != "" ? "：" + startError : "");
            lblStatus.ForeColor = Color.FromArgb(255, 214, 214);
            lblIp.Text = "—"; lblIpMore.Text = ""; lblCode.Text = "— — — —";
            lblDevice.Text = ""; lblClients.Text = "";
            btnNewCode.Enabled = btnCopy.Enabled = false;
            if (!starting && startError == "") startError = "服务没有响应";
            return;
        }
        startError = "";
        lblStatus.Text = "● 服务正在运行 · 端口 " + Str(d, "port") + " · 电脑名 " + Str(d, "name");
        lblStatus.ForeColor = Color.FromArgb(220, 248, 230);

        var ips = StrArr(d, "ips");
        if (ips.Count == 0) {
            lblIp.Text = "没有连上局域网";
            lblIp.ForeColor = Bad;
            lblIpMore.Text = "这台电脑现在没有内网地址，请检查网线或 WiFi；连上后几秒内自动显示。";
        } else {
            lblIp.Text = ips[0];
            lblIp.ForeColor = Ink;
            lblIpMore.Text = ips.Count > 1 ? "本机其他地址：" + string.Join("、", ips.GetRange(1, ips.Count - 1).ToArray()) : "";
        }

        string code = Str(d, "code");
        // A four-character code such as "1234" is spaced as "1 2 3 4"; any other length shows
        // dashes.
        lblCode.Text = code.Length == 4 ? (code[0] + " " + code[1] + " " + code[2] + " " + code[3]) : "— — — —";
        btnNewCode.Enabled = true;
        // Copy is allowed only when there is both an address and a full code to copy.
        btnCopy.Enabled = ips.Count > 0 && code.Length == 4;

        var devs = Arr(d, "devices");
        var sb = new StringBuilder();
        bool allOk = true;
        foreach (var dev in devs) {
            // Convert.ToString on a boolean true gives "True", so this matches the deserialized
            // boolean.
            bool ready = Str(dev, "ready") == "True";
            allOk = allOk && ready;
            sb.Append(Str(dev, "brand") + Str(dev, "type") + "：");
            if (ready) {
                // The stats and statsError values are top-level, so every ready device shows the
                // same record count and error.
                var st = d.TryGetValue("stats", out var o) ? o as Dictionary<string, object> : null;
                if (st != null) sb.Append("已读到 " + Str(st, "records") + " 条检查记录，最后更新 " + Str(st, "lastUpdated").Replace("T", " "));
                else sb.Append("数据读取出错：" + Str(d, "statsError"));
            } else {
                sb.Append(Str(dev, "reason") + "（" + Str(d, "db") + "）");
            }
            sb.Append("\r\n");
        }
        lblDevice.Text = sb.ToString().TrimEnd();
        // One device that is not ready turns the whole block red; with no devices it stays green
        // and empty.
        lblDevice.ForeColor = allOk ? Good : Bad;

        var clients = new List<string>();
        foreach (var c in Arr(d, "clients")) clients.Add(Str(c, "ip") + "（" + Ago(Convert.ToInt32(c["ago"])) + "）");
        var locked = new List<string>();
        foreach (var l in Arr(d, "locked")) locked.Add(Str(l, "ip"));
        string t = clients.Count > 0 ? "最近连接：" + string.Join("、", clients.ToArray()) : "还没有平板连接过";
        // These are the client IPs the service reports as locked out for too many wrong codes.
        if (locked.Count > 0) t += "\r\n连接码输错太多被暂停 10 分钟：" + string.Join("、", locked.ToArray());
        lblClients.Text = t;

        lblVer.Text = "版本 " + Str(d, "version") + "  ·  配置 " + Path.Combine(dataDir, "api_config.json");
    }

    void NewCode() {
        // Changing the code invalidates tablets that are already paired, so the user confirms
        // first.
        if (MessageBox.Show(this, "换了以后，已经连过这台电脑的平板要重新输入新的连接码。\r\n\r\n确定换一个吗？", TITLE, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // The POST runs on the UI thread with a 4 s timeout, and then a plain refresh shows the
        // new code.
        try { Http("POST", "/api/v1/local/new-code", 4000); Refresh(false); }
        catch (Exception ex) { MessageBox.Show(this, "没换成功：" + ex.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    void Copy() {
        // Copy uses the last info shown, not a fresh request, so it matches what is on screen.
        var ips = StrArr(info, "ips");
        string code = Str(info, "code");
        if (ips.Count == 0 || code == "") return;
        try {
            Clipboard.SetText("电脑地址 " + ips[0] + "    连接码 " + code);
            btnCopy.Text = "已复制";
            // A one-shot timer puts the button text back after 1.5 s and then disposes of itself.
            var t = new System.Windows.Forms.Timer();
            t.Interval = 1500;
            t.Tick += (s, e) => { btnCopy.Text = "复制地址和连接码"; t.Stop(); t.Dispose(); };
            t.Start();
        } catch { }
    }

    void OpenLogs() {
        string dir = Path.Combine(dataDir, "logs");
        try {
            // The data directory is opened instead when the service has not yet created its logs
            // folder.
            if (!Directory.Exists(dir)) dir = dataDir;
            System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
        } catch (Exception ex) {
            MessageBox.Show(this, "打不开 " + dir + "：" + ex.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
