/*
 * Builds a MainForm for a test in two new temp folders: the bin "data" tree is copied into Data, a
 * StandInServer on a free loopback port serves Data, FENRILIX_SERVER points at it, and the form's
 * _baseDir is moved to the empty Dir. Tests then reach the form's private fields and methods by
 * reflection through Get, Set, Call and Invoke. WaitFor pumps the message loop so the form's async
 * work can finish on the test thread, and Dialog reads a modal dialog from a timer tick. Parallel
 * runs are off because each Launcher sets the process-wide FENRILIX_SERVER variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenriLix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriLix.Tests
{
    // MainForm as the program creates it, in a fresh install folder, against a stand-in server of
    // its own on loopback (FENRILIX_SERVER set), with a copy of the stand-in's data.
    internal sealed class Launcher : IDisposable
    {
        /// <summary>
        /// Non-public and static members are included so reflection reaches private fields such as
        /// _busy and protected methods such as OnClick and OnTick.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each field gets its own folder: Data holds what the server serves, Dir is the install
        /// folder and starts empty.
        /// </summary>
        public readonly string Data = NewDir(), Dir = NewDir();
        public readonly StandInServer Server;
        public readonly MainForm Form;

        public Launcher(bool show = true, Action<string> prepare = null)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(Path.Combine(bin, "data"), "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator, so bin/data/files/x lands at Data +
                // "/files/x".
                string copy = Data + file.Substring(Path.Combine(bin, "data").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Overwrite is on, so this build of the game replaces any same-named file from the
            // data tree.
            File.Copy(Path.Combine(bin, "FenriLixGame.exe"), Path.Combine(Data, "files", "FenriLixGame.exe"), true);
            // prepare runs before the server starts, so edits such as an empty site.json are
            // served from the first request.
            if (prepare != null) { prepare(Data); }
            int port = FreePort();
            Server = new StandInServer(port, Data);
            Server.Start();
            // Set before the form is created; being process-wide, the last Launcher's port wins.
            Environment.SetEnvironmentVariable("FENRILIX_SERVER", "http://127.0.0.1:" + port);
            Form = new MainForm();
            Set("_baseDir", Dir);
            // Reading Handle creates the window without showing it; Show also raises the form's
            // load, which the tests use to start the first update.
            if (show) { Form.Show(); } else { Form.Handle.ToString(); }
        }

        /// <summary>
        /// The form counts as ready only when the _ready flag is set and no job is running.
        /// </summary>
        public bool Ready { get { return !Get<bool>("_busy") && Get<bool>("_ready"); } }

        /// <summary>
        /// Maps a path relative to the install folder, e.g. l["config.ini"] becomes Dir/config.ini.
        /// </summary>
        public string this[string file] { get { return Path.Combine(Dir, file); } }

        /// <summary>
        /// A misspelled field name makes GetField return null and this line throw
        /// NullReferenceException.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, Flags).GetValue(Form); }

        public void Set(string field, object value) { typeof(MainForm).GetField(field, Flags).SetValue(Form, value); }

        public object Call(string method, params object[] args) { return Invoke(Form, method, args); }

        public static object Invoke(object target, string method, params object[] args)
        {
            // Lookup is by name only, so an overloaded method throws AmbiguousMatchException;
            // errors thrown inside arrive wrapped in TargetInvocationException.
            return target.GetType().GetMethod(method, Flags).Invoke(target, args);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // caller can bind it.
            TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Calling the protected OnClick raises the Click handlers without the control being on
        /// screen.
        /// </summary>
        public static void Click(Control control) { typeof(Control).GetMethod("OnClick", Flags).Invoke(control, new object[] { EventArgs.Empty }); }

        // Runs the message loop until done holds.
        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before each pump, so a condition already true returns at
            // once.
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                // Pending messages, including continuations posted back to the UI thread, run
                // here.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // done is evaluated once more, so a timeout fails the test with "timed out".
            Assert.True(done(), "timed out");
        }

        // Calls show, which opens a modal dialog; answer acts on that dialog (the default closes
        // it). Returns the dialog's caption and text.
        public static string Dialog(Action show, Action<Form> answer = null)
        {
            string text = null;
            // A Windows Forms timer ticks on the UI thread inside the modal loop that show starts,
            // which is the only code that runs while show is blocked.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) { return; }
                // Stopped before answering so a later tick cannot handle the same dialog again.
                timer.Stop();
                // String fields of the dialog's type are read by reflection, so message text kept
                // in fields is part of the result; null fields join as empty.
                text = dialog.Text + " " + string.Join(" ", dialog.GetType().GetFields(Flags).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog)));
                (answer ?? (f => f.Close()))(dialog);
            };
            timer.Start();
            // Returns once the dialog is closed; if no modal dialog opens, text stays null.
            show();
            timer.Dispose();
            return text;
        }

        public void Dispose()
        {
            // The form goes first, then the server; the temp folders are left in place.
            Form.Dispose();
            Server.Stop();
        }

        private static string NewDir()
        {
            // Format "N" gives 32 hex digits, so each call makes a folder of its own.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenrilix-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
