/*
 * Maps key chords to user actions, where the screen matters only for the Ctrl+Shift+A advanced-fix
 * chord, which is accepted just on the two file-select screens. Callers check Supported first and
 * then fetch the action with GetAction.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace DBRepairTool
{
    /// <summary>
    /// The tool's hot keys. The advanced options are reached from the file-select screens only.
    /// </summary>
    internal class HotKeys
    {
        /// <summary>
        /// Keys are whole chords with their modifiers, so Ctrl+L matches only Keys.Control |
        /// Keys.L, and Ctrl+Shift+L is a different value that is not found.
        /// </summary>
        private readonly Dictionary<Keys, UserAction> m_keys = new Dictionary<Keys, UserAction>
        {
            { Keys.Control | Keys.Shift | Keys.A, UserAction.AdvancedFix },
            { Keys.Control | Keys.L, UserAction.ViewLog },
            { Keys.Control | Keys.R, UserAction.ViewReadMeFile },
            { Keys.Control | Keys.B, UserAction.ViewBackupFolder },
            { Keys.Control | Keys.F, UserAction.SendFeedBack },
            { Keys.Control | Keys.U, UserAction.UploadLog }
        };

        public bool Supported(Screen screen, Keys keyData)
        {
            UserAction action;
            if (!m_keys.TryGetValue(keyData, out action))
            {
                return false;
            }
            return action != UserAction.AdvancedFix || screen == Screen.FileSelect || screen == Screen.FileSelectWithMessage;
        }

        public UserAction GetAction(Screen screen, Keys keyData)
        {
            // The indexer throws KeyNotFoundException for a chord not in the table, so call this
            // only after Supported returned true.
            return m_keys[keyData];
        }
    }
}
