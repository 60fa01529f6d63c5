/*
 * Reads a command word from the first argument, makes one call on the news client settings, the
 * iSCSI service state or the initiator's portals, and prints the returned bool, plus the ref value
 * for the two get commands. The exit code tells only how dispatch ended: 0 after any call that
 * returned, even one that returned false, 1 when a SanConfigException was thrown, and 2 for a
 * missing or unknown command.
 */
using System;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

/// <summary>
/// Plays the part of the SAN configuration program: creates the library's classes, holds them by
/// their interfaces and makes one call per run.
/// </summary>
static class Program
{
    const string Usage = "commands: set-dsm NAME | get-dsm | set-servers FSM1 [FSM2] | set-mode N | get-mode | is-online"
        + " | take-offline | bring-online | add-portal ADDRESS PORT primary|backup | delete-portal ADDRESS PORT | purge";

    static int Main(string[] args)
    {
        INewsClientConfiguration news = new NewsConfiguration();
        // One object backs both interface views, so the service commands and the portal commands
        // act on the same instance.
        iScsiInitiatorConfiguration initiator = new iScsiInitiatorConfiguration();
        IiScsiInitiatorConfiguration portals = initiator;
        IDeviceState service = initiator;
        string dsm = null;
        int mode = 0;

        try
        {
            // With no arguments, the empty string falls through to the usage message.
            switch (args.Length == 0 ? "" : args[0])
            {
                case "set-dsm": Console.WriteLine(news.SetDSM(args[1])); break;
                case "get-dsm": Console.WriteLine(news.GetDSM(ref dsm) + " " + dsm); break;
                case "set-servers": Console.WriteLine(news.SetDatabaseServers(args[1], args.Length > 2 ? args[2] : "")); break;
                case "set-mode": Console.WriteLine(news.SetMode(int.Parse(args[1]))); break;
                case "get-mode": Console.WriteLine(news.GetMode(ref mode) + " " + mode); break;
                case "is-online": Console.WriteLine(service.IsOnline()); break;
                case "take-offline": Console.WriteLine(service.TakeOffline()); break;
                case "bring-online": Console.WriteLine(service.BringOnline()); break;
                // Any third word other than primary, not just backup, records a backup portal.
                case "add-portal": Console.WriteLine(portals.AddIScsiTargetPortal(args[1], int.Parse(args[2]), args[3] == "primary")); break;
                case "delete-portal": Console.WriteLine(portals.DeleteIScsiTargetPortal(args[1], int.Parse(args[2]))); break;
                case "purge": Console.WriteLine(portals.PurgeInitiatorConfiguration()); break;
                default: Console.Error.WriteLine(Usage); return 2;
            }
        }
        catch (SanConfigException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        return 0;
    }
}
