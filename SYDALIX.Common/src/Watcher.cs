namespace SYDALIX.Common
{
    using System.IO;

    /// <summary>
    /// Watches one folder and raises Created and Changed for the files in it.
    /// </summary>
    internal class Watcher : FileSystemWatcher
    {
        public Watcher(string path) : base(path)
        {
            this.EnableRaisingEvents = true;
        }
    }
}
