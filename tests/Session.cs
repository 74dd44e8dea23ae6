/*
 * Runs the program's forms in the test process against a Python adapter script that talks over a
 * link in a fresh temporary folder and writes its requests and replies to a log next to it. The
 * message-box timer runs on the UI thread, so it answers boxes even while a modal box blocks the
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using BT60Setting;
using Bt60Form = BT60Setting.BT60Setting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BT60SettingTests
{
    /// <summary>
    /// One run of the program's windows against a stand-in adapter on a fresh link: ComSetting is
    /// open, Connect clicks 接続, and a timer answers each message box the program shows (from
    /// Answers, else OK) and records it in Boxes as "caption|text", or "Msg" for the DIP dialog.
    /// </summary>
    sealed class Session : IDisposable
    {
        public static readonly string Registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        /// <summary>
        /// A new folder each run keeps one session's link, log and stored settings apart from the
        /// next.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "bt60test-" + Guid.NewGuid().ToString("N"));
        readonly Process adapter;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        public readonly List<string> Boxes = new List<string>();
        public readonly ComSetting Com = new ComSetting();
        public Bt60Form Form;

        /// <param name="options">the adapter's options</param>
        /// <param name="stored">its stored settings (JSON), as a former run would have left them</param>
        public Session(string options, string stored = "{}")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Link + ".json", stored);
            string script = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until the one holding stubs/adapter.py is
            // found.
            while (!File.Exists(Path.Combine(script, "stubs/adapter.py")))
            {
                script = Path.GetDirectoryName(script.TrimEnd('/'));
            }
            adapter = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}/stubs/adapter.py\" \"{1}\" --registry \"{2}\" {3}", script, Link, Registry, options)) { UseShellExecute = false });
            // ComSetting is shown only after the adapter logs "start:", so Load reads the registry
            // once the link has been registered.
            while (!Log.Contains("start:"))
            {
                Thread.Sleep(20);
            }
            timer.Interval = 100;
            timer.Tick += AnswerBoxes;
            timer.Start();
            Com.Show();
        }

        public string Link { get { return Path.Combine(dir, "tty"); } }

        /// <summary>
        /// Empty until the adapter has written its first log line.
        /// </summary>
        public string Log { get { return File.Exists(Link + ".log") ? File.ReadAllText(Link + ".log") : ""; } }

        public void Connect()
        {
            Click(Com, "Btn_Connect");
            // Clicking 接続 opens exactly one BT60Setting and hides ComSetting.
            Form = Application.OpenForms.OfType<Bt60Form>().Single();
            Pump();
        }

        /// <summary>Lets the controls take what the receive handler queued with BeginInvoke.</summary>
        public void Pump()
        {
            // Twenty rounds, about 200 ms in all.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public T Get<T>(string name)
        {
            return Get<T>(Form, name);
        }

        public static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Click(object owner, string button)
        {
            Get<Button>(owner, button).PerformClick();
        }

        void AnswerBoxes(object sender, EventArgs e)
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                // A box that has already been answered but not yet closed is skipped, so it is
                // recorded only once.
                if (open.DialogResult != DialogResult.None)
                {
                    continue;
                }
                if (open is Msg)
                {
                    Boxes.Add("Msg");
                    Click(open, "Btn_OK");
                }
                else if (open.GetType().Name == "MessageBoxForm")
                {
                    Boxes.Add(open.Text + "|" + Get<string>(open, "msgbox_text"));
                    // Setting DialogResult closes the modal box with that answer.
                    open.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
                }
            }
        }

        public void Dispose()
        {
            // The timer stops first so that it answers no box while the forms are disposed; the
            // adapter is stopped before its folder is deleted.
            timer.Dispose();
            if (Form != null)
            {
                Form.Dispose();
            }
            Com.Dispose();
            adapter.Kill();
            adapter.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
