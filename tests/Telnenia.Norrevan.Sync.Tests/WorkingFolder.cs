using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telnenia.Norrevan.Sync.Tests
{
    /// <summary>
    /// Runs a test in a new temporary working folder, as the program runs in its own folder.
    /// </summary>
    public abstract class WorkingFolder : IDisposable
    {
        private readonly string _previous = Directory.GetCurrentDirectory();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "norrevan-" + Guid.NewGuid().ToString("N"));

        protected WorkingFolder()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(_previous);
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
