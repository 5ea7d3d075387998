/*
 * Enumerations for a drive's current operation, its connection protocol and whether its
 * authorisation as a Rensara drive is known.
 */
namespace RalviTix.Models;

public enum ActiveOperation
{ 
    /// <summary>
    /// None is the zero value, so a default-initialised ActiveOperation reads as None.
    /// </summary>
    None,
    Tur,
    DevInfo,
    ItdtDevInfo,
    Load,
    Unload,
    Mount,
    MountEject,
    Eject,
    Format,
    CheckRepair,
    RunTest,
    HostValidation,
    FullWrite,
    RetrieveLog,
    FirmwareDownload,
    FirmwareUpgrade,
    ResetTds
}
public enum ConnectionProtocol
{
    Unknown,
    Thunderbolt,
    SAS,
    ISCSI
}
public enum DriveAuthorisation
{
    Unknown,
    Checking,
    Rensara,
    NonRensara
}
