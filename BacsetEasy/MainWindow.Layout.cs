/*
 * Builds the main window entirely in code, with no markup. Each named control is an internal
 * field: it is created with its event handler attached, then given a caption, items and defaults,
 * and nested into panels and tabs. The small static helpers return the element they build, so a
 * layout is written as nested calls whose argument order is the on-screen order. The finished
 * window is a DockPanel with the header on top, the status footer at the bottom, the 300-wide
 * connection panel on the left and the tab control filling the rest.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace BacsetEasy;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fields are assigned only inside InitializeComponent, so until it has run every one of
    /// them is null.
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
    /// Attaches the handler at creation with shared padding and margin; the caption is set later,
    /// in the caption loop of InitializeComponent.
    /// </summary>
    private static Button HandledButton(RoutedEventHandler handler)
    {
        var button = new Button();
        button.Padding = new Thickness(10, 3, 10, 3);
        button.Margin = new Thickness(0, 4, 8, 4);
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Status and value text wraps, so long messages stay inside their panel.
    /// </summary>
    private static TextBlock Note(string text = "") =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Adds each text as a ComboBoxItem, because the code reads ((ComboBoxItem)box.SelectedItem).Content back as
    /// that text, and selects the item at selected.
    /// </summary>
    private static ComboBox Fill(ComboBox box, int selected, params string[] items)
    {
        foreach (var item in items) box.Items.Add(new ComboBoxItem { Content = item });
        // The index is set after the items exist. For example, index 2 of the five baud strings
        // selects "38400".
        box.SelectedIndex = selected;
        return box;
    }

    /// <summary>
    /// Returns the same panel typed as T so calls can nest; children are added in argument order,
    /// which is their stacking order.
    /// </summary>
    private static T Add<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// A WrapPanel lets a row of fields flow onto the next line when the window is narrow.
    /// </summary>
    private static WrapPanel Line(params UIElement[] children) => Add(new WrapPanel(), children);

    /// <summary>
    /// A caption above its control; a control without a set width gets a minimum one so it stays usable
    /// inside a WrapPanel.
    /// </summary>
    private static StackPanel Field(string caption, FrameworkElement control)
    {
        // An unset Width is NaN (Auto). LicenseEmailBox and LicenseKeyBox get a width of 320
        // before they reach this method, so they keep it.
        if (double.IsNaN(control.Width)) control.MinWidth = 120;
        return Add(new StackPanel { Margin = new Thickness(0, 4, 12, 4) }, new TextBlock { Text = caption }, control);
    }

    /// <summary>
    /// A caption beside a value on one line.
    /// </summary>
    private static StackPanel Pair(string caption, TextBlock value) =>
        Add(new StackPanel { Orientation = Orientation.Horizontal }, new TextBlock { Text = caption, Width = 140, Margin = new Thickness(0, 4, 0, 4) }, value);

    /// <summary>
    /// One-way binding on a read-only column, so grid cells never write back into the bound row
    /// object.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path) =>
        new() { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay }, IsReadOnly = true };

    private static void Columns(DataGrid grid, params DataGridColumn[] columns)
    {
        // Turning auto-generation off makes only the columns passed here appear; users also cannot
        // add or delete rows.
        grid.AutoGenerateColumns = false;
        grid.CanUserAddRows = grid.CanUserDeleteRows = false;
        foreach (var column in columns) grid.Columns.Add(column);
    }

    /// <summary>
    /// Every element but the last is docked at the top; the last one (a table) fills the rest.
    /// </summary>
    private static DockPanel Docked(params UIElement[] children)
    {
        // The range children[..^1] skips the last element, which stays undocked and fills the
        // remaining space. At least one child is required.
        foreach (var child in children[..^1]) DockPanel.SetDock(child, Dock.Top);
        return Add(new DockPanel { Margin = new Thickness(16, 12, 16, 12) }, children);
    }

    private static void SetTab(TabItem tab, string header, UIElement content)
    {
        tab.Header = header;
        // A DockPanel or Grid is used as-is so its table fills the tab and scrolls itself. Any
        // other content is wrapped in a ScrollViewer with auto vertical scrolling and the tab
        // padding.
        tab.Content = content is DockPanel or Grid ? content : new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16, 12, 16, 12)
        };
    }

    /// <summary>
    /// Runs in four stages, in order. First it creates every control and attaches its handler, then
    /// sets button and check box captions and common wrapping and margin on status texts. Next it
    /// fills items, defaults and starting visibility, and finally it nests everything into tabs and
    /// sets the window content. In the BACnet grid, each array entry gets its own row: row 2 and
    /// row 6 are the gap rows kept in fields, row 4 is the star-sized points table, and null
    /// entries get a row but no element.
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

        foreach (var (control, caption) in new (ContentControl, string)[]
        {
            (BaudTestButton, "Find baud rate"), (DiscoverButton, "Find cards"), (easyOpenCsvButton, "Open index CSV…"),
            (EasyProgramButton, "Program card"), (QuickProgramButton, "Quick program"), (EasyAddressButton, "Change address"),
            (EasyReadButton, "Read indexes"), (ApplySettingsButton, "Apply settings"), (templateButton, "Save template…"),
            (openCsvButton, "Open CSV…"), (reviewNamesButton, "Review against card"), (backupButton, "Back up card names…"),
            (uploadButton, "Upload and verify"), (BacnetReadAllButton, "Read object"), (BacnetExpandButton, "Expand table"),
            (bacnetPopoutButton, "Pop out table"), (bacnetDiscoverPointsButton, "Read object list"), (bacnetReadRangeButton, "Read range"),
            (BacnetPollButton, "Start"), (bacnetWriteButton, "Write and verify"), (readCardSettingsButton, "Read card settings"),
            (healthTestButton, "Test connection health"), (exportReportButton, "Export verification report…"),
            (restoreBackupButton, "Restore backup…"), (resetNamesButton, "Reset index names…"), (saveProfileButton, "Save setup profile…"),
            (loadProfileButton, "Load setup profile…"), (modbusReadButton, "Read"), (ModbusWriteButton, "Write and verify"),
            (carelReadButton, "Read CAREL points"), (carelWriteButton, "Write and verify"), (ModbusDiscoverButton, "Find units"),
            (ModbusIndexScanButton, "Scan readable addresses"), (LicenseActivateButton, "Activate"), (LicenseCheckButton, "Check now"),
            (LicenseDeactivateButton, "Deactivate this device"), (licensePurchaseButton, "Buy a license"),
            (licenseRecoveryButton, "Recover license key"), (licenseSupportButton, "Support"),
            (SendErrorReportButton, "Send latest report directly"), (EmailErrorReportButton, "Open default email app"),
            (suggestionButton, "Send a suggestion…"), (viewEulaButton, "License agreement"), (viewPrivacyButton, "Privacy policy"),
            (ftdiDriversButton, "FTDI drivers"), (ftdiGuideButton, "FTDI driver install guide"),
            (ChangedOnlyBox, "Write only changed indexes"), (BacnetWriteEnableBox, "Expert: enable BACnet property write"),
            (ModbusWriteEnableBox, "Expert: enable Modbus override"), (CarelWriteEnableBox, "Expert: enable CAREL point write")
        })
            control.Content = caption;
        foreach (var text in new[] { ConnectionSubtitle, BaudTestStatus, DeviceDetails, ConnectionTip, EasyConnectStatus, EasyProgramStatus,
            EasyAddressStatus, SettingsValidationStatus, SettingsStatus, UploadStatus, BacnetReadResult, BacnetPresentValueResult,
            BacnetObjectNameResult, BacnetDescriptionResult, BacnetUnitsResult, BacnetDiscoveryStatus, MaintenanceStatus, ModbusPageSubtitle,
            ModbusStatus, CarelProfileStatus, LicenseStatusDetails, EmailErrorReportStatus, FooterStatus })
        {
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 4, 0, 4);
        }
        FooterStatus.Text = "Ready — choose a connection and find a device.";

        // Items and first selections. Selection handlers return until the window has
        // loaded, so nothing below runs one. Visibility starts as the handlers would set it for
        // the first selections: BACnet/IP, Modbus RTU, standard Modbus mode, writes locked.
        string[] bauds = ["9600", "19200", "38400", "76800", "115200"];
        Fill(TransportBox, 0, "BACnet/IP", "BACnet MS/TP (RS-485)", "BACnet/IP through a router", "Modbus RTU", "Modbus TCP");
        Fill(DiscoveryBaudBox, 2, bauds);
        Fill(EasyBaudBox, 2, bauds);
        Fill(BaudBox, 2, bauds);
        Fill(ModbusModeBox, 1, "CAREL", "Standard Modbus");
        Fill(ModbusTransportBox, 0, "RTU (serial)", "TCP");
        Fill(ModbusBaudBox, 1, bauds);
        Fill(ModbusParityBox, 0, Enum.GetNames<System.IO.Ports.Parity>());
        Fill(ModbusStopBitsBox, 1, "1", "2");
        Fill(ModbusDataTypeBox, 2, "Coils", "Discrete Inputs", "Holding Registers", "Input Registers");
        Fill(CarelTypeBox, 0, "Analog", "Integer", "Digital");
        Fill(BacnetValueTypeBox, 3, "Text", "Unsigned", "Signed", "Real", "Enumerated", "Boolean");
        Fill(BacnetObjectTypeBox, 0, "analog-value", "binary-value", "multi-state-value", "notification-class", "device");
        BacnetObjectTypeBox.IsEditable = true;
        // The range reader takes the object type from Tag; Content is only the caption.
        foreach (var (caption, type) in new[] { ("Analog values", "analog-value"), ("Binary values", "binary-value"), ("Multi-state values", "multi-state-value") })
            BacnetRangeTypeBox.Items.Add(new ComboBoxItem { Content = caption, Tag = type });
        BacnetRangeTypeBox.SelectedIndex = 0;
        DeviceList.DisplayMemberPath = nameof(DeviceInfo.Name);
        DeviceList.Height = 110;
        CarelProfileBox.DisplayMemberPath = nameof(CarelModbusProfile.Name);
        ModbusDiscoveredBox.DisplayMemberPath = nameof(ModbusDevice.Description);
        ChangedOnlyBox.IsChecked = true;
        LocalMacBox.Text = "100";
        DeviceInstanceBox.Text = EasyInstanceBox.Text = "77000";
        StationBox.Text = EasyStationBox.Text = "1";
        MaxMasterBox.Text = "127";
        MaxFramesBox.Text = "1";
        MaxAnalogBox.Text = MaxIntegerBox.Text = MaxDigitalBox.Text = "207";
        BacnetObjectInstanceBox.Text = "1";
        BacnetRangeFromBox.Text = "1";
        BacnetRangeToBox.Text = "50";
        BacnetPollSecondsBox.Text = "5";
        BacnetWritePropertyBox.Text = "present-value";
        ModbusPortBox.Text = "502";
        ModbusUnitBox.Text = "1";
        ModbusStartBox.Text = "0";
        ModbusCountBox.Text = "10";
        ModbusScanStartBox.Text = "1";
        ModbusScanEndBox.Text = "32";
        ModbusIndexStartBox.Text = "0";
        ModbusIndexEndBox.Text = "100";
        CarelIndexStartBox.Text = "1";
        CarelIndexCountBox.Text = "10";
        ProtocolBadge.Text = "BACNET MODE";
        ProtocolBadge.FontWeight = HeaderTitle.FontWeight = FontWeights.SemiBold;
        HeaderTitle.Text = "CAREL card setup without the guesswork";
        HeaderTitle.FontSize = 20;
        ConnectionSubtitle.Text = "Find a card, then select it.";
        ConnectionTip.Text = "Finding cards is read-only. No controller values change until you confirm Program card or Change address.";
        SerialOptions.Visibility = RouterOptions.Visibility = ModbusTab.Visibility = ModbusTcpOptions.Visibility = Visibility.Collapsed;
        CarelReadPanel.Visibility = CarelPointColumn.Visibility = Visibility.Collapsed;
        BacnetWritePanel.Visibility = ModbusWritePanel.Visibility = CarelWritePanel.Visibility = Visibility.Collapsed;
        ModbusWriteAddressBox.IsEnabled = ModbusWriteValueBox.IsEnabled = ModbusWriteButton.IsEnabled = false;
        UploadProgress.Height = 12;

        // Connection panel on the left.
        Add(IpOptions, Field("This computer's network IP (blank = automatic)", LocalIpBox));
        Add(RouterOptions, Field("BACnet/IP router IP", RouterIpBox));
        Add(SerialOptions, Field("COM port", ComPortBox), Field("Baud rate", DiscoveryBaudBox),
            Field("This computer's MS/TP address (0–127)", LocalMacBox), BaudTestButton, BaudTestStatus);
        Add(BacnetDiscoveryPanel, DiscoverButton, DeviceList, DeviceDetails);
        ConnectionPanel.Width = 300;
        ConnectionPanel.Padding = new Thickness(12);
        ConnectionPanel.BorderBrush = Brushes.LightGray;
        ConnectionPanel.BorderThickness = new Thickness(0, 0, 1, 0);
        ConnectionPanel.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Add(new StackPanel(), new TextBlock { Text = "Connection", FontWeight = FontWeights.SemiBold, FontSize = 16 },
                ConnectionSubtitle, Field("Connection type", TransportBox), IpOptions, RouterOptions, SerialOptions,
                BacnetDiscoveryPanel, ConnectionTip)
        };

        SetTab(EasyTab, "Easy setup", Add(new StackPanel(),
            Note("1. Connect"), EasyConnectStatus,
            Note("2. Program index names"), Line(easyOpenCsvButton, EasyProgramButton, QuickProgramButton, ChangedOnlyBox), EasyProgramStatus,
            Note("3. Card address"), Line(Field("Device Instance", EasyInstanceBox), Field("Station address", EasyStationBox), Field("Baud rate", EasyBaudBox)),
            Line(EasyAddressButton, EasyReadButton), EasyAddressStatus));

        SetTab(CardSettingsTab, "Card settings", Add(new StackPanel(),
            Line(Field("Device Instance", DeviceInstanceBox), Field("Station address", StationBox), Field("Baud rate", BaudBox)),
            Line(Field("Max Master", MaxMasterBox), Field("Max Info Frames", MaxFramesBox)),
            Line(Field("Analog variables", MaxAnalogBox), Field("Integer variables", MaxIntegerBox), Field("Digital variables", MaxDigitalBox)),
            SettingsValidationStatus, ApplySettingsButton, SettingsStatus));

        // A live check box in a read-only grid: a DataGridCheckBoxColumn edit left open makes the Items.Refresh
        // calls during review and upload throw.
        var useBox = new FrameworkElementFactory(typeof(CheckBox));
        useBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IndexRow.Selected)));
        Columns(IndexGrid,
            new DataGridTemplateColumn { Header = "Use", CellTemplate = new DataTemplate { VisualTree = useBox } },
            Column("Type", nameof(IndexRow.ObjectType)), Column("Instance", nameof(IndexRow.ObjectInstance)),
            Column("Name", nameof(IndexRow.ObjectName)), Column("Description", nameof(IndexRow.Description)),
            Column("Units", nameof(IndexRow.Units)), Column("Card name", nameof(IndexRow.CurrentName)),
            Column("Card description", nameof(IndexRow.CurrentDescription)), Column("Result", nameof(IndexRow.Result)),
            Column("Details", nameof(IndexRow.ReviewDetails)), Column("Properties", nameof(IndexRow.PropertySummary)));
        IndexGrid.IsReadOnly = true;
        SetTab(IndexNamesTab, "Index names", Docked(
            Line(templateButton, openCsvButton, reviewNamesButton, backupButton, uploadButton), UploadProgress, UploadStatus, IndexGrid));

        // BACnet points: rows 2 and 6 are the gaps that Expand table closes.
        Add(BacnetPageHeader, new TextBlock { Text = "BACnet points", FontWeight = FontWeights.SemiBold, FontSize = 16 },
            Note("Read one object, read the object list or a range, and refresh the values live."));
        BacnetManualPanel.Header = "Read one BACnet object";
        BacnetManualPanel.Content = Add(new StackPanel(),
            Line(Field("Object type", BacnetObjectTypeBox), Field("Instance", BacnetObjectInstanceBox), BacnetReadAllButton), BacnetReadResult,
            Pair("Present value", BacnetPresentValueResult), Pair("Object name", BacnetObjectNameResult),
            Pair("Description", BacnetDescriptionResult), Pair("Units", BacnetUnitsResult));
        Columns(BacnetPointsGrid, Column("Type", nameof(BacnetPointValue.ObjectType)), Column("Instance", nameof(BacnetPointValue.Instance)),
            Column("Name", nameof(BacnetPointValue.Name)), Column("Property", nameof(BacnetPointValue.Property)), Column("Value", nameof(BacnetPointValue.Value)));
        BacnetPointsGrid.IsReadOnly = true;
        Add(BacnetWritePanel, Line(Field("Property", BacnetWritePropertyBox), Field("Value type", BacnetValueTypeBox),
            Field("Value", BacnetWriteValueBox), bacnetWriteButton));
        BacnetExpertPanel.BorderBrush = Brushes.LightGray;
        BacnetExpertPanel.BorderThickness = new Thickness(1);
        BacnetExpertPanel.Padding = new Thickness(8);
        BacnetExpertPanel.Child = Add(new StackPanel(), BacnetWriteEnableBox, BacnetWritePanel);
        BacnetTopGap.Height = BacnetBottomGap.Height = new GridLength(8);
        BacnetExplorerGrid.Margin = new Thickness(24, 14, 24, 14);
        UIElement?[] bacnetRows =
        [
            BacnetPageHeader, BacnetManualPanel, null,
            Line(bacnetDiscoverPointsButton, Field("Range type", BacnetRangeTypeBox), Field("From", BacnetRangeFromBox), Field("To", BacnetRangeToBox),
                bacnetReadRangeButton, Field("Refresh every (s)", BacnetPollSecondsBox), BacnetPollButton, BacnetExpandButton, bacnetPopoutButton),
            BacnetPointsGrid, BacnetDiscoveryStatus, null, BacnetExpertPanel
        ];
        for (var i = 0; i < bacnetRows.Length; i++)
        {
            BacnetExplorerGrid.RowDefinitions.Add(i switch
            {
                2 => BacnetTopGap,
                6 => BacnetBottomGap,
                4 => new RowDefinition(),
                _ => new RowDefinition { Height = GridLength.Auto }
            });
            if (bacnetRows[i] is not { } element) continue;
            Grid.SetRow(element, i);
            BacnetExplorerGrid.Children.Add(element);
        }
        SetTab(BacnetPointsTab, "BACnet points", BacnetExplorerGrid);

        SetTab(MaintenanceTab, "Maintenance", Add(new StackPanel(),
            Line(readCardSettingsButton, healthTestButton),
            Line(exportReportButton, restoreBackupButton, resetNamesButton),
            Line(saveProfileButton, loadProfileButton), MaintenanceStatus));

        ModbusPageTitle.FontWeight = FontWeights.SemiBold;
        ModbusPageTitle.FontSize = 16;
        ModbusRtuOptions.Orientation = ModbusTcpOptions.Orientation = Orientation.Horizontal;
        Add(ModbusRtuOptions, Field("COM port", ModbusComBox), Field("Baud rate", ModbusBaudBox), Field("Parity", ModbusParityBox), Field("Stop bits", ModbusStopBitsBox));
        Add(ModbusTcpOptions, Field("Host or IP", ModbusHostBox), Field("TCP port", ModbusPortBox));
        Add(GenericReadPanel, Field("Data type", ModbusDataTypeBox), Field("Start address", ModbusStartBox), Field("Count", ModbusCountBox), modbusReadButton);
        Add(GenericIndexScanPanel, Field("Scan addresses from", ModbusIndexStartBox), Field("to", ModbusIndexEndBox), ModbusIndexScanButton);
        Add(ModbusWritePanel, Field("Address", ModbusWriteAddressBox), Field("Value", ModbusWriteValueBox), ModbusWriteButton);
        Add(GenericWriteSection, ModbusWriteEnableBox, ModbusWritePanel);
        Add(CarelWritePanel, Field("Index", CarelWriteIndexBox), Field("Value", CarelWriteValueBox), carelWriteButton);
        CarelReadPanel.Child = Add(new StackPanel(),
            Line(Field("CAREL configuration", CarelProfileBox), Field("Point type", CarelTypeBox), Field("First index", CarelIndexStartBox),
                Field("Count", CarelIndexCountBox), carelReadButton),
            CarelProfileStatus, CarelWriteEnableBox, CarelWritePanel);
        CarelPointColumn.Header = "CAREL point";
        CarelPointColumn.Binding = new Binding(nameof(ModbusValue.CarelPoint)) { Mode = BindingMode.OneWay };
        Columns(ModbusGrid, CarelPointColumn, Column("Address", nameof(ModbusValue.Address)), Column("Type", nameof(ModbusValue.Register)),
            Column("Decimal", nameof(ModbusValue.Decimal)), Column("Hex", nameof(ModbusValue.Hex)), Column("Signed", nameof(ModbusValue.Signed)));
        ModbusGrid.IsReadOnly = true;
        SetTab(ModbusTab, "Modbus", Docked(
            ModbusPageTitle, ModbusPageSubtitle,
            Line(Field("Mode", ModbusModeBox), Field("Transport", ModbusTransportBox), ModbusRtuOptions, ModbusTcpOptions, Field("Unit ID", ModbusUnitBox)),
            Line(Field("Find Unit IDs from", ModbusScanStartBox), Field("to", ModbusScanEndBox), ModbusDiscoverButton, Field("Found units", ModbusDiscoveredBox)),
            GenericReadPanel, GenericIndexScanPanel, CarelReadPanel, GenericWriteSection, ModbusStatus, ModbusGrid));

        LicenseStateText.FontWeight = FontWeights.SemiBold;
        LicenseStatusPanel.BorderThickness = new Thickness(1);
        LicenseStatusPanel.Padding = new Thickness(12);
        LicenseStatusPanel.Child = Add(new StackPanel(), LicenseStateText, LicenseStatusDetails,
            Pair("Product", LicenseProductText), Pair("Last checked", LicenseLastCheckedText),
            Pair("Expires", LicenseExpiryText), Pair("Access", LicenseAccessText));
        LicenseEmailBox.Width = LicenseKeyBox.Width = 320;
        SetTab(SettingsTab, "Settings", Add(new StackPanel(), LicenseStatusPanel,
            Field("Purchase email", LicenseEmailBox), Field("License key (AF-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX)", LicenseKeyBox),
            Line(LicenseActivateButton, LicenseCheckButton, LicenseDeactivateButton),
            Pair("This computer", LicenseDeviceText), Pair("Device fingerprint", LicenseFingerprintText),
            Line(licensePurchaseButton, licenseRecoveryButton, licenseSupportButton)));

        SetTab(HelpTab, "Help", Add(new StackPanel(),
            Note("Error reports are saved on this computer with passwords, keys, e-mail addresses and field values redacted."),
            Line(SendErrorReportButton, EmailErrorReportButton), EmailErrorReportStatus,
            Line(suggestionButton, viewEulaButton, viewPrivacyButton),
            Note("USB-to-RS485 adapters need the FTDI virtual COM port driver."), Line(ftdiDriversButton, ftdiGuideButton)));

        SetTab(AboutTab, "About", Add(new StackPanel(),
            new TextBlock { Text = LicenseConfiguration.ProductName, FontWeight = FontWeights.SemiBold, FontSize = 16 }, AboutVersionText,
            Note("Commissioning tool for CAREL controllers over BACnet/IP, BACnet MS/TP and Modbus.")));

        foreach (var tab in new[] { EasyTab, CardSettingsTab, IndexNamesTab, BacnetPointsTab, MaintenanceTab, ModbusTab, SettingsTab, HelpTab, AboutTab })
            MainTabs.Items.Add(tab);
        MainTabs.Margin = new Thickness(8);

        var header = Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 10, 16, 10) }, HeaderTitle, ProtocolBadge);
        ProtocolBadge.Margin = new Thickness(16, 0, 0, 0);
        ProtocolBadge.VerticalAlignment = VerticalAlignment.Center;
        FooterStatus.Margin = new Thickness(16, 4, 16, 6);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(FooterStatus, Dock.Bottom);
        DockPanel.SetDock(ConnectionPanel, Dock.Left);
        Title = LicenseConfiguration.ProductName;
        Width = 1280;
        Height = 820;
        MinWidth = 960;
        MinHeight = 640;
        Content = Add(new DockPanel(), header, FooterStatus, ConnectionPanel, MainTabs);
    }

    /// <summary>
    /// Compares with IEquatable Equals and records a message only on a difference. For example,
    /// label "Station", wanted 1 and received 3 add "Station expected 1, read 3". result is passed
    /// by ref, so additions reach the caller.
    /// </summary>
    private static void Verify<T>(string label, T wanted, T received, ref Verification result) where T : IEquatable<T>
    {
        if (!wanted.Equals(received)) result.mismatches.Add($"{label} expected {wanted}, read {received}");
    }

    private sealed record TrialOperationLease(string Id);
    /// <summary>
    /// Minimum and Maximum are ulong, so a rule cannot express a bound below zero.
    /// </summary>
    private sealed record NumericFieldRule(ulong Minimum, ulong Maximum, string Label);
}
