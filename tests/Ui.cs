/*
 * Test helper: runs test code on one shared UI thread with a message loop and answers the modal
 * windows that the code under test opens, as a user would. Under Mono, message boxes and file
 * dialogs are Forms in Application.OpenForms, so a timer on the UI thread looks at the newest
 * modal form and takes the next queued answer: a DialogResult for a message box (else OK), a
 * path for a file or folder dialog (else Cancel). The program's own windows are left to the test.
 * Every message box text is kept in Messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldeTo.Tests
{
    static class Ui
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        static readonly Control marshal;
        static readonly Queue<object> answers = new Queue<object>();
        static readonly HashSet<Form> handled = new HashSet<Form>();
        static readonly Dictionary<Form, DateTime> seen = new Dictionary<Form, DateTime>();
        public static readonly List<string> Messages = new List<string>();

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Control created = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Mono's file dialogs start on the desktop folder and complain when it is missing.
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                created = new Control(); created.CreateControl();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { try { AnswerNewest(); } catch (Exception ex) { lock (answers) Messages.Add("Fehler im Testhelfer: " + ex); } };
                timer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            marshal = created;
        }

        /// <summary>
        /// Queues answers for the next modal windows, in the order they will open, and clears the
        /// messages seen so far.
        /// </summary>
        public static void Answer(params object[] replies)
        {
            lock (answers) { answers.Clear(); foreach (var reply in replies) answers.Enqueue(reply); Messages.Clear(); }
        }

        public static void Run(Action body, int seconds = 60) => Run(() => { body(); return Task.FromResult(0); }, seconds);

        public static void Run(Func<Task> body, int seconds = 60)
        {
            Exception error = null;
            var done = new ManualResetEvent(false);
            marshal.BeginInvoke((MethodInvoker)async delegate
            {
                try { await body(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
            });
            if (!done.WaitOne(seconds * 1000)) throw new TimeoutException("UI-Test hängt; Meldungen: " + string.Join(" | ", Messages));
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Get<T>(Func<T> read) { T value = default(T); Run(() => { value = read(); }); return value; }

        /// <summary>
        /// Waits, with the UI thread free, until the condition holds.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 30, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Bedingung in Zeile " + line + " nicht erfüllt; Meldungen: " + string.Join(" | ", Messages));
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Finds a control of the given type whose text is exactly the given one.
        /// </summary>
        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(c => c.Text == text) ?? throw new InvalidOperationException("Nicht gefunden: " + text);
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; }
        }

        public static TField Field<TField>(object owner, string name)
        {
            for (Type type = owner.GetType(); ; type = type.BaseType)
                if (type.GetField(name, Private) is FieldInfo field) return (TField)field.GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            var type = owner as Type ?? owner.GetType();
            return type.GetMethod(name, Private | BindingFlags.Static | BindingFlags.Public).Invoke(owner is Type ? null : owner, args);
        }

        /// <summary>
        /// Clicks a control through its own Click handlers, later, on the UI thread; a modal
        /// window it opens then runs while the test goes on.
        /// </summary>
        public static void Click(Control control) => Click(() => control);

        /// <summary>
        /// Looks the control up when it is clicked, for controls that are rebuilt meanwhile.
        /// </summary>
        public static void Click(Func<Control> control)
        {
            marshal.BeginInvoke((MethodInvoker)delegate { typeof(Control).GetMethod("OnClick", Private).Invoke(control(), new object[] { EventArgs.Empty }); });
        }

        /// <summary>
        /// Waits until a window of the type is open and returns it.
        /// </summary>
        public static async Task<T> Opened<T>(int seconds = 30) where T : Form
        {
            await Until(() => Application.OpenForms.OfType<T>().Any(f => f.Visible), seconds);
            return Application.OpenForms.OfType<T>().Last();
        }

        static void AnswerNewest()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            // The program's own windows are left to the test.
            if (form == null || handled.Contains(form) || (form.GetType().Name != "MessageBoxForm" && form.GetType().Name != "DialogForm")) return;
            Type type = form.GetType();
            // A file dialog is answered once it has finished reading its folder.
            if (!seen.ContainsKey(form)) seen[form] = DateTime.Now;
            if (type.Name == "DialogForm" && DateTime.Now - seen[form] < TimeSpan.FromSeconds(0.5)) return;
            object reply;
            lock (answers)
            {
                // A message box takes only a queued DialogResult, a file dialog only a queued path.
                object next = answers.Count > 0 ? answers.Peek() : null;
                reply = (type.Name == "MessageBoxForm" ? next is DialogResult : next is string) ? answers.Dequeue() : null;
            }
            handled.Add(form);
            if (type.Name == "MessageBoxForm")
            {
                lock (answers) Messages.Add((string)type.GetField("msgbox_text", Private).GetValue(form));
                form.DialogResult = reply is DialogResult result ? result : DialogResult.OK;
            }
            else if (type.Name == "DialogForm")
            {
                object owner = type.GetFields(Private).Select(f => f.GetValue(form)).OfType<CommonDialog>().First();
                if (!(reply is string path)) { form.DialogResult = DialogResult.Cancel; return; }
                if (owner is FolderBrowserDialog)
                {
                    typeof(FolderBrowserDialog).GetField("selectedPath", Private).SetValue(owner, path);
                    form.DialogResult = DialogResult.OK;
                    return;
                }
                Field<ComboBox>(owner, "fileNameComboBox").Text = path;
                form.BeginInvoke((MethodInvoker)delegate { typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Private).Invoke(owner, new object[] { null, EventArgs.Empty }); });
            }
        }
    }

    /// <summary>
    /// Clears what the tests write under the manager folder of the test run, before each test.
    /// </summary>
    public abstract class ManagerTest : IDisposable
    {
        protected ManagerTest()
        {
            foreach (var folder in new[] { "Server", "Schedules", "SteamCMD", "steam-covers", "Uninstall-Backups", "Import-Backups" })
                if (Directory.Exists(Path.Combine(ValbeBex.AppPaths.ManagerDirectory, folder))) Directory.Delete(Path.Combine(ValbeBex.AppPaths.ManagerDirectory, folder), true);
            foreach (var file in new[] { "manager-config.xml", "license.xml", "steam-catalog-cache.json" })
                File.Delete(Path.Combine(ValbeBex.AppPaths.ManagerDirectory, file));
            ValbeBex.Localization.CurrentLanguage = "Deutsch";
        }

        public virtual void Dispose()
        {
            Ui.Answer();
            Ui.Run(() => { foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToArray()) { form.Close(); form.Dispose(); } });
        }

        /// <summary>
        /// Opens the main window as the program does once the licence check has passed.
        /// </summary>
        protected static ValbeBex.MainForm OpenMain()
        {
            ValbeBex.MainForm form = null;
            Ui.Run(() => { form = new ValbeBex.MainForm(); form.Show(); });
            return form;
        }

        protected static Button Sidebar(Form form, string text) => Ui.Find<Button>(form, text);

        /// <summary>
        /// A button on the main window's card of the instance; cards are rebuilt as their values
        /// change, so it is looked up anew each time.
        /// </summary>
        protected static Button CardButton(Form form, string instance, string text)
        {
            var cards = Ui.Field<FlowLayoutPanel>(form, "instanceCards");
            var card = cards.Controls.Cast<Control>().First(c => c.Controls.Cast<Control>().Any(l => l is Label && l.Text == instance));
            return Ui.Find<Button>(card, text);
        }

        /// <summary>
        /// Puts a program of this name in front of the stand-ins on PATH that notes each call's
        /// first argument in the returned file and hands on to the stand-in.
        /// </summary>
        protected static string Record(string program)
        {
            string folder = Temp("record-" + program), log = Path.Combine(folder, program + ".log");
            string standIn = Environment.GetEnvironmentVariable("PATH").Split(':').Select(p => Path.Combine(p, program)).First(File.Exists);
            Executable(Path.Combine(folder, program), "#!/bin/sh\necho \"$1\" >> '" + log + "'\nexec '" + standIn + "' \"$@\"\n");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(log, "");
            return log;
        }

        /// <summary>
        /// Makes an instance folder under Server/ with the given files, each holding its name.
        /// </summary>
        protected static string Instance(string name, params string[] files)
        {
            string folder = Path.Combine(ValbeBex.AppPaths.ServerRoot, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                string path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return folder;
        }

        /// <summary>
        /// An instance whose start.bat runs a game server stand-in that prints its arguments.
        /// </summary>
        protected static string GameInstance(string name)
        {
            string folder = Instance(name);
            File.WriteAllText(Path.Combine(folder, "start.bat"), "@echo off\r\necho Starte Testserver\r\n\"server.exe\" -batchmode\r\n");
            Executable(Path.Combine(folder, "server.exe"), "#!/bin/sh\necho \"Server läuft: $*\"\nexec sleep 600\n");
            return folder;
        }

        /// <summary>
        /// Writes a file with the run bit, such as a game server's stand-in script.
        /// </summary>
        protected static string Executable(string path, string content)
        {
            File.WriteAllText(path, content);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Runs a built program of this solution under Mono and returns its exit code and standard
        /// output.
        /// </summary>
        protected static (int Code, string Output) Mono(string program, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Trim());
            }
        }

        protected static void Kill(int pid)
        {
            if (ValbeBex.GameServerDashboardForm.IsPidRunning(pid)) Process.Start("taskkill.exe", "/PID " + pid + " /T /F").WaitForExit();
        }

        protected static string Temp(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "veldeto-tests", name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
