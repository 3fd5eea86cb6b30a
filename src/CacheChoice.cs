namespace SuiteApp
{
    /// <summary>A cache category: its label, the browser process, the data root and how to walk it; the detail is not read.</summary>
    internal sealed class CacheChoice
    {
        public CacheChoice(string label, string detail, string process, string root, string layout, bool oldOnly)
        {
            Label = label; Process = process; Root = root; Layout = layout; OldOnly = oldOnly;
        }
        public string Label { get; }
        public string Process { get; }
        public string Root { get; }
        /// <summary>"chromium", "firefox" or "temp": which folders beneath Root hold the cache.</summary>
        public string Layout { get; }
        /// <summary>Only files last changed at least seven days ago.</summary>
        public bool OldOnly { get; }
    }
}
