using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BacsetEasy;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each of these fields is assigned once, in InitializeComponent, and stays null until that
    /// method runs.
    /// </summary>
    internal TextBlock ProtocolBadge;
    internal TextBlock HeaderTitle;
    internal Border ConnectionPanel;
    internal TextBlock ConnectionSubtitle;
    internal ComboBox TransportBox;
    internal StackPanel IpOptions;
    internal TextBox LocalIpBox;
    internal StackPanel RouterOptions;
    internal TextBox RouterIpBox;
    internal StackPanel SerialOptions;
    internal ComboBox ComPortBox;
    internal ComboBox DiscoveryBaudBox;
    internal Button BaudTestButton;
    internal TextBlock BaudTestStatus;
    internal TextBox LocalMacBox;
    internal StackPanel BacnetDiscoveryPanel;
    internal Button DiscoverButton;
    internal ListBox DeviceList;
    internal TextBlock DeviceDetails;
    internal TextBlock ConnectionTip;
    internal TabControl MainTabs;
    internal TabItem EasyTab;
    internal TextBlock EasyConnectStatus;
    internal Button EasyProgramButton;
    internal Button QuickProgramButton;
    internal CheckBox ChangedOnlyBox;
    internal TextBlock EasyProgramStatus;
    internal TextBox EasyInstanceBox;
    internal TextBox EasyStationBox;
    internal ComboBox EasyBaudBox;
    internal Button EasyAddressButton;
    internal Button EasyReadButton;
    internal TextBlock EasyAddressStatus;
    internal TabItem CardSettingsTab;
    internal TextBox DeviceInstanceBox;
    internal TextBox StationBox;
    internal TextBox MaxMasterBox;
    internal TextBox MaxFramesBox;
    internal ComboBox BaudBox;
    internal TextBox MaxAnalogBox;
    internal TextBox MaxIntegerBox;
    internal TextBox MaxDigitalBox;
    internal TextBlock SettingsValidationStatus;
    internal Button ApplySettingsButton;
    internal TextBlock SettingsStatus;
    internal TabItem IndexNamesTab;
    internal DataGrid IndexGrid;
    internal ProgressBar UploadProgress;
    internal TextBlock UploadStatus;
    internal TabItem BacnetPointsTab;
    internal Grid BacnetExplorerGrid;
    internal RowDefinition BacnetTopGap;
    internal RowDefinition BacnetBottomGap;
    internal StackPanel BacnetPageHeader;
    internal Expander BacnetManualPanel;
    internal ComboBox BacnetObjectTypeBox;
    internal TextBox BacnetObjectInstanceBox;
    internal Button BacnetReadAllButton;
    internal TextBlock BacnetReadResult;
    internal TextBlock BacnetPresentValueResult;
    internal TextBlock BacnetObjectNameResult;
    internal TextBlock BacnetDescriptionResult;
    internal TextBlock BacnetUnitsResult;
    internal Button BacnetExpandButton;
    internal ComboBox BacnetRangeTypeBox;
    internal TextBox BacnetRangeFromBox;
    internal TextBox BacnetRangeToBox;
    internal TextBox BacnetPollSecondsBox;
    internal ToggleButton BacnetPollButton;
    internal DataGrid BacnetPointsGrid;
    internal TextBlock BacnetDiscoveryStatus;
    internal Border BacnetExpertPanel;
    internal CheckBox BacnetWriteEnableBox;
    internal Grid BacnetWritePanel;
    internal TextBox BacnetWritePropertyBox;
    internal ComboBox BacnetValueTypeBox;
    internal TextBox BacnetWriteValueBox;
    internal TabItem MaintenanceTab;
    internal TextBlock MaintenanceStatus;
    internal TabItem ModbusTab;
    internal ComboBox ModbusModeBox;
    internal TextBlock ModbusPageTitle;
    internal TextBlock ModbusPageSubtitle;
    internal TextBlock ModbusStatus;
    internal ComboBox ModbusTransportBox;
    internal StackPanel ModbusRtuOptions;
    internal ComboBox ModbusComBox;
    internal ComboBox ModbusBaudBox;
    internal ComboBox ModbusParityBox;
    internal ComboBox ModbusStopBitsBox;
    internal StackPanel ModbusTcpOptions;
    internal TextBox ModbusHostBox;
    internal TextBox ModbusPortBox;
    internal TextBox ModbusUnitBox;
    internal WrapPanel GenericReadPanel;
    internal ComboBox ModbusDataTypeBox;
    internal TextBox ModbusStartBox;
    internal TextBox ModbusCountBox;
    internal StackPanel GenericWriteSection;
    internal CheckBox ModbusWriteEnableBox;
    internal WrapPanel ModbusWritePanel;
    internal TextBox ModbusWriteAddressBox;
    internal TextBox ModbusWriteValueBox;
    internal Button ModbusWriteButton;
    internal Border CarelReadPanel;
    internal ComboBox CarelProfileBox;
    internal ComboBox CarelTypeBox;
    internal TextBox CarelIndexStartBox;
    internal TextBox CarelIndexCountBox;
    internal TextBlock CarelProfileStatus;
    internal CheckBox CarelWriteEnableBox;
    internal WrapPanel CarelWritePanel;
    internal TextBox CarelWriteIndexBox;
    internal TextBox CarelWriteValueBox;
    internal TextBox ModbusScanStartBox;
    internal TextBox ModbusScanEndBox;
    internal Button ModbusDiscoverButton;
    internal ComboBox ModbusDiscoveredBox;
    internal WrapPanel GenericIndexScanPanel;
    internal TextBox ModbusIndexStartBox;
    internal TextBox ModbusIndexEndBox;
    internal Button ModbusIndexScanButton;
    internal DataGrid ModbusGrid;
    internal DataGridTextColumn CarelPointColumn;
    internal TabItem SettingsTab;
    internal Border LicenseStatusPanel;
    internal TextBlock LicenseStateText;
    internal TextBlock LicenseStatusDetails;
    internal TextBlock LicenseProductText;
    internal TextBlock LicenseLastCheckedText;
    internal TextBlock LicenseExpiryText;
    internal TextBlock LicenseAccessText;
    internal TextBox LicenseEmailBox;
    internal PasswordBox LicenseKeyBox;
    internal Button LicenseActivateButton;
    internal Button LicenseCheckButton;
    internal TextBlock LicenseDeviceText;
    internal TextBlock LicenseFingerprintText;
    internal Button LicenseDeactivateButton;
    internal TabItem HelpTab;
    internal Button SendErrorReportButton;
    internal Button EmailErrorReportButton;
    internal TextBlock EmailErrorReportStatus;
    internal TabItem AboutTab;
    internal TextBlock AboutVersionText;
    internal TextBlock FooterStatus;

    /// <summary>
    /// The Click handler is attached before the button is returned, so no button from here exists
    /// unwired. Buttons kept only in locals are reached solely through their handlers.
    /// </summary>
    private static Button HandledButton(RoutedEventHandler handler)
    {
        var button = new Button();
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Builds every named control in code and wires its handlers as it goes. Handlers are attached
    /// at creation, so anything that changed a selection or check state before this method returned
    /// could run a handler while fields created later are still null.
    /// </summary>
    private void InitializeComponent()
    {
        ProtocolBadge = new TextBlock();
        HeaderTitle = new TextBlock();
        ConnectionPanel = new Border();
        ConnectionSubtitle = new TextBlock();
        TransportBox = new ComboBox();
        TransportBox.SelectionChanged += Transport_Changed;
        IpOptions = new StackPanel();
        LocalIpBox = new TextBox();
        RouterOptions = new StackPanel();
        RouterIpBox = new TextBox();
        SerialOptions = new StackPanel();
        ComPortBox = new ComboBox();
        DiscoveryBaudBox = new ComboBox();
        BaudTestButton = HandledButton(BaudTest_Click);
        BaudTestStatus = new TextBlock();
        LocalMacBox = new TextBox();
        BacnetDiscoveryPanel = new StackPanel();
        DiscoverButton = HandledButton(Discover_Click);
        DeviceList = new ListBox();
        DeviceList.SelectionChanged += DeviceList_SelectionChanged;
        DeviceDetails = new TextBlock();
        ConnectionTip = new TextBlock();
        MainTabs = new TabControl();

        EasyTab = new TabItem();
        EasyConnectStatus = new TextBlock();
        var easyOpenCsvButton = HandledButton(OpenCsv_Click);
        EasyProgramButton = HandledButton(EasyProgram_Click);
        QuickProgramButton = HandledButton(QuickProgram_Click);
        ChangedOnlyBox = new CheckBox();
        EasyProgramStatus = new TextBlock();
        EasyInstanceBox = new TextBox();
        EasyStationBox = new TextBox();
        EasyBaudBox = new ComboBox();
        EasyAddressButton = HandledButton(EasyAddress_Click);
        EasyReadButton = HandledButton(EasyReadIndexes_Click);
        EasyAddressStatus = new TextBlock();

        CardSettingsTab = new TabItem();
        DeviceInstanceBox = new TextBox();
        StationBox = new TextBox();
        MaxMasterBox = new TextBox();
        MaxFramesBox = new TextBox();
        BaudBox = new ComboBox();
        MaxAnalogBox = new TextBox();
        MaxIntegerBox = new TextBox();
        MaxDigitalBox = new TextBox();
        SettingsValidationStatus = new TextBlock();
        ApplySettingsButton = HandledButton(Apply_Click);
        SettingsStatus = new TextBlock();

        IndexNamesTab = new TabItem();
        var templateButton = HandledButton(Template_Click);
        var openCsvButton = HandledButton(OpenCsv_Click);
        IndexGrid = new DataGrid();
        var reviewNamesButton = HandledButton(ReviewNames_Click);
        var backupButton = HandledButton(Backup_Click);
        var uploadButton = HandledButton(Upload_Click);
        UploadProgress = new ProgressBar();
        UploadStatus = new TextBlock();

        BacnetPointsTab = new TabItem();
        BacnetExplorerGrid = new Grid();
        BacnetTopGap = new RowDefinition();
        BacnetBottomGap = new RowDefinition();
        BacnetPageHeader = new StackPanel();
        BacnetManualPanel = new Expander();
        BacnetObjectTypeBox = new ComboBox();
        BacnetObjectInstanceBox = new TextBox();
        BacnetReadAllButton = HandledButton(BacnetRead_Click);
        BacnetReadResult = new TextBlock();
        BacnetPresentValueResult = new TextBlock();
        BacnetObjectNameResult = new TextBlock();
        BacnetDescriptionResult = new TextBlock();
        BacnetUnitsResult = new TextBlock();
        BacnetExpandButton = HandledButton(BacnetExpand_Click);
        var bacnetPopoutButton = HandledButton(BacnetPopout_Click);
        var bacnetDiscoverPointsButton = HandledButton(BacnetDiscoverPoints_Click);
        BacnetRangeTypeBox = new ComboBox();
        BacnetRangeFromBox = new TextBox();
        BacnetRangeToBox = new TextBox();
        var bacnetReadRangeButton = HandledButton(BacnetReadRange_Click);
        BacnetPollSecondsBox = new TextBox();
        BacnetPollButton = new ToggleButton();
        BacnetPollButton.Click += BacnetPoll_Click;
        BacnetPointsGrid = new DataGrid();
        BacnetDiscoveryStatus = new TextBlock();
        BacnetExpertPanel = new Border();
        BacnetWriteEnableBox = new CheckBox();
        BacnetWriteEnableBox.Checked += BacnetWriteEnable_Changed;
        BacnetWriteEnableBox.Unchecked += BacnetWriteEnable_Changed;
        BacnetWritePanel = new Grid();
        BacnetWritePropertyBox = new TextBox();
        BacnetValueTypeBox = new ComboBox();
        BacnetWriteValueBox = new TextBox();
        var bacnetWriteButton = HandledButton(BacnetWrite_Click);

        MaintenanceTab = new TabItem();
        var readCardSettingsButton = HandledButton(ReadCardSettings_Click);
        var healthTestButton = HandledButton(HealthTest_Click);
        var exportReportButton = HandledButton(ExportReport_Click);
        var restoreBackupButton = HandledButton(RestoreBackup_Click);
        var resetNamesButton = HandledButton(ResetNames_Click);
        var saveProfileButton = HandledButton(SaveProfile_Click);
        var loadProfileButton = HandledButton(LoadProfile_Click);
        MaintenanceStatus = new TextBlock();

        ModbusTab = new TabItem();
        ModbusModeBox = new ComboBox();
        ModbusModeBox.SelectionChanged += ModbusMode_Changed;
        ModbusPageTitle = new TextBlock();
        ModbusPageSubtitle = new TextBlock();
        ModbusStatus = new TextBlock();
        ModbusTransportBox = new ComboBox();
        ModbusTransportBox.SelectionChanged += ModbusTransport_Changed;
        ModbusRtuOptions = new StackPanel();
        ModbusComBox = new ComboBox();
        ModbusBaudBox = new ComboBox();
        ModbusParityBox = new ComboBox();
        ModbusStopBitsBox = new ComboBox();
        ModbusTcpOptions = new StackPanel();
        ModbusHostBox = new TextBox();
        ModbusPortBox = new TextBox();
        ModbusUnitBox = new TextBox();
        GenericReadPanel = new WrapPanel();
        ModbusDataTypeBox = new ComboBox();
        ModbusStartBox = new TextBox();
        ModbusCountBox = new TextBox();
        var modbusReadButton = HandledButton(ModbusRead_Click);
        GenericWriteSection = new StackPanel();
        ModbusWriteEnableBox = new CheckBox();
        ModbusWriteEnableBox.Checked += ModbusWriteEnable_Changed;
        ModbusWriteEnableBox.Unchecked += ModbusWriteEnable_Changed;
        ModbusWritePanel = new WrapPanel();
        ModbusWriteAddressBox = new TextBox();
        ModbusWriteValueBox = new TextBox();
        ModbusWriteButton = HandledButton(ModbusWrite_Click);
        CarelReadPanel = new Border();
        CarelProfileBox = new ComboBox();
        CarelProfileBox.SelectionChanged += CarelProfile_Changed;
        CarelTypeBox = new ComboBox();
        CarelIndexStartBox = new TextBox();
        CarelIndexCountBox = new TextBox();
        var carelReadButton = HandledButton(CarelRead_Click);
        CarelProfileStatus = new TextBlock();
        CarelWriteEnableBox = new CheckBox();
        CarelWriteEnableBox.Checked += CarelWriteEnable_Changed;
        CarelWriteEnableBox.Unchecked += CarelWriteEnable_Changed;
        CarelWritePanel = new WrapPanel();
        CarelWriteIndexBox = new TextBox();
        CarelWriteValueBox = new TextBox();
        var carelWriteButton = HandledButton(CarelWrite_Click);
        ModbusScanStartBox = new TextBox();
        ModbusScanEndBox = new TextBox();
        ModbusDiscoverButton = HandledButton(ModbusDiscover_Click);
        ModbusDiscoveredBox = new ComboBox();
        ModbusDiscoveredBox.SelectionChanged += ModbusDiscovered_Changed;
        GenericIndexScanPanel = new WrapPanel();
        ModbusIndexStartBox = new TextBox();
        ModbusIndexEndBox = new TextBox();
        ModbusIndexScanButton = HandledButton(ModbusIndexScan_Click);
        ModbusGrid = new DataGrid();
        CarelPointColumn = new DataGridTextColumn();

        SettingsTab = new TabItem();
        LicenseStatusPanel = new Border();
        LicenseStateText = new TextBlock();
        LicenseStatusDetails = new TextBlock();
        LicenseProductText = new TextBlock();
        LicenseLastCheckedText = new TextBlock();
        LicenseExpiryText = new TextBlock();
        LicenseAccessText = new TextBlock();
        LicenseEmailBox = new TextBox();
        LicenseKeyBox = new PasswordBox();
        LicenseActivateButton = HandledButton(LicenseActivate_Click);
        LicenseCheckButton = HandledButton(LicenseCheck_Click);
        LicenseDeviceText = new TextBlock();
        LicenseFingerprintText = new TextBlock();
        LicenseDeactivateButton = HandledButton(LicenseDeactivate_Click);
        var licensePurchaseButton = HandledButton(LicensePurchase_Click);
        var licenseRecoveryButton = HandledButton(LicenseRecovery_Click);
        var licenseSupportButton = HandledButton(LicenseSupport_Click);

        HelpTab = new TabItem();
        SendErrorReportButton = HandledButton(SendErrorReport_Click);
        EmailErrorReportButton = HandledButton(EmailErrorReport_Click);
        EmailErrorReportStatus = new TextBlock();
        var suggestionButton = HandledButton(Suggestion_Click);
        var viewEulaButton = HandledButton(ViewEula_Click);
        var viewPrivacyButton = HandledButton(ViewPrivacy_Click);
        var ftdiDriversButton = HandledButton(FtdiDrivers_Click);
        var ftdiGuideButton = HandledButton(FtdiGuide_Click);

        AboutTab = new TabItem();
        AboutVersionText = new TextBlock();
        FooterStatus = new TextBlock();
    }

    /// <summary>
    /// The IEquatable constraint lets value types compare without boxing. The mismatch list on
    /// result is added to, never cleared, so one result can gather checks over many fields.
    /// </summary>
    private static void Verify<T>(string label, T wanted, T received, ref Verification result) where T : IEquatable<T>
    {
        // The label, expected and read values go into the message in that order, for example "Baud
        // expected 38400, read 19200". Equals is called on wanted, so for a reference type wanted
        // must not be null. Nothing is added when the two values match.
        if (!wanted.Equals(received)) result.mismatches.Add($"{label} expected {wanted}, read {received}");
    }

    /// <summary>
    /// A sealed record, so two leases with the same Id compare equal.
    /// </summary>
    private sealed record TrialOperationLease(string Id);
    /// <summary>
    /// Records compare by value, so rules with the same bounds and label are equal. The bounds are
    /// unsigned, so a rule cannot express a negative minimum.
    /// </summary>
    private sealed record NumericFieldRule(ulong Minimum, ulong Maximum, string Label);
}
