/*
 * Drives an embedded WebView2 map page from C#. The constructor starts loading a local HTML map
 * file. Every public method then turns its arguments into a JavaScript call string and runs it in
 * that page. Loading and all calls are async void and catch and print their own exceptions, so
 * callers get no result or error back. Calls made before the WebView2 core exists are dropped
 * without notice, because each one checks CoreWebView2 first. Numbers are formatted with the
 * invariant culture, so decimals inside the scripts always use a dot.
 */
using System;
using System.Buffers.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using NMEAGEN;

namespace nmeagen
{
    public class WebUI
    {
        /// <summary>
        /// The only shared state is the control whose page receives every script. Its CoreWebView2
        /// stays null until InitWebView2 has finished EnsureCoreWebView2Async.
        /// </summary>
        WebView2 WebBrowser_handler;
        /// <summary>
        /// Initialization starts without being awaited, so the object can be used at once, but
        /// scripts take effect only after the WebView2 core exists.
        /// </summary>
        public WebUI(WebView2 webView)
        {
            WebBrowser_handler = webView;
            InitWebView2();
        }

        private async void InitWebView2()
        {
            try
            {
                // This is the process working directory, not the executable's folder, so starting
                // the program from another directory changes where the map is searched.
                string baseDir = Environment.CurrentDirectory;

                // 기본 경로: 실행 폴더\map\
                string mapFile = Path.Combine(baseDir, "map", "openlayers643_nmeaviewer.html");

                // 없으면: ...\bin\...\ -> ... 상위로 올라가서 map 찾기
                if (!File.Exists(mapFile))
                {
                    // "\bin\" 문자열을 찾아서 그 앞까지 잘라냄
                    int idx = baseDir.IndexOf("\\bin\\", StringComparison.OrdinalIgnoreCase);

                    // Example: a working directory of D:\work\app\bin\Debug is cut to D:\work\app,
                    // so the page is looked for under D:\work\app\map. Only the first \bin\
                    // occurrence is used.
                    if (idx >= 0)
                    {
                        string rootDir = baseDir.Substring(0, idx);
                        mapFile = Path.Combine(rootDir, "map", "openlayers643_nmeaviewer.html");
                    }
                }

                // 최종 확인
                if (!File.Exists(mapFile))
                {
                    // Initialization stops here without creating the core, so every later call
                    // finds CoreWebView2 null and does nothing.
                    System.Windows.MessageBox.Show("OffMap Error!!");
                    return;
                }

                // WebView2 초기화 후 페이지 로드
                await WebBrowser_handler.EnsureCoreWebView2Async();
                // This must follow EnsureCoreWebView2Async. The absolute file path becomes a file
                // URI.
                WebBrowser_handler.Source = new Uri(mapFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }


        /// <summary>
        /// Shared sender for most methods. It returns a completed task instead of throwing when the
        /// core is not ready, so callers can await it unconditionally.
        /// </summary>
        private Task ExecJsAsync(string js)
        {
            if (WebBrowser_handler?.CoreWebView2 == null)
                return Task.CompletedTask;

            return WebBrowser_handler.ExecuteScriptAsync(js);
        }

        public async void SetCenter(double lat, double lon)
        {
            try
            {
                // SetCenter does its own readiness check and calls ExecuteScriptAsync directly,
                // with the same no-op result before initialization.
                if (WebBrowser_handler?.CoreWebView2 == null) return;
                // Arguments are passed longitude first, the reverse of this method's parameters.
                // Example: lat 37.5 and lon 127.0 produce setCenter(127, 37.5);.
                string js = $"setCenter({lon.ToString(CultureInfo.InvariantCulture)}, {lat.ToString(CultureInfo.InvariantCulture)});";
                await WebBrowser_handler.ExecuteScriptAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Sends one lane record to the page. The coordinate list is encoded twice, first as a JSON
        /// array and then as a string literal holding that array, so the page receives text that it
        /// must parse itself.
        /// </summary>
        public async void SetMAP(string id, string laneid, string lanename, string lanedir, WGS84Coord[] coords, string connLaneid, string signalGroupid)
        {
            try
            {
                // A null array is treated as empty, so the page still receives a call with an
                // empty list.
                if (coords == null) coords = Array.Empty<WGS84Coord>();

                var strs = new string[coords.Length];
                for (int i = 0; i < coords.Length; i++)
                {
                    // lat,lon 형태
                    strs[i] =
                        coords[i].Latitude.ToString(CultureInfo.InvariantCulture) + "," +
                        coords[i].Longitude.ToString(CultureInfo.InvariantCulture);
                }

                // Example: one point at (37.5, 127.0) gives strs ["37.5,127"], and coordsJson is
                // that array as text. Each entry is latitude first, unlike setCenter.
                var coordsJson = JsonSerializer.Serialize(strs);

                // Serializing a string gives a double-quoted literal with quotes, backslashes and
                // control characters escaped, which JavaScript also accepts. A null argument
                // becomes the literal null.
                string safe(string s) => JsonSerializer.Serialize(s);

                // connLaneid, signalGroupid도 JSON 문자열로 안전하게 넘김
                string js =
                    $"setMAPPoint({safe(id)}, {safe(laneid)}, {safe(lanename)}, {safe(lanedir)}, {safe(coordsJson)}, {safe(connLaneid)}, {safe(signalGroupid)});";

                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ClearAllMAP()
        {
            try
            {
                // The two scripts run in sequence, and the second starts only after the first
                // completes. An exception in the first skips the second.
                await ExecJsAsync("clearAllMapPoints();");
                await ExecJsAsync("clearAllNodeSpeedLimit();"); // 노드 최고속도 라벨도 함께 제거
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Sends a whole route the same way SetMAP sends lane geometry: a JSON array of "lat,lon"
        /// strings, wrapped again as one string literal.
        /// </summary>
        public async void SetCoords(WGS84Coord[] coords)
        {
            try
            {
                if (coords == null) coords = Array.Empty<WGS84Coord>();

                var strings = new string[coords.Length];
                for (int i = 0; i < coords.Length; i++)
                {
                    strings[i] =
                        coords[i].Latitude.ToString(CultureInfo.InvariantCulture) + "," +
                        coords[i].Longitude.ToString(CultureInfo.InvariantCulture);
                }

                string csvString = JsonSerializer.Serialize(strings);

                // OL 쪽으로 JSON 문자열을 그대로 넘김
                string js = "setCoords(" + JsonSerializer.Serialize(csvString) + ");";

                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ClearCoords()
        {
            try
            {
                // Each clear method in this class passes the same empty-string argument.
                await ExecJsAsync("clearCoords(\"\");");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        // =========================
        // GPS1 ~ GPS4 (time 포함 + HTML UI 업데이트 훅)
        // =========================

        public async void SetGPS1PointAsync(DateTime time, double dlat, double dlon)
        {
            // SetGPS1 to SetGPS4 differ only in the JavaScript function they call. Each sends a
            // time label, then latitude and longitude.
            try
            {
                // Only the time of day with milliseconds is sent, for example 09:05:03.007 with
                // zero-padded fields. The date is dropped.
                string timeStr = time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                // The time is put between single quotes without escaping. The fixed format
                // produces only digits, colons and a dot, so no quote can appear in it.
                string js =
                    $"setGPS1Point('{timeStr}', {dlat.ToString(CultureInfo.InvariantCulture)}, {dlon.ToString(CultureInfo.InvariantCulture)});";
                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Removes the GPS1 marker. The other three clear methods do the same for their own point.
        /// </summary>
        public async void ClearGPS1Point()
        {
            try
            {
                await ExecJsAsync("clearGPS1Point(\"\");");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void SetGPS2PointAsync(DateTime time, double dlat, double dlon)
        {
            try
            {
                string timeStr = time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                string js =
                    $"setGPS2Point('{timeStr}', {dlat.ToString(CultureInfo.InvariantCulture)}, {dlon.ToString(CultureInfo.InvariantCulture)});";
                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ClearGPS2Point()
        {
            try
            {
                await ExecJsAsync("clearGPS2Point(\"\");");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void SetGPS3PointAsync(DateTime time, double dlat, double dlon)
        {
            try
            {
                string timeStr = time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                string js =
                    $"setGPS3Point('{timeStr}', {dlat.ToString(CultureInfo.InvariantCulture)}, {dlon.ToString(CultureInfo.InvariantCulture)});";
                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ClearGPS3Point()
        {
            try
            {
                await ExecJsAsync("clearGPS3Point(\"\");");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void SetGPS4PointAsync(DateTime time, double dlat, double dlon)
        {
            try
            {
                string timeStr = time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                string js =
                    $"setGPS4Point('{timeStr}', {dlat.ToString(CultureInfo.InvariantCulture)}, {dlon.ToString(CultureInfo.InvariantCulture)});";
                await ExecJsAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ClearGPS4Point()
        {
            try
            {
                await ExecJsAsync("clearGPS4Point(\"\");");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
