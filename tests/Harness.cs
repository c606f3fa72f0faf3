using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using StubServer;

namespace AccountLogin.Tests
{
    /// <summary>One UI thread for all the tests' windows, as Main's thread is for the program.</summary>
    static class Ui
    {
        static readonly Control marshal;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control c = null;
            var t = new Thread(() =>
            {
                c = new Control();
                c.CreateControl();
                IntPtr unused = c.Handle;
                ready.Set();
                Application.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.Wait();
            marshal = c;
        }

        public static T Run<T>(Func<T> f) { return (T)marshal.Invoke(f); }

        public static void Do(Action a) { marshal.Invoke(a); }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                if (DateTime.Now > until) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Answers the DarkPrompts that open next, one answer each: types it (null types nothing)
        /// and presses OK. Each entry of the result is what the box held before, and whether the
        /// prompt was still open after OK.
        /// </summary>
        public static List<string> AnswerPrompts(params string[] answers)
        {
            var seen = new List<string>();
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (string answer in answers)
                    for (int i = 0; i < 200; i++, Thread.Sleep(50))
                    {
                        bool done = Run(() =>
                        {
                            var d = Application.OpenForms.OfType<DarkPrompt>().FirstOrDefault(f => f.Visible);
                            if (d == null) return false;
                            var box = Priv.Get<InputBox>(d, "box");
                            string before = box != null ? box.Box.Text : "";
                            if (answer != null) box.Box.Text = answer;
                            Priv.Call(d, "Accept");
                            lock (seen) seen.Add(before + (d.Visible ? " (still open)" : ""));
                            return true;
                        });
                        if (done) break;
                    }
            });
            return seen;
        }

        /// <summary>The texts of the context menu on screen; Mono lists its tool strips here.</summary>
        public static List<ToolStripItem> MenuItems()
        {
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return Run(() => strips.Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible && !m.IsDisposed)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).ToList());
        }

        /// <summary>Clicks an item of the context menu on screen, waiting for any prompt it opens to close.</summary>
        public static void ClickMenu(string text)
        {
            ToolStripItem item = MenuItems().First(i => i.Text == text);
            var menu = (ToolStripDropDown)item.Owner;
            Do(() => { item.PerformClick(); if (!menu.IsDisposed && menu.Visible) menu.Close(); });
        }
    }

    static class Priv
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object o, string name)
        {
            FieldInfo f = o.GetType().GetField(name, All);
            return (T)(f != null ? f.GetValue(o) : o.GetType().GetProperty(name, All).GetValue(o));
        }

        public static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(o, args);
        }
    }

    /// <summary>A fresh server stand-in on a free port, with the client's setting pointed at it.</summary>
    sealed class TestServer : IDisposable
    {
        public readonly ChatServer Server;
        public readonly int Port;

        public TestServer(string publish = null, int port = 0)
        {
            Port = port != 0 ? port : FreePort();
            Server = new ChatServer(Port, publish);
            Server.Start();
            Setting("ServerUrl", "http://localhost:" + Port + "/");
        }

        public void Dispose() { Server.Stop(); }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes a setting into this run's config file and has it read again.</summary>
        public static void Setting(string key, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps its cached copy; dropping the copy makes it read the file.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            FieldInfo cached = system.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic);
            if (cached != null) cached.SetValue(system, null);
        }

        /// <summary>A call of the client's own ApiClient, for the other side of a test.</summary>
        public static ApiResult Call(string token, string path, Dictionary<string, object> body = null)
        {
            var api = new ApiClient { Token = token };
            return (body == null && !path.StartsWith("api/send") ? api.GetAsync(path, 10000) : api.PostAsync(path, body)).Result;
        }
    }

    /// <summary>The program as Main starts it: a LoginForm on the UI thread.</summary>
    static class App
    {
        public static LoginForm Open()
        {
            return Ui.Run(() => { var f = new LoginForm(); f.Show(); return f; });
        }

        public static string Mode(LoginForm f) { return Ui.Run(() => Priv.Get<object>(f, "mode").ToString()); }

        public static string Status(LoginForm f) { return Ui.Run(() => Priv.Get<string>(f, "status")); }

        public static InputBox Field(Form f, string name) { return Priv.Get<InputBox>(f, name); }

        /// <summary>Waits out the loading bar (at least ten seconds by design) for the login form.</summary>
        public static void WaitForLogin(LoginForm f)
        {
            Ui.WaitFor(() => Priv.Get<object>(f, "mode").ToString() == "Login" && !Priv.Get<bool>(f, "busy"), "the login form", 60);
        }

        public static void Submit(LoginForm f, string user, string password, string confirm = null)
        {
            Ui.Do(() =>
            {
                Field(f, "user").Box.Text = user;
                Field(f, "pass").Box.Text = password;
                if (confirm != null) Field(f, "confirm").Box.Text = confirm;
                Priv.Call(f, "Submit");
            });
        }

        public static void Register(string name, string password = "secret1")
        {
            ApiResult r = TestServer.Call(null, "api/register", new Dictionary<string, object> { { "username", name }, { "password", password } });
            if (!r.Ok) throw new InvalidOperationException(r.Error);
        }

        /// <summary>Registers name, logs in through the window and waits for the chat to load.</summary>
        public static ChatView LogIn(LoginForm f, string name)
        {
            Register(name);
            WaitForLogin(f);
            Submit(f, name, "secret1");
            Ui.WaitFor(() => Priv.Get<ChatView>(f, "chat") != null && Priv.Get<long>(Priv.Get<ChatView>(f, "chat"), "version") > 0, "the chat to load");
            return Ui.Run(() => Priv.Get<ChatView>(f, "chat"));
        }

        public static string Toast(ChatView c) { return Ui.Run(() => Priv.Get<string>(c, "toast")); }

        public static List<ListItem> Items(OwnerList list) { return Ui.Run(() => new List<ListItem>(Priv.Get<List<ListItem>>(list, "items"))); }

        public static void Close(params Form[] forms)
        {
            Ui.Do(() => { foreach (Form f in forms) if (!f.IsDisposed) f.Dispose(); });
        }
    }
}
