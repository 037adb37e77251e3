/*
 * Value-equal record of BACnet link settings, with defaulted router address, discovery attempts
 * and reply window.
 */
namespace BacsetEasy;

public sealed record BacnetConnectionOptions(
    string Transport,
    string LocalIp,
    string ComPort,
    int BaudRate,
    short LocalMac,
    string RouterIp = "",
    int DiscoveryAttempts = 3,
    int ReplyWindowMilliseconds = 7000
);
