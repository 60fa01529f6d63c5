namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// The news editing client's database server and mode settings.
    /// </summary>
    public interface INewsClientConfiguration
    {
        bool SetDSM(string dsmName);
        bool SetDatabaseServers(string fsm1, string fsm2);
        bool SetMode(int pseudoMode);
        bool GetDSM(ref string dsmName);
        bool GetMode(ref int pseudoMode);
    }
}
