/*
 * Drives a WPF window for testing an RS-232 port: it picks port settings, opens and closes the
 * port, sends text or hex, shows received bytes, shows and sets the handshake lines, and runs
 * loopback checks. One SerialPort field holds the connection: ConnectPort creates and opens it,
 * and DisconnectPort detaches its handlers, disposes it and resets the UI. Input lines are read by
 * PollInputSignals, which runs on a 100 ms DispatcherTimer and on the port's PinChanged event.
 * Received bytes arrive on DataReceived and reach the UI through Dispatcher.InvokeAsync. The two
 * test handlers share _isLoopbackRunning and _loopbackReceivedBuffer with that receive path.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Rs232Tester;

public partial class MainWindow : Window
{
    public ICommand OpenHelpCommand { get; }
    /// <summary>
    /// Null whenever no port is open; every handler that touches the port checks both null and
    /// IsOpen first.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Created in the constructor but started only by ConnectPort and stopped by DisconnectPort, so
    /// it never polls a closed port.
    /// </summary>
    private readonly DispatcherTimer _signalPollTimer;
    /// <summary>
    /// The four _last* fields hold the line levels seen at the previous poll, so a change is logged
    /// once per transition instead of on every tick.
    /// </summary>
    private bool _lastCts = false;
    private bool _lastDsr = false;
    private bool _lastDcd = false;
    private bool _lastRi = false;
    /// <summary>
    /// While true, the receive path appends incoming text to _loopbackReceivedBuffer for a running
    /// test to search.
    /// </summary>
    private bool _isLoopbackRunning = false;

    private readonly SolidColorBrush _ledOnBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private readonly SolidColorBrush _ledOffBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
    private readonly SolidColorBrush _badgeOnBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private readonly SolidColorBrush _badgeOffBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));
    /// <summary>
    /// RI is not read from the port; a Ring event pushes this deadline forward, and the line counts
    /// as high until it passes.
    /// </summary>
    private DateTime _riActiveUntil = DateTime.MinValue;
    private string _loopbackExpected = string.Empty;
    /// <summary>
    /// Touched only on the UI thread: the tests clear and read it, and the receive path appends to
    /// it inside a dispatcher callback.
    /// </summary>
    private readonly StringBuilder _loopbackReceivedBuffer = new();

    public MainWindow()
    {
        // The help command and BtnHelp_Click both end in ShowHelpWindow.
        OpenHelpCommand = new RelayCommand(_ => ShowHelpWindow());
        InitializeComponent();
        // Fills the setting lists before RefreshPortList logs, so the combo boxes have items and
        // defaults when the window first shows.
        InitControls();
        RefreshPortList();

        _signalPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _signalPollTimer.Tick += SignalPollTimer_Tick;
    }

    /// <summary>
    /// ShowDialog blocks until the help window closes, and setting Owner ties it to this window.
    /// </summary>
    private void ShowHelpWindow()
    {
        var helpWindow = new HelpWindow
        {
            Owner = this
        };
        helpWindow.ShowDialog();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpWindow();
    }

    private void InitControls()
    {
        // The boxed ints added here are why ConnectPort can later cast SelectedItem straight back
        // to int.
        int[] baudRates = { 300, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 128000, 230400, 460800, 921600 };
        foreach (var br in baudRates) CmbBaudRate.Items.Add(br);
        CmbBaudRate.SelectedItem = 115200;

        int[] dataBits = { 5, 6, 7, 8 };
        foreach (var db in dataBits) CmbDataBits.Items.Add(db);
        CmbDataBits.SelectedItem = 8;

        foreach (Parity p in Enum.GetValues(typeof(Parity))) CmbParity.Items.Add(p);
        CmbParity.SelectedItem = Parity.None;

        foreach (StopBits sb in Enum.GetValues(typeof(StopBits)))
        {
            // StopBits.None is left out, so only the remaining stop-bit values can be chosen.
            if (sb != StopBits.None) CmbStopBits.Items.Add(sb);
        }
        CmbStopBits.SelectedItem = StopBits.One;
    }

    private void RefreshPortList()
    {
        // Keeps the previous choice if that port still exists after the rescan; otherwise the
        // first port is selected, and with no ports nothing is selected.
        string? currentSelection = CmbPorts.SelectedItem as string;
        CmbPorts.Items.Clear();

        string[] ports = SerialPort.GetPortNames();
        foreach (var port in ports) CmbPorts.Items.Add(port);

        if (ports.Length > 0)
        {
            CmbPorts.SelectedItem = (currentSelection != null && CmbPorts.Items.Contains(currentSelection)) ? currentSelection : ports[0];
        }
        LogMessage($"Список портов обновлен. Найдено портов: {ports.Length}");
    }

    private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        RefreshPortList();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles: it disconnects when a port is open and connects otherwise.
        if (_serialPort != null && _serialPort.IsOpen) DisconnectPort();
        else ConnectPort();
    }

    private void ConnectPort()
    {
        if (CmbPorts.SelectedItem == null)
        {
            MessageBox.Show("Выберите COM порт из списка!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string portName = CmbPorts.SelectedItem.ToString()!;
        // Speed comes from the combo box text rather than SelectedItem, so a non-numeric entry
        // stops here with a warning.
        if (!int.TryParse(CmbBaudRate.Text, out int baudRate))
        {
            MessageBox.Show("Введите скорость порта числом!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // These casts assume a selection exists, as InitControls sets defaults for each list.
        int dataBits = (int)CmbDataBits.SelectedItem!;
        Parity parity = (Parity)CmbParity.SelectedItem!;
        StopBits stopBits = (StopBits)CmbStopBits.SelectedItem!;

        try
        {
            _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                Encoding = Encoding.Latin1 // КРИТИЧНО: защита от искажения бинарных данных UTF-8 растягивателем 0xFF -> 0xEF 0xBF 0xBD
            };

            // Handlers are attached before Open so no early event is missed.
            _serialPort.PinChanged += SerialPort_PinChanged;
            _serialPort.DataReceived += SerialPort_DataReceived;
            _serialPort.Open();

            // The output lines are applied after Open, because BreakState can only be set on an
            // open port.
            _serialPort.DtrEnable = ChkDtr.IsChecked ?? false;
            _serialPort.RtsEnable = ChkRts.IsChecked ?? false;
            _serialPort.BreakState = ChkBreak.IsChecked ?? false;
            UpdateOutputLeds();

            UpdateConnectionStatus(true);
            _signalPollTimer.Start();
            // For 8 data bits, Parity.None and StopBits.One the summary reads "8NOne": only the
            // first letter of the parity is used, but the full stop-bit name.
            LogMessage($"Порт {portName} успешно открыт ({baudRate}, {dataBits}{parity.ToString()[0]}{stopBits}). Encoding: ISO-8859-1 (Raw Byte Protection)");
        }
        catch (Exception ex)
        {
            LogMessage($"Ошибка при открытии порта {portName}: {ex.Message}");
            MessageBox.Show($"Не удалось открыть порт {portName}:\n{ex.Message}", "Ошибка подключения", MessageBoxButton.OK, MessageBoxImage.Error);
            // Whether the constructor or Open failed, this disposes any half-created port and
            // returns the UI to the disconnected state.
            DisconnectPort();
        }
    }

    private void DisconnectPort()
    {
        // The timer stops first so no tick polls a port that is being closed.
        _signalPollTimer.Stop();

        if (_serialPort != null)
        {
            try
            {
                // Handlers are removed before Close so no late event runs against the closed port.
                _serialPort.PinChanged -= SerialPort_PinChanged;
                _serialPort.DataReceived -= SerialPort_DataReceived;
                if (_serialPort.IsOpen) _serialPort.Close();
                _serialPort.Dispose();
            }
            catch (Exception ex)
            {
                LogMessage($"Ошибка при закрытии порта: {ex.Message}");
            }
            finally
            {
                // Cleared even if closing throws, so the next Connect click starts fresh.
                _serialPort = null;
            }
        }

        // Runs even when there was no port, which lets ConnectPort's error path and Window_Closing
        // use this method as a general reset.
        UpdateConnectionStatus(false);
        ResetAllSignalLeds();
        LogMessage("Порт отключен.");
    }

    private void UpdateConnectionStatus(bool isConnected)
    {
        if (isConnected)
        {
            TxtStatus.Text = "ПОДКЛЮЧЕНО";
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            BtnConnect.Content = "ОТКЛЮЧИТЬ";
            BtnConnect.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            // Port settings are locked while connected, since they only take effect when the port
            // is built in ConnectPort.
            SetControlsEnabled(false);
        }
        else
        {
            TxtStatus.Text = "ОТКЛЮЧЕНО";
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            BtnConnect.Content = "ПОДКЛЮЧИТЬ";
            BtnConnect.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            SetControlsEnabled(true);
        }
    }

    private void SetControlsEnabled(bool enabled)
    {
        CmbPorts.IsEnabled = enabled;
        CmbBaudRate.IsEnabled = enabled;
        CmbDataBits.IsEnabled = enabled;
        CmbParity.IsEnabled = enabled;
        CmbStopBits.IsEnabled = enabled;
    }

    private void SignalPollTimer_Tick(object? sender, EventArgs e)
    {
        PollInputSignals();
    }

    private void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
    {
        // Ring is kept as a timestamp because this event fires off the UI thread and the ring
        // pulse is too short to be seen by the 100 ms poll.
        if (e.EventType == SerialPinChange.Ring)
        {
            _riActiveUntil = DateTime.Now.AddSeconds(1.5);
        }

        // Logging and UI updates must run on the UI thread, so both go through the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            LogMessage($"[СИГНАЛ] Аппаратное событие: {e.EventType}");
            PollInputSignals();
        });
    }

    private void PollInputSignals()
    {
        if (_serialPort == null || !_serialPort.IsOpen) return;
        try
        {
            bool cts = _serialPort.CtsHolding;
            bool dsr = _serialPort.DsrHolding;
            bool dcd = _serialPort.CDHolding;
            // RI is high for 1.5 s after each Ring event, computed from the deadline rather than
            // read from the port.
            bool ri = DateTime.Now < _riActiveUntil;

            SetPinState(LedCts, BadgeCts, TxtCtsVal, cts);
            SetPinState(LedDsr, BadgeDsr, TxtDsrVal, dsr);
            SetPinState(LedDcd, BadgeDcd, TxtDcdVal, dcd);
            SetPinState(LedRi, BadgeRi, TxtRiVal, ri);

            // Each line is logged only when it differs from the last poll. After a reset, the
            // first high reading on a new connection is logged.
            if (cts != _lastCts) { LogMessage($"[СИГНАЛ] CTS изменен на {(cts ? "HIGH (+V)" : "LOW (0V)")}"); _lastCts = cts; }
            if (dsr != _lastDsr) { LogMessage($"[СИГНАЛ] DSR изменен на {(dsr ? "HIGH (+V)" : "LOW (0V)")}"); _lastDsr = dsr; }
            if (dcd != _lastDcd) { LogMessage($"[СИГНАЛ] DCD изменен на {(dcd ? "HIGH (+V)" : "LOW (0V)")}"); _lastDcd = dcd; }
            if (ri != _lastRi) { LogMessage($"[СИГНАЛ] RI изменен на {(ri ? "HIGH (+V)" : "LOW (0V)")}"); _lastRi = ri; }
        }
        catch (Exception ex)
        {
            LogMessage($"Ошибка считывания сигналов: {ex.Message}");
        }
    }

    private void SetPinState(System.Windows.Shapes.Ellipse led, Border badge, TextBlock txt, bool isHigh)
    {
        // The on/off brushes are shared, since every pin uses the same pair.
        led.Fill = isHigh ? _ledOnBrush : _ledOffBrush;
        badge.Background = isHigh ? _badgeOnBrush : _badgeOffBrush;
        txt.Text = isHigh ? "HIGH (+V)" : "LOW (0V)";
    }

    private void ResetAllSignalLeds()
    {
        SetPinState(LedCts, BadgeCts, TxtCtsVal, false);
        SetPinState(LedDsr, BadgeDsr, TxtDsrVal, false);
        SetPinState(LedDcd, BadgeDcd, TxtDcdVal, false);
        SetPinState(LedRi, BadgeRi, TxtRiVal, false);
        
        LedDtr.Fill = _ledOffBrush;
        LedRts.Fill = _ledOffBrush;
        LedBreak.Fill = _ledOffBrush;

        // Resets the change tracking to match the LEDs just set low, so the next poll logs any
        // line that is actually high.
        _lastCts = _lastDsr = _lastDcd = _lastRi = false;
    }

    private void UpdateOutputLeds()
    {
        LedDtr.Fill = (ChkDtr.IsChecked ?? false) ? _ledOnBrush : _ledOffBrush;
        LedRts.Fill = (ChkRts.IsChecked ?? false) ? _ledOnBrush : _ledOffBrush;
        // Break gets its own brush, built on each call, to set it apart from DTR and RTS.
        LedBreak.Fill = (ChkBreak.IsChecked ?? false) ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : _ledOffBrush;
    }

    private void ChkDtr_Changed(object sender, RoutedEventArgs e)
    {
        // The LED follows the checkbox even while disconnected; ConnectPort applies the checkbox
        // state when the port opens.
        UpdateOutputLeds();
        if (_serialPort != null && _serialPort.IsOpen)
        {
            bool state = ChkDtr.IsChecked ?? false;
            _serialPort.DtrEnable = state;
            LogMessage($"[УПРАВЛЕНИЕ] DTR переключен в {(state ? "HIGH (+V)" : "LOW (0V)")}");
        }
    }

    private void ChkRts_Changed(object sender, RoutedEventArgs e)
    {
        UpdateOutputLeds();
        if (_serialPort != null && _serialPort.IsOpen)
        {
            bool state = ChkRts.IsChecked ?? false;
            _serialPort.RtsEnable = state;
            LogMessage($"[УПРАВЛЕНИЕ] RTS переключен в {(state ? "HIGH (+V)" : "LOW (0V)")}");
        }
    }

    private void ChkBreak_Changed(object sender, RoutedEventArgs e)
    {
        UpdateOutputLeds();
        if (_serialPort != null && _serialPort.IsOpen)
        {
            bool state = ChkBreak.IsChecked ?? false;
            _serialPort.BreakState = state;
            // While Break is on, the TX line is held in the space state, shown here as 0V.
            LogMessage($"[УПРАВЛЕНИЕ] TX Break State переключен в {(state ? "ВКЛ (0V)" : "ВЫКЛ")}");
        }
    }

    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Runs on a serial-port thread, not the UI thread, so no UI control is touched directly in
        // this method.
        if (_serialPort == null || !_serialPort.IsOpen) return;
        try
        {
            // Reads whatever is buffered at this moment; if BytesToRead is 0, read is 0 and
            // nothing is shown.
            int bytesRead = _serialPort.BytesToRead;
            byte[] buffer = new byte[bytesRead];
            int read = _serialPort.Read(buffer, 0, bytesRead);

            if (read > 0)
            {
                // Both hex and text forms are built here because the hex-mode checkbox can only be
                // read on the UI thread.
                string hexData = BitConverter.ToString(buffer, 0, read).Replace("-", " ");
                StringBuilder textFormatted = new();
                for (int i = 0; i < read; i++)
                {
                    byte b = buffer[i];
                    // Printable ASCII 32–126 and CR/LF pass through; anything else is escaped, so
                    // byte 7 shows as "[0x07]".
                    if (b >= 32 && b <= 126) textFormatted.Append((char)b);
                    else if (b == 10 || b == 13) textFormatted.Append((char)b);
                    else textFormatted.Append($"[0x{b:X2}]");
                }

                // Физически восстановленная строка 8 бит без декодирования!
                string rawLatinData = Encoding.Latin1.GetString(buffer, 0, read);

                // Not awaited: the serial thread returns at once, and the UI applies the update
                // later.
                Dispatcher.InvokeAsync(() =>
                {
                    // Hex lines get their own newline, but text mode adds none, so text lines
                    // break only on received CR/LF.
                    if (ChkHexMode.IsChecked ?? false) TxtRxBuffer.AppendText($"[RX HEX] {hexData}\n");
                    else TxtRxBuffer.AppendText($"[RX] {textFormatted}");
                    TxtRxBuffer.ScrollToEnd();

                    // The flag is checked when this callback runs, not when the bytes arrived, so
                    // only callbacks that run while a test is active feed the buffer.
                    if (_isLoopbackRunning) _loopbackReceivedBuffer.Append(rawLatinData);
                });
            }
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => LogMessage($"Ошибка чтения данных: {ex.Message}"));
        }
    }

    private void BtnSend_Click(object sender, RoutedEventArgs e) => SendData();
    private void TxtTxInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter sends; the input box is cleared only after a successful write.
        if (e.Key == Key.Enter) SendData();
    }

    private void SendData()
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            MessageBox.Show("Сначала подключитесь к COM порту!", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string textToSend = TxtTxInput.Text;
        if (string.IsNullOrEmpty(textToSend)) return;

        try
        {
            if (ChkHexMode.IsChecked ?? false)
            {
                // Spaces and "0x" are stripped, then an odd length gets a leading zero: "0x1 AB"
                // becomes "1AB", then "01AB", giving bytes 0x01 and 0xAB.
                string cleanHex = textToSend.Replace(" ", "").Replace("0x", "");
                if (cleanHex.Length % 2 != 0) cleanHex = "0" + cleanHex;
                byte[] data = new byte[cleanHex.Length / 2];
                // A non-hex pair makes Convert.ToByte throw, which is caught below and logged.
                // Nothing is sent, because the write comes only after parsing.
                for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(cleanHex.Substring(i * 2, 2), 16);
                _serialPort.Write(data, 0, data.Length);
                TxtRxBuffer.AppendText($"[TX HEX] {BitConverter.ToString(data).Replace("-", " ")}\n");
            }
            else
            {
                // Text mode appends CR LF to the wire data, but the echo line shows only the typed
                // text.
                byte[] data = Encoding.Latin1.GetBytes(textToSend + "\r\n");
                _serialPort.Write(data, 0, data.Length);
                TxtRxBuffer.AppendText($"[TX] {textToSend}\n");
            }
            TxtTxInput.Clear();
            TxtRxBuffer.ScrollToEnd();
        }
        catch (Exception ex)
        {
            LogMessage($"Ошибка при отправке: {ex.Message}");
        }
    }

    private async void BtnBusDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            MessageBox.Show("Сначала подключитесь к COM порту!", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The button stays off until finally, so the test cannot start twice while its awaits are
        // pending.
        BtnBusDiagnostic.IsEnabled = false;
        LogMessage("[ДИАГНОСТИКА] Начало комплексной проверки всех сигнальных шин...");

        try
        {
            // Each loop is confirmed only if the input follows the output both low and high; a
            // line stuck high or low fails. The 120 ms waits let the level settle before it is
            // read.
            _serialPort.DtrEnable = false;
            await Task.Delay(120);
            bool dsrLow = !_serialPort.DsrHolding;
            bool dcdLow = !_serialPort.CDHolding;

            _serialPort.DtrEnable = true;
            await Task.Delay(120);
            bool dsrHigh = _serialPort.DsrHolding;
            bool dcdHigh = _serialPort.CDHolding;

            bool dtrDsrLoop = dsrLow && dsrHigh;
            bool dtrDcdLoop = dcdLow && dcdHigh;

            _serialPort.RtsEnable = false;
            await Task.Delay(120);
            bool ctsLow = !_serialPort.CtsHolding;

            _serialPort.RtsEnable = true;
            await Task.Delay(120);
            bool ctsHigh = _serialPort.CtsHolding;

            bool rtsCtsLoop = ctsLow && ctsHigh;

            // DTR and RTS go back to the checkbox state before the data test.
            _serialPort.DtrEnable = ChkDtr.IsChecked ?? false;
            _serialPort.RtsEnable = ChkRts.IsChecked ?? false;

            // The flag is set and the buffer cleared before writing, so the echo is captured and
            // older data cannot match.
            _isLoopbackRunning = true;
            _loopbackReceivedBuffer.Clear();
            string diagToken = "BUS_DIAG_OK";
            byte[] diagData = Encoding.Latin1.GetBytes(diagToken);
            _serialPort.Write(diagData, 0, diagData.Length);

            // Awaiting frees the UI thread, which the dispatched receive callbacks need in order
            // to fill the buffer.
            await Task.Delay(300);
            // The token only has to appear somewhere in what arrived within 300 ms, so extra bytes
            // around it do not fail the test.
            bool dataLoop = _loopbackReceivedBuffer.ToString().Contains(diagToken);
            _isLoopbackRunning = false;

            StringBuilder report = new();
            report.AppendLine("=== ОTЧЕТ О СОСТОЯНИИ СИГНАЛЬНЫХ ШИН ===");
            report.AppendLine($"1. TXD -> RXD (Канал данных): {(dataLoop ? "Перемычка установлена. Статус: Исправен" : "Перемычка отсутствует. Статус: Не подключен")}");
            report.AppendLine($"2. RTS -> CTS (Аппаратный поток): {(rtsCtsLoop ? "Статус: Исправен" : "Статус: Не подключен")}");
            report.AppendLine($"3. DTR -> DSR (Готовность линии): {(dtrDsrLoop ? "Статус: Исправен" : "Статус: Не подключен")}");
            report.AppendLine($"4. DTR -> DCD (Детектор несущей): {(dtrDcdLoop ? "Статус: Исправен" : "Статус: Не подключен")}");
            
            LogMessage(report.ToString());
            MessageBox.Show(report.ToString(), "Результат диагностики шин", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LogMessage("[ОШИБКА ДИАГНОСТИКИ] " + ex.Message);
        }
        finally
        {
            BtnBusDiagnostic.IsEnabled = true;
        }
    }

    private async void BtnLoopbackTest_Click(object sender, RoutedEventArgs e)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            MessageBox.Show("Сначала подключитесь к COM порту!", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        BtnLoopbackTest.IsEnabled = false;
        _isLoopbackRunning = true;
        _loopbackReceivedBuffer.Clear();
        // The first 8 characters of a new GUID make each run's token unique, so an echo from an
        // earlier run cannot pass.
        string testToken = "TEST_RS232_LOOPBACK_" + Guid.NewGuid().ToString().Substring(0, 8);
        _loopbackExpected = testToken;
        LogMessage($"[LOOPBACK] Начало петлевого теста TXD -> RXD. Передача: '{testToken}'");
        TxtRxBuffer.AppendText("\n--- LOOPBACK TEST STARTED ---\n");

        try
        {
            byte[] dataToSend = Encoding.Latin1.GetBytes(testToken);
            _serialPort.Write(dataToSend, 0, dataToSend.Length);
            // The test waits 500 ms and then judges whatever has reached the buffer by then.
            await Task.Delay(500);

            string received = _loopbackReceivedBuffer.ToString();
            // Sending and receiving both use Latin-1, so the bytes map one to one and the string
            // match compares the exact bytes.
            if (received.Contains(_loopbackExpected))
            {
                LogMessage("[LOOPBACK TEST SUCCESS] Данные успешно получены обратной петлей! TXD и RXD исправны.");
                MessageBox.Show("Тест пройден УСПЕШНО!\nДанные TXD -> RXD полностью совпали.", "Loopback Test", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                LogMessage($"[LOOPBACK TEST FAILED] Ожидалось: '{_loopbackExpected}', Получено: '{received}'");
                MessageBox.Show("Тест НЕ ПРОЙДЕН!\nПроверьте, установлена ли перемычка между пинами TXD и RXD.", "Loopback Test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            LogMessage($"[LOOPBACK ERROR] {ex.Message}");
        }
        finally
        {
            TxtRxBuffer.AppendText("--- LOOPBACK TEST ENDED ---\n\n");
            // The flag is cleared in finally, so a failed write does not leave the receive path
            // filling the buffer.
            _isLoopbackRunning = false;
            BtnLoopbackTest.IsEnabled = true;
        }
    }

    private void BtnClearData_Click(object sender, RoutedEventArgs e)
    {
        TxtRxBuffer.Clear();
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        LstLog.Items.Clear();
    }

    private void LogMessage(string message)
    {
        string logEntry = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        // Inserting at index 0 puts the newest entry on top. The method uses the ListBox directly,
        // so callers on other threads must go through the dispatcher.
        LstLog.Items.Insert(0, logEntry);
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window releases the port through the same path as the Disconnect button.
        DisconnectPort();
    }
}
