using System;
using System.IO;

namespace IxvaBex.Tests
{
    /// <summary>A fresh folder for each test, deleted after it.</summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        protected string FilePath(params string[] names) => Path.Combine(dir, Path.Combine(names));

        public void Dispose() => Directory.Delete(dir, true);
    }
}
