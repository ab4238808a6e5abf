using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
namespace SelnoLia.Tests {
    /// <summary>What the test files share (`using static`): temp folders, finding controls, pressing Ui buttons, waiting on the
    /// message loop and driving modal dialogs.</summary>
    static class TestWindows {
        /// <summary>This run's temp folders; Clean deletes them all (test classes run one at a time).</summary>
        static readonly string Base = Path.Combine(Path.GetTempPath(), "selnolia-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// An 8-character Guid suffix keeps folders apart when the same name is requested twice.
        /// </summary>
        public static string NewDir(string name) { var d = Path.Combine(Base, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(d); return d; }
        public static void Clean() { try { Directory.Delete(Base, true); } catch (IOException) { } }
        /// <summary>A new profile, running, with these targets.</summary>
        public static Store Profile(params Destination[] targets) { var store = new Store(NewDir("profile")); var s = store.GetSettings(); s.Running = true; s.Targets.AddRange(targets); store.SaveSettings(s); return store; }
        public static IEnumerable<Control> All(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var x in All(child)) yield return x; } }
        public static IEnumerable<ToolStripItem> All(ToolStripItemCollection items) { foreach (ToolStripItem i in items) { yield return i; var d = i as ToolStripDropDownItem; if (d != null) foreach (var c in All(d.DropDownItems)) yield return c; } }
        public static T Private<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        /// <summary>Ui.Button keeps its action in Tag: runs it as the button would, but lets its exception through.</summary>
        public static void Press(Control form, string text) { ((Action)All(form).OfType<Button>().First(b => b.Text == text).Tag)(); }
        /// <summary>Waits up to 30 s for `done`, running the message loop meanwhile (the dialogs' async handlers finish on it).</summary>
        public static void Until(Func<bool> done, string what) {
            // The failure message lists the titles of the open forms to show what was left
            // waiting.
            for (var until = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(10)) { Assert.True(DateTime.UtcNow < until, "Nedočkal jsem se: " + what + "; otevřeno: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text))); Application.DoEvents(); }
        }

        /// <summary>Runs `start` on this thread's message loop; modal forms on top of `owner` are handed to the steps in order (each
        /// step: which form it expects, what it does); message boxes are closed and their texts returned.</summary>
        public static List<string> Modal(Form owner, Func<Task> start, params (Func<Form,bool> expects, Action<Form> act)[] steps) {
            // After 60 s the top form is closed whatever it is, so a stuck dialog ends the test
            // instead of hanging it.
            var shown = new List<string>(); var queue = new Queue<(Func<Form,bool>, Action<Form>)>(steps); var deadline = DateTime.UtcNow.AddSeconds(60);
            // With this context, the continuations of `start` run on this thread and are pumped by
            // DoEvents below; the previous context is restored in finally.
            var previous = SynchronizationContext.Current; SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
                // A step acts only when its predicate matches the top form. The step is posted
                // with BeginInvoke so the tick returns before the step runs.
                timer.Tick += (s, e) => {
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != owner && f.Visible); if (top == null) return;
                    // Message boxes are recognised by type name, and their text is read from a
                    // private field.
                    if (top.GetType().Name == "MessageBoxForm") { shown.Add(Private<string>(top, "msgbox_text")); top.Close(); }
                    else if (DateTime.UtcNow > deadline) top.Close();
                    else if (queue.Count > 0 && queue.Peek().Item1(top)) { var act = queue.Dequeue().Item2; top.BeginInvoke((Action)(() => act(top))); }
                };
                timer.Start();
                try {
                    var task = start();
                    // Pumping instead of blocking, since the task can only complete on this loop.
                    while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
                    // Rethrows the task's own exception.
                    task.GetAwaiter().GetResult();
                } finally { SynchronizationContext.SetSynchronizationContext(previous); }
            }
            // Every step must have found its form.
            Assert.Empty(queue); return shown;
        }
        /// <summary>Modal around a dialog's private async method.</summary>
        public static List<string> Run(Form owner, string method, params (Func<Form,bool> expects, Action<Form> act)[] steps) {
            // The method must take no parameters and return a Task.
            return Modal(owner, () => (Task)owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null), steps);
        }
    }
}
