/*
 * Drives MainForm through reflection against a locally running service on Port, and checks the
 * text its labels show and what its buttons do. One-time setup puts the stubs folder at the front
 * of PATH, seeds the data folder with three record files and one update archive, writes a config
 * naming Port, and kills any running service. Teardown kills it again and restores PATH and the
 * earlier config. Get, Set and Call reach MainForm's non-public members by name. Pump runs the
 * message loop until a condition holds or the timeout fails the test. The rules tests call static
 * formatters directly, passing null as the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NUnit.Framework;

// Runs MainForm as Program creates it against the service stand-in in stubs/, with the window's own
// data folder (its api_config.json is put back afterwards).
[TestFixture, Apartment(ApartmentState.STA), NonParallelizable]
public class MainFormTests
{
    /// <summary>
    /// WriteConfig puts this port in api_config.json, and every direct HTTP call uses it. It
    /// differs from 8809, the fallback PortComesFromConfigWithDefaultOnBadFile expects, so a port
    /// read from the config can be told apart from the default.
    /// </summary>
    const int Port = 18809;
    /// <summary>
    /// Without Public and with DeclaredOnly, lookups see only MainForm's own non-public members. So
    /// Call reaches the form's private Show and Refresh overloads, not the public Control methods
    /// of the same names.
    /// </summary>
    const BindingFlags Own = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// The form uses this same folder for its config and logs, as the tests compare against it.
    /// Setup writes into it directly.
    /// </summary>
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talmetor", "InstrSvc");
    static readonly string Config = Path.Combine(DataDir, "api_config.json");
    static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// savedConfig stays null when no config existed, which tells RestoreConfig to delete rather
    /// than rewrite. emptyDir is a fresh temp folder used as appDir, so the form finds no program
    /// files there.
    /// </summary>
    string savedConfig, savedPath, emptyDir;
    /// <summary>
    /// CloseForms disposes every form NewForm creates after each test, even when an assertion fails
    /// partway through.
    /// </summary>
    readonly List<Form> forms = new List<Form>();

    [OneTimeSetUp]
    public void SetUpService()
    {
        // Saved before SetUpPath changes PATH, because StoppedWithoutTaskScheduler and teardown
        // put back exactly this value.
        savedPath = Environment.GetEnvironmentVariable("PATH");
        SetUpPath();
        Directory.CreateDirectory(Path.Combine(DataDir, "records"));
        Directory.CreateDirectory(Path.Combine(DataDir, "updates"));
        // RefreshShowsServiceStatus expects these three files to be counted as 3 records.
        foreach (string n in new[] { "a.xml", "b.xml", "c.xml" }) File.WriteAllText(Path.Combine(DataDir, "records", n), n);
        // An empty archive named for version 1.2.0, which CheckUpdateShowsCheckingThenState
        // expects to be reported as downloaded.
        File.WriteAllText(Path.Combine(DataDir, "updates", "1.2.0.zip"), "");
        savedConfig = File.Exists(Config) ? File.ReadAllText(Config) : null;
        WriteConfig();
        emptyDir = Path.Combine(Path.GetTempPath(), "instr-empty-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(emptyDir);
        // With no service running, the first test that calls Running makes the form start it.
        StopService();
    }

    [OneTimeTearDown]
    public void RestoreConfig()
    {
        StopService();
        Environment.SetEnvironmentVariable("PATH", savedPath);
        // When no config existed before setup, the test config is removed instead of being
        // rewritten.
        if (savedConfig != null) File.WriteAllText(Config, savedConfig); else File.Delete(Config);
    }

    [TearDown]
    public void CloseForms()
    {
        foreach (Form f in forms) f.Dispose();
        forms.Clear();
    }

    static void WriteConfig()
    {
        // The relative folder names match the records and updates folders created under DataDir in
        // setup.
        File.WriteAllText(Config, "{\"port\": " + Port + ", \"auto_update\": true, \"instrument_dir\": \"records\", \"update_dir\": \"updates\"}");
    }

    static void StopService()
    {
        // pkill -f matches against the full command line. The wait and the pause give the process
        // time to exit and free Port before the next start.
        Process.Start("pkill", "-f \"biodetector_api.py --data\"").WaitForExit();
        Thread.Sleep(300);
    }

    static object Get(object o, string name) { return typeof(MainForm).GetField(name, Own).GetValue(o); }
    static void Set(object o, string name, object v) { typeof(MainForm).GetField(name, Own).SetValue(o, v); }
    static string Text(object o, string label) { return ((Control)Get(o, label)).Text; }
    /// <summary>
    /// Takes the first method with a matching name and parameter count; parameter types are not
    /// compared. Static methods take null as o. Out parameters are written back into args, which
    /// UpdText relies on.
    /// </summary>
    static object Call(object o, string name, params object[] args)
    {
        foreach (MethodInfo m in typeof(MainForm).GetMethods(Own))
            if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
        throw new MissingMethodException(name);
    }

    MainForm NewForm(string appDir = null)
    {
        MainForm f = new MainForm();
        forms.Add(f);
        // Reading Handle creates the native window without showing the form, so forms that are
        // never shown still have one.
        IntPtr h = f.Handle;
        if (appDir != null) Set(f, "appDir", appDir);
        return f;
    }

    /// <summary>A shown form whose first refresh found the service up, started through the scheduled task when needed.</summary>
    MainForm Running()
    {
        // With emptyDir as appDir, a stopped service can only come up through the scheduled task
        // stub found on PATH.
        MainForm f = NewForm(emptyDir);
        f.Show();
        // The 20 seconds leave room for the service to start.
        Pump(() => Text(f, "lblStatus").StartsWith("● 服务正在运行"), 20);
        return f;
    }

    static void Refresh(MainForm f)
    {
        Call(f, "Refresh", false);
        // busy going false marks the end of the refresh work.
        Pump(() => !(bool)Get(f, "busy"), 10);
    }

    static void Pump(Func<bool> done, int seconds)
    {
        Stopwatch w = Stopwatch.StartNew();
        // DoEvents handles queued UI messages on this STA thread, so work posted back to the form
        // completes while the test waits.
        while (!done() && w.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        // The condition is checked once more after the loop, so one met on the last pass still
        // succeeds.
        Assert.IsTrue(done(), "timed out");
    }

    static Dictionary<string, object> ServiceInfo()
    {
        WebClient c = new WebClient();
        c.Headers["X-Instr-Local"] = "1";
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(c.DownloadString("http://127.0.0.1:" + Port + "/api/v1/local/info"));
    }

    static HttpStatusCode TabletRequest(string code)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/api/v1/records");
        r.Headers["X-Instr-Code"] = code;
        // Error statuses arrive as a WebException, whose Response carries the status code.
        try { using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) return resp.StatusCode; }
        catch (WebException e) { return ((HttpWebResponse)e.Response).StatusCode; }
    }

    // ---------- jobs ----------

    [Test]
    public void RefreshShowsServiceStatus()
    {
        MainForm f = Running();
        Dictionary<string, object> d = ServiceInfo();
        string code = (string)d["code"];
        Assert.AreEqual(HttpStatusCode.OK, TabletRequest(code));
        for (int i = 0; i < 5; i++) TabletRequest("x");
        Refresh(f);

        StringAssert.StartsWith("● 服务正在运行 · 端口 " + Port + " · 电脑名 ", Text(f, "lblStatus"));
        System.Collections.IList ips = (System.Collections.IList)d["ips"];
        Assert.AreEqual(ips.Count > 0 ? ips[0] : "没有连上局域网", Text(f, "lblIp"));
        // The four-character code is shown with spaces between the characters, so "1234" becomes
        // "1 2 3 4".
        Assert.AreEqual(code[0] + " " + code[1] + " " + code[2] + " " + code[3], Text(f, "lblCode"));
        StringAssert.StartsWith("莫廷生物测量仪：已读到 3 条检查记录，最后更新 ", Text(f, "lblDevice"));
        Assert.AreEqual("最近连接：127.0.0.1（刚刚）\r\n连接码输错太多被暂停 10 分钟：127.0.0.1", Text(f, "lblClients"));
        Assert.AreEqual("版本 1.0.0  ·  配置 " + Path.Combine((string)Get(f, "dataDir"), "api_config.json"), Text(f, "lblVer"));
    }

    [Test]
    public void StoppedServiceStartsThroughScheduledTask()
    {
        // The service is killed first, so Running passes only if the form brings it back.
        StopService();
        Running();
    }

    /// <summary>Stops the service and runs the check with no schtasks.exe on PATH, so the task can't start it.</summary>
    void StoppedWithoutTaskScheduler(Action check)
    {
        StopService();
        // The saved PATH lacks the stubs folder, so no schtasks.exe is found. The finally block
        // adds the folder back for later tests.
        Environment.SetEnvironmentVariable("PATH", savedPath);
        try { check(); }
        finally { SetUpPath(); }
    }

    [Test]
    public void StoppedServiceStartsDirectlyWhenTaskFails()
    {
        // With BinDir as appDir, EnsureRunning must return a non-null result even though the task
        // cannot run.
        StoppedWithoutTaskScheduler(() => Assert.IsNotNull(Call(NewForm(BinDir), "EnsureRunning")));
    }

    [Test]
    public void StoppedServiceWithMissingFilesShowsError()
    {
        StoppedWithoutTaskScheduler(() =>
        {
            MainForm f = NewForm(emptyDir);
            // While starting is true, Show prints the starting message instead, as
            // ShowWithoutService shows.
            Set(f, "starting", false);
            Call(f, "Show", Call(f, "EnsureRunning"));
            Assert.AreEqual("● 服务没有运行：程序文件不完整，请重新安装", Text(f, "lblStatus"));
        });
    }

    void SetUpPath()
    {
        string stubs = BinDir;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
        // ':' is the Unix PATH separator. Putting the stubs folder first makes its programs win
        // over ones with the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + savedPath);
    }

    [Test]
    public void NewCodeChangesTheCode()
    {
        MainForm f = Running();
        string before = Text(f, "lblCode");
        // Answers the confirmation with OK.
        System.Windows.Forms.Timer ok = new System.Windows.Forms.Timer { Interval = 200 };
        ok.Tick += delegate
        {
            foreach (Form o in Application.OpenForms)
                if (o != f && o.Modal) { ok.Stop(); o.DialogResult = DialogResult.OK; return; }
        };
        ok.Start();
        ((Button)Get(f, "btnNewCode")).PerformClick();
        ok.Dispose();
        // The new code arrives through background work, so the test waits for busy to clear before
        // reading the label.
        Pump(() => !(bool)Get(f, "busy"), 10);
        Assert.AreNotEqual(before, Text(f, "lblCode"));
        Assert.AreEqual(((string)ServiceInfo()["code"]).Length, 4);
    }

    [Test]
    public void CopyPutsAddressAndCodeOnClipboard()
    {
        MainForm f = Running();
        Dictionary<string, object> d = ServiceInfo();
        System.Collections.IList ips = (System.Collections.IList)d["ips"];
        // With no LAN address, Copy is disabled, as ShowWithoutAddressOrDevice checks, so this
        // test cannot run.
        if (ips.Count == 0) Assert.Inconclusive("this machine has no LAN address");
        ((Button)Get(f, "btnCopy")).PerformClick();
        Assert.AreEqual("电脑地址 " + ips[0] + "    连接码 " + d["code"], Clipboard.GetText());
        Assert.AreEqual("已复制", ((Button)Get(f, "btnCopy")).Text);
    }

    [Test]
    public void OpenLogsCallsExplorerWithLogFolder()
    {
        string bin = Path.Combine(Path.GetTempPath(), "instr-explorer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bin);
        string seen = Path.Combine(bin, "seen");
        // A shell script named explorer.exe records its first argument in seen. Putting its folder
        // first on PATH makes the form run it.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + seen + "\n");
        Process.Start("chmod", "+x " + bin + "/explorer.exe").WaitForExit();
        Directory.CreateDirectory(Path.Combine(DataDir, "logs"));
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            MainForm f = NewForm();
            f.Show();
            ((Button)Get(f, "btnLogs")).PerformClick();
            // The script runs asynchronously, so the test waits until seen exists and has content.
            Pump(() => File.Exists(seen) && File.ReadAllText(seen) != "", 5);
            // Trim drops the newline echo adds, and the slashes are normalized before comparing.
            Assert.AreEqual(DataDir + "/logs", File.ReadAllText(seen).Trim().Replace('\\', '/'));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Test]
    public void CheckUpdateShowsCheckingThenState()
    {
        MainForm f = Running();
        ((Button)Get(f, "btnUpd")).PerformClick();
        // Checked right after the click, before the background check has reported anything.
        Assert.AreEqual("自动更新：正在检查…", Text(f, "lblUpd"));
        Assert.IsFalse(((Button)Get(f, "btnUpd")).Enabled);
        // Gives the service time to record the update state before the refresh reads it.
        Thread.Sleep(1500);
        Refresh(f);
        Assert.AreEqual("自动更新：新版本 1.2.0 已下载，等平板几分钟没取数时安装（服务会停十几秒）", Text(f, "lblUpd"));
    }

    [Test]
    public void PortComesFromConfigWithDefaultOnBadFile()
    {
        Assert.AreEqual(Port, Get(NewForm(), "port"));
        // A config that is not valid JSON makes the port fall back to 8809. The finally block
        // rewrites the good config for later tests.
        File.WriteAllText(Config, "{ not json");
        try { Assert.AreEqual(8809, Get(NewForm(), "port")); }
        finally { WriteConfig(); }
    }

    // ---------- rules ----------

    static string UpdText(string json, out bool bad)
    {
        // args holds the parsed dictionary and an empty slot for the out bool, which Invoke fills
        // in as args[1].
        object[] args = { json == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json), null };
        string s = (string)Call(null, "UpdText", args);
        bad = (bool)args[1];
        return s;
    }

    [Test]
    public void UpdTextPerState()
    {
        bool bad;
        Assert.AreEqual("", UpdText(null, out bad));
        StringAssert.StartsWith("自动更新：已关闭", UpdText("{\"state\":\"off\"}", out bad));
        Assert.AreEqual("自动更新：开着，开机几分钟后检查一次，之后每 6 小时检查一次（12-20 03:04 已自动更新）",
            UpdText("{\"state\":\"idle\",\"doneAt\":\"2026-12-20T03:04:05\"}", out bad));
        Assert.AreEqual("自动更新：已是最新版本（12-21 08:30 检查）", UpdText("{\"state\":\"latest\",\"checkedAt\":\"2026-12-21T08:30:00\"}", out bad));
        Assert.IsFalse(bad);
        Assert.AreEqual("自动更新没成功：断网", UpdText("{\"state\":\"failed\",\"error\":\"断网\"}", out bad));
        Assert.IsTrue(bad);
        // A state with no case of its own shows the raw state name and is not flagged as bad.
        Assert.AreEqual("自动更新：paused", UpdText("{\"state\":\"paused\"}", out bad));
        Assert.IsFalse(bad);
    }

    [Test]
    public void AgeText()
    {
        // Ago takes seconds. Under 60 gives the just-now text. Whole minutes are shown below 3600,
        // so 125 gives 2. Hours come after that, so 7300 gives 2.
        Assert.AreEqual("刚刚", Call(null, "Ago", 59));
        Assert.AreEqual("1 分钟前", Call(null, "Ago", 60));
        Assert.AreEqual("2 分钟前", Call(null, "Ago", 125));
        Assert.AreEqual("59 分钟前", Call(null, "Ago", 3599));
        Assert.AreEqual("2 小时前", Call(null, "Ago", 7300));
    }

    [Test]
    public void ShortTime()
    {
        // A timestamp shortens to MM-dd HH:mm and drops the seconds. A date without a time and an
        // empty string come back unchanged.
        Assert.AreEqual("12-24 10:05", Call(null, "Short", "2026-12-24T10:05:33"));
        Assert.AreEqual("2026-12-24", Call(null, "Short", "2026-12-24"));
        Assert.AreEqual("", Call(null, "Short", ""));
    }

    [Test]
    public void ShowWithoutAddressOrDevice()
    {
        MainForm f = NewForm();
        // Code "12" is shorter than four characters, so dashes are shown and Copy is disabled. The
        // unready device shows its reason with the db path. The ready device shows statsError
        // instead.
        Call(f, "Show", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            "{\"ips\":[],\"code\":\"12\",\"db\":\"D:\\\\data\",\"devices\":[{\"brand\":\"B\",\"type\":\"T\",\"ready\":false,\"reason\":\"没连上\"},{\"brand\":\"C\",\"type\":\"U\",\"ready\":true}],\"statsError\":\"坏了\"}"));
        Assert.AreEqual("没有连上局域网", Text(f, "lblIp"));
        Assert.AreEqual("— — — —", Text(f, "lblCode"));
        Assert.IsFalse(((Button)Get(f, "btnCopy")).Enabled);
        Assert.AreEqual("BT：没连上（D:\\data）\r\nCU：数据读取出错：坏了", Text(f, "lblDevice"));
        Assert.AreEqual("还没有平板连接过", Text(f, "lblClients"));
        // The update button is hidden when the info carries no update state.
        Assert.IsFalse(((Button)Get(f, "btnUpd")).Visible);
    }

    [Test]
    public void ShowWithoutService()
    {
        MainForm f = NewForm();
        // The cast makes the argument one null element rather than a null params array.
        Call(f, "Show", (object)null);
        Assert.AreEqual("正在启动服务…", Text(f, "lblStatus"));
        Set(f, "starting", false);
        Call(f, "Show", (object)null);
        Assert.AreEqual("● 服务没有运行", Text(f, "lblStatus"));
        // Calling Show with null again after the plain not-running text adds the no-response
        // reason, so Show keeps state between calls.
        Call(f, "Show", (object)null);
        Assert.AreEqual("● 服务没有运行：服务没有响应", Text(f, "lblStatus"));
        Assert.IsFalse(((Button)Get(f, "btnNewCode")).Enabled);
    }
}
