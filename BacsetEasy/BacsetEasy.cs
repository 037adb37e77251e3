/*
 * Writes a card's address settings, waits until the card can be reached again under the new
 * identity, and then optionally rereads the loaded index metadata. Alongside this are plain
 * records for Modbus read parameters, read results and discovered units. When identity changes
 * need a restart, the settings are written with a restart request, and the reconnect prompt
 * decides whether to carry on. Otherwise the settings are applied directly. Both paths then go
 * through ReconnectAndVerifyAsync, and success is reported only after it completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Collections.Concurrent;
using NModbus;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xaml;
using TellaNex.Licensing;
using Microsoft.VisualBasic;

namespace BacsetEasy;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true once the reconnect is verified, even if the later index reread fails.
    /// Exceptions from writing or reconnecting propagate to the caller instead of producing a false
    /// result.
    /// </summary>
    async Task<bool> ApplyCardAddressChangeAsync(CardSettings settings, IReadOnlyList<string> identityChanges, bool restartForIdentityChange, CancellationToken token)
    {
        var verified = false;

        if (restartForIdentityChange)
        {
            EasyAddressStatus.Text = "Change accepted; requesting restart and waiting for verified reconnect…";
            var restartAttempt = await connection.ApplySettingsAndRestartAsync(settings, CarelFactoryRestartPassword, token);
            // When the restart is not acknowledged or the reconnect is postponed, the method returns
            // early with false and leaves the connection panel on the last verified values.
            if (!ShowCardChangeReconnect(settings, identityChanges, restartAttempt))
            {
                EasyAddressStatus.Text = "Settings were written but are not yet verified. The connection panel still shows the last verified values.";
                FooterStatus.Text = "Reconnect pending.";
                return verified;
            }
            // This path passes true as the last argument, while the direct-apply path passes
            // false.
            await ReconnectAndVerifyAsync(settings, token, true);
        }
        else
        {
            await connection.ApplySettingsAsync(settings, token);
            EasyAddressStatus.Text = "Address acknowledged. Waiting for card…";
            await ReconnectAndVerifyAsync(settings, token, false);
        }

        verified = true;
        EasyAddressStatus.Text = $"✓ Reconnected and verified Device {settings.DeviceInstance}.";
        FooterStatus.Text = $"Address change complete — connected as Device Instance {settings.DeviceInstance}.";

        // With no loaded rows, the method returns true right after verification and leaves the
        // grid untouched.
        if (rows.Count > 0)
        {
            // Progress<T> runs its callback on the context where it was created, so the status
            // text and the grid refresh are updated on the UI thread.
            var progress = new Progress<(int Done, int Total, string Message)>(p =>
            {
                EasyAddressStatus.Text = $"Reading indexes {p.Done}/{p.Total}…";
                IndexGrid.Items.Refresh();
            });
            try
            {
                await connection.ReadIndexMetadataAsync(rows, progress, token);
                EasyAddressStatus.Text = $"✓ Reconnected as Device {settings.DeviceInstance}; loaded indexes read successfully.";
                FooterStatus.Text = "Address change, reconnect, and focused index read complete.";
            }
            catch (Exception rereadEx)
            {
                EasyAddressStatus.Text = $"✓ Reconnected as Device {settings.DeviceInstance}. Index reread did not finish.";
                FooterStatus.Text = $"Address change succeeded. Optional index reread failed: {rereadEx.Message}";
                // When HandlePossibleConnectionLossAsync returns true, no dialog is shown.
                // Otherwise the user is told that the address change succeeded and only the reread
                // needs retrying.
                if (!await HandlePossibleConnectionLossAsync(rereadEx))
                    MessageBox.Show($"The Device Instance was changed successfully and FieldLink reconnected as Device {settings.DeviceInstance}.\n\nThe optional index reread did not finish:\n{rereadEx.Message}\n\nYou can retry Read indexes now without changing the address again.",
                        "Address changed — index read incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        return verified;
    }
}
/// <summary>
/// Groups the parameters for one Modbus read: the network endpoint, serial line settings, unit id,
/// data type, and the start address plus register count.
/// </summary>
public sealed record ModbusReadOptions(bool Tcp, string Host, int Port, string ComPort, int BaudRate,
    Parity Parity, StopBits StopBits, byte UnitId, string DataType, ushort StartAddress, ushort Count);

/// <summary>
/// Holds one register's value, already formatted as strings in several forms, with an optional
/// Carel point and type that default to empty.
/// </summary>
public sealed record ModbusValue(ushort Address, string Register, string Decimal, string Hex, string Signed,
    string CarelPoint = "", string CarelType = "");

public sealed record ModbusDevice(byte UnitId, string Description);
