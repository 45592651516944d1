// The states of the Wi-Fi printer panel (PrinterManager). The printer's states are ordered: every
// state from PrintPrinting on means a print is under way on the printer.

/// <summary>How far the panel got in reaching a printer.</summary>
public enum EnuConnectionProcessState
{
    NotConnected,
    WifiNotConnected,
    SearchingForPrinters,
    NoPrintersFound,
    AddPrinterQuestion,
    ConnectingAPMode,
    ConnectedAPMode,
    EnteringWifiDetails,
    SettingSTAMode,
    ConnectingInSTAMode,
    SearchingAfterSTA,
    ConnectedSTAMode,
    OtherUserConnected,
    LostConnection
}

/// <summary>What the printer is doing.</summary>
public enum EnuPrinterState
{
    Idle,
    LoadHeating,
    LoadLoading,
    CalibrateCooling,
    CalibrateMeasuring,
    CalibrateUserInput,
    PrintGeneratingSTL,
    PrintGeneratingGcode,
    PrintFetchingGcode,
    PrintSendingToSdCard,
    PrintPrinting,
    PrintHeating,
    PrintLevelling,
    PrintPausing,
    PrintStopping
}
