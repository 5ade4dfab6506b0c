/*
 * Declares the delegates and argument types through which the controller asks the window to change
 * screen, show a status, close, come to the front, show results or disable its close button.
 */
using System;

namespace DBRepairTool
{
    public delegate void ScreenChangeEventHandler(object sender, ScreenChangeEventArgs e);
    public delegate void StatusMessageChangeEventHandler(object sender, StatusMessageChangeEventArgs e);
    public delegate void CloseApplicationEventHandler();
    public delegate void BringApplicationToFrontEventHandler();
    public delegate void NetworkDiagnosisMsgChangeEventhandler(object sender, NetworkDiagnosisMsgChangeEventArgs e);
    public delegate void UpdateTrackingHandler();
    public delegate void CloseBtnGrayOutEventHandler();

    public class ScreenChangeEventArgs : EventArgs
    {
        public ScreenChangeEventArgs(Screen nextScreen)
        {
            NextScreen = nextScreen;
        }

        public Screen NextScreen { get; private set; }
    }

    public class StatusMessageChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The short form leaves ExtraMessage empty and Percent at zero, for states that show only
        /// Message.
        /// </summary>
        public StatusMessageChangeEventArgs(UpdateState state, string message)
            : this(state, message, string.Empty, 0)
        {
        }

        public StatusMessageChangeEventArgs(UpdateState state, string message, string extraMessage, int percent)
        {
            State = state;
            Message = message;
            ExtraMessage = extraMessage;
            Percent = percent;
        }

        public UpdateState State { get; private set; }
        public string Message { get; private set; }
        public string ExtraMessage { get; private set; }
        public int Percent { get; private set; }
    }

    /// <summary>
    /// Carries no data; the event only signals that the network diagnosis message changed.
    /// </summary>
    public class NetworkDiagnosisMsgChangeEventArgs : EventArgs
    {
    }
}
