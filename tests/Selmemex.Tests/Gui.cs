/*
 * Each test runs its script on one STA thread kept for the whole test run: Run queues the script
 * there, blocks the calling thread until it ends and rethrows any failure with its original stack.
 * A Gui instance resets the add-in's ini file, notes the current log length and starts the Host
 * with the add-in manifest and a model. Tests queue dialog answers with On, OnMessage and OnSignIn
 * before pressing a button; a timer applies them one at a time to the newest matching open form.
 * Until pumps messages so those dialogs and the add-in's work can proceed while the test waits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using RevitHost;

namespace Selmemex.Tests
{
    // Runs a test on its own UI thread, in the Revit stand-in, and answers its dialogs in turn from
    // a timer, as a user would.
    public class Gui
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Gui).Assembly.Location);
        public static readonly string Uploads = Environment.GetEnvironmentVariable("PORTAL_UPLOADS");
        /// <summary>
        /// Head of the queue is the next expected dialog; a step returns false when the form is not
        /// the one it waits for.
        /// </summary>
        private readonly Queue<Func<Form, bool>> steps = new Queue<Func<Form, bool>>();
        /// <summary>
        /// Log length before this test, so Log returns only this test's lines.
        /// </summary>
        private readonly long logStart;
        private readonly System.Windows.Forms.Timer timer;
        public readonly Host Host;
        public readonly List<string> Messages = new List<string>();

        private Gui(string model)
        {
            // Overwrites the add-in's ini with the portal settings, so a saved sign-in from an
            // earlier test does not carry over.
            File.Copy(Path.Combine(Bin, "portal.ini"), Path.Combine(Bin, "exportbimit.ini"), true);
            logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            Host = new Host(Path.Combine(Bin, "Selmemex.addin"), model == null ? null : Path.Combine(Bin, "models", model));
            timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            DateTime deadline = DateTime.Now.AddSeconds(90);
            timer.Tick += (s, e) =>
            {
                // A test that hangs on a dialog nobody answers has its dialogs closed, so it ends.
                if (DateTime.Now > deadline)
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != Host).ToList()) open.Close();
                }
                // OpenForms lists forms in opening order, so Reverse offers the newest dialog
                // first; at most one step is applied per tick.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != Host).Reverse().ToList())
                {
                    if (steps.Count > 0 && steps.Peek()(form))
                    {
                        steps.Dequeue();
                        break;
                    }
                }
            };
        }

        private static string LogPath => Path.Combine(Bin, "exportbimit.log");

        public string Log
        {
            get
            {
                // ReadWrite sharing lets the log be read while the add-in still has it open for
                // writing.
                using (FileStream stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = logStart;
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        // Every test runs on this one UI thread: WinForms under Mono keeps one marshaling control
        // for all synchronization contexts.
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Gui()
        {
            Thread thread = new Thread(() =>
            {
                // Installed before any form exists, so async continuations in the add-in resume on
                // this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(string model, Action<Gui> script)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The caller waits on done, so only one test is on the UI thread at a time.
            work.Add(() =>
            {
                Gui gui = null;
                try
                {
                    gui = new Gui(model);
                    script(gui);
                }
                catch (Exception e)
                {
                    error = e;
                }
                gui?.timer.Dispose();
                // Closing every form, the Host included, leaves nothing over for the next test.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
                done.Set();
            });
            done.Wait();
            // Rethrows on the test's own thread, keeping the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // The next dialog of this type is answered by the action.
        public Gui On<T>(Action<T> answer) where T : Form
        {
            steps.Enqueue(f =>
            {
                if (!(f is T)) return false;
                answer((T)f);
                return true;
            });
            return this;
        }

        // The next message box with this title is read and closed.
        public Gui OnMessage(string title)
        {
            steps.Enqueue(f =>
            {
                if (f.Text != title || f.GetType() != typeof(Form)) return false;
                Messages.Add(f.Controls.OfType<Label>().First().Text);
                f.Close();
                return true;
            });
            return this;
        }

        public Result Press(string button) => Host.Press(button);

        // Pumps messages until every dialog was answered and the condition holds.
        public void Until(Func<bool> done, int seconds = 80)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Keeps waiting while answers are still queued, even if the condition already holds.
            while (steps.Count > 0 || !done())
            {
                if (DateTime.Now > end) throw new TimeoutException("Dialogs left: " + steps.Count + ", open: "
                    + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "+" : "-"))) + "\n" + Log);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The next sign-in dialog is answered as ivanov with this password.
        public Gui OnSignIn(string password, bool remember)
        {
            return On<Form2>(f =>
            {
                f.textBox1.Text = "ivanov";
                f.textBox2.Text = password;
                f.checkBox1.Checked = remember;
                f.button1.PerformClick();
            });
        }

        public void SignIn()
        {
            OnSignIn("Selmemex-2026", true);
            Press("Login");
            // Panel[1] is the Project button, which becomes enabled after a successful sign-in.
            Until(() => Panel[1]);
        }

        public void ChooseProject(string name = "Башня")
        {
            On<Form1>(f =>
            {
                f.listBox1.SelectedItem = name;
                f.button1.PerformClick();
            });
            Press("Project");
            // Panel[3] is the Pack button, enabled once a project is chosen.
            Until(() => Panel[3]);
        }

        // The export or the batch ran to its end: the progress window's button closes it.
        public static bool Finished => Application.OpenForms.OfType<Form4>().Any(f => f.button1.Text == "Закрыть");

        /// <summary>
        /// Joins the upload root from PORTAL_UPLOADS with the given parts, e.g. Upload(project,
        /// "drawing") gives root/project/drawing.
        /// </summary>
        public static string Upload(params string[] path) => Path.Combine(new[] { Uploads }.Concat(path).ToArray());

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        // The files under the folder that this process still holds open.
        public static string[] OpenFiles(string folder)
        {
            byte[] target = new byte[4096];
            // Reads the link of each /proc/self/fd entry from 0 to 1023; a closed descriptor gives
            // -1 and becomes an empty string. readlink adds no terminator, so only the returned
            // length is decoded.
            return Enumerable.Range(0, 1024).Select(fd => readlink("/proc/self/fd/" + fd, target, target.Length))
                .Select(length => length > 0 ? Encoding.UTF8.GetString(target, 0, length) : "").Where(path => path.StartsWith(folder)).ToArray();
        }

        /// <summary>
        /// Enabled state of Login, Project, Export, Pack and Exit, in that order.
        /// </summary>
        public bool[] Panel => new[] { "Login", "Project", "Export", "Pack", "Exit" }.Select(b => Host.Find(b).Enabled).ToArray();
    }
}
