using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// Drives the program's forms as a user does, under Mono's WinForms on Xvfb: each body runs on
    /// its own STA thread with a WinForms synchronization context, and every modal dialog the
    /// program opens (message boxes, save dialogs, its own forms) is answered from a script.
    /// </summary>
    internal sealed class Ui
    {
        /// <summary>Texts of the message boxes shown, in order.</summary>
        public readonly List<string> Messages = new List<string>();

        /// <summary>Answer for the next message boxes; OK / Yes unless a test says otherwise.</summary>
        public DialogResult MessageAnswer = DialogResult.Yes;

        /// <summary>Path typed into the next save dialog; null cancels it.</summary>
        public string SavePath;

        /// <summary>Handlers for the program's own modal forms; the form is closed when one returns true.</summary>
        public readonly List<Func<Form, bool>> FormHandlers = new List<Func<Form, bool>>();

        private bool _handling;

        /// <summary>How long a body may run before the dialogs it waits on are cancelled.</summary>
        private static readonly TimeSpan BodyTime = TimeSpan.FromMinutes(2);

        // Mono's WindowsFormsSynchronizationContext posts through one control bound to the first
        // thread that used it, so every body runs on the same long-lived STA thread. Creating the
        // context opens the display; when that fails, every body fails at once with the cause.
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly Lazy<Thread> UiThread = new Lazy<Thread>(() =>
        {
            // Mono's X11 driver connects, disconnects and connects again as it starts. Xvfb resets
            // itself whenever its last client leaves, and a connection opened during the reset
            // fails, so the test host first opens a connection of its own and keeps it.
            XOpenDisplay(IntPtr.Zero);
            Exception broken = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
                catch (Exception ex) { broken = ex; return; }
                finally { ready.Set(); }
                foreach (Action work in Work.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            if (broken != null)
                throw new InvalidOperationException("The UI thread could not open the display", broken);
            return thread;
        });

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        /// <summary>
        /// Opens the test host's connections to the display, to be held until the run ends. Opened
        /// before any copy of the program connects, they keep that copy's own start from leaving
        /// the display without clients and so resetting it.
        /// </summary>
        public static void OpenDisplay() => _ = UiThread.Value;

        public static void Run(Action<Ui> body)
        {
            Exception failure = null;
            bool overran = false;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                System.Windows.Forms.Timer timer = null;
                try
                {
                    var ui = new Ui();
                    DateTime end = DateTime.Now + BodyTime;
                    timer = new System.Windows.Forms.Timer { Interval = 50 };
                    // Past its time a body's dialogs are cancelled rather than answered, so that a
                    // body waiting on one runs out and fails, and the UI tests after it still run.
                    timer.Tick += (s, e) => ui.AnswerDialogs(overran |= DateTime.Now > end);
                    timer.Start();
                    body(ui);
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    timer?.Dispose();
                    done.Set();
                }
            });
            OpenDisplay();
            // A body queued behind another may wait out that one's time as well.
            if (!done.Wait(BodyTime + BodyTime))
                throw new TimeoutException("UI body did not finish");
            if (overran)
                throw new TimeoutException("UI body ran past " + BodyTime + " and its dialogs were cancelled", failure);
            if (failure != null)
                throw new Exception("UI body failed: " + failure.Message, failure);
        }

        private void AnswerDialogs(bool cancel)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || form.IsDisposed)
                    continue;
                if (cancel)
                {
                    form.DialogResult = DialogResult.Cancel;
                    continue;
                }
                string type = form.GetType().Name;
                if (type == "MessageBoxForm")
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Add(text != null ? (string)text.GetValue(form) : form.Text);
                    form.DialogResult = MessageAnswer;
                }
                else if (type == "DialogForm")
                {
                    if (SavePath == null)
                    {
                        form.DialogResult = DialogResult.Cancel;
                        continue;
                    }
                    // Mono's file dialog: the second combo box is the file name box.
                    form.Controls.OfType<ComboBox>().ElementAt(1).Text = SavePath;
                    form.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
                }
                else if (!_handling)
                {
                    // Handlers may click buttons that open further modal dialogs, so they run from
                    // the message loop rather than inside this tick, which stays free to answer them.
                    _handling = true;
                    form.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (FormHandlers.Any(handler => handler(form)))
                                form.Close();
                        }
                        finally { _handling = false; }
                    }));
                }
            }
        }

        /// <summary>Pumps messages until the condition holds or the time runs out.</summary>
        public static void Pump(Func<bool> until, int timeoutMs = 30000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!until())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not reached");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        /// <summary>Clicks a button of a shown form, through the handler the form wired to it.</summary>
        public static void Click(Control root, string buttonName)
        {
            Find<Button>(root, buttonName).PerformClick();
            Application.DoEvents();
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
