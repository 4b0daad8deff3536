/*
 * Describe where a board can be reached for a firmware update and which firmware and bootloader
 * versions it reports. The internal Ethernet peer description adds board, sender and host
 * identity.
 */
using System;
using System.Net;

namespace Mint.Abstractions.Services;

public interface IDeviceLocationForFWUpdate {
    bool IsInBootloaderMode { get; }
    IPAddress? Address { get; }
    Version FirmwareVersionParsed { get; }
    Version BootloaderVersionParsed { get; }
}

internal interface IEthMotorBoardPeerDescription : IDeviceLocationForFWUpdate {
    string HardwareAddress { get; }
    string BoardName { get; }
    /// <summary>
    /// Redeclared with new, so an implementation may supply these apart from the inherited members
    /// or cover both with one property.
    /// </summary>
    new bool IsInBootloaderMode { get; }
    string SenderGUID { get; }
    new IPAddress? Address { get; }
    string PcName { get; }
    bool IsSameComputer { get; }
    IPAddress AddressLoopBackIfSamePC { get; }
    new Version FirmwareVersionParsed { get; }
    new Version BootloaderVersionParsed { get; }
}
