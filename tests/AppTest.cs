using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Cylerio.Support.Tests
{
    /// <summary>
    /// Makes applications as a WPF program would hold them, each product with a folder of its own, removed afterwards.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        private readonly List<string> folders = new List<string>();

        protected CylerioApplication NewApp(string product = null)
        {
            CylerioApplication app = new CylerioApplication
            {
                Product = product ?? "CylerioTest-" + Guid.NewGuid().ToString("N"),
                ProductNamespace = "CylerioTest",
                CurrentVersion = new Version(1, 0),
                AssemblyPath = typeof(CylerioApplication).Assembly.Location,
            };
            // Start would make this folder, but it cannot run without WPF.
            Directory.CreateDirectory(app.LocalPath);
            folders.Add(app.LocalPath);
            return app;
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public virtual void Dispose()
        {
            foreach (string folder in folders)
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
