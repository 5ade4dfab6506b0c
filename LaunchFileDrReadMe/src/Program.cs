/*
 * Runs as a helper that, when started with the argument "FileOP", connects as a client to a local
 * named pipe and answers text commands from the server until the server sends EXIT or the pipe
 * drops. StreamString frames every message as a two-byte big-endian length followed by UTF-8
 * bytes, and RunClient reads a command and writes replies through it. A "FileDiag" command shows
 * an open-file dialog on a separate STA thread, with DialogState carrying the dialog in and the
 * result out, and replies with the chosen path. An "UNCPATH" command reads a second message
 * holding a path, resolves it to a network name through mpr.dll, checks it on disk and replies
 * with the result. Installer1 is a setup component that opens ReadMe.txt next to the assembly once
 * an installation commits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.Windows;
using System.Windows.Forms;

namespace LaunchFileDrReadMe
{
    //This is the installer class
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// Hooks the Committed event so the read-me opens only after the whole installation has
        /// been committed, not during Install.
        /// </summary>
        public Installer1()
            : base()
        {
            Committed += new InstallEventHandler(Installer_Committed);
        }
        /// <summary>
        /// Opens ReadMe.txt from the folder holding this assembly with the shell's default handler
        /// for .txt files. Any exception is swallowed, so a missing file or handler never makes the
        /// committed installation report failure.
        /// </summary>
        private void Installer_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\ReadMe.txt");
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Install, Commit and Rollback only pass through to the base class; the extra work sits in
        /// the Committed handler.
        /// </summary>
        public override void Install(System.Collections.IDictionary savedState)
        {
            base.Install(savedState);
        }
        public override void Commit(System.Collections.IDictionary savedState)
        {
            // Commit the installation 
            base.Commit(savedState);
        }
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }
    }
    /// <summary>
    /// Carries the dialog into the STA worker thread and the DialogResult back out; result is only
    /// meaningful after that thread has been joined.
    /// </summary>
    public class DialogState
    {
        public DialogResult result;
        public FileDialog dialog;
        public void ThreadProcShowDialog()
        {
            result = dialog.ShowDialog();
        }
    }
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Reads one framed message: a high byte and a low byte give the length (bytes 0x01 0x2C
        /// mean 256 + 44 = 300), then Read is repeated until that many bytes arrive or it returns
        /// 0. At end of stream ReadByte returns -1, so len goes negative and allocating the buffer
        /// throws; ReadFromServer turns that into an empty string.
        /// </summary>
        public string ReadString()
        {
            int len;
            len = this.ioStream.ReadByte() * 256;
            len += this.ioStream.ReadByte();
            byte[] inBuffer = new byte[len];
            for (int read = 0, count = 1; read < len && count > 0; read += count)
            {
                count = ioStream.Read(inBuffer, read, len - read);
            }

            return System.Text.Encoding.UTF8.GetString(inBuffer);
        }

        /// <summary>
        /// Writes the length header high byte first, then at most 65535 payload bytes, and flushes
        /// so the server sees the whole message. "Cancel" encodes to 6 bytes, giving header 0x00
        /// 0x06 and a return value of 8; the return value is the full encoded length plus the two
        /// header bytes.
        /// </summary>
        public int WriteString(string outString)
        {
            byte[] outBuffer = System.Text.Encoding.UTF8.GetBytes(outString);
            int len = outBuffer.Length;
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }
    class Program
    {
        //Flag:WNetGetUniversalName function return value (3/24/2015 4:04:48 PM)
        public const Int32 NO_ERROR = 0;
        /// <summary>
        /// Level 1 asks WNetGetUniversalName to fill a UNIVERSAL_NAME_INFO structure.
        /// </summary>
        public const Int32 UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;
        public const Int32 ERROR_BAD_DEVICE = 1200;
        public const Int32 ERROR_CONNECTION_UNAVAIL = 1201;
        public const Int32 ERROR_EXTENDED_ERROR = 1208;
        public const Int32 ERROR_MORE_DATA = 234;
        public const Int32 ERROR_NOT_SUPPORTED = 50;
        public const Int32 ERROR_NO_NET_OR_BAD_PATH = 1203;
        public const Int32 ERROR_NO_NETWORK = 1222;
        public const Int32 ERROR_NOT_CONNECTED = 2250;

        //Flag:WNetAddConnection2A function dwType (3/24/2015 4:04:55 PM)
        private const Int32 RESOURCETYPE_DISK = 0x00000001;

        //Flag:WNetAddConnection2A function dwFlags (3/24/2015 4:04:57 PM)
        private const Int32 CONNECT_INTERACTIVE = 0x00000008;
        private const Int32 CONNECT_PROMPT = 0x00000010;
        private const Int32 CONNECT_CMD_SAVECRED = 0x00001000;
        private const Int32 CONNECT_UPDATE_PROFILE = 0x00000001;

        /// <summary>
        /// Static, so it is shared by every Program instance, including the ones RunClient creates
        /// only to show a dialog; it stays 0 until STAShowDialog has handled its first launch.
        /// </summary>
        private static int firstTime;

        // Define API functions.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct UNIVERSAL_NAME_INFO
        {
            /// <summary>
            /// Marshaled as a pointer to a string in the platform character set, matching the
            /// single pointer field the API fills in.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }
        private struct structNetResource
        {
            public int iScope;
            public int iType;
            public int iDisplayType;
            public int iUsage;
            public string sLocalName;
            public string sRemoteName;
            public string sComment;
            public string sProvider;
        }
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("User32.dll")]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("User32.dll")]
        static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("User32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// This overload takes the structure by reference and serves the first attempt; the IntPtr
        /// overload further down is used for the retry with a buffer of the size the API asked for.
        /// </summary>
        [DllImport("mpr.dll")]
        static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel, ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize);
        [DllImport("mpr.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int WNetAddConnection2A(ref structNetResource pstNetRes, string psPassword, string psUsername, int piFlags);
        [DllImport("Mpr.dll", EntryPoint = "WNetUseConnection")]
        static extern int WNetUseConnection(
        IntPtr hwndOwner,
        structNetResource lpNetResource,
        string lpPassword,
        string lpUserID,
        int dwFlags,
        string lpAccessName,
         string lpBufferSize,
        string lpResult);
        [DllImport("mpr.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int WNetCancelConnection2A(string psName, int piFlags, int pfForce);
        [DllImportAttribute("mpr", CharSet = CharSet.Auto)]
        protected static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Shows the dialog on a new foreground STA thread and waits for it with Join. While
        /// firstTime is 0, the thread just started is aborted and the loop starts a second thread,
        /// which is the one joined. If Abort throws and that thread has already ended, the loop
        /// restarts; if it is still running, that thread is joined instead. After the first pass
        /// firstTime is 1, so later dialogs use the first thread started.
        /// </summary>
        private DialogResult STAShowDialog(System.Windows.Forms.FileDialog dialog)
        {
            DialogState state;
            Thread t;
            while (true)
            {
                state = new DialogState();
                state.dialog = dialog;
                t = new Thread(new ThreadStart(state.ThreadProcShowDialog));
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = false;
                t.Start();
                if (t.IsBackground)
                {
                    t.IsBackground = false;
                }
                if (firstTime == 0)
                {

                    try
                    {
                        t.Abort();
                        firstTime = 1;
                    }
                    catch (System.Exception)
                    {
                        if (!t.IsAlive)
                        {
                            firstTime = 1;
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                }
                else
                {
                    break;
                }
            }
            t.Join();
            return state.result;
        }


        /// <summary>
        /// Asks for the network name of a path on a mapped drive. The first call uses a buffer the
        /// size of the managed structure; on ERROR_MORE_DATA the API has written the size it needs
        /// into uniNameInfoSize, so a block of that size is allocated, the call repeated and the
        /// structure copied out before the block is freed. The path is appended only on NO_ERROR,
        /// and the Win32 code is returned either way.
        /// </summary>
        private int GetUncPathFromLocalPath(string localPath, StringBuilder uncPath)
        {
            UNIVERSAL_NAME_INFO uniNameInfo = new UNIVERSAL_NAME_INFO();
            int uniNameInfoSize = Marshal.SizeOf(uniNameInfo);
            int retVal = WNetGetUniversalName(localPath, UNIVERSAL_NAME_INFO_LEVEL, ref uniNameInfo, ref uniNameInfoSize);

            if (ERROR_MORE_DATA == retVal)
            {
                IntPtr ptrUniNameInfo = Marshal.AllocHGlobal(uniNameInfoSize);
                try
                {
                    retVal = WNetGetUniversalName(localPath, UNIVERSAL_NAME_INFO_LEVEL, ptrUniNameInfo, ref uniNameInfoSize);
                    if (retVal == NO_ERROR)
                    {
                        uniNameInfo = (UNIVERSAL_NAME_INFO)Marshal.PtrToStructure(ptrUniNameInfo, typeof(UNIVERSAL_NAME_INFO));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(ptrUniNameInfo);
                }
            }
            if (retVal == NO_ERROR)
            {
                uncPath.Append(uniNameInfo.lpUniversalName);
            }
            return retVal;
        }
        /// <summary>
        /// Returns an empty string for empty input. A path not already starting with two
        /// backslashes is swapped for its network form when that lookup succeeds, and otherwise
        /// kept as given.
        /// </summary>
        private string GetQualifiedFileName(string inputfile)
        {
            string fileName = inputfile;
            string qualifiedName = String.Empty;
            if (inputfile.Equals(""))
            {
                return qualifiedName;
            }
            if (!fileName.StartsWith(@"\\"))
            {
                StringBuilder sb = new StringBuilder("");
                if (GetUncPathFromLocalPath(fileName, sb) == NO_ERROR && sb.Length > 0)
                {
                    fileName = sb.ToString();
                }
            }
            qualifiedName = fileName;
            // The checks below run only when the file is not found. A name with a space just
            // before its last dot is tried again without the space and extension: "Co .qbw" gives
            // index 3, and the space at index 2 makes the candidate "Co.QBW".
            if (!(File.Exists(fileName)))
            {
                string temp = fileName;
                int index = temp.LastIndexOf('.');
                if (index > 0 && fileName[index - 1] == ' ')
                {
                    temp = temp.Substring(0, index - 1);
                    temp += @".QBW";
                    fileName = temp;
                    if (File.Exists(fileName))
                    {
                        qualifiedName = fileName;
                    }
                }
                // Reading the access control list decides the reply: an access denial or any other
                // exception clears the name, so the client replies "N/A".
                try
                {
                    new FileInfo(fileName).GetAccessControl();
                }
                catch (UnauthorizedAccessException)
                {
                    qualifiedName = String.Empty;
                }
                catch (PlatformNotSupportedException)
                {
                    // Where access control lists can't be read, a file that exists is kept.
                    if (!File.Exists(fileName))
                    {
                        qualifiedName = String.Empty;
                    }
                }
                catch (System.Exception)
                {
                    qualifiedName = String.Empty;
                }
            }
            return qualifiedName;
        }
        /// <summary>
        /// Prepares a client for the pipe "FDNamedPipeWR" on the local machine, two-way, with
        /// write-through and letting the server impersonate this client; nothing connects until
        /// ConnectToServer.
        /// </summary>
        public Program()
        {
            pipeClientRW = new NamedPipeClientStream(".",
                                            "FDNamedPipeWR",
                                            PipeDirection.InOut,
                                            PipeOptions.WriteThrough,
                                            TokenImpersonationLevel.Impersonation);
        }
        NamedPipeClientStream pipeClientRW;
        StreamString ss;
        /// <summary>
        /// Connect without a timeout blocks until the server offers the pipe, and the StreamString
        /// has to exist before any read or write.
        /// </summary>
        public void ConnectToServer()
        {
            pipeClientRW.Connect();
            ss = new StreamString(pipeClientRW);
        }
        /// <summary>
        /// Any failure while reading, including end of stream, comes back as an empty string, which
        /// RunClient treats as no command.
        /// </summary>
        private string ReadFromServer()
        {
            String readBuffer = String.Empty;
            try
            {
                readBuffer = ss.ReadString();
            }
            catch (System.Exception)
            {
                readBuffer = String.Empty;
            }
            return readBuffer;
        }
        /// <summary>
        /// Write failures are swallowed; a broken pipe is instead noticed by the IsConnected check
        /// in RunClient.
        /// </summary>
        private void WriteToServer(String buf)
        {
            try
            {
                ss.WriteString(buf);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Each pass reads one command and may write one reply. The loop ends on EXIT or once the
        /// pipe is no longer connected; an empty or unknown message is skipped.
        /// </summary>
        public void RunClient()
        {
            string readBuffer = String.Empty;
            bool runClient = true;

            // Client works on the named pipe until all messages from server are delivered ...
            do
            {
                try
                {
                    readBuffer = ReadFromServer();
                }
                catch (System.Exception)
                {
                }
                if (!String.IsNullOrEmpty(readBuffer))
                {
                    switch (readBuffer)
                    {
                        case "Show_Win10":
                            //Sets the thread that created the specified window into the foreground
                            //and activates the window.Keyboard input is directed to the window, and
                            //various visual cues are changed for the user. The system assigns a slightly
                            //higher priority to the thread that created the foreground window than it does
                            //to other threads.
                            try
                            {
                                // Uses this process's main window handle to bring it forward
                                // before anything is shown to the user.
                                SetForegroundWindow(Process.GetCurrentProcess().MainWindowHandle);
                                SetFocus(Process.GetCurrentProcess().MainWindowHandle);
                                ShowWindow(Process.GetCurrentProcess().MainWindowHandle, 5);
                            }
                            catch (System.Exception)
                            {
                            }
                            try
                            {
                                // The message box blocks this loop until the user dismisses it, so
                                // later commands wait in the pipe.
                                MessageBox.Show("Initializing  componets...", "QuickBooks Desktop File Doctor", MessageBoxButtons.OK);		// Prompt for user
                            }
                            catch (System.Exception)
                            {
                            }
                            break;
                        case "EXIT":                // Terminate the Client on Server EXIT command ...
                            runClient = false;
                            break;
                        case "FileDiag":
                            try
                            {
                                SetForegroundWindow(Process.GetCurrentProcess().MainWindowHandle);
                                SetFocus(Process.GetCurrentProcess().MainWindowHandle);
                                ShowWindow(Process.GetCurrentProcess().MainWindowHandle, 5);
                            }
                            catch (System.Exception)
                            {
                            }
                            {
                                // The filter lists the .qbw and .qba extensions; STAShowDialog is
                                // used because a file dialog needs a single-threaded apartment
                                // thread and this one is not marked as such.
                                OpenFileDialog browseAttachedFile = new OpenFileDialog();
                                browseAttachedFile.InitializeLifetimeService();
                                browseAttachedFile.Filter = "QuickBooks Company Files|*.qbw;*.qba";
                                browseAttachedFile.Title = "QuickBooks desktop company file";
                                Program p = new Program();
                                // Call the STA thread
                                DialogResult result = p.STAShowDialog(browseAttachedFile);
                                // The reply is the selected path on OK, "Cancel" when the user
                                // cancels, and "N/A" for any other result.
                                if (result == DialogResult.OK)      // Test result.
                                {
                                    WriteToServer(browseAttachedFile.FileName);
                                }
                                else if (result == DialogResult.Cancel)
                                {
                                    WriteToServer("Cancel");
                                }
                                else
                                {
                                    WriteToServer("N/A");
                                }
                            }
                            break;
                        // The path to resolve arrives as a second message right after the command;
                        // if that read comes back empty, no reply is written.
                        case "UNCPATH":
                            readBuffer = ReadFromServer();
                            if (!string.IsNullOrEmpty(readBuffer))
                            {
                                string uncPath = GetQualifiedFileName(readBuffer);
                                if (!String.IsNullOrEmpty(uncPath))
                                {
                                    WriteToServer(uncPath);
                                }
                                else
                                {
                                    WriteToServer("N/A");
                                }
                            }

                            break;
                        default:
                            break;
                    }
                }
                if (!pipeClientRW.IsConnected)
                { runClient = false; }

            } while (runClient);
        }
        public void Disconnect()
        {
            try
            {
                pipeClientRW.Close();
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Does nothing unless the first argument is exactly "FileOP" in a case-sensitive compare;
        /// otherwise it connects, serves commands until the loop ends, then closes the pipe.
        /// </summary>
        static void Main(string[] args)
        {
            if ((args.Length > 0) && (string.Compare(args[0], "FileOP") == 0))
            {
                Program p = new Program();
                p.ConnectToServer();
                p.RunClient();
                p.Disconnect();
            }
        }
    }
}
