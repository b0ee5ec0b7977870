/*
 * Names of individual relays in the relays CAN message.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Relay names for the relays CAN message.
/// </summary>
public static class RelayNames
{
    public const string Electronic    = "Electronic";
    public const string OilPump       = "OilPump";
    public const string DepositCooler = "DepositCooler";
    public const string DepositHeater = "DepositHeater";
    /// <summary>
    /// DirectionRight holds "Reserve" and DirectionLeft holds "Direction", so code that matches
    /// relay names sees those strings, not the member names.
    /// </summary>
    public const string DirectionRight = "Reserve";
    public const string Counter       = "Counter";
    public const string DirectionLeft = "Direction";
    public const string TinCooler     = "TinCooler";
    public const string Pulse4Signal  = "Pulse4Signal";
    public const string Flasher       = "Flasher";
}
