namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// The designated portals of the iSCSI initiator.
    /// </summary>
    public interface IiScsiInitiatorConfiguration
    {
        bool AddIScsiTargetPortal(string targetIp, int targetSocket, bool isPrimary);
        bool DeleteIScsiTargetPortal(string targetIp, int targetSocket);
        bool PurgeInitiatorConfiguration();
    }
}
