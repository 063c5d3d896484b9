/*
 * Test helper: runs test code on one shared UI thread with a message loop and answers the modal
 * windows that the code under test opens, as a user would. Under Mono, message boxes and file
 * dialogs are Forms in Application.OpenForms, so a timer on the UI thread looks at the newest
 * modal form and takes the next queued answer: a DialogResult for a message box, a path for a
 * file or folder dialog, or a Func<Form,bool> for any other window. Every message box text is
 * kept in Messages.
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
        public static readonly List<string> Messages = new List<string>();

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Control created = null;
            var thread = new Thread(() =>
            {
                created = new Control(); created.CreateControl();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { AnswerNewest(); };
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

        public static int Pending { get { lock (answers) return answers.Count; } }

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
        public static async Task Until(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Bedingung nicht erfüllt; Meldungen: " + string.Join(" | ", Messages));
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
            return (TField)owner.GetType().GetField(name, Private).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            var type = owner as Type ?? owner.GetType();
            return type.GetMethod(name, Private | BindingFlags.Static | BindingFlags.Public).Invoke(owner is Type ? null : owner, args);
        }

        static void AnswerNewest()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form == null || handled.Contains(form)) return;
            handled.Add(form);
            object reply;
            lock (answers) reply = answers.Count > 0 ? answers.Dequeue() : null;
            Type type = form.GetType();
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
            else if (reply is Func<Form, bool> handler) { if (!handler(form)) handled.Remove(form); }
            else form.DialogResult = DialogResult.Cancel;
        }
    }

    /// <summary>
    /// Clears what the tests write under the manager folder of the test run, before each test.
    /// </summary>
    public abstract class ManagerTest : IDisposable
    {
        protected ManagerTest()
        {
            foreach (var folder in new[] { ValbeBex.AppPaths.ServerRoot, ValbeBex.AppPaths.ScheduleRoot })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            foreach (var file in new[] { ValbeBex.ConfigStore.ConfigFile, ValbeBex.LicenseManager.LicenseFile })
                if (File.Exists(file)) File.Delete(file);
            ValbeBex.Localization.CurrentLanguage = "Deutsch";
        }

        public virtual void Dispose()
        {
            Ui.Run(() => { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); });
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

        protected static string Temp(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "veldeto-tests", name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
