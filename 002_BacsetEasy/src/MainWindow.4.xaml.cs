using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace BacsetEasy
{
    public partial class MainWindow : Window
    {
        private sealed record LastModeState(
            int ConnectionType,
            int ModbusMode,
            short? LocalMac = null,
            string? ComPort = null,
            int? DiscoveryBaud = null);

        private async Task SafeChangeAddressAsync(System.Threading.CancellationToken token, bool restartForIdentityChange = false, CardSettings? settings = null, IReadOnlyList<string>? identityChanges = null)
        {
            bool verified = false;
            // The trial is charged only when the last delegate returns true, so a restart whose
            // reconnect is not yet verified does not use up an address-change run.
            await ExecuteTrialLimitedAsync(TrialAddressChange, async () =>
            {
                if (restartForIdentityChange)
                {
                    SettingsStatus.Text = "Change accepted; requesting restart and waiting for verified reconnect…";
                    var attempt = await connection.ApplySettingsAndRestartAsync(settings!, CarelFactoryRestartPassword, token);
                    // When the reconnect is not confirmed, the method returns before verified is
                    // set and the settings are left written but unconfirmed.
                    if (!ShowCardChangeReconnect(settings!, identityChanges, attempt))
                    {
                        FooterStatus.Text = "Settings were written but are not yet verified. Reconnect is pending.";
                        return;
                    }
                }
                else
                {
                    await connection.ApplySettingsAsync(settings!, token);
                    SettingsStatus.Text = "Settings acknowledged — reconnecting…";
                    await ReconnectAndVerifyAsync(settings!, token, false);
                }
                // This is reached only after the new address, station and baud were confirmed by
                // reconnecting.
                verified = true;
                SettingsStatus.Text = "✓ Reconnected and verified";
                FooterStatus.Text = $"Card verified at Device Instance {settings.DeviceInstance}, station {settings.StationAddress}, {settings.BaudRate} baud.";
            }, () => verified);
        }

        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshModbusRows();
            // Only selected Modbus rows with a non-blank ASCII Name are counted. This count is the
            // denominator in the final "verified x/y" status.
            var named = rows.Count(x => x.Selected && string.Equals(x.Mode, "Modbus", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Properties["ASCII Name"]));
            if (named == 0)
            {
                MessageBox.Show("There are no named Modbus indexes to program. Choose Load factory defaults for a synchronized or old reset card, or import a Bsetlink CSV when the connected port is the BACnet port.", DraftConfig.AppName);
                return;
            }
            var overwriteNote = ChangedOnlyBox.IsChecked == true
                ? "Only changed selected indexes will be written."
                : "Selected indexes will be written even when they already contain the same value.";
            if (MessageBox.Show($"Program {named} Modbus indexes using Easy Program?{Environment.NewLine}{Environment.NewLine}{overwriteNote}{Environment.NewLine}A restorable backup will be saved before any writes.{Environment.NewLine}Continue only with the installation PI CASO IR controller connected by its Modbus/service cable.", DraftConfig.AppName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            var progress = new Progress<(int done,int total,string name)>(p => { UploadProgress.Value=p.done; UploadStatus.Text=$"{p.done}/{p.total}  {p.name}"; EasyProgramStatus.Text=$"Working: {p.done}/{p.total} {p.name}"; IndexGrid.Items.Refresh(); });
            var backup=Path.ChangeExtension(rowsPath,null)+"_CARD_BACKUP_BEFORE_EASY_PROGRAM_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".csv";
            var token = System.Threading.CancellationToken.None;
            var wroteAny = false;
            // The trial is charged only if at least one row with a value was left selected for
            // writing. An upload where every index already matched costs nothing.
            await ExecuteTrialLimitedAsync(TrialCardProgram, async () =>
            {
                await connection.ReviewNamesAsync(rows, progress, token);
                // The backup is written after the name review and before any upload, so an upload
                // failure still leaves a restorable file.
                await connection.BackupAsync(rows, backup, progress, token);
                var originalSelection = rows.ToDictionary(x=>x,x=>x.Selected);
                // Rows that already match are deselected only for this upload. The finally block
                // restores the user's original selection even if UploadAsync throws.
                try {
                    if (ChangedOnlyBox.IsChecked == true) foreach(var x in rows.Where(x=>x.Selected && x.Result=="Already matches")) x.Selected=false;
                    wroteAny = rows.Any(x => x.Selected && x.Properties.Values.Any(value => !string.IsNullOrWhiteSpace(value)));
                    await connection.UploadAsync(rows, progress, token);
                } finally { foreach(var pair in originalSelection) pair.Key.Selected=pair.Value; }
                IndexGrid.Items.Refresh();
                // Rows that were skipped as already matching count as verified alongside rows that
                // were written and read back.
                var verified=rows.Count(x=>x.Result=="Verified" || x.Result=="Already matches");
                EasyProgramStatus.Text=$"✓ Verified {verified}/{named} indexes. Backup: {Path.GetFileName(backup)}";
                FooterStatus.Text=$"Programming complete — {verified} indexes verified or already matched. Backup saved beside the CSV.";
            }, () => wroteAny);
        }
    }
}
