using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBRepairTool;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The one UI thread of the test run: Mono's WinForms posts to the first thread that ran it.
    /// Its message loop starts again when the tool ends it with Application.Exit.
    /// </summary>
    static class UIThread
    {
        private static readonly Control s_marshal;

        static UIThread()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control marshal = null;
            Thread thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                while (true)
                {
                    Application.Run();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            s_marshal = marshal;
        }

        public static void Invoke(Action action)
        {
            s_marshal.Invoke(action);
        }
    }

    /// <summary>
    /// Opens the tool's window, as Program.Main does, and drives it.
    /// </summary>
    sealed class ToolWindow : IDisposable
    {
        public readonly FDTScreen Form;

        public ToolWindow()
        {
            Environment.SetEnvironmentVariable("APPDATA", Path.GetDirectoryName(TestFiles.Write("x")));
            TestFiles.UseStubBin();
            Util.DeleteRunningQBProcs(false);
            ManualResetEvent shown = new ManualResetEvent(false);
            FDTScreen form = null;
            UIThread.Invoke(() =>
            {
                form = new FDTScreen();
                form.Shown += (sender, e) => shown.Set();
                form.Show();
            });
            Assert.True(shown.WaitOne(30000));
            Form = form;
        }

        internal Controller Controller
        {
            get { return (Controller)typeof(FDTScreen).GetField("m_controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
        }

        public T Get<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public void Do(Action action)
        {
            Form.Invoke(action);
        }

        public string Text(string name)
        {
            string text = null;
            Do(() => text = Get<Control>(name).Text);
            return text;
        }

        /// <summary>Sends the Controller an action from the UI thread, not waiting for what it opens.</summary>
        public void Act(UserAction action)
        {
            Form.BeginInvoke((Action)(() => Controller.NotifyUserAction(action)));
        }

        public bool Visible(string name)
        {
            bool visible = false;
            Do(() => visible = Get<Control>(name).Visible);
            return visible;
        }

        public void Type(string name, string text)
        {
            Do(() =>
            {
                Control box = Get<Control>(name);
                box.Text = text;
                box.ForeColor = System.Drawing.SystemColors.WindowText;
            });
        }

        /// <summary>Clicks a button; what it opens may be modal, so the click is not waited for.</summary>
        public void Click(string name)
        {
            Form.BeginInvoke((Action)(() => Get<Button>(name).PerformClick()));
        }

        public void Check(string name)
        {
            Do(() =>
            {
                Control box = Get<Control>(name);
                box.GetType().GetProperty("Checked").SetValue(box, true);
            });
        }

        /// <summary>Calls one of the window's own handlers, as a link click or key press does.</summary>
        public void Handle(string method, params object[] arguments)
        {
            Form.BeginInvoke((Action)(() => typeof(FDTScreen).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments)));
        }

        public void HotKey(Keys keys)
        {
            Handle("ProcessCmdKey", new Message(), keys);
        }

        public void WaitFor(DBRepairTool.Screen screen, int seconds = 60)
        {
            for (int i = 0; i < seconds * 10 && Controller.CurrentScreen != screen; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(screen, Controller.CurrentScreen);
        }

        /// <summary>Waits for a dialog other than the window, closes it with its answer and returns it.</summary>
        public Form CloseDialog(DialogResult answer)
        {
            Form dialog = null;
            for (int i = 0; i < 300 && dialog == null; i++)
            {
                Thread.Sleep(100);
                Do(() => dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible));
            }
            Assert.NotNull(dialog);
            Do(() => { dialog.DialogResult = answer; dialog.Close(); });
            return dialog;
        }

        /// <summary>Waits for a message box, closes it and returns its text.</summary>
        public string CloseMessageBox()
        {
            Form box = CloseDialog(DialogResult.OK);
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        public bool Closed
        {
            get { return Form.IsDisposed; }
        }

        public void Login(string file, string user, string password)
        {
            Type("CompanyFileComboBox", file);
            Click("DiagnoseButton");
            WaitFor(DBRepairTool.Screen.Login);
            Type("UserNameText", user);
            Type("PasswordText", password);
            Click("LoginButton");
        }

        public void Dispose()
        {
            UIThread.Invoke(() => Form.Close());
            Util.DeleteRunningQBProcs(false);
        }
    }
}
