using System;
using System.IO;
using Xunit;

// Every test points LocalApplicationData at its own folder, which is process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipFinder.Tests;

/// <summary>
/// A temporary LocalApplicationData (XDG_DATA_HOME here) so no test touches a real profile.
/// </summary>
public abstract class TestProfile : IDisposable
{
    protected TestProfile()
    {
        Folder = Path.Combine(Path.GetTempPath(), "clipfinder-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    protected string Folder { get; }

    protected string AuthFolder => Path.Combine(Folder, "FenviTro", "ClipFinder", "Auth");

    public void Dispose()
    {
        Directory.Delete(Folder, true);
        GC.SuppressFinalize(this);
    }
}
