using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")] private static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

    [STAThread]
    static void Main()
    {
        bool created;
        // The mutex is created already owned; created is false when another process in the same
        // session holds this name, so this instance hands focus to that window and exits.
        Mutex m = new Mutex(true, @"Local\TalmetorInstrSvcWindow", out created);
        if (!created)
        {
            // 已经在运行：把那个窗口拽到前台
            IntPtr h = FindWindow(null, MainForm.TITLE);
            // The lookup matches the exact window title, so it relies on MainForm.TITLE being the
            // form's Text; if no window is found the process simply exits.
            if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
            return;
        }

        // The empty catch lets startup continue when the call fails or throws on the running
        // system.
        try { SetProcessDPIAware(); } catch { }   // 150% 缩放下别被系统拉伸发糊
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        // Keeps the mutex reachable until Run returns, so the garbage collector cannot release it
        // while the window is open and let a second instance start.
        GC.KeepAlive(m);
    }
}

internal class MainForm : Form
{
    public const string TITLE = "瞳视配仪器数据服务";
    private const string TASK = "TalmetorInstrSvc";
    private static readonly Color Brand = Color.FromArgb(14, 116, 128);
    private static readonly Color Ink = Color.FromArgb(30, 41, 59);
    private static readonly Color Muted = Color.FromArgb(100, 116, 139);
    private static readonly Color Bad = Color.FromArgb(200, 40, 40);
    private static readonly Color Good = Color.FromArgb(22, 140, 80);

    private readonly string appDir;
    private readonly string dataDir;
    /// <summary>
    /// Starts at the default and is replaced by ReadPort in the constructor; Http builds every URL
    /// from this value.
    /// </summary>
    private int port;

    private Label lblStatus, lblIp, lblIpMore, lblCode, lblDevice, lblClients, lblHint, lblVer, lblUpd;
    private Button btnNewCode, btnCopy, btnLogs, btnUpd;
    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// Last dictionary passed to Show, or null when the service gave no answer; Copy reads from it
    /// instead of asking the service again.
    /// </summary>
    private Dictionary<string, object> info;
    /// <summary>
    /// Set on the UI thread before work is queued and cleared inside the BeginInvoke callback, so
    /// at most one refresh is in flight and timer ticks that arrive meanwhile are dropped.
    /// </summary>
    private volatile bool busy;
    /// <summary>
    /// Stays true until the first refresh result is shown, so the first null result reads as
    /// "starting" rather than "not running".
    /// </summary>
    private bool starting = true;
    /// <summary>
    /// Written by EnsureRunning on the worker thread and by Show; cleared whenever a valid info
    /// dictionary arrives.
    /// </summary>
    private string startError = "";

    public MainForm()
    {
        appDir = AppDomain.CurrentDomain.BaseDirectory;
        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talmetor\InstrSvc");
        port = 8809;

        Text = TITLE;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // ReadPort needs dataDir, which is set above; BuildUi must run before the timer or Shown
        // handler can call Show on its labels.
        port = ReadPort();
        BuildUi();

        timer = new System.Windows.Forms.Timer();
        timer.Interval = 5000;
        timer.Tick += delegate { Refresh(false); };
        // Only this first refresh passes ensure=true, so the start attempt happens once per
        // window; the timer starts right after queuing, and ticks during that long first attempt
        // are skipped by busy.
        Shown += delegate { Refresh(true); timer.Start(); };
    }

    // ---------- 界面 ----------

    private float S(float v)
    {
        // Scales a 96-DPI size to the screen: at 144 DPI (150%), S(24) = 24 * 144 / 96 = 36
        // pixels. A Graphics object is created and disposed on every call.
        using (Graphics g = CreateGraphics()) { return v * g.DpiX / 96f; }
    }

    /// <summary>
    /// MaximumSize with width S(520) and height 0 makes long text wrap at that width while the
    /// height grows freely.
    /// </summary>
    private Label L(Control parent, string text, float pt, FontStyle st, Color c)
    {
        Label l = new Label();
        l.AutoSize = true;
        l.Text = text;
        l.Font = new Font("Microsoft YaHei UI", pt, st);
        l.ForeColor = c;
        l.Margin = new Padding(0, (int)S(2), 0, (int)S(2));
        l.MaximumSize = new Size((int)S(520), 0);
        parent.Controls.Add(l);
        return l;
    }

    private Button B(Control parent, string text, EventHandler onClick)
    {
        Button b = new Button();
        b.Text = text;
        b.AutoSize = true;
        b.Padding = new Padding((int)S(8), (int)S(3), (int)S(8), (int)S(3));
        b.Margin = new Padding(0, 0, (int)S(10), 0);
        b.Click += onClick;
        parent.Controls.Add(b);
        return b;
    }

    private void BuildUi()
    {
        // 顶部色条：标题 + 状态
        FlowLayoutPanel head = new FlowLayoutPanel();
        head.FlowDirection = FlowDirection.TopDown;
        head.WrapContents = false;
        head.AutoSize = true;
        head.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        head.BackColor = Brand;
        head.Dock = DockStyle.Top;
        head.Padding = new Padding((int)S(24), (int)S(16), (int)S(24), (int)S(14));

        L(head, TITLE, 15F, FontStyle.Bold, Color.White);
        lblStatus = L(head, "正在检查服务…", 10F, FontStyle.Regular, Color.FromArgb(220, 240, 242));

        FlowLayoutPanel body = new FlowLayoutPanel();
        body.FlowDirection = FlowDirection.TopDown;
        body.WrapContents = false;
        body.AutoSize = true;
        body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        body.Dock = DockStyle.Top;
        body.Padding = new Padding((int)S(24), (int)S(16), (int)S(24), (int)S(18));

        L(body, "在平板上连接这台电脑时填写：", 10F, FontStyle.Regular, Muted);

        // The two-column table fills in add order, so the two captions form the first row and the
        // address and code labels the second, each value under its caption.
        TableLayoutPanel gridAddr = new TableLayoutPanel();
        gridAddr.ColumnCount = 2;
        gridAddr.AutoSize = true;
        gridAddr.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        gridAddr.Margin = new Padding(0, (int)S(8), 0, 0);

        L(gridAddr, "电脑地址", 10F, FontStyle.Regular, Muted);
        L(gridAddr, "连接码", 10F, FontStyle.Regular, Muted);
        lblIp = L(gridAddr, "—", 24F, FontStyle.Bold, Ink);
        lblIp.Margin = new Padding(0, 0, (int)S(36), 0);
        lblCode = L(gridAddr, "— — — —", 30F, FontStyle.Bold, Brand);
        // The negative top margin moves the 30pt code label up by about 4 scaled pixels relative
        // to the address.
        lblCode.Margin = new Padding(0, (int)S(-4), 0, 0);
        body.Controls.Add(gridAddr);
        lblIpMore = L(body, "", 9F, FontStyle.Regular, Muted);

        FlowLayoutPanel acts = new FlowLayoutPanel();
        acts.AutoSize = true;
        acts.WrapContents = false;
        acts.Margin = new Padding(0, (int)S(6), 0, (int)S(10));
        btnNewCode = B(acts, "换一个连接码", delegate { NewCode(); });
        btnCopy = B(acts, "复制地址和连接码", delegate { Copy(); });
        body.Controls.Add(acts);

        lblDevice = L(body, "", 10F, FontStyle.Regular, Ink);
        lblClients = L(body, "", 9.5F, FontStyle.Regular, Muted);
        lblHint = L(body, "平板 App：物联网 → 添加设备 → 选莫廷生物测量仪 → 连接设置里点「查找电脑」→ 选这台电脑 → 输入上面的连接码。\r\n只允许同一局域网内的平板访问，不对外网开放。关掉这个窗口不影响服务，电脑开机后会自动运行。", 9.5F, FontStyle.Regular, Muted);
        lblHint.Margin = new Padding(0, (int)S(10), 0, (int)S(2));

        lblUpd = L(body, "", 9.5F, FontStyle.Regular, Muted);
        lblUpd.Margin = new Padding(0, (int)S(8), 0, 0);

        FlowLayoutPanel bottom = new FlowLayoutPanel();
        bottom.AutoSize = true;
        bottom.WrapContents = false;
        bottom.Margin = new Padding(0, (int)S(12), 0, 0);
        btnLogs = B(bottom, "打开日志目录", delegate { OpenLogs(); });
        btnUpd = B(bottom, "检查更新", delegate { CheckUpdate(); });
        // Stays disabled until Show finds an "update" object in the service info.
        btnUpd.Enabled = false;
        lblVer = L(bottom, "", 9F, FontStyle.Regular, Muted);
        lblVer.Margin = new Padding(0, (int)S(6), 0, 0);
        body.Controls.Add(bottom);

        Controls.Add(body);
        // Both panels dock to the top; the control added last is docked first, so head sits above
        // body.
        Controls.Add(head);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size((int)S(580), 0);

        // The two address buttons stay off until a successful info response enables them.
        btnNewCode.Enabled = btnCopy.Enabled = false;
    }

    // ---------- 与服务通信 ----------

    private int ReadPort()
    {
        try
        {
            string f = Path.Combine(dataDir, "api_config.json");
            if (File.Exists(f))
            {
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                // Only the "port" value of the JSON object is read; Convert.ToInt32 accepts a
                // number or a numeric string.
                if (d != null && d.ContainsKey("port")) return Convert.ToInt32(d["port"]);
            }
        }
        catch { }
        // A missing file, a parse failure or a bad port value all fall back to 8809.
        return 8809;
    }

    private string Http(string method, string path, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        req.Method = method;
        req.Proxy = null;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.Headers["X-Instr-Local"] = "1";
        // POST requests carry no body, so an explicit zero length is sent.
        if (method == "POST") req.ContentLength = 0;
        // GetResponse throws WebException on a connection failure, a timeout or a non-success
        // status; every caller catches it. The body is read as UTF-8 text.
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    private Dictionary<string, object> GetInfo()
    {
        try
        {
            // Any failure, including a timeout after 2.5 s or unparsable JSON, makes GetInfo
            // return null, which the rest of the window treats as "service not running".
            string s = Http("GET", "/api/v1/local/info", 2500);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
        }
        catch { return null; }
    }

    /// <summary>
    /// Starts a hidden process without the shell; only schtasks is waited for, up to 8 s, while the
    /// Python process is left running.
    /// </summary>
    private static void Run(string exe, string args, string wd)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        if (wd != null) psi.WorkingDirectory = wd;
        Process p = Process.Start(psi);
        if (exe.EndsWith("schtasks.exe", StringComparison.OrdinalIgnoreCase)) p.WaitForExit(8000);
    }

    private Dictionary<string, object> WaitInfo(int seconds)
    {
        // Polls twice a second, so seconds=8 gives up to 16 attempts; since each GetInfo can
        // itself take up to 2.5 s, the real wait can be far longer than seconds.
        for (int i = 0; i < seconds * 2; i++)
        {
            Dictionary<string, object> r = GetInfo();
            if (r != null) return r;
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>
    /// Runs on the worker thread and escalates: ask the service, then run the scheduled task, then
    /// launch the script directly. It returns info, or null with startError set when the direct
    /// start cannot be made or gets no answer.
    /// </summary>
    private Dictionary<string, object> EnsureRunning()
    {
        Dictionary<string, object> r = GetInfo();
        if (r != null) return r;

        // A failure to launch schtasks is ignored and the polling below still runs.
        try { Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Run /TN " + TASK, null); } catch { }
        r = WaitInfo(8);
        if (r != null) return r;

        // 计划任务用不了（被禁了管理员等）就直接起一份
        string py = Path.Combine(appDir, @"python\pythonw.exe");
        string api = Path.Combine(appDir, "biodetector_api.py");
        // Without both the bundled interpreter and the script there is nothing to start.
        if (!File.Exists(py) || !File.Exists(api)) { startError = "程序文件不完整，请重新安装"; return null; }
        try
        {
            // Paths are quoted; the data directory's trailing backslash is trimmed because a
            // backslash directly before a closing quote would escape it under Windows command-line
            // parsing.
            Run(py, "\"" + api + "\" --data \"" + dataDir.TrimEnd('\\') + "\" --log \"" + Path.Combine(dataDir, @"logs\instr-svc.log") + "\"", appDir);
        }
        catch (Exception e) { startError = "启动失败：" + e.Message; return null; }

        r = WaitInfo(10);
        if (r == null) startError = "服务没能启动，请点「打开日志目录」查看原因，或重新安装";
        return r;
    }

    private void Refresh(bool ensure)
    {
        if (busy) return;
        busy = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            // All network and process waits happen off the UI thread, so the window stays
            // responsive.
            Dictionary<string, object> r = ensure ? EnsureRunning() : GetInfo();
            try
            {
                // BeginInvoke throws if the form's handle is gone, for example after the window
                // closes mid-wait; the catch still clears busy.
                BeginInvoke(new MethodInvoker(delegate
                {
                    busy = false;
                    starting = false;
                    // This calls the Show(Dictionary) overload below, not Form.Show().
                    Show(r);
                }));
            }
            catch { busy = false; }
        });
    }

    // ---------- 刷新显示 ----------

    private static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        // Returns "" for a null dictionary, a missing key or a null value; JSON booleans become
        // "True" or "False", which is why callers compare with "True".
        return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v) : "";
    }

    private static List<Dictionary<string, object>> Arr(Dictionary<string, object> d, string k)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        object v;
        // JavaScriptSerializer yields JSON arrays as enumerables and objects as Dictionary<string,
        // object>; strings are excluded because a string is itself enumerable, and non-object
        // elements are skipped.
        if (d == null || !d.TryGetValue(k, out v) || !(v is IEnumerable) || v is string) return list;
        foreach (object o in (IEnumerable)v)
        {
            Dictionary<string, object> x = o as Dictionary<string, object>;
            if (x != null) list.Add(x);
        }
        return list;
    }

    private static List<string> StrArr(Dictionary<string, object> d, string k)
    {
        List<string> list = new List<string>();
        object v;
        if (d == null || !d.TryGetValue(k, out v) || !(v is IEnumerable) || v is string) return list;
        foreach (object o in (IEnumerable)v)
            if (o != null) list.Add(Convert.ToString(o));
        return list;
    }

    /// <summary>
    /// Integer division truncates: 59 gives "just now", 125 gives 2 minutes, 7300 gives 2 hours.
    /// </summary>
    private static string Ago(int sec)
    {
        if (sec < 60) return "刚刚";
        if (sec < 3600) return (sec / 60) + " 分钟前";
        return (sec / 3600) + " 小时前";
    }

    private void Show(Dictionary<string, object> d)
    {
        // Stored even when null, so Copy has no data while the service is down.
        info = d;

        if (d == null)
        {
            // startError is shown only after the first result has been displayed.
            lblStatus.Text = starting ? "正在启动服务…" : ("● 服务没有运行" + (startError != "" ? "：" + startError : ""));
            lblStatus.ForeColor = Color.FromArgb(255, 214, 214);
            lblIp.Text = "—"; lblIpMore.Text = "";
            lblCode.Text = "— — — —";
            lblDevice.Text = ""; lblClients.Text = ""; lblUpd.Text = "";
            btnNewCode.Enabled = btnCopy.Enabled = btnUpd.Enabled = false;
            // This fallback text is set after the label is written, so it appears on the next null
            // refresh.
            if (!starting && startError == "") startError = "服务没有响应";
            return;
        }

        startError = "";
        lblStatus.Text = "● 服务正在运行 · 端口 " + Str(d, "port") + " · 电脑名 " + Str(d, "name");
        lblStatus.ForeColor = Color.FromArgb(220, 248, 230);

        List<string> ips = StrArr(d, "ips");
        if (ips.Count == 0)
        {
            lblIp.Text = "没有连上局域网";
            lblIp.ForeColor = Bad;
            lblIpMore.Text = "这台电脑现在没有内网地址，请检查网线或 WiFi；连上后几秒内自动显示。";
        }
        else
        {
            lblIp.Text = ips[0];
            lblIp.ForeColor = Ink;
            // The first address is the main one shown; any others are listed in one line below it.
            lblIpMore.Text = ips.Count > 1 ? "本机其他地址：" + string.Join("、", ips.GetRange(1, ips.Count - 1).ToArray()) : "";
        }

        string code = Str(d, "code");
        // A four-character code such as "1234" shows as "1 2 3 4"; any other length, including "",
        // shows dashes.
        lblCode.Text = code.Length == 4 ? (code[0] + " " + code[1] + " " + code[2] + " " + code[3]) : "— — — —";
        btnNewCode.Enabled = true;
        btnCopy.Enabled = ips.Count > 0 && code.Length == 4;

        StringBuilder sb = new StringBuilder();
        // Starts true, so with no devices the empty device text takes the Good color.
        bool ok = true;
        foreach (Dictionary<string, object> dev in Arr(d, "devices"))
        {
            bool ready = Str(dev, "ready") == "True";
            ok &= ready;
            sb.Append(Str(dev, "brand") + Str(dev, "type") + "：");
            if (ready)
            {
                // Stats, statsError and db come from the top-level info, not from each device, so
                // every ready device shows the same record count.
                object stO; Dictionary<string, object> st = d.TryGetValue("stats", out stO) ? stO as Dictionary<string, object> : null;
                if (st != null) sb.Append("已读到 " + Str(st, "records") + " 条检查记录，最后更新 " + Str(st, "lastUpdated").Replace("T", " "));
                else sb.Append("数据读取出错：" + Str(d, "statsError"));
            }
            else { sb.Append(Str(dev, "reason") + "（" + Str(d, "db") + "）"); }
            sb.Append("\r\n");
        }
        // TrimEnd drops the line break after the last device.
        lblDevice.Text = sb.ToString().TrimEnd();
        lblDevice.ForeColor = ok ? Good : Bad;

        List<string> cli = new List<string>();
        foreach (Dictionary<string, object> c in Arr(d, "clients"))
            cli.Add(Str(c, "ip") + "（" + Ago(Convert.ToInt32(c["ago"])) + "）");
        List<string> locked = new List<string>();
        foreach (Dictionary<string, object> c in Arr(d, "locked"))
            locked.Add(Str(c, "ip"));
        string t = cli.Count > 0 ? "最近连接：" + string.Join("、", cli.ToArray()) : "还没有平板连接过";
        if (locked.Count > 0) t += "\r\n连接码输错太多被暂停 10 分钟：" + string.Join("、", locked.ToArray());
        lblClients.Text = t;

        lblVer.Text = "版本 " + Str(d, "version") + "  ·  配置 " + Path.Combine(dataDir, "api_config.json");

        object upO; Dictionary<string, object> up = d.TryGetValue("update", out upO) ? upO as Dictionary<string, object> : null;
        bool bad;
        lblUpd.Text = UpdText(up, out bad);
        lblUpd.ForeColor = bad ? Bad : Muted;
        string us = Str(up, "state");
        btnUpd.Visible = up != null;
        // The button is hidden when the service sends no update object, and disabled while a
        // check, download or install is in progress.
        btnUpd.Enabled = (up != null) && us != "checking" && us != "downloading" && us != "installing";
    }

    private static string Short(string iso)
    {
        if (iso.Length < 16) return iso;
        // From "yyyy-MM-ddTHH:mm…" this keeps characters 5 to 15, month-day and hour:minute with
        // the T turned into a space; strings shorter than 16, including "", are returned
        // unchanged.
        return iso.Substring(5, 11).Replace("T", " ");
    }

    private static string UpdText(Dictionary<string, object> up, out bool bad)
    {
        bad = false;
        if (up == null) return "";
        string latest = Str(up, "latest");
        string done = Str(up, "doneAt");
        string checkedAt = Str(up, "checkedAt");
        // The suffix is added only when the service reports a doneAt time.
        string extra = done != "" ? "（" + Short(done) + " 已自动更新）" : "";
        // Only "failed" sets bad; states not listed are shown as their raw text.
        switch (Str(up, "state"))
        {
            case "off": return "自动更新：已关闭（配置里 auto_update=false），可点「检查更新」手动更新";
            case "idle": return "自动更新：开着，开机几分钟后检查一次，之后每 6 小时检查一次" + extra;
            case "checking": return "自动更新：正在检查…";
            case "latest": return "自动更新：已是最新版本（" + Short(checkedAt) + " 检查）" + extra;
            case "done": return "自动更新：已更新到当前版本（" + Short(done) + "）";
            case "downloading": return "自动更新：正在下载新版本 " + latest + "…";
            case "waiting": return "自动更新：新版本 " + latest + " 已下载，等平板几分钟没取数时安装（服务会停十几秒）";
            case "installing": return "自动更新：正在安装 " + latest + "，服务会停十几秒，这个窗口会被关掉，装完再打开即可";
            case "failed": bad = true; return "自动更新没成功：" + Str(up, "error");
            default: return "自动更新：" + Str(up, "state");
        }
    }

    private void NewCode()
    {
        if (MessageBox.Show(this, "换了以后，已经连过这台电脑的平板要重新输入新的连接码。\r\n\r\n确定换一个吗？", TITLE,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // Http runs on the UI thread here, so the window can block for up to 4 s; if a refresh is
        // already in flight this one is skipped and the new code appears on a later tick.
        try { Http("POST", "/api/v1/local/new-code", 4000); Refresh(false); }
        catch (Exception e) { MessageBox.Show(this, "没换成功：" + e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void CheckUpdate()
    {
        try
        {
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Http("POST", "/api/v1/local/check-update", 4000));
            // The reply must be a JSON object whose boolean "ok" is true; anything else shows its
            // "error" text.
            if (Str(d, "ok") != "True") { MessageBox.Show(this, "没能检查更新：" + Str(d, "error"), TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            lblUpd.Text = "自动更新：正在检查…";
            lblUpd.ForeColor = Muted;
            // Shows "checking" at once; the next refresh replaces it with the state the service
            // reports.
            btnUpd.Enabled = false;
        }
        catch (Exception e) { MessageBox.Show(this, "没能检查更新：" + e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Copy()
    {
        // Uses the cached info, so it copies exactly what is on screen.
        List<string> ips = StrArr(info, "ips");
        string code = Str(info, "code");
        if (ips.Count == 0 || code == "") return;
        try
        {
            Clipboard.SetText("电脑地址 " + ips[0] + "    连接码 " + code);
            btnCopy.Text = "已复制";
            // A one-shot timer restores the caption after 1.5 s and then stops and disposes
            // itself.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 1500;
            t.Tick += delegate { btnCopy.Text = "复制地址和连接码"; t.Stop(); t.Dispose(); };
            t.Start();
        }
        catch { }
    }

    private void OpenLogs()
    {
        string d = Path.Combine(dataDir, "logs");
        try
        {
            // Falls back to the data folder when the logs folder is missing; an error message
            // names whichever path was tried.
            if (!Directory.Exists(d)) d = dataDir;
            Process.Start("explorer.exe", "\"" + d + "\"");
        }
        catch (Exception e) { MessageBox.Show(this, "打不开 " + d + "：" + e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
