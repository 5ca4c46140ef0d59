using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Brinoto.App.Views
{
    /// <summary>
    /// Plain text on the Windows clipboard. Another program may hold the clipboard open for a
    /// moment, so each access is tried a few times before it is reported as busy.
    /// </summary>
    public static class ClipboardText
    {
        public enum ReadOutcome
        {
            Text,
            Empty,
            Busy,
        }

        private const int Attempts = 5;
        private const int PauseMilliseconds = 40;

        /// <summary>Puts the text on the clipboard; a clipboard that stays busy keeps what it had.</summary>
        public static void Write(string text)
        {
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text ?? string.Empty, true);
                    return;
                }
                catch (ExternalException)
                {
                    // COMException is an ExternalException: CLIPBRD_E_CANT_OPEN while another
                    // program holds it.
                    Thread.Sleep(PauseMilliseconds);
                }
            }
        }

        public static ReadOutcome TryRead(out string text)
        {
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                try
                {
                    text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    return string.IsNullOrEmpty(text) ? ReadOutcome.Empty : ReadOutcome.Text;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(PauseMilliseconds);
                }
            }
            text = null;
            return ReadOutcome.Busy;
        }
    }
}
