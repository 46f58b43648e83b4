/*
 * Handles a "dratetra" URI passed as the first command-line argument and dispatches on its host
 * part to one of three actions. For "download", a 64-character hex token from the query is sent to
 * a configured endpoint, the returned bytes are saved as a uniquely named .hd file in a per-user
 * temp folder, and DrateTraOpen.exe is started with that file's path. The two upload commands
 * drive the WebBBSClass interop object: one feeds it numeric file numbers, the other opens its
 * file dialog inside a hidden form and posts the collected selections to a second endpoint.
 * Problems are reported only through message boxes, and an unusable URI or download token ends the
 * run silently.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Interop.LanneNex;

namespace PelroRia
{
    internal static class Program
    {
        /// <summary>
        /// Read once from the application config when the class is initialized, with the literal
        /// used when the key is absent; RunDownloadAsync appends "&amp;token=...", so any
        /// configured value must already carry a query string, as the fallback does.
        /// </summary>
        private static readonly string DownloadEndpoint =
            ConfigurationManager.AppSettings["DownloadEndpoint"] ??
            "https://www.launcher.example/api/actDown.php?PgMode=launcherDownload";

        /// <summary>
        /// Same config-or-fallback rule; this is the target of the form POST in
        /// RunUploadSelectTest.
        /// </summary>
        private static readonly string UploadFilesEndpoint =
            ConfigurationManager.AppSettings["UploadFilesEndpoint"] ??
            "https://bbs.launcher.example/mmsv/launcher_upload_files.php";

        /// <summary>
        /// Passed as the user id and auth arguments of UpLoadEnd in RunUploadTest; nothing else
        /// reads these two constants.
        /// </summary>
        private const string TEST_UPLOAD_USER_ID = "testuser";
        private const string TEST_UPLOAD_USER_AUTH = "<UPLOAD_USER_AUTH>";

        /// <summary>
        /// The thread is marked STA for WinForms and COM interop; the upload commands are reached
        /// before any await, so they run on this thread, and Main blocks until the whole async flow
        /// finishes.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            RunAsync(args).GetAwaiter().GetResult();
        }

        private static async Task RunAsync(string[] args)
        {
            try
            {
                if (args.Length == 0)
                    return;

                if (!Uri.TryCreate(
                        args[0],
                        UriKind.Absolute,
                        out Uri uri))
                    return;

                if (!uri.Scheme.Equals(
                        "dratetra",
                        StringComparison.OrdinalIgnoreCase))
                    return;

                string command = uri.Host.ToLowerInvariant();

                // Unknown commands fall through and the program exits without any message.
                switch (command)
                {
                    case "download":
                        await RunDownloadAsync(uri);
                        break;
                    case "upload-test":
                        RunUploadTest(uri);
                        break;
                    case "upload-select-test":
                        // The token is validated inside RunUploadSelectTest, which, unlike the
                        // download path, shows a message for a bad one.
                        RunUploadSelectTest(GetQueryValue(uri.Query, "token"));
                        break;
                }
            }
            catch (HttpRequestException)
            {
                // The specific catches must come before the general Exception catch; in practice
                // they mostly serve the download path, because both upload methods catch their own
                // exceptions.
                MessageBox.Show(
                    "dalvidor 서버에 연결할 수 없습니다.\r\n" +
                    "인터넷 연결을 확인한 후 다시 시도해 주세요.",
                    "DrateTra"
                );
            }
            catch (TaskCanceledException)
            {
                // Raised when the 20-second HttpClient timeout set in RunDownloadAsync expires.
                MessageBox.Show(
                    "dalvidor 서버 응답 시간이 초과되었습니다.\r\n" +
                    "잠시 후 다시 시도해 주세요.",
                    "DrateTra"
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "dalvidor 프로그램을 실행하지 못했습니다.\r\n\r\n" +
                    ex.Message,
                    "DrateTra"
                );
            }
        }

        private static async Task RunDownloadAsync(Uri uri)
        {
            // An absent token, or one that is not exactly 64 hex digits, ends the run with no
            // message.
            string token = GetQueryValue(uri.Query, "token");
            if (string.IsNullOrWhiteSpace(token))
                return;
            if (!IsValidToken(token))
                return;

            // DrateTraOpen.exe is looked for beside the running executable first and then one
            // folder up; for example, base C:\App\bin\ falls back to C:\App\DrateTraOpen.exe after
            // GetFullPath resolves the "..".
            string launcherFolder = AppContext.BaseDirectory;
            string openExe = Path.Combine(
                launcherFolder,
                "DrateTraOpen.exe"
            );

            if (!File.Exists(openExe))
            {
                openExe = Path.GetFullPath(
                    Path.Combine(
                        launcherFolder,
                        "..",
                        "DrateTraOpen.exe"
                    )
                );
            }

            if (!File.Exists(openExe))
            {
                MessageBox.Show(
                    "dalvidor 다운로드 프로그램을 찾을 수 없습니다.\r\n" +
                    "다운로드 프로그램을 다시 설치해 주세요.",
                    "DrateTra"
                );

                return;
            }

            // Program Files 내부 하위 폴더에 바로 쓰기하지 않고
            // 사용자별 Temp 폴더를 사용합니다.
            string tempFolder = Path.Combine(
                Path.GetTempPath(),
                "DrateTra"
            );

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(tempFolder);
            // 실행 직전 폴더 전체를 정리하지 않음.
            // 다른 다운로드와 시간차가 거의 없으면 상대 파일이 지워질 수 있다.
            // 24시간이 지난 항목만 정리한다.
            CleanupOldFiles(tempFolder);

            // The "N" GUID format gives 32 hex digits with no hyphens, so concurrent downloads get
            // distinct file names, and the .hd extension is what CleanupOldFiles matches.
            string hdFile = Path.Combine(
                tempFolder,
                "dratetra_" +
                Guid.NewGuid().ToString("N") +
                ".hd"
            );

            // The token has already passed IsValidToken, so escaping leaves its hex digits
            // unchanged.
            string downloadUrl =
                DownloadEndpoint +
                "&token=" +
                Uri.EscapeDataString(token);

            using HttpClient client = new HttpClient();

            // A timeout surfaces as TaskCanceledException and is caught in RunAsync.
            client.Timeout = TimeSpan.FromSeconds(20);

            byte[] hdBytes =
                await client.GetByteArrayAsync(downloadUrl);

            // An empty body produces a message, and no file is written or launched.
            if (hdBytes == null || hdBytes.Length == 0)
            {
                MessageBox.Show(
                    "다운로드 정보를 가져오지 못했습니다.\r\n" +
                    "잠시 후 다시 시도해 주세요.",
                    "DrateTra"
                );

                return;
            }

            File.WriteAllBytes(
                hdFile,
                hdBytes
            );

            // The path is quoted so a temp path with spaces stays one argument; the process is not
            // awaited and the .hd file is left for a later run's 24-hour cleanup.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = openExe,
                    Arguments = "\"" + hdFile + "\"",

                    // Launcher와 Open이 같은 자료실 폴더를 사용하도록 명시
                    WorkingDirectory = launcherFolder,

                    UseShellExecute = true
                }
            );
        }

        private static void RunUploadTest(Uri uri)
        {
            // "fileNos" takes precedence, and "fileNo" is read only when it is missing or blank.
            string fileNos = GetQueryValue(uri.Query, "fileNos");
            if (string.IsNullOrWhiteSpace(fileNos))
                fileNos = GetQueryValue(uri.Query, "fileNo");

            if (string.IsNullOrWhiteSpace(fileNos))
            {
                MessageBox.Show(
                    "업로드 파일 번호가 없습니다.",
                    "DrateTra"
                );
                return;
            }

            // Splits on commas, trims and drops empty entries; for example "12, ,34," becomes
            // ["12", "34"].
            string[] numbers = Array.FindAll(
                Array.ConvertAll(
                    fileNos.Split(','),
                    fileNo => fileNo.Trim()
                ),
                fileNo => fileNo.Length != 0
            );

            if (numbers.Length == 0)
            {
                MessageBox.Show(
                    "업로드 파일 번호가 없습니다.",
                    "DrateTra"
                );
                return;
            }

            // Every number is checked before any interop call, so one bad entry cancels the whole
            // batch.
            foreach (string fileNo in numbers)
            {
                if (!IsNumeric(fileNo))
                {
                    MessageBox.Show(
                        "잘못된 업로드 파일 번호입니다.\r\n\r\n" + fileNo,
                        "DrateTra"
                    );
                    return;
                }
            }

            try
            {
                WebBBSClass webCtrl = new WebBBSClass();

                // Calls go in the order CheckInstall, UpLoadInit, one UpLoadInfo per number, then
                // UpLoadEnd.
                webCtrl.CheckInstall();
                webCtrl.UpLoadInit();

                foreach (string fileNo in numbers)
                {
                    webCtrl.UpLoadInfo(fileNo);
                }

                webCtrl.UpLoadEnd(
                    TEST_UPLOAD_USER_ID,
                    TEST_UPLOAD_USER_AUTH
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "업로드 프로그램을 실행하지 못했습니다.\r\n\r\n" + ex.Message,
                    "DrateTra Upload"
                );
            }
        }

        private static void RunUploadSelectTest(string token)
        {
            // The IsNullOrWhiteSpace check short-circuits first, so IsValidToken never sees a null
            // string.
            if (string.IsNullOrWhiteSpace(token) || !IsValidToken(token))
            {
                MessageBox.Show(
                    "잘못된 업로드 토큰입니다.",
                    "DrateTra Upload"
                );
                return;
            }

            List<string> selectedFiles = new List<string>();

            WebBBSClass webCtrl = new WebBBSClass();

            // Each selection is stored as "mode||size||path", and a path already present
            // (case-insensitive) is skipped, so the first entry wins; "C:\a.txt" followed by
            // "c:\A.TXT" keeps only the first.
            webCtrl.UpSelectComplete += delegate(
                string strPath,
                string strSize,
                string strMode)
            {
                string valueText =
                    strMode + "||" + strSize + "||" + strPath;

                bool isDuplicated = false;

                foreach (string existingItem in selectedFiles)
                {
                    // Splitting an earlier entry back on "||" recovers its path as the third field
                    // for the comparison.
                    string[] parts =
                        existingItem.Split(
                            new string[] { "||" },
                            StringSplitOptions.None
                        );

                    if (parts.Length >= 3 &&
                        parts[2].Equals(
                            strPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        isDuplicated = true;
                        break;
                    }
                }

                if (!isDuplicated)
                {
                    selectedFiles.Add(valueText);
                }
            };

            // The invisible 1x1 form exists so that Application.Run gives ShowUpFileDlg and the
            // UpSelectComplete callbacks a running message loop on this thread; Application.Run
            // returns once the form is closed.
            Form eventHost = new Form();
            eventHost.WindowState = FormWindowState.Minimized;
            eventHost.ShowInTaskbar = false;
            eventHost.Opacity = 0;
            eventHost.Size = new System.Drawing.Size(1, 1);

            eventHost.Shown += delegate
            {
                try
                {
                    // selectedFiles is read right after this call returns, so the code relies on
                    // the callbacks having fired during it.
                    webCtrl.ShowUpFileDlg();

                    // A cancelled or empty selection closes the form without contacting the
                    // server.
                    if (selectedFiles.Count == 0)
                    {
                        eventHost.Close();
                        return;
                    }

                    // Entries are joined with "<>"; for example, two selections yield
                    // "m||10||C:\a.txt<>m||20||C:\b.txt".
                    string mmsvFiles = string.Join(
                        "<>",
                        selectedFiles
                    );

                    using HttpClient client = new HttpClient();

                    // The body is sent as form-urlencoded fields "token" and "mmsv_files", which
                    // handles the escaping.
                    FormUrlEncodedContent content = new FormUrlEncodedContent(
                        new KeyValuePair<string, string>[]
                        {
                            new KeyValuePair<string, string>(
                                "token",
                                token
                            ),

                            new KeyValuePair<string, string>(
                                // DrateTra 서버가 기대하는 POST 필드명 유지
                                "mmsv_files",
                                mmsvFiles
                            )
                        }
                    );

                    // DrateTra 서버가 사용하는 endpoint (UploadFilesEndpoint 설정)
                    HttpResponseMessage response = client.PostAsync(
                        UploadFilesEndpoint,
                        content
                    ).GetAwaiter().GetResult();

                    // These calls block synchronously on the form's thread, with only HttpClient's
                    // default 100-second timeout.
                    string responseText = response
                        .Content
                        .ReadAsStringAsync()
                        .GetAwaiter()
                        .GetResult();

                    // Success requires both a 2xx status and a body that starts with "OK" in any
                    // case; otherwise a message is shown, and the form closes either way.
                    if (!response.IsSuccessStatusCode ||
                        !responseText.StartsWith(
                            "OK",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(
                            "파일 정보를 서버에 전달하지 못했습니다.\r\n" +
                            "잠시 후 다시 시도해 주세요.",
                            "DrateTra"
                        );
                    }

                    eventHost.Close();
                }
                catch (Exception ex)
                {
                    // Exceptions raised inside the message loop, network failures included, are
                    // handled here rather than in RunAsync.
                    MessageBox.Show(
                        "파일을 선택하지 못했습니다.\r\n\r\n" + ex.Message,
                        "DrateTra"
                    );

                    eventHost.Close();
                }
            };

            Application.Run(eventHost);
        }

        /// <summary>
        /// Splits the raw query on '&amp;' and each part on its first '=', matches the key
        /// case-insensitively and unescapes the first match; for example, "?token=ab%20c" with key
        /// "TOKEN" gives "ab c". An empty query, a missing key or a part without '=' gives "", and
        /// '+' is not turned into a space.
        /// </summary>
        private static string GetQueryValue(
            string query,
            string key)
        {
            if (string.IsNullOrEmpty(query))
                return "";

            string[] parts =
                query.TrimStart('?')
                     .Split('&');

            foreach (string part in parts)
            {
                string[] item =
                    part.Split(
                        new char[] { '=' },
                        2
                    );

                if (item.Length == 2 &&
                    item[0].Equals(
                        key,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    return Uri.UnescapeDataString(
                        item[1]
                    );
                }
            }

            return "";
        }

        /// <summary>
        /// Accepts exactly 64 ASCII hex digits in either case.
        /// </summary>
        private static bool IsValidToken(string token)
        {
            if (token.Length != 64)
                return false;

            foreach (char c in token)
            {
                bool isHex =
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');

                if (!isHex)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only ASCII digits, so "0012" passes while "-1", "1.0" and blank strings fail;
        /// there is no length limit.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            foreach (char c in value)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes *.hd files whose last write, in local time, is more than a day old; each failure
        /// is swallowed, so cleanup never blocks a download.
        /// </summary>
        private static void CleanupOldFiles(
            string folder)
        {
            try
            {
                foreach (string file in
                         Directory.GetFiles(
                             folder,
                             "*.hd"
                         ))
                {
                    try
                    {
                        FileInfo fileInfo =
                            new FileInfo(file);

                        if (fileInfo.LastWriteTime
                            < DateTime.Now.AddDays(-1))
                        {
                            fileInfo.Delete();
                        }
                    }
                    catch
                    {
                        // 사용 중인 파일 등은 삭제 실패해도 무시
                    }
                }
            }
            catch
            {
                // 임시 폴더 정리 실패 무시
            }
        }
    }
}
