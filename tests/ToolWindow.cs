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
    /// Runs the tool's window on its own UI thread, as Program.Main does, and drives it.
    /// </summary>
    sealed class ToolWindow : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs"));
        public readonly FDTScreen Form;
        private readonly Thread m_uiThread;

        public ToolWindow()
        {
            Environment.SetEnvironmentVariable("APPDATA", Path.GetDirectoryName(TestFiles.Write("x")));
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Path.Combine(Stubs, "bin")))
            {
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
            Util.DeleteRunningQBProcs(false);
            FDTScreen form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            m_uiThread = new Thread(() =>
            {
                form = new FDTScreen();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            m_uiThread.SetApartmentState(ApartmentState.STA);
            m_uiThread.Start();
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

        public void Type(string name, string text)
        {
            Do(() =>
            {
                Control box = Get<Control>(name);
                box.Text = text;
                box.ForeColor = System.Drawing.SystemColors.WindowText;
            });
        }

        public void Click(string name)
        {
            Do(() => Get<Button>(name).PerformClick());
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
        public object Handle(string method, params object[] arguments)
        {
            object result = null;
            Do(() => result = typeof(FDTScreen).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments));
            return result;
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
            get { return !m_uiThread.IsAlive; }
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
            if (!Closed)
            {
                Form.BeginInvoke((Action)(() => Form.Close()));
                m_uiThread.Join(30000);
            }
            Util.DeleteRunningQBProcs(false);
        }
    }
}
