/*
 * Allows the program to run only with a signed license file. CheckLicense builds a hardware
 * fingerprint from the CPU id, the serial of the disk holding C: and the Windows MachineGuid, then
 * appends a fixed suffix and hashes the result. It reads License.lic beside the executable, checks
 * its ECDSA signature against the embedded public key, and then checks the signed payload's
 * validity period, issuer, allowed program names and digest. Any failed check ends the process
 * through Kill. When the file is absent, the hash is shown in a copyable window so a license can
 * be requested. LicenseFile and LicensePayload are the JSON shapes read along the way.
 */
using System;
using System.Diagnostics;
using System.Management; // <-- ManagementBaseObject 확보
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using System.Text.Json; // JsonSerializer 사용
using System.Windows;
using Microsoft.Win32;

namespace V2X.License
{
    public class LicenseZalvoTra
    {
        // =========================
        // UI / 에러 처리
        // =========================
        public static void ShowErrorMessageAndExit(string message)
        {
            // 기본값: 즉시 종료
            MessageBox.Show(message);
            // Kill ends the process at once, without running shutdown code and without returning,
            // so a call to this method is the end of any check that fails.
            Process.GetCurrentProcess().Kill();
        }

        
        
        // 복사 가능한 TextBox + 60초 후 자동 종료
        public static void ShowCopyableMessageAndExit(string title, string message, string copyText)
        {
            // Builds a modal window that shows the message and a selectable copy of copyText.
            // Every way out of it ends the process: the close button, the window's X, or the
            // countdown reaching zero.
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;

                // Invoke runs the window code synchronously on the UI thread, so this method also
                // works when it is called from another thread.
                dispatcher?.Invoke(() =>
                {
                    var win = new System.Windows.Window
                    {
                        Title = title,
                        Width = 760,
                        Height = 360,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                        ResizeMode = System.Windows.ResizeMode.NoResize,
                        Topmost = true
                    };

                    var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(16) };
                    // Row 0 holds the message, row 1 is a spacer, row 2 is the text box taking the
                    // remaining height, row 3 is a spacer and row 4 holds the buttons. The SetRow
                    // calls below depend on these indexes.
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });      // message(1줄 + 경로)
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(10) });
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // textbox
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(10) });
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });      // buttons

                    // 안내 문구: 가독성을 위해 한 줄 + 전체 경로
                    var header = new System.Windows.Controls.TextBlock
                    {
                        Text = message,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        FontSize = 14
                    };
                    System.Windows.Controls.Grid.SetRow(header, 0);
                    grid.Children.Add(header);

                    // 값만 있는 TextBox (필요 시 전체선택/복사)
                    var tb = new System.Windows.Controls.TextBox
                    {
                        Text = copyText ?? "",
                        IsReadOnly = true,
                        AcceptsReturn = true,
                        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        FontSize = 13,
                        Padding = new System.Windows.Thickness(8)
                    };

                    tb.Focus();
                    // SelectAll marks the whole value as selected, so it can be copied with the
                    // keyboard once the box has focus.
                    tb.SelectAll();
                    System.Windows.Controls.Grid.SetRow(tb, 2);
                    grid.Children.Add(tb);

                    var btnPanel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                    };

                    var btnCopy = new System.Windows.Controls.Button
                    {
                        Content = "복사",
                        Width = 90,
                        Height = 32,
                        Margin = new System.Windows.Thickness(0, 0, 8, 0)
                    };
                    // Copies the original copyText, not the box contents. A clipboard failure,
                    // such as another process holding the clipboard, only shows a message.
                    btnCopy.Click += (s, e) =>
                    {
                        try
                        {
                            System.Windows.Clipboard.SetText(copyText ?? "");
                            System.Windows.MessageBox.Show("클립보드에 복사되었습니다.");
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("복사에 실패했습니다.");
                        }
                    };

                    // 60초 카운트다운 + '60초 후 종료' 표시
                    int remainSec = 60;

                    // The label shows the countdown. The timer's Tick handler rewrites it with the
                    // new remainSec every second.
                    var btnClose = new System.Windows.Controls.Button
                    {
                        Content = $"닫기 {remainSec}초 후 종료",
                        Width = 150,
                        Height = 32
                    };
                    // Closing the window raises Closed, which kills the process, so this button
                    // also ends the program.
                    btnClose.Click += (s, e) => win.Close();

                    btnPanel.Children.Add(btnCopy);
                    btnPanel.Children.Add(btnClose);

                    System.Windows.Controls.Grid.SetRow(btnPanel, 4);
                    grid.Children.Add(btnPanel);

                    win.Content = grid;

                    // Timer: 1초씩 감소, 0이 되면 창 닫고 종료
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    // remainSec is shared between this closure and the label. After 60 one-second
                    // ticks it reaches 0, and the timer stops and the process is killed. Ticks 1
                    // to 59 only update the label.
                    timer.Tick += (s, e) =>
                    {
                        remainSec--;

                        if (remainSec <= 0)
                        {
                            timer.Stop();
                            try { win.Close(); } catch { }
                            Process.GetCurrentProcess().Kill();
                            return;
                        }

                        btnClose.Content = $"닫기 {remainSec}초 후 종료";
                    };

                    // Starting the timer on Loaded keeps the countdown from running before the
                    // window is on screen.
                    win.Loaded += (s, e) => timer.Start();
                    // This also runs when the countdown's own Close call succeeds, so the process
                    // usually ends here rather than at the Kill in the Tick handler.
                    win.Closed += (s, e) =>
                    {
                        try { timer.Stop(); } catch { }
                        // 사용자가 X로 닫아도 종료
                        Process.GetCurrentProcess().Kill();
                    };

                    // 모달(ShowDialog)로 표시
                    win.ShowDialog();
                });
            }
            catch
            {
                // UI가 불가능하면 최소한 MessageBox로 보여주기 (60초 후 자동종료 불가)
                try { System.Windows.Clipboard.SetText(copyText ?? ""); } catch { }
                // Fallback when building the window throws. The value is appended to the message
                // so it can still be read, and the process ends once the box is dismissed.
                System.Windows.MessageBox.Show(message + Environment.NewLine + Environment.NewLine + copyText);
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Both bounds are whole days compared with the local date, and both ends are inclusive. A
        /// missing or blank bound, or one in another format such as with a time part, makes the
        /// license invalid.
        /// </summary>
        private static bool IsWithinValidPeriod(string from, string to)
        {
            if (!DateTime.TryParseExact(from?.Trim(), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var f))
                return false;

            if (!DateTime.TryParseExact(to?.Trim(), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var t))
                return false;

            var today = DateTime.Today;
            return today >= f.Date && today <= t.Date;
        }

        // =========================
        // 하드웨어 식별자
        // =========================

        // PowerShell을 이용한 CPU ID 추출, 실패 시 null
        public static string GetCpuId()
        {
            // Runs PowerShell to read the processor id through WMI and returns the first non-empty
            // output line, trimmed. On a machine reporting several processors, only the first
            // counts. The result is null on any exception, and also when there is no output.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-Command \"Get-WmiObject Win32_Processor | Select-Object -ExpandProperty ProcessorId\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi))
                {
                    var output = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting for exit, so a full output pipe
                    // cannot block the child process while this method waits.
                    p.WaitForExit();
                    var cpuId = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                      .FirstOrDefault()?.Trim();
                    return cpuId;
                }
            }
            catch
            {
                return null;
            }
        }

        // WMI 쿼리를 이용해 C 드라이브에 연결된 물리 디스크의 Serial Number 추출
        public static string GetSystemDiskSerial()
        {
            // Follows C: from the logical disk to its partitions, and from each partition to its
            // physical drive. It returns the first non-empty serial found, and null when none is
            // found or a WMI call throws.
            try
            {
                using (var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                using (var partCollection = partitions.Get())
                {
                    foreach (ManagementBaseObject partitionObj in partCollection)
                    {
                        var partition = (ManagementObject)partitionObj;
                        string partitionId = Convert.ToString(partition["DeviceID"]);
                        if (string.IsNullOrEmpty(partitionId)) continue;

                        // Backslash is the escape character in WQL string literals, so each one in
                        // the id is doubled before the id goes into the query.
                        string partitionIdEscaped = partitionId.Replace("\\", "\\\\");
                        string query = $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionIdEscaped}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition";

                        using (var drives = new ManagementObjectSearcher(query))
                        using (var driveCollection = drives.Get())
                        {
                            foreach (ManagementObject drive in driveCollection)
                            {
                                string serial = null;
                                var ser = drive["SerialNumber"];
                                if (ser != null)
                                {
                                    serial = ser.ToString().Trim();
                                }

                                // Win32_PhysicalMedia is queried only when the drive itself
                                // reports no serial. The row used is the one whose Tag equals the
                                // drive's DeviceID.
                                if (!string.IsNullOrEmpty(serial))
                                {
                                    return serial;
                                }

                                string driveId = Convert.ToString(drive["DeviceID"]);
                                if (!string.IsNullOrEmpty(driveId))
                                {
                                    // Example: \\.\PHYSICALDRIVE0 goes into the query as
                                    // \\\\.\\PHYSICALDRIVE0.
                                    string driveIdEscaped = driveId.Replace("\\", "\\\\");

                                    var q2 = $"SELECT SerialNumber, Tag FROM Win32_PhysicalMedia WHERE Tag='{driveIdEscaped}'";
                                    using (var media = new ManagementObjectSearcher(q2))
                                    using (var mediaCollection = media.Get())
                                    {
                                        foreach (var m in mediaCollection)
                                        {
                                            var mm = (ManagementObject)m;
                                            var s2 = mm["SerialNumber"];
                                            if (s2 != null)
                                            {
                                                var sn = s2.ToString().Trim();
                                                if (!string.IsNullOrEmpty(sn))
                                                {
                                                    return sn;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                Console.WriteLine("WMI error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return null;
        }

        // MachineGuid:
        // 윈도우 설치 시 최초 생성되는 고유 Machine 식별자
        public static string GetMachineGuid()
        {
            // Reads the MachineGuid value under HKEY_LOCAL_MACHINE. Returns null when the key or
            // the value is missing, or when reading throws.
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        var guid = key.GetValue("MachineGuid");
                        if (guid != null)
                        {
                            return guid.ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading MachineGuid: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// All three parts are required. If any lookup returned null, the whole identifier is null,
        /// which CheckLicense treats as fatal. This labelled, space-separated text is what gets
        /// hashed, so any change to its wording or order changes the hash and issued digests no
        /// longer match.
        /// </summary>
        public static string GetHardwareIdentifiers()
        {
            string cpuId = GetCpuId();
            string systemDiskSerial = GetSystemDiskSerial();      // PhysicalDevice → Serial Number
            string machineGuid = GetMachineGuid();                    // Machine ID

            if (cpuId != null && systemDiskSerial != null && machineGuid != null)
            {
                return $"CPUID: {cpuId} DISKID: {systemDiskSerial} machineGuid: {machineGuid}";
            }
            return null;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two for each of the 32 hash bytes, computed over
        /// the UTF-8 bytes of the input. Null or empty input gives an empty string, not the hash of
        /// nothing.
        /// </summary>
        public static string ComputeSha256Hex(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // =========================
        // 라이센스 체크(메인)
        // =========================

        // 라이센스 체크(디스크 기반):
        // 현재 실행 폴더(AppDomain.CurrentDomain.BaseDirectory) 기준으로 License.lic를 읽고 검증
        public static bool CheckLicense()
        {
            // 1) 하드웨어 식별자 준비
            string hwid = GetHardwareIdentifiers();
            // Prints the raw identifiers before the fixed suffix is appended and the text is
            // hashed. Licenses are matched against the hash, not against this text.
            Console.WriteLine(hwid);

            // ShowErrorMessageAndExit kills the process. So in this and every later failure
            // branch, no code after the failing check runs.
            if (string.IsNullOrEmpty(hwid))
            {
                ShowErrorMessageAndExit("라이센스를 생성할 수 없습니다.");
                return false; // 논리상 도달하지 않음
            }

            hwid += "zalvotra";

            // 해시 기준값 (비교 및 발급 요청값으로 사용)
            string hardwareId = ComputeSha256Hex(hwid);
            // 2) 실행 폴더의 License.lic 파일 경로
            string licensePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License.lic");
            
            // 3) 파일 존재 확인 (없으면 라이센스 요청값 출력하고 60초 후 종료)
            if (!System.IO.File.Exists(licensePath))
            {
                // 라이센스 발급 요청에 필요한 “식별 값”은 hardwareId로 복사 가능하게 제공
                string copyValue = hardwareId ?? "";

                // 보기 좋은 고정 문구(한 줄씩 명확하게)
                string fixedNoticeMessage =
                    "라이센스 파일이 없습니다." + "\n\n" +
                    "아래 값을 복사해서 라이센스 발급 요청을 진행해주세요." + "\n" +
                    "경로: " + licensePath + "\n" +
                    "\n" +
                    "이 창은 60초 후 자동 종료됩니다.";

                // The copyable value is the hash, not the raw identifiers, because the payload
                // digest is compared with that hash.
                ShowCopyableMessageAndExit("라이센스 파일 없음", fixedNoticeMessage, copyValue);
                return false;
            }

            // 4) 파일 읽기 & 포맷 확인
            LicenseFile file;
            // Property names in the file may use any letter case. Properties missing from the JSON
            // keep the model's empty-string defaults.
            try
            {
                string json = System.IO.File.ReadAllText(licensePath, Encoding.UTF8);
                file = JsonSerializer.Deserialize<LicenseFile>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (file == null)
                    ShowErrorMessageAndExit("라이센스 파일 형식이 올바르지 않습니다.");
            }
            catch (Exception ex)
            {
                ShowErrorMessageAndExit("라이센스 파일을 읽을 수 없습니다.\n" + ex.Message);
                return false;
            }

            // Whitespace-only values also fail, so a JSON null and a blank string both count as
            // absent.
            if (string.IsNullOrWhiteSpace(file.payload) || string.IsNullOrWhiteSpace(file.signature))
                ShowErrorMessageAndExit("라이센스 파일에 payload/signature가 없습니다.");

            // 5) payload 원문(JSON 문자열) 확보: Base64 디코딩
            //    - file.payload는 '문자열'이며, 서명 검증 대상은 이 문자열 자체입니다.
            string payloadJson;
            // Text that is not valid Base64 throws a FormatException, which is reported here as a
            // decoding failure.
            try
            {
                payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(file.payload));
            }
            catch
            {
                ShowErrorMessageAndExit("payload Base64 디코딩 실패");
                return false;
            }

            // 6) 서명 검증 (ECDSA P-256 + SHA-256)
            bool ok;
            // Verify throws when the signature is not valid Base64, and that case lands in the
            // catch. A well-formed but wrong signature returns false and is handled just below.
            try
            {
                ok = LicenseVerifier.Verify(payloadJson, file.signature);
            }
            catch (Exception ex)
            {
                ShowErrorMessageAndExit("서명 검증 오류\n" + ex.Message);
                return false;
            }
            if (!ok)
                ShowErrorMessageAndExit("라이센스 서명이 올바르지 않습니다.");

            // 7) payload 파싱
            LicensePayload payload;
            // The payload is parsed only after the signature has passed, so every field checked
            // below comes from text signed with the private key matching the embedded public key.
            try
            {
                payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (payload == null)
                    ShowErrorMessageAndExit("payload 형식이 올바르지 않습니다.");
            }
            catch (Exception ex)
            {
                ShowErrorMessageAndExit("payload JSON 파싱 실패\n" + ex.Message);
                return false;
            }

            // 8) 유효기간 확인

            if (!IsWithinValidPeriod(payload.valid_from, payload.valid_to))
                ShowErrorMessageAndExit("라이센스 유효기간이 아닙니다.");

            // 9) 발급기관 확인
            if (!string.Equals(payload.issuer?.Trim(), "ZALVOTRA", StringComparison.OrdinalIgnoreCase))
                ShowErrorMessageAndExit("라이센스 발급자(issuer)가 올바르지 않습니다.");

            // 10) 허용 processes 확인 (있으면 현재 실행 파일명 체크)
            if (payload.processes != null && payload.processes.Length > 0)
            {
                // Example: running Viewer.exe gives exeName Viewer, which matches an entry "
                // viewer " because entries are trimmed and compared ignoring case. A null or empty
                // list allows any program.
                string exeName = System.IO.Path.GetFileNameWithoutExtension(
                    Process.GetCurrentProcess().MainModule.FileName);

                bool allowed = payload.processes.Any(p =>
                    string.Equals(p?.Trim(), exeName, StringComparison.OrdinalIgnoreCase));

                if (!allowed)
                {
                    // The error message lists only the non-blank entries, trimmed and joined by
                    // commas.
                    string allowedList = string.Join(", ", payload.processes.Select(p => p?.Trim()).Where(p => !string.IsNullOrWhiteSpace(p)));

                    ShowErrorMessageAndExit(
                        "이 프로그램은 라이센스 허용 대상이 아닙니다.\n\n" +
                        "현재 프로그램: " + exeName + "\n" +
                        "허용 목록: " + allowedList
                    );
                }
            }
            // 11) 하드웨어 digest 확인
            if (!string.Equals(payload.digest?.Trim(), hardwareId, StringComparison.OrdinalIgnoreCase))
                ShowErrorMessageAndExit("라이센스를 확인해주세요.");

            // Reached only when the signature, period, issuer, program name and hardware digest
            // have all passed. The digest was compared ignoring case, so an upper-case hex digest
            // in the payload also matches.
            return true;
        }
    }

    // =========================
    // 라이센스 파일 모델
    // =========================

    public sealed class LicenseFile
    {
        // 문자열(JSON) Base64
        public string payload { get; set; } = "";

        // ECDSA signature (Base64)
        public string signature { get; set; } = "";

        // 생성 시각(UTC ISO)
        public string created_utc { get; set; } = "";
    }

    /// <summary>
    /// Shape of the signed payload. CheckLicense reads issuer, processes, the two validity bounds
    /// and digest from it.
    /// </summary>
    public sealed class LicensePayload
    {
        // 라이센스 발급기관
        public string issuer { get; set; } = "";

        // 고객명/발급대상(디바이스, 젯슨, 사용자명 등)
        public string subject { get; set; } = "";

        // 허용 실행 파일명 목록
        public string[] processes { get; set; } = Array.Empty<string>();

        // 유효기간: yyyy-MM-dd
        public string valid_from { get; set; } = "";
        /// <summary>
        /// Uses the same yyyy-MM-dd form as valid_from. The end day itself is still valid.
        /// </summary>
        public string valid_to { get; set; } = "";

        // 할당된 디바이스의 하드웨어 기준 sha256 해시 값
        public string digest { get; set; } = "";
    }

    // =========================
    // 서명 검증
    // =========================

    public static class LicenseVerifier
    {
        // 공개키 PEM (X.509 SubjectPublicKeyInfo)
        public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBd9bfXNjWSCK/NqtCcYG+HZw0utV\r\n" +
        "bfNj8+Z87BME16idxiHNPeXv/J/XzVXYv28rloT7NFT8Y00OFpA41CkaDA==\r\n" +
        "-----END PUBLIC KEY-----";

        /// <summary>
        /// Returns false for a blank signature. Throws for a null payload, and for signature text
        /// that is not Base64. The key is imported from the embedded PEM on every call.
        /// </summary>
        public static bool Verify(string payloadJson, string signatureBase64)
        {
            if (payloadJson == null) throw new ArgumentNullException(nameof(payloadJson));
            if (string.IsNullOrWhiteSpace(signatureBase64)) return false;

            // The verified bytes are the UTF-8 encoding of the decoded payload text. They equal
            // the bytes stored in the file whenever those were valid UTF-8.
            byte[] dataBytes = Encoding.UTF8.GetBytes(payloadJson);
            byte[] sigBytes = Convert.FromBase64String(signatureBase64);

            using (var ec = ECDsa.Create())
            {
                ec.ImportFromPem(PublicKeyPem);
                // This overload expects the signature in fixed-length IEEE P1363 form, r followed
                // by s. A DER-encoded signature does not verify.
                return ec.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256);
            }
        }
    }
}
