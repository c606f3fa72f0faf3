/*
 * Drives the login window end to end against a TestServer. It covers the update check at start,
 * download and swap of a newer build, registration and login checks, and closing the window. Each
 * test starts a server in a using block. Tests that open a form with App.Open close it in a
 * finally, so a failed assertion does not leave windows open. Mouse input is built as
 * MouseEventArgs at points taken from the form's own rectangles. The update test instead runs a
 * copied exe as a separate mono process and watches its files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AccountLogin.Tests
{
    public class LoginFormTests
    {
        /// <summary>
        /// Base64 of the SHA-256 of the whole file. It is used only to compare two files for equal
        /// contents, so the encoding just has to be stable.
        /// </summary>
        static string Sha(string file)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(file)));
        }

        /// <summary>
        /// Builds one left-button click at the given client point and passes it to Priv.Call under
        /// the handler's name, inside Ui.Do.
        /// </summary>
        static void Mouse(Form f, string method, Point at)
        {
            Ui.Do(() => Priv.Call(f, method, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0)));
        }

        /// <summary>
        /// Truncates the center to whole pixels: a rectangle at X 10 with width 5 gives 10 + 2.5 =
        /// 12.5, so 12.
        /// </summary>
        static Point Center(RectangleF r) { return new Point((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2)); }

        [Fact]
        public void Start_SameBuildOnServer_SaysLatestThenShowsLogin()
        {
            // In this process the running exe is the test runner's, so that is the build to offer.
            using (new TestServer(publish: Application.ExecutablePath))
            {
                LoginForm f = App.Open();
                try
                {
                    // Checked right after opening, before any wait, because the form is expected
                    // to be in Updating mode while it compares its build with the published one.
                    Assert.Equal("Updating", App.Mode(f));
                    App.WaitForLogin(f);
                    Assert.Equal("You're on the latest version.", App.Status(f));
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void Update_NewBuild_IsDownloadedSwappedAndRestarted()
        {
            // A fresh folder with a GUID name, so the .old and .new files checked below belong
            // only to this copy and parallel runs cannot collide.
            string dir = Path.Combine(Path.GetTempPath(), "AccountLogin-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string bin = Path.GetDirectoryName(typeof(LoginForm).Assembly.Location);
            // The three files are copied side by side because the launched copy reads the config
            // next to its exe, which is edited below.
            foreach (string name in new[] { "AccountLogin.exe", "AccountLogin.exe.config", "libuser32.so" })
                File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
            string exe = Path.Combine(dir, "AccountLogin.exe");
            // The new build is the same program with other bytes at its end: another hash, and it still runs.
            string published = Path.Combine(dir, "published.exe");
            // The appended GUID bytes make the published file's hash differ on every run.
            File.WriteAllBytes(published, File.ReadAllBytes(exe).Concat(Guid.NewGuid().ToByteArray()).ToArray());
            using (var s = new TestServer(publish: published))
            {
                string config = File.ReadAllText(exe + ".config");
                // Points the copy at this server's port; the Replace has an effect only if the
                // copied config contains exactly that localhost:5080 URL.
                File.WriteAllText(exe + ".config", config.Replace("http://localhost:5080/", "http://localhost:" + s.Port + "/"));
                // UseShellExecute is off, so p refers to the mono process itself and can be
                // checked with HasExited or killed.
                Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
                try
                {
                    // The copy restarted with --updated deletes the old exe first of all.
                    DateTime until = DateTime.Now.AddSeconds(60);
                    while (!(p.HasExited && !File.Exists(exe + ".old") && Sha(exe) == Sha(published)) && DateTime.Now < until) Thread.Sleep(200);
                    // If the 60-second poll above ran out, these asserts show which of its three
                    // conditions never held.
                    Assert.True(p.HasExited, "the old copy closed");
                    Assert.Equal(Sha(published), Sha(exe));
                    Assert.False(File.Exists(exe + ".old"), "the restarted copy removed the old exe");
                    // The swap must not leave a downloaded .new file behind.
                    Assert.False(File.Exists(exe + ".new"));
                }
                finally
                {
                    // p is only the first copy; pkill -f matches any process whose command line
                    // holds the folder path, which also catches the restarted copy.
                    if (!p.HasExited) p.Kill();
                    Process.Start("pkill", "-f " + dir).WaitForExit();
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Update_HashDiffersOrDownloadFails_SaysCouldntUpdate(bool changedAfterPublishing)
        {
            // A tiny file published as the build; its contents only matter through the hash and
            // the download.
            string published = Path.GetTempFileName();
            File.WriteAllText(published, "a build");
            using (new TestServer(publish: published))
            {
                // Altered after publishing: either the bytes no longer match the published hash,
                // or the file is gone so the download fails. Both cases must end in the same
                // message.
                if (changedAfterPublishing) File.AppendAllText(published, " changed");
                else File.Delete(published);
                LoginForm f = App.Open();
                try
                {
                    App.WaitForLogin(f);
                    Assert.Equal("Couldn't update. Try again later.", App.Status(f));
                    // Neither failure may leave a partial .new file beside the running exe.
                    Assert.False(File.Exists(Application.ExecutablePath + ".new"));
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void Register_ChecksThenCreatesOrShowsServerError()
        {
            using (new TestServer())
            {
                App.Register("taken_name");
                LoginForm f = App.Open();
                try
                {
                    App.WaitForLogin(f);
                    // The center of linkLine2 is the point that switches between Login and
                    // Register, as the mode checks below show.
                    Point link = Center(Ui.Run(() => Priv.Get<RectangleF>(f, "linkLine2")));
                    Mouse(f, "OnMouseUp", link);
                    Assert.Equal("Register", App.Mode(f));

                    // These three checks are asserted at once, with no polling, so the form is
                    // expected to set each status before any request.
                    App.Submit(f, "ab", "secret1", "secret1");
                    Assert.Equal("Username: 3-20 letters, numbers or _", App.Status(f));
                    App.Submit(f, "newuser", "12345", "12345");
                    Assert.Equal("Password must be at least 6 characters.", App.Status(f));
                    App.Submit(f, "newuser", "secret1", "secret2");
                    Assert.Equal("Passwords don't match.", App.Status(f));

                    // Valid input goes to the server, so the status is polled; on success the form
                    // is expected to return to Login mode.
                    App.Submit(f, "newuser", "secret1", "secret1");
                    Ui.WaitFor(() => Priv.Get<string>(f, "status") == "Account created. You can log in now.", "the account");
                    Assert.Equal("Login", App.Mode(f));

                    Mouse(f, "OnMouseUp", link);
                    // Differs from the registered taken_name only in letter case, and the test
                    // still expects the server's taken error.
                    App.Submit(f, "Taken_Name", "secret1", "secret1");
                    Ui.WaitFor(() => Priv.Get<string>(f, "status") == "That username is taken.", "the server's error");
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void LogIn_EmptyWrongThenRight_OpensChat()
        {
            using (new TestServer())
            {
                App.Register("alice");
                LoginForm f = App.Open();
                try
                {
                    App.WaitForLogin(f);
                    // Recorded on the login screen so the chat window's width can be compared with
                    // it later.
                    int loginWidth = Ui.Run(() => f.Width);
                    // An empty password is rejected without waiting, like the local checks in
                    // registration.
                    App.Submit(f, "alice", "");
                    Assert.Equal("Enter your username and password.", App.Status(f));

                    App.Submit(f, "alice", "wrong-password");
                    Ui.WaitFor(() => Priv.Get<string>(f, "status") == "Wrong username or password.", "the server's error");
                    // After a wrong password the password box is expected to be emptied.
                    Assert.Equal("", Ui.Run(() => App.Field(f, "pass").Box.Text));

                    App.Submit(f, "alice", "secret1");
                    // The chat field becoming non-null marks a successful login.
                    Ui.WaitFor(() => Priv.Get<ChatView>(f, "chat") != null, "the chat");
                    Assert.Equal("Chat", App.Mode(f));
                    Assert.True(Ui.Run(() => f.Width) > loginWidth, "the window grew into the chat");
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void Window_PressOnBackgroundThenClose()
        {
            using (new TestServer())
            {
                LoginForm f = App.Open();
                try
                {
                    App.WaitForLogin(f);
                    // A press on the background asks user32 to drag the window; under Mono that is the stand-in.
                    Mouse(f, "OnMouseDown", new Point(20, f.ClientSize.Height - 20));
                    Mouse(f, "OnMouseUp", new Point(20, f.ClientSize.Height - 20));

                    // Down then up on the center of closeRect closes the window. It fades first,
                    // so disposal is polled instead of asserted at once.
                    Point close = Center(Ui.Run(() => Priv.Get<Rectangle>(f, "closeRect")));
                    Mouse(f, "OnMouseDown", close);
                    Mouse(f, "OnMouseUp", close);
                    Ui.WaitFor(() => f.IsDisposed, "the window to fade out and close", 5);
                }
                finally { App.Close(f); }
            }
        }
    }
}
