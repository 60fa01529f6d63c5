/*
 * Exercises iScsiInitiatorConfiguration against the service status files in the STUB_STATE_DIR
 * folder, which ServiceController reads and writes, and against two registry keys: the designated
 * portal record and the CvfsPM service's DependOnService list. Targets are loopback TcpListeners,
 * left open when reachability must succeed and already stopped when it must fail. Install and
 * Status write and read a service's status file directly, and an extra NAME.fails file makes that
 * service's Start leave it Stopped.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Microsoft.Win32;
using Xunit;

public class iScsiInitiatorConfigurationTests
{
    const string PortalKey = @"Software\IxmeZo\iSCSIInitiatorConfiguration";
    const string CvfsPMKey = @"System\CurrentControlSet\Services\CvfsPM";
    /// <summary>
    /// The variable must name an existing folder, or every test fails in its constructor.
    /// </summary>
    readonly string services = Environment.GetEnvironmentVariable("STUB_STATE_DIR");
    readonly iScsiInitiatorConfiguration initiator = new iScsiInitiatorConfiguration();

    public iScsiInitiatorConfigurationTests()
    {
        // As Windows and the initiator stand before each test: no services, no portals.
        foreach (string file in Directory.GetFiles(services))
            File.Delete(file);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\IxmeZo", false);
        Registry.LocalMachine.DeleteSubKeyTree(CvfsPMKey, false);
    }

    void Install(string service, string status)
    {
        File.WriteAllText(Path.Combine(services, service), status);
    }

    string Status(string service)
    {
        return File.ReadAllText(Path.Combine(services, service));
    }

    [Fact]
    public void ServiceGoesOfflineAndOnline()
    {
        IDeviceState device = initiator;
        Install("MSiSCSI", "Running");

        Assert.True(device.IsOnline());
        Assert.True(device.TakeOffline());
        Assert.Equal("Stopped", Status("MSiSCSI"));
        Assert.False(device.IsOnline());
        // Taking an already stopped service offline returns false rather than throwing.
        Assert.False(device.TakeOffline());
        Assert.True(device.BringOnline());
        Assert.Equal("Running", Status("MSiSCSI"));
        Assert.True(device.IsOnline());
    }

    [Fact]
    public void MissingServiceThrows()
    {
        // No MSiSCSI status file exists, so reading its status throws InvalidOperationException,
        // which the initiator is expected to turn into a SanConfigException.
        Assert.Throws<SanConfigException>(() => initiator.IsOnline());
    }

    [Fact]
    public void AddPortalRecordsItAddsTheDependencyOnceAndDeleteRemovesIt()
    {
        // Port 0 lets the system choose a free port, which is read back once the listener has
        // started.
        TcpListener target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        int port = ((IPEndPoint)target.LocalEndpoint).Port;
        Registry.LocalMachine.CreateSubKey(CvfsPMKey).SetValue("DependOnService", new[] { "Afd" }, RegistryValueKind.MultiString);

        Assert.True(initiator.AddIScsiTargetPortal("127.0.0.1", port, true));
        // The second identical add must succeed without appending MSiSCSI again, so the list keeps
        // Afd first and holds MSiSCSI once.
        Assert.True(initiator.AddIScsiTargetPortal("127.0.0.1", port, true));

        Assert.Equal("127.0.0.1", Registry.LocalMachine.OpenSubKey(PortalKey).GetValue("PrimaryDesignatedPortal"));
        Assert.Equal(new[] { "Afd", "MSiSCSI" }, Registry.LocalMachine.OpenSubKey(CvfsPMKey).GetValue("DependOnService"));

        Assert.True(initiator.DeleteIScsiTargetPortal("127.0.0.1", port));
        // Delete removes the value but keeps the portal key itself.
        Assert.Null(Registry.LocalMachine.OpenSubKey(PortalKey).GetValue("PrimaryDesignatedPortal"));
        target.Stop();
    }

    [Fact]
    public void AddPortalRejectsABadAddressAndThrowsForAnUnreachableTarget()
    {
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Stopping the listener leaves the port with nothing listening, so the target cannot be
        // reached there.
        closed.Stop();

        Assert.False(initiator.AddIScsiTargetPortal("not a host", 3260, true));
        Assert.Throws<SanConfigException>(() => initiator.AddIScsiTargetPortal("127.0.0.1", port, true));
        // Neither failure may create the portal key.
        Assert.Null(Registry.LocalMachine.OpenSubKey(PortalKey));
    }

    [Fact]
    public void DeletingAPortalThatIsGoneSucceedsAndLeavesTheRecord()
    {
        Registry.LocalMachine.CreateSubKey(PortalKey).SetValue("BackupDesignatedPortal", "127.0.0.1");

        // No portal was added through the initiator, yet deleting it succeeds and the stored
        // record stays.
        Assert.True(initiator.DeleteIScsiTargetPortal("127.0.0.1", 3260));

        Assert.Equal("127.0.0.1", Registry.LocalMachine.OpenSubKey(PortalKey).GetValue("BackupDesignatedPortal"));
    }

    [Fact]
    public void PurgeRestartsTheServicesAndDropsTheRecordAndTheDependency()
    {
        Install("MSiSCSI", "Running");
        Install("CvfsPM", "Running");
        Registry.LocalMachine.CreateSubKey(PortalKey).SetValue("PrimaryDesignatedPortal", "127.0.0.1");
        // The lower-case msiscsi entry is still expected to be removed, so the name match ignores
        // case.
        Registry.LocalMachine.CreateSubKey(CvfsPMKey).SetValue("DependOnService", new[] { "msiscsi", "Afd" }, RegistryValueKind.MultiString);

        Assert.True(initiator.PurgeInitiatorConfiguration());

        Assert.Equal("Running", Status("MSiSCSI"));
        Assert.Equal("Running", Status("CvfsPM"));
        Assert.Null(Registry.LocalMachine.OpenSubKey(PortalKey));
        Assert.Equal(new[] { "Afd" }, Registry.LocalMachine.OpenSubKey(CvfsPMKey).GetValue("DependOnService"));
    }

    [Fact]
    public void PurgeFailsWithoutThePortMapperOrWhenAServiceFailsToStart()
    {
        Install("MSiSCSI", "Running");
        // Without a CvfsPM status file, the purge returns false instead of throwing.
        Assert.False(initiator.PurgeInitiatorConfiguration());

        Install("CvfsPM", "Running");
        Install("CvfsPM.fails", "");
        Assert.False(initiator.PurgeInitiatorConfiguration());
        // A failed start leaves CvfsPM Stopped, and the purge reports false.
        Assert.Equal("Stopped", Status("CvfsPM"));

        File.Delete(Path.Combine(services, "CvfsPM.fails"));
        Install("MSiSCSI.fails", "");
        Registry.LocalMachine.CreateSubKey(PortalKey).SetValue("PrimaryDesignatedPortal", "127.0.0.1");
        Assert.False(initiator.PurgeInitiatorConfiguration());
        Assert.Equal("Stopped", Status("MSiSCSI"));
        // When MSiSCSI fails to restart, the portal record must survive.
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(PortalKey));
    }
}
