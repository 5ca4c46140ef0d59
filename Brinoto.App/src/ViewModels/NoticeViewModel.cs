namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// One transient message shown to the user in reaction to a command.
    /// </summary>
    public sealed class NoticeViewModel
    {
        /// <summary>
        /// Kind defaults to Other; App drops a Connected notice when the connection is no longer
        /// online.
        /// </summary>
        public NoticeViewModel(string text, NoticeSeverity severity, NoticeKind kind = NoticeKind.Other)
        {
            Text = text;
            Severity = severity;
            Kind = kind;
        }

        /// <summary>The readable sentence.</summary>
        public string Text { get; private set; }

        public NoticeSeverity Severity { get; private set; }

        public NoticeKind Kind { get; private set; }
    }
}
