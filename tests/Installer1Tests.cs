using System;
using System.IO;
using Xunit;

/// <summary>
/// Each test gets its own temp root with the install folder and a non-empty sibling folder, so
/// removing the sibling is checked on a folder with content.
/// </summary>
public class Installer1Tests : IDisposable
{
    private readonly string m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string m_installDir;
    private readonly string m_siblingDir;

    public Installer1Tests()
    {
        m_installDir = Path.Combine(m_root, "DataVS2");
        m_siblingDir = Path.Combine(m_root, "SVS2");
        Directory.CreateDirectory(m_installDir);
        Directory.CreateDirectory(Path.Combine(m_siblingDir, "bin"));
        File.WriteAllText(Path.Combine(m_siblingDir, "bin", "app.cfg"), "x");
    }

    public void Dispose()
    {
        Directory.Delete(m_root, true);
    }

    [Fact]
    public void AfterInstallRemovesOnlyTheSibling()
    {
        SetupHost.Program.Run("install", m_installDir);
        Assert.False(Directory.Exists(m_siblingDir));
        Assert.True(Directory.Exists(m_installDir));

        // A second install into a folder with no such sibling must leave that folder in place.
        string otherDir = Path.Combine(m_root, "Other");
        Directory.CreateDirectory(otherDir);
        SetupHost.Program.Run("install", otherDir);
        Assert.True(Directory.Exists(otherDir));
    }

    [Fact]
    public void AfterUninstallRemovesBoth()
    {
        SetupHost.Program.Run("uninstall", m_installDir);
        Assert.False(Directory.Exists(m_siblingDir));
        Assert.False(Directory.Exists(m_installDir));

        // Uninstall with a null folder must not throw, or the test fails.
        SetupHost.Program.Run("uninstall", null);
    }
}
