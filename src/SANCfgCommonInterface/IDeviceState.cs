namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// The state of a device's service.
    /// </summary>
    public interface IDeviceState
    {
        bool IsOnline();
        bool TakeOffline();
        bool BringOnline();
    }
}
