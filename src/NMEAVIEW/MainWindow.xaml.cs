/*
 * Shows four GPS tracks on a WebView2 map: two come live from serial ports and two are replayed
 * from NMEA text files. Serial bytes arrive on the port's event thread and are appended to a
 * per-port StringBuilder under that port's own lock. Only complete '\n'-terminated lines are then
 * popped and parsed as RMC sentences. File playback runs as one cancellable background Task per
 * track, which scans the whole file text for RMC sentences and paces them 20 ms apart. Every
 * position reaches the UI thread as a JavaScript call in the page (setGPSnPoint, plus setCenter
 * when that track's Center radio is checked), while KML lanes go through the WebUI wrapper, which
 * exists only after the page has finished navigating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using V2X.License;
using nmeagen;

namespace NMEAVIEW
{
    public partial class MainWindow : System.Windows.Window
    {
        // --------------------------
        // (1) 시리얼: 두 포트 상시 수신
        // --------------------------
        private SerialPort? _sp0 = null;
        /// <summary>
        /// Each port is created by its Open button and set back to null by its Close method, so a
        /// null field means that channel is idle. The DataReceived handlers check this before
        /// reading.
        /// </summary>
        private SerialPort? _sp1 = null;

        // 라인 단위 수신 버퍼
        private readonly StringBuilder _rx0 = new StringBuilder(4096);
        /// <summary>
        /// DataReceived runs on a thread other than the UI thread, while Open and Close clear the
        /// buffer from the UI thread. For that reason every append, pop and clear of the buffer
        /// goes through this lock.
        /// </summary>
        private readonly object _rx0Lock = new object();

        /// <summary>
        /// The second port has its own buffer and lock, so the two channels never wait on each
        /// other.
        /// </summary>
        private readonly StringBuilder _rx1 = new StringBuilder(4096);
        private readonly object _rx1Lock = new object();

        // --------------------------
        // (2) WebUI
        // --------------------------
        private WebUI? webui;

        // --------------------------
        // (3) 파일 플레이 (Task 기반)
        // --------------------------
        private CancellationTokenSource? _play2Cts;
        /// <summary>
        /// Together with the cancellation source above, these hold the PNT3 replay: StartPlay2
        /// replaces them and StopPlay2 cancels and nulls them. The PNT4 fields below work the same
        /// way.
        /// </summary>
        private Task? _play2Task;
        private string? _filestr2;

        private CancellationTokenSource? _play3Cts;
        private Task? _play3Task;
        private string? _filestr3;

        public MainWindow()
        {
            InitializeComponent();
            // If the license check fails, the window requests shutdown and returns before wiring
            // Loaded/Closed or starting WebView2, so none of the port or playback code is reached.
            if (!LicenseZalvoTra.CheckLicense())  //use license
            {
                Application.Current.Shutdown();
                return;
            }

            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;

            // InitWebView2 is async void, so the constructor returns before the map is ready. The
            // rest of the class therefore guards on CoreWebView2 or webui being null.
            InitWebView2();
        }

        private async void InitWebView2()
        {
            try
            {
                // A fixed per-user folder under LocalApplicationData holds the WebView2 profile
                // and cache. CreateDirectory does nothing when the folder already exists.
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "NMEAGEN",
                    "WebView2");

                Directory.CreateDirectory(userDataFolder);

                // System 브라우저(분리 WebView2 Runtime/Edge) 바인딩을 줄이기 위해
                // EnsureCoreWebView2Async 전에 환경을 명시적으로 생성한다.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await MapView.EnsureCoreWebView2Async(env);
                // 컨텍스트 메뉴(마우스 우클릭) & DevTools(F12) 활성화
                MapView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                MapView.CoreWebView2.Settings.AreDevToolsEnabled = true;


                // The page is a local HTML file under a map folder next to the executable. The
                // handlers below call setGPS1Point to setGPS4Point and setCenter in this page's
                // script context.
                var mapFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "map", "openlayers643_nmeaviewer.html");
                if (!File.Exists(mapFile))
                {
                    MessageBox.Show("맵 파일이 없습니다:\n" + mapFile, "Map File Missing");
                    return;
                }

                MapView.Source = new Uri(mapFile);

                //  NavigationCompleted에서 WebUI 생성
                MapView.NavigationCompleted += (_, __) =>
                {
                    // NavigationCompleted fires after every navigation, so a reload replaces webui
                    // with a new wrapper. Until the first navigation completes, webui is null and
                    // the Clear and KML buttons do nothing.
                    webui = new WebUI(MapView);
                };
            }
            catch (Exception ex)
            {
                // Catches failures from environment creation or navigation setup, which would
                // otherwise escape this async void method onto the dispatcher.
                MessageBox.Show(ex.ToString(), "WebView2 Init Error");
            }
        }

        // ============================================================
        // Loaded: COM 리스트 갱신
        // ============================================================
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshPortCombos();

            // 보기 좋게 기본 선택(있으면)
            if (cbPort0.Items.Count > 0 && cbPort0.SelectedIndex < 0) cbPort0.SelectedIndex = 0;
            // Port 1 defaults to the second listed port so the two channels start on different
            // ports. For example, with COM3 and COM7, cbPort0 gets COM3 and cbPort1 gets COM7;
            // with only one port, both select it.
            if (cbPort1.Items.Count > 1 && cbPort1.SelectedIndex < 0) cbPort1.SelectedIndex = 1;
            else if (cbPort1.Items.Count > 0 && cbPort1.SelectedIndex < 0) cbPort1.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs once when the window closes. It cancels both replay tasks and closes both ports,
        /// which also detaches the DataReceived handlers so nothing keeps posting to the closed
        /// window.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // 종료 전 정리
            StopPlay2();
            StopPlay3();
            ClosePort0();
            ClosePort1();
        }

        // ============================================================
        // COM 리스트 갱신(양쪽 콤보박스)
        // ============================================================
        private void RefreshPortCombos()
        {
            // Names are sorted character by character ignoring case, so COM10 sorts before COM3
            // because '1' < '3'. The same array backs both combos, and it is read only on Loaded,
            // so ports attached later do not appear.
            var ports = SerialPort.GetPortNames()
                                  .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                                  .ToArray();

            cbPort0.ItemsSource = ports;
            cbPort1.ItemsSource = ports;
        }

        // ============================================================
        // 파일 OpenFileDialog
        // ============================================================
        private string? PickNmeaFile()
        {
            // Returns the chosen path, or null when the dialog is cancelled or the file no longer
            // exists, so callers only need a null check.
            string basePath = AppDomain.CurrentDomain.BaseDirectory;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                InitialDirectory = basePath,
                Filter = "nmea files (*.txt;*.nmea;*.*)|*.txt;*.nmea;*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                Title = "Select NMEA file"
            };

            bool? ok = dlg.ShowDialog(this);
            if (ok != true) return null;

            if (!File.Exists(dlg.FileName))
            {
                MessageBox.Show("파일이 없습니다.\n" + dlg.FileName, "NMEA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            return dlg.FileName;
        }

        // ============================================================
        // 유틸: NMEA → decimal degrees
        // ============================================================
        public static double calculation(double num)
        {
            // Converts the NMEA ddmm.mmmm form to decimal degrees; dividing by 100 separates
            // degrees from minutes. Example: 4807.038 gives 48.07038, so degrees are 48 and
            // minutes are 7.038, and 48 + 7.038/60 = 48.1173 before rounding to 6 places. The sign
            // is not handled here; callers negate for S and W.
            double tempnum = num / 100.0;
            double intnum = Math.Truncate(tempnum);
            double decmnum = (tempnum - intnum) * 100.0;
            Double result = intnum + decmnum / 60.0;
            result = Math.Round(result, 6);
            return result;
        }

        // ============================================================
        // COM 수신 공용 함수
        // ============================================================
        private void SetRmcText(int ch, string text)
        {
            // UI 스레드가 아닐 경우 강제로 UI 스레드에서 실행해야 함
            if (!Dispatcher.CheckAccess())
            {
                // Re-posts itself to the UI thread when called from the serial or playback
                // threads, so the TextBox is only ever touched on the dispatcher thread.
                Dispatcher.BeginInvoke(() => SetRmcText(ch, text));
                return;
            }

            // 안전장치 추가 (예기치 못한 초장문 대비)
            if (text != null && text.Length > 200)
                text = text.Substring(0, 200);

            // Channels 0 to 3 map to PNT1 to PNT4; any other channel number is ignored.
            switch (ch)
            {
                case 0: if (tbRmc0 != null) tbRmc0.Text = text; break;
                case 1: if (tbRmc1 != null) tbRmc1.Text = text; break;
                case 2: if (tbRmc2 != null) tbRmc2.Text = text; break;
                case 3: if (tbRmc3 != null) tbRmc3.Text = text; break;
            }
        }

        /// <summary>
        /// Only appends. Lines are extracted separately by TryPopLine, so a sentence split across
        /// two DataReceived events is joined back together in the buffer.
        /// </summary>
        private static void AppendIncoming(StringBuilder sb, object sbLock, string incoming)
        {
            lock (sbLock)
            {
                sb.Append(incoming);
            }
        }

        // '\n' 기준으로 한 줄(라인)만 꺼냄
        private static bool TryPopLine(StringBuilder sb, object sbLock, out string line)
        {
            // Finds the first '\n', returns the text before it with CR/LF trimmed, and removes it
            // together with the '\n'. A trailing partial line stays in the buffer for a later
            // call. Example: the buffer "$GPRMC,...\r\n$GPG" yields "$GPRMC,..." and leaves
            // "$GPG". Scan and removal happen under one lock so a concurrent Clear cannot
            // interleave.
            line = null;
            lock (sbLock)
            {
                for (int i = 0; i < sb.Length; i++)
                {
                    if (sb[i] == '\n')
                    {
                        string full = sb.ToString(0, i + 1);          // \n 포함
                        sb.Remove(0, i + 1);                          // 소비한 만큼 제거
                        line = full.Trim('\r', '\n');                  // \r\n 제거
                        return true;
                    }
                }
                // No '\n' yet: line stays null and nothing is consumed.
                return false;
            }
        }

        private static bool TryParseRmcToLatLon(string rmcLine, out string time, out double dlat, out double dlon)
        {
            // The outputs get these defaults first because out parameters must be assigned on
            // every return path. Callers use them only when true is returned.
            time = "";
            dlat = 90.00000001;
            dlon = 180.00000001;

            // '*' 이후 체크섬 제거
            int ast = rmcLine.IndexOf('*');
            // Cutting at '*' keeps the checksum out of the last field; the checksum itself is not
            // checked.
            if (ast >= 0) rmcLine = rmcLine.Substring(0, ast);

            // "RMC" 기준으로 잘라 파싱
            int r = rmcLine.IndexOf("RMC", StringComparison.Ordinal);
            if (r < 0) return false;

            // Splitting from "RMC" makes the talker prefix irrelevant. For
            // "$GNRMC,123519,A,4807.038,N,01131.000,E,...", ss[0] is "RMC", ss[1] "123519", ss[2]
            // "A", ss[3] "4807.038", ss[4] "N", ss[5] "01131.000" and ss[6] "E".
            var ss = rmcLine.Substring(r).Split(',');
            // 조건: ss[2]=="A", index 3,4 (lat), 5,6 (lon)
            if (ss.Length < 7) return false;

            // time is set before the status check, so a false return for a void fix can still
            // leave it filled.
            time = ss[1];

            // Only status "A" sentences are converted; "V" or any other value returns false.
            if (!ss[2].Equals("A", StringComparison.Ordinal))
                return false;

            dlat = calculation(Convert.ToDouble(ss[3], CultureInfo.InvariantCulture));
            dlon = calculation(Convert.ToDouble(ss[5], CultureInfo.InvariantCulture));

            // Any hemisphere letter other than N or E negates the value; for example, 4807.038
            // with S gives -48.1173.
            if (!ss[4].Equals("N", StringComparison.Ordinal)) dlat *= -1;
            if (!ss[6].Equals("E", StringComparison.Ordinal)) dlon *= -1;

            return true;
        }

        /// <summary>
        /// The XAML fills the baud combos with ComboBoxItem elements, so the first branch is the
        /// normal path. The string and Text branches cover items given as strings or typed text,
        /// and defaultBaud is returned when nothing parses.
        /// </summary>
        private static int GetBaudFromCombo(ComboBox cb, int defaultBaud)
        {
            try
            {
                // ComboBoxItem일 수도 있고 string일 수도 있으니 둘 다 처리
                if (cb.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
                    int.TryParse(item.Content?.ToString(), out int baud))
                {
                    return baud;
                }

                if (cb.SelectedItem is string s && int.TryParse(s, out baud))
                {
                    return baud;
                }

                // 혹시 Text로만 들어온 경우
                if (cb.Text != null && int.TryParse(cb.Text, out baud))
                {
                    return baud;
                }
            }
            catch { }

            return defaultBaud;
        }

        // ============================================================
        // Sp0_DataReceived
        // ============================================================
        private void Sp0_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Any exception, including a FormatException from parsing, ends this call silently.
            // Complete lines not yet popped stay in the buffer until the next event.
            try
            {
                // Guards against an event arriving after ClosePort0 has closed the port or set the
                // field to null.
                if (_sp0 == null || !_sp0.IsOpen) return;

                // ReadExisting returns whatever has arrived so far, which can be part of one
                // sentence or several sentences.
                string incoming = _sp0.ReadExisting();
                if (string.IsNullOrEmpty(incoming)) return;

                AppendIncoming(_rx0, _rx0Lock, incoming);

                // 완성된 라인(\n)만 파싱
                while (TryPopLine(_rx0, _rx0Lock, out string line))
                {
                    // Blank lines, for example from an extra CR/LF pair, are skipped.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // RMC 라인만 처리 (다른 메시지는 건너뜀)
                    if (line.Contains("RMC", StringComparison.Ordinal))
                    {
                        // Copied into a local that the dispatcher lambda captures, so the text
                        // shown belongs to this loop iteration.
                        string rmcstring = line;

                        if (TryParseRmcToLatLon(line, out string time, out double dlat, out double dlon))
                        {
                            // Parsing stays on the serial thread; only the text and map updates
                            // are queued to the UI thread. BeginInvoke does not block the reader
                            // while the UI catches up.
                            Dispatcher.BeginInvoke(() =>
                            {
                                // UI 텍스트 표시
                                SetRmcText(0, rmcstring);

                                // WebView2 갱신
                                if (MapView?.CoreWebView2 == null) return;

                                // JsonSerializer.Serialize turns time into a quoted, escaped
                                // JavaScript string, and invariant culture keeps '.' as the
                                // decimal separator. Example:
                                // setGPS1Point("123519",48.1173,11.516667); where 01131.000
                                // becomes 11 + 31/60.
                                string mapstring =
                                    $"setGPS1Point({JsonSerializer.Serialize(time)}," +
                                    $"{dlat.ToString(CultureInfo.InvariantCulture)}," +
                                    $"{dlon.ToString(CultureInfo.InvariantCulture)});";

                                _ = MapView.ExecuteScriptAsync(mapstring);

                                if (chkEnable0.IsChecked == true)
                                {
                                    // setCenter takes longitude first and latitude second, the
                                    // reverse of the setGPS1Point arguments.
                                    string centerstring =
                                        $"setCenter({dlon.ToString(CultureInfo.InvariantCulture)},{dlat.ToString(CultureInfo.InvariantCulture)});";
                                    _ = MapView.ExecuteScriptAsync(centerstring);
                                }
                            });
                        }
                    }
                }
            }
            catch
            {
                // 조용히 흡수
            }
        }

        // ============================================================
        // Sp1_DataReceived
        // ============================================================
        private void Sp1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Same flow as Sp0_DataReceived for the second port: buffer, pop lines, parse RMC,
            // then draw with setGPS2Point and follow the map only when chkEnable1 is checked.
            try
            {
                if (_sp1 == null || !_sp1.IsOpen) return;

                string incoming = _sp1.ReadExisting();
                if (string.IsNullOrEmpty(incoming)) return;

                AppendIncoming(_rx1, _rx1Lock, incoming);

                while (TryPopLine(_rx1, _rx1Lock, out string line))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    if (line.Contains("RMC", StringComparison.Ordinal))
                    {
                        string rmcstring = line;

                        if (TryParseRmcToLatLon(line, out string time, out double dlat, out double dlon))
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                SetRmcText(1, rmcstring);

                                if (MapView?.CoreWebView2 == null) return;

                                string mapstring =
                                    $"setGPS2Point({JsonSerializer.Serialize(time)}," +
                                    $"{dlat.ToString(CultureInfo.InvariantCulture)}," +
                                    $"{dlon.ToString(CultureInfo.InvariantCulture)});";

                                _ = MapView.ExecuteScriptAsync(mapstring);

                                if (chkEnable1.IsChecked == true)
                                {
                                    string centerstring =
                                        $"setCenter({dlon.ToString(CultureInfo.InvariantCulture)},{dlat.ToString(CultureInfo.InvariantCulture)});";
                                    _ = MapView.ExecuteScriptAsync(centerstring);
                                }
                            });
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void ClosePort0()
        {
            // Detaching the handler before Close stops further handler calls for this port. The
            // finally block always nulls the field and empties the buffer, even when Close or
            // Dispose throws or the port was already null, so the next Open starts with no
            // leftover partial line.
            try
            {
                if (_sp0 == null) return;
                _sp0.DataReceived -= Sp0_DataReceived;
                if (_sp0.IsOpen) _sp0.Close();
                _sp0.Dispose();
            }
            catch { }
            finally
            {
                _sp0 = null;
                lock (_rx0Lock) _rx0.Clear();
            }
        }

        private void ClosePort1()
        {
            // Mirrors ClosePort0 for the second port and its buffer.
            try
            {
                if (_sp1 == null) return;
                _sp1.DataReceived -= Sp1_DataReceived;
                if (_sp1.IsOpen) _sp1.Close();
                _sp1.Dispose();
            }
            catch { }
            finally
            {
                _sp1 = null;
                lock (_rx1Lock) _rx1.Clear();
            }
        }

        // ============================================================
        //Play0 = Clear PNT1
        // ============================================================
        private void BtnClear0_Click(object sender, RoutedEventArgs e)
        {
            // webui is null until the map page has loaded; until then this click does nothing.
            webui?.ClearGPS1Point();
        }
        // ============================================================
        //Play0 = Open PNT1
        // ============================================================
        private void BtnOpen0_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open on an already open port is ignored, so changing the port or baud needs
                // Close first.
                if (_sp0 != null && _sp0.IsOpen) return;

                string? portName = cbPort0.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    MessageBox.Show("0번 포트를 선택하세요.");
                    return;
                }

                // 115200 is used when the baud selection cannot be parsed.
                int baud = GetBaudFromCombo(cbBaud0, 115200);

                // 8 data bits, no parity, one stop bit. ASCII decoding turns any byte above 127
                // into '?' in the text ReadExisting returns.
                _sp0 = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                {
                    NewLine = "\r\n",
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };

                // Cleared before subscribing so bytes left from an earlier session cannot prefix
                // the first new line.
                lock (_rx0Lock) _rx0.Clear();

                // The handler is attached before Open so the first data event already has a
                // receiver.
                _sp0.DataReceived += Sp0_DataReceived;
                _sp0.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Open0 Error");
                // A failed Open (port busy or missing) goes through ClosePort0, which disposes the
                // half-built port and resets the field.
                ClosePort0();
            }
        }
        // ============================================================
        //Play0 = Close PNT1
        // ============================================================
        private void BtnClose0_Click(object sender, RoutedEventArgs e)
        {
            ClosePort0();
        }

        // ============================================================
        //Play1 = Clear PNT2
        // ============================================================
        private void BtnClear1_Click(object sender, RoutedEventArgs e)
        {
            webui?.ClearGPS2Point();
        }
        // ============================================================
        //Play1 = Open PNT2
        // ============================================================
        private void BtnOpen1_Click(object sender, RoutedEventArgs e)
        {
            // Same open sequence as BtnOpen0_Click for the second channel, using cbPort1 and
            // cbBaud1.
            try
            {
                if (_sp1 != null && _sp1.IsOpen) return;

                string? portName = cbPort1.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    MessageBox.Show("1번 포트를 선택하세요.");
                    return;
                }

                int baud = GetBaudFromCombo(cbBaud1, 115200);

                _sp1 = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                {
                    NewLine = "\r\n",
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };

                lock (_rx1Lock) _rx1.Clear();

                _sp1.DataReceived += Sp1_DataReceived;
                _sp1.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Open1 Error");
                ClosePort1();
            }
        }
        // ============================================================
        //Play1 = Close PNT2
        // ============================================================
        private void BtnClose1_Click(object sender, RoutedEventArgs e)
        {
            ClosePort1();
        }

        // ============================================================
        //Play2 = Clear PNT3
        // ============================================================
        private void BtnClear2_Click(object sender, RoutedEventArgs e)
        {
            webui?.ClearGPS3Point();
        }

        // ============================================================
        //Play2 = Open PNT3
        // ============================================================
        private void BtnOpen2_Click(object sender, RoutedEventArgs e)
        {
            // The whole file is read into memory once and kept in _filestr2. Playback then indexes
            // into this string instead of streaming the file.
            var path = PickNmeaFile();
            if (path == null) return;

            // Encoding.Default is UTF-8 on .NET 8, so plain ASCII NMEA text reads unchanged.
            try
            {
                _filestr2 = File.ReadAllText(path, Encoding.Default);
            }
            catch (Exception ex)
            {
                // A file that is locked or cannot be read is reported, and no replay starts.
                MessageBox.Show("파일을 읽을 수 없습니다.\n" + ex.Message, "NMEA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_filestr2))
            {
                MessageBox.Show("파일 내용이 비어있습니다.", "NMEA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // StartPlay2 first stops any replay already running on this track.
            StartPlay2(_filestr2);
        }
        // ============================================================
        //Play2 = Close PNT3
        // ============================================================
        private void BtnClose2_Click(object sender, RoutedEventArgs e)
        {
            StopPlay2();
        }

        private void StartPlay2(string filestr)
        {
            // Stopping first keeps at most one replay task per track posting points.
            StopPlay2();

            _play2Cts = new CancellationTokenSource();
            var token = _play2Cts.Token;

            // The scan runs on a pool thread so the UI stays responsive; each point is handed back
            // through Dispatcher.InvokeAsync.
            _play2Task = Task.Run(async () =>
            {
                try
                {
                    // ptr is where the next search starts. After each hit it moves one past the
                    // found "RMC", so each sentence is visited once, in file order.
                    int ptr = 0;
                    int srmc = 0;

                    do
                    {
                        token.ThrowIfCancellationRequested();

                        srmc = filestr.IndexOf("RMC", ptr, StringComparison.Ordinal);
                        ptr = srmc + 1;

                        // When no further "RMC" exists, IndexOf returns -1 and playback ends.
                        if (srmc <= 0) break;

                        // end is the length from "RMC" up to the next '*'. A value of 10 or less
                        // skips this match, and that includes a missing '*', which gives a
                        // negative value. For "RMC,123519,A,...*6A", sub runs up to but not
                        // including the '*'.
                        int end = filestr.IndexOf("*", srmc, StringComparison.Ordinal) - srmc;
                        if (end <= 10) continue;

                        string sub = filestr.Substring(srmc, end);
                        var ss = sub.Split(',');

                        if (ss.Length < 7) continue;

                        
                        // The displayed text gets a "$GP" prefix added to the text starting at
                        // "RMC", whatever talker the file used. It is shown before the status
                        // check, so void fixes appear in the box but are not drawn.
                        string uistring = "$GP" + sub;
                        SetRmcText(2, uistring);

                        string time = ss[1];

                        if (!ss[2].Equals("A", StringComparison.Ordinal))
                            continue;

                        double dlat = calculation(Convert.ToDouble(ss[3], CultureInfo.InvariantCulture));
                        double dlon = calculation(Convert.ToDouble(ss[5], CultureInfo.InvariantCulture));

                        if (!ss[4].Equals("N", StringComparison.Ordinal)) dlat *= -1;
                        if (!ss[6].Equals("E", StringComparison.Ordinal)) dlon *= -1;

                        // The VTG used is the first one at or after this RMC in the file. When it
                        // has at least 16 fields, field 15 is appended to the label after a space.
                        int svtg = filestr.IndexOf("VTG", srmc, StringComparison.Ordinal);
                        if (svtg > 0)
                        {
                            int vtgEnd = filestr.IndexOf("*", svtg, StringComparison.Ordinal) - svtg;
                            if (vtgEnd > 10)
                            {
                                var vtg = filestr.Substring(svtg, vtgEnd).Split(',');
                                if (vtg.Length >= 16)
                                {
                                    // time 뒤에 VTG[15]를 붙임
                                    time += " " + vtg[15];
                                }
                            }
                        }

                        // Awaiting InvokeAsync waits until the UI thread has issued the script
                        // calls, so points reach the page in file order and the scan cannot run
                        // ahead of the dispatcher.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (MapView?.CoreWebView2 == null) return;

                            string mapstring =
                                $"setGPS3Point({JsonSerializer.Serialize(time)}," +
                                $"{dlat.ToString(CultureInfo.InvariantCulture)}," +
                                $"{dlon.ToString(CultureInfo.InvariantCulture)});";

                            _ = MapView.ExecuteScriptAsync(mapstring);

                            if (chkEnable2.IsChecked == true)
                            {
                                string centerstring =
                                    $"setCenter({dlon.ToString(CultureInfo.InvariantCulture)},{dlat.ToString(CultureInfo.InvariantCulture)});";
                                _ = MapView.ExecuteScriptAsync(centerstring);
                            }
                        });

                        // The 20 ms pause caps replay at about 50 RMC sentences per second, and
                        // the token ends the wait at once when Stop is pressed.
                        await Task.Delay(20, token);

                    } while (srmc > 0 && !token.IsCancellationRequested);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Other errors, for example a FormatException from an empty coordinate field
                    // on an "A" sentence, end this replay and are shown on the UI thread.
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(this, ex.ToString(), "GPS2 Play Error", MessageBoxButton.OK, MessageBoxImage.Error)
                    );
                }
            }, token);
        }

        private void StopPlay2()
        {
            // Cancellation is only requested; the task is not awaited. It notices the request at
            // the next loop check or during Task.Delay, and nulling the fields lets the next
            // StartPlay2 create fresh ones.
            try
            {
                _play2Cts?.Cancel();
            }
            catch { }

            _play2Cts = null;
            _play2Task = null;
        }

        // ============================================================
        //Play3 = Clear PNT4
        // ============================================================
        private void BtnClear3_Click(object sender, RoutedEventArgs e)
        {
            webui?.ClearGPS4Point();
        }
        // ============================================================
        //Play3 = Open PNT4
        // ============================================================
        private void BtnOpen3_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as BtnOpen2_Click, but the text goes to _filestr3 and is replayed on track
            // PNT4 by StartPlay3.
            var path = PickNmeaFile();
            if (path == null) return;

            try
            {
                _filestr3 = File.ReadAllText(path, Encoding.Default);
            }
            catch (Exception ex)
            {
                MessageBox.Show("파일을 읽을 수 없습니다.\n" + ex.Message, "NMEA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_filestr3))
            {
                MessageBox.Show("파일 내용이 비어있습니다.", "NMEA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            StartPlay3(_filestr3);
        }
        // ============================================================
        //Play3 = Close PNT4
        // ============================================================
        private void BtnClose3_Click(object sender, RoutedEventArgs e)
        {
            StopPlay3();
        }

        private void StartPlay3(string filestr)
        {
            // Same scan as StartPlay2, but it writes to tbRmc3, draws with setGPS4Point and
            // follows the map when chkEnable3 is checked.
            StopPlay3();

            _play3Cts = new CancellationTokenSource();
            var token = _play3Cts.Token;

            _play3Task = Task.Run(async () =>
            {
                try
                {
                    int ptr = 0;
                    int srmc = 0;

                    do
                    {
                        token.ThrowIfCancellationRequested();

                        srmc = filestr.IndexOf("RMC", ptr, StringComparison.Ordinal);
                        ptr = srmc + 1;

                        if (srmc <= 0) break;

                        int end = filestr.IndexOf("*", srmc, StringComparison.Ordinal) - srmc;
                        if (end <= 10) continue;

                        string sub = filestr.Substring(srmc, end);
                        var ss = sub.Split(',');

                        if (ss.Length < 7) continue;

                        string uistring = "$GP" + sub;
                        SetRmcText(3, uistring);

                        string time = ss[1];

                        if (!ss[2].Equals("A", StringComparison.Ordinal))
                            continue;

                        double dlat = calculation(Convert.ToDouble(ss[3], CultureInfo.InvariantCulture));
                        double dlon = calculation(Convert.ToDouble(ss[5], CultureInfo.InvariantCulture));

                        if (!ss[4].Equals("N", StringComparison.Ordinal)) dlat *= -1;
                        if (!ss[6].Equals("E", StringComparison.Ordinal)) dlon *= -1;

                        int svtg = filestr.IndexOf("VTG", srmc, StringComparison.Ordinal);

                        if (svtg > 0)
                        {
                            int vtgEnd = filestr.IndexOf("*", svtg, StringComparison.Ordinal) - svtg;
                            if (vtgEnd > 10)
                            {
                                var vtg = filestr.Substring(svtg, vtgEnd).Split(',');
                                if (vtg.Length >= 16)
                                {
                                    time = time + " " + vtg[15];
                                }
                            }
                        }

                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (MapView?.CoreWebView2 == null) return;

                            string mapstring =
                                $"setGPS4Point({JsonSerializer.Serialize(time)}," +
                                $"{dlat.ToString(CultureInfo.InvariantCulture)}," +
                                $"{dlon.ToString(CultureInfo.InvariantCulture)});";

                            _ = MapView.ExecuteScriptAsync(mapstring);

                            if (chkEnable3.IsChecked == true)
                            {
                                string centerstring =
                                    $"setCenter({dlon.ToString(CultureInfo.InvariantCulture)},{dlat.ToString(CultureInfo.InvariantCulture)});";
                                _ = MapView.ExecuteScriptAsync(centerstring);
                            }
                        });

                        await Task.Delay(20, token);

                    } while (srmc > 0 && !token.IsCancellationRequested);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(this, ex.ToString(), "Play3 Error", MessageBoxButton.OK, MessageBoxImage.Error)
                    );
                }
            }, token);
        }

        private void StopPlay3()
        {
            // Same cancel-without-waiting behaviour as StopPlay2.
            try
            {
                _play3Cts?.Cancel();
            }
            catch { }

            _play3Cts = null;
            _play3Task = null;
        }

        // ============================================================
        //btnkmlOpen
        // ============================================================
        private void BtnkmlOpen_Click(object sender, RoutedEventArgs e)
        {
            // Unlike PickNmeaFile, this dialog lists only .kml files and opens in the application
            // folder.
            string basePath = AppDomain.CurrentDomain.BaseDirectory;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                InitialDirectory = basePath,
                Filter = "kml files (*.kml)|*.kml",
                FilterIndex = 1,
                RestoreDirectory = true
            };

            bool? ok = dlg.ShowDialog(this);
            if (ok != true) return;

            string path = dlg.FileName;
            if (!File.Exists(path))
            {
                MessageBox.Show("파일이 없습니다.\n" + path, "KML", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // .kml 전용 QGIS 파서
                var mapdata = NMEAGEN.KML.ReadQGISMAPCoordinates(path);
                // A result with no lane coordinate arrays counts as nothing to draw, and the map
                // is left unchanged.
                if (mapdata == null || mapdata.lanecoords == null || mapdata.lanecoords.Length == 0)
                {
                    MessageBox.Show("QGIS KML에서 lane 좌표를 찾지 못했습니다.", "KML", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int laneCount = mapdata.lanecoords.Length;

                for (int j = 0; j < laneCount; j++)
                {
                    // When laneid is missing or shorter than lanecoords, the lane's index is used
                    // as its ID; for example, the fourth lane without an ID becomes "3".
                    string laneID = (mapdata.laneid != null && j < mapdata.laneid.Length)
                        ? mapdata.laneid[j]
                        : j.ToString();

                    // Each lane is sent with the map's id and its index as a string. If webui is
                    // still null because the page has not loaded, the lanes are skipped without a
                    // message.
                    webui?.SetMAP(mapdata.id, j.ToString(), laneID, "1", mapdata.lanecoords[j], "null", "null");
                }

                // After all lanes are sent, the view is centred on the file's reference point,
                // passed latitude first.
                webui?.SetCenter(mapdata.refpoint.Latitude, mapdata.refpoint.Longitude);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Read QGIS KML Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnkmlClear_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until webui exists; the GPS tracks are cleared separately by each
            // track's Clear button.
            webui?.ClearAllMAP();
        }
    }
}
