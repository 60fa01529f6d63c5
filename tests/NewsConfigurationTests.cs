/*
 * Checks NewsConfiguration through its interface against the local machine registry, using the key
 * paths that NewsConfiguration exposes itself. The constructor deletes both vendor trees, so each
 * test begins with no DSM, server or mode key and creates only the keys its case needs.
 */
using System.Diagnostics;
using System.IO;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using Microsoft.Win32;
using Xunit;

// The registry and the stand-in's state are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NewsConfigurationTests
{
    const string ManKey = @"Software\IxmeZo Group\MAN";
    readonly INewsClientConfiguration news = new NewsConfiguration();

    public NewsConfigurationTests()
    {
        // Passing false makes the delete a no-op when the tree is absent, as on the first run.
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\IxmeZo", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\IxmeZo Group", false);
    }

    [Fact]
    public void SetDSMThenGetDSMUsesTheNewKey()
    {
        // The new DSM key must exist beforehand; the next test shows which key is used when it
        // does not.
        Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_DSMKey);
        string dsm = null;

        Assert.True(news.SetDSM("dsm-a"));
        Assert.True(news.GetDSM(ref dsm));

        Assert.Equal("dsm-a", dsm);
        Assert.Equal("dsm-a", Registry.LocalMachine.OpenSubKey(NewsConfiguration.m_DSMKey).GetValue("FSM1"));
    }

    [Fact]
    public void DSMFallsBackToTheOldKeyAndFailsWithoutEither()
    {
        string dsm = null;
        // With neither DSM key present, the read reports false.
        Assert.False(news.GetDSM(ref dsm));

        Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_DSMKeyOld);
        Assert.True(news.SetDSM("dsm-old"));
        Assert.True(news.GetDSM(ref dsm));

        Assert.Equal("dsm-old", dsm);
        // Writing through the old key must not create the new one.
        Assert.Null(Registry.LocalMachine.OpenSubKey(NewsConfiguration.m_DSMKey));
    }

    [Fact]
    public void SetDSMEndsTheRunningEditor()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string editor = Path.Combine(dir, "AuroraEdit");
        // Copying sleep under the editor's name gives a process with that name that runs for 60
        // seconds; SetDSM is expected to end it within 5 seconds.
        Process.Start("cp", "/bin/sleep " + editor).WaitForExit();
        Process running = Process.Start(editor, "60");

        Assert.True(news.SetDSM("dsm-a"));

        Assert.True(running.WaitForExit(5000));
    }

    [Fact]
    public void SetDatabaseServersWritesBothAndAnEmptySecondRemovesFSM2()
    {
        // No MAN key is created first, so SetDatabaseServers has to create it.
        Assert.True(news.SetDatabaseServers("fsm-a", "fsm-b"));
        RegistryKey man = Registry.LocalMachine.OpenSubKey(ManKey);
        Assert.Equal("fsm-a", man.GetValue("FSM1"));
        Assert.Equal("fsm-b", man.GetValue("FSM2"));

        Assert.True(news.SetDatabaseServers("fsm-c", ""));
        man = Registry.LocalMachine.OpenSubKey(ManKey);
        Assert.Equal("fsm-c", man.GetValue("FSM1"));
        Assert.Null(man.GetValue("FSM2"));
    }

    [Fact]
    public void SetModeThenGetMode()
    {
        Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_pseudoKey);
        // Starting at -1 proves that GetMode wrote the value.
        int mode = -1;

        Assert.True(news.SetMode(1));
        Assert.True(news.GetMode(ref mode));

        Assert.Equal(1, mode);
    }

    [Fact]
    public void ModePrefersTheOldKeyWhenBothExist()
    {
        Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_pseudoKey).SetValue("PseudoModeEnabled", 0);
        Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_pseudoKeyOld);
        int mode = -1;

        // With both mode keys present, the old key is written and read, while the new key keeps
        // its 0.
        Assert.True(news.SetMode(2));
        Assert.True(news.GetMode(ref mode));

        Assert.Equal(2, mode);
        Assert.Equal(2, Registry.LocalMachine.OpenSubKey(NewsConfiguration.m_pseudoKeyOld).GetValue("PseudoModeEnabled"));
        Assert.Equal(0, Registry.LocalMachine.OpenSubKey(NewsConfiguration.m_pseudoKey).GetValue("PseudoModeEnabled"));
    }
}
