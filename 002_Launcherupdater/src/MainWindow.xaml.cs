/*
 * Checks whether the launcher executable beside this program is current, installs a new build when
 * it is not, and then starts the launcher. Test or prod mode comes from the command line. The
 * region and the settings and archive URLs come from DNS TXT records, with CDN URLs built from
 * constants as a fallback. The launcher's file version is compared with the "Version" field of a
 * remote JSON file; a mismatch or a missing launcher leads to downloading a zip, extracting it to
 * a temp folder and copying it into the install folder. If the archive holds a new Updater.exe,
 * the running executable is moved aside, replaced and relaunched with an after-update flag. Most
 * failure paths log, report to Sentry and end by starting whatever launcher is installed.
 */
using Ae.Dns.Protocol;
using Ae.Dns.Protocol.Enums;
using Ae.Dns.Protocol.Records;
using Launcher_updater.Services.Http;
using Sentry;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Launcher_updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// DNS names are built as label, environment, then this root. For example, in test mode the
        /// settings name is the settings label, then "test", then this root domain.
        /// </summary>
        private const string RootDomain = "launcher-config.example";
        private const string SettingsDnsBaseDomain = "url.settings";
        private const string LauncherDnsBaseDomain = "url.launcher";
        /// <summary>
        /// The TXT text of this name becomes the region suffix. An empty value, or "NULL" in any
        /// letter case, means no regional CDN.
        /// </summary>
        private const string GeoDnsDomain = "geo.launcher-config.example";
        private const string ProdEnvironment = "prod";
        private const string TestEnvironment = "test";
        
        /// <summary>
        /// Host used for the fallback URLs, and the only host that ApplyGeoRegionToCdnUrl rewrites.
        /// InsertGeoRegionInDomain adds the region suffix to it.
        /// </summary>
        private const string CdnBaseDomain = "launcher-cdn.files.example";
        private const string SettingsPath = "launcher/settings.json";
        private const string LauncherPath = "launcher/latest.zip";

        /// <summary>
        /// Filled in InitializeUrlsAsync after the region is known, so these fallback URLs already
        /// include any region suffix.
        /// </summary>
        private string _fallbackUrlSettings;
        private string _fallbackUrlLauncher;

        /// <summary>
        /// This name is left out of every normal copy. It only reaches the install folder through
        /// the rename-and-replace steps in UpdateUpdater.
        /// </summary>
        private const string UpdaterExeName = "Updater.exe";
        private const string LauncherExeName = "SolviLor Launcher.exe";
        /// <summary>
        /// Subfolder of the user temp directory. It is wiped before each extraction and deleted
        /// after copying.
        /// </summary>
        private const string TempUpdateFolder = "soltadex_updater";
        private const string LauncherZipFileName = "SoltaDex.zip";
        /// <summary>
        /// Given to the relaunched updater so that it skips the single-instance check in the
        /// constructor.
        /// </summary>
        private const string UpdateArgument = "--after-update";
        /// <summary>
        /// Selects the test environment. It is passed on to both the launcher and a relaunched
        /// updater, so the mode survives a self-update.
        /// </summary>
        private const string TestArgument = "--test";

        /// <summary>
        /// The final URLs used for the settings request and the archive download.
        /// InitializeUrlsAsync must run before GetSettingsJsonAsync or StartDownloadLauncher reads
        /// them.
        /// </summary>
        private string _urlSettings;
        private string _urlLauncher;
        
        /// <summary>
        /// Used only for the TXT lookups in ResolveTxtRecordAsync.
        /// </summary>
        private readonly IDnsClient _dnsClient;
        /// <summary>
        /// One client serves both the settings request and the archive download, with its timeout
        /// set to 30 minutes.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly HttpClientFactory httpClientFactory = new HttpClientFactory();
        
        private readonly string _environment;
        
        /// <summary>
        /// An empty value means the plain CDN host. The value must be set before GetCdnUrl and
        /// ApplyGeoRegionToCdnUrl run, because both read it.
        /// </summary>
        private string _geoRegion = string.Empty;

        /// <summary>
        /// The environment and the clients are created before the single-instance check, so those
        /// fields are set even when the window closes at once.
        /// </summary>
        public MainWindow() {
            _environment = DetermineEnvironment();

            _dnsClient = httpClientFactory.GetDnsClient();

            _httpClient = httpClientFactory.CreateClient(new HttpClientOptions
            {
                Timeout = TimeSpan.FromMinutes(30)
            });
            
            // The after-update run is exempt from this check. UpdateUpdater starts the new process
            // before shutting itself down, so the old instance can still be alive when the new one
            // counts processes.
            if (!Environment.GetCommandLineArgs().Any(arg => arg == UpdateArgument) && Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                MessageBox.Show("Нельзя запускать более одного экземпляра лаунчера.", Process.GetCurrentProcess().ProcessName, MessageBoxButton.OK, MessageBoxImage.Warning);
                // This returns before InitializeComponent, so the controls are never loaded and
                // InitUpdater never runs for a duplicate instance.
                Close();
                return;
            }
            
            // InitUpdater is async void. The constructor therefore returns at its first await, and
            // the rest of the flow continues on the UI thread.
            InitializeComponent();
            InitUpdater();
        }
        
        /// <summary>
        /// The flag is matched exactly and is case-sensitive. Any other argument leaves the mode as
        /// prod.
        /// </summary>
        private string DetermineEnvironment()
        {
            return Environment.GetCommandLineArgs().Any(arg => arg == TestArgument) ? TestEnvironment : ProdEnvironment;
        }
        
        /// <summary>
        /// DragMove only works while the left mouse button is held down, so this must be wired to a
        /// mouse-down event.
        /// </summary>
        private void WindowsDragMove(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        /// <summary>
        /// Drives the whole run: set up URLs, read the local version, fetch the remote one, then
        /// either start the launcher or download. Each branch ends in StartLauncher or
        /// StartDownloadLauncher, which take over shutting the updater down.
        /// </summary>
        private async void InitUpdater() {
            info.Text = "Получаем конфигурацию...";
            loadingProgressBar.IsIndeterminate = true;

            App.LogsWriter($"Запуск обновлятора в режиме: {_environment}");
            
            App.LogsWriter($"Версия обновлятора: {GetCurrentUpdaterVersion()}");
            
            // This must finish first, because the settings URL and launcher URL it sets are used
            // in every step below.
            await InitializeUrlsAsync();
            
            // These delays only space out the status messages for the user.
            await Task.Delay(1000);
            info.Text = "Поиск обновлений...";
            
            App.LogsWriter("Начинаем проверку обновлений");
            
            await Task.Delay(1000);
            info.Text = "Проверяем текущую версию лаунчера...";
            
            await Task.Delay(1000);

            // The launcher is expected in the same folder as the updater, and that folder is also
            // the target for installing updates.
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(exePath, LauncherExeName);
            // The result is null when the file is missing or its version can't be read. That sends
            // the flow to the else branch, which downloads a full launcher.
            string version = GetVersionLauncher(path);

            if (version != null) {
                info.Text = "Ваша версия лаунчера: " + version;
                App.LogsWriter("Текущая версия лаунчера: " + version);

                await Task.Delay(1000);
                info.Text = "Получаем актуальную версию...";
                
                App.LogsWriter("Запрашиваем актуальную версию по адресу: " + _urlSettings);

                string settingsJson = await GetSettingsJsonAsync();
                // If settings can't be fetched, the existing launcher is started without an update
                // check. A failed update check never blocks the launch.
                if (settingsJson == null) {
                    App.LogsWriter("Не удалось обратиться к файлу настроек");
                    App.LogsWriter("Запускаем лаунчер без обновления");
                    StartLauncher(exePath);
                    Application.Current.Shutdown();
                    return;
                }

                string latestVersion = GetLatestVersionFromJson(settingsJson);
                if (latestVersion == null) {
                    App.LogsWriter("Не смогли получить актуальную версию");
                    App.LogsWriter("Запускаем лаунчер без обновления");
                    StartLauncher(exePath);
                    Application.Current.Shutdown();
                    return;
                }
                
                await Task.Delay(500);
                info.Text = "Актуальная версия лаунчера: " + latestVersion;
                App.LogsWriter("Актуальная версия лаунчера: " + latestVersion);

                if (version.Trim() == latestVersion.Trim()) {
                    await Task.Delay(1000);
                    info.Text = "Вы используете актуальную версию";
                    App.LogsWriter("Версия лаунчера: актуальная");
                    
                    await Task.Delay(1000);
                    info.Text = "Запускаем лаунчер...";
                    App.LogsWriter("Запускаем актуальную версию лаунчера");
                    
                    await Task.Delay(1000);
                    StartLauncher(exePath);
                }
                else {
                    await Task.Delay(1000);
                    info.Text = "Вы используете старую версию";
                    App.LogsWriter("Версия лаунчера устаревшая: " + version + " -> " + latestVersion);
                    
                    await Task.Delay(1000);
                    info.Text = "Скачиваем обновление...";
                    App.LogsWriter("Начинаем скачивание обновления с: " + _urlLauncher);
                    
                    // This call is not awaited. InitUpdater ends here, and the download continues
                    // on its own.
                    StartDownloadLauncher();
                }
            } else {
                await Task.Delay(1000);
                info.Text = "Не нашли лаунчер :-(";
                App.LogsWriter("Не смогли получить текущую версию лаунчера, скачиваем лаунчер");
                
                await Task.Delay(1000);
                info.Text = "Скачиваем лаунчер ;-)";
                App.LogsWriter("Начинаем скачивание лаунчера с: " + _urlLauncher);
                
                StartDownloadLauncher();
            }
        }

        /// <summary>
        /// Builds the fallback URLs, then tries DNS for each URL. Each empty DNS result falls back
        /// on its own, so settings can come from DNS while the launcher URL uses the fallback.
        /// </summary>
        private async Task InitializeUrlsAsync()
        {
            try
            {
                // The region must be resolved first, because both GetCdnUrl and
                // ApplyGeoRegionToCdnUrl read _geoRegion.
                await DetermineGeoRegionAsync();
                
                _fallbackUrlSettings = GetCdnUrl(CdnBaseDomain, _environment, SettingsPath);
                _fallbackUrlLauncher = GetCdnUrl(CdnBaseDomain, _environment, LauncherPath);
                
                App.LogsWriter($"Инициализированы резервные URL: {_fallbackUrlSettings}, {_fallbackUrlLauncher}");
                
                string settingsDnsDomain = $"{SettingsDnsBaseDomain}.{_environment}.{RootDomain}";
                string launcherDnsDomain = $"{LauncherDnsBaseDomain}.{_environment}.{RootDomain}";
                
                App.LogsWriter($"Используем DNS домены: {settingsDnsDomain}, {launcherDnsDomain}");
                
                _urlSettings = await ResolveTxtRecordAsync(settingsDnsDomain);
                _urlLauncher = await ResolveTxtRecordAsync(launcherDnsDomain);
                
                // Only URLs that came from DNS go through ApplyGeoRegionToCdnUrl. The fallback
                // URLs already got the region suffix in GetCdnUrl.
                if (string.IsNullOrEmpty(_urlSettings))
                {
                    _urlSettings = _fallbackUrlSettings;
                    App.LogsWriter($"Не удалось получить URL настроек из DNS, используем резервный URL: {_urlSettings}");
                }
                else
                {
                    App.LogsWriter($"Получен URL настроек из DNS: {_urlSettings}");
                    _urlSettings = ApplyGeoRegionToCdnUrl(_urlSettings);
                }
                
                if (string.IsNullOrEmpty(_urlLauncher))
                {
                    _urlLauncher = _fallbackUrlLauncher;
                    App.LogsWriter($"Не удалось получить URL лаунчера из DNS, используем резервный URL: {_urlLauncher}");
                }
                else
                {
                    App.LogsWriter($"Получен URL лаунчера из DNS: {_urlLauncher}");
                    _urlLauncher = ApplyGeoRegionToCdnUrl(_urlLauncher);
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при инициализации URL: {ex}");
                
                // Any exception in this block drops both URLs back to the fallback values, even if
                // one DNS lookup had worked.
                _urlSettings = _fallbackUrlSettings;
                _urlLauncher = _fallbackUrlLauncher;
            }
        }
        
        /// <summary>
        /// Sets _geoRegion from a TXT record. For example, a record of "EU" gives the suffix "eu",
        /// while "null" or an empty record gives no suffix.
        /// </summary>
        private async Task DetermineGeoRegionAsync()
        {
            try
            {
                App.LogsWriter($"Определяем географический регион через DNS-запись: {GeoDnsDomain}");
                
                string geoRegion = await ResolveTxtRecordAsync(GeoDnsDomain);
                
                // ResolveTxtRecordAsync returns null on failure, and IsNullOrEmpty catches that
                // before ToUpper is called.
                if (!string.IsNullOrEmpty(geoRegion) && geoRegion.ToUpper() != "NULL")
                {
                    _geoRegion = geoRegion.ToLower();
                    App.LogsWriter($"Определен географический регион: {geoRegion}");
                    App.LogsWriter($"Будет использоваться региональный CDN с суффиксом: -{_geoRegion}");
                }
                else
                {
                    _geoRegion = string.Empty;
                    App.LogsWriter("Географический регион не определен или равен NULL, используем основной CDN");
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при определении географического региона: {ex}");
                _geoRegion = string.Empty;
            }
        }
        
        /// <summary>
        /// Example: with no region, environment "prod" and path "launcher/latest.zip", the result
        /// is https, the base host, then "/prod/launcher/latest.zip". With a region set, the host
        /// is first rewritten by InsertGeoRegionInDomain.
        /// </summary>
        private string GetCdnUrl(string baseDomain, string environment, string path)
        {
            string domain = baseDomain;
            
            if (!string.IsNullOrEmpty(_geoRegion))
            {
                domain = InsertGeoRegionInDomain(baseDomain, _geoRegion);
            }
            
            return $"https://{domain}/{environment}/{path}";
        }
        
        /// <summary>
        /// Appends "-region" to the label just before the last two labels. For example, domain
        /// w.x.y.z with region "eu" gives w.x-eu.y.z, because the last two labels "y.z" are kept as
        /// they are.
        /// </summary>
        private string InsertGeoRegionInDomain(string domain, string region)
        {
            try
            {
                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(region))
                    return domain;
                
                var parts = domain.Split('.');
                // A name with a single label has nothing to split, so it is returned unchanged.
                if (parts.Length < 2)
                    return domain;
                
                string tld = string.Join(".", parts.Skip(parts.Length - 2));
                string mainDomain = string.Join(".", parts.Take(parts.Length - 2));
                
                string modifiedDomain = $"{mainDomain}-{region}.{tld}";
                App.LogsWriter($"Домен модифицирован с учетом региона: {domain} -> {modifiedDomain}");
                
                return modifiedDomain;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при вставке региона в домен: {ex}");
                return domain;
            }
        }
        
        /// <summary>
        /// Rewrites only URLs that contain the base CDN host, and only when a region is known.
        /// Other hosts from DNS pass through untouched.
        /// </summary>
        private string ApplyGeoRegionToCdnUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url) || !url.Contains(CdnBaseDomain) || string.IsNullOrEmpty(_geoRegion))
                    return url;
                
                string regionDomain = InsertGeoRegionInDomain(CdnBaseDomain, _geoRegion);
                // String.Replace swaps every occurrence of the base host in the URL, not just the
                // first one.
                string modifiedUrl = url.Replace(CdnBaseDomain, regionDomain);
                
                App.LogsWriter($"URL модифицирован с учетом региона: {url} -> {modifiedUrl}");
                return modifiedUrl;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при модификации URL с учетом региона: {ex}");
                return url;
            }
        }

        /// <summary>
        /// Returns the text of the first TXT answer, or null when there is no TXT answer or the
        /// query throws. Callers treat null and empty the same way.
        /// </summary>
        private async Task<string> ResolveTxtRecordAsync(string domain)
        {
            try
            {
                var dnsResponse = await _dnsClient.Query(
                    DnsQueryFactory.CreateQuery(domain, DnsQueryType.TXT),
                    CancellationToken.None
                );

                var txtRecord = dnsResponse.Answers
                    .Where(r => r.Type == DnsQueryType.TXT)
                    .FirstOrDefault();

                if (txtRecord?.Resource is DnsTextResource textResource)
                {
                    // A TXT record can hold several strings. They are joined with no separator, so
                    // ["ab", "cd"] gives "abcd". Any leading or trailing double quotes are then
                    // trimmed.
                    string txtValue = string.Join(string.Empty, textResource.Entries);
                    App.LogsWriter($"Получена TXT-запись для {domain}: {txtValue}");
                    return txtValue.Trim('\"');
                }
                
                App.LogsWriter($"DNS-запись {domain} не найдена");
                return null;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при разрешении DNS-записи {domain}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns the body of the settings URL, or null on 404 or any failure. A null result makes
        /// InitUpdater start the current launcher.
        /// </summary>
        private async Task<string> GetSettingsJsonAsync() {
            try {
                HttpResponseMessage response = await _httpClient.GetAsync(_urlSettings);
                
                // A 404 is only logged. Every other non-success status throws from
                // EnsureSuccessStatusCode and is reported to Sentry in the catch block.
                if (response.StatusCode == HttpStatusCode.NotFound) {
                    App.LogsWriter("Ошибка в GetSettingsJsonAsync: response был равен NotFound");
                    return null;
                }

                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();

                if (json == null) {
                    App.LogsWriter("Ошибка в GetSettingsJsonAsync: json был равен null");
                    return null;
                }
                
                App.LogsWriter($"Запрос к {_urlSettings} выполнен с использованием HTTP/{response.Version}");

                return json;
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка в GetSettingsJsonAsync: Не удалось обратиться к файлу настроек: " + ex);
                return null;
            }
        }
        
        /// <summary>
        /// Reads the top-level "Version" string, or returns null if it is missing.
        /// </summary>
        private string GetLatestVersionFromJson(string json) {
            try {
                JsonDocument jsonDocument = JsonDocument.Parse(json);
                JsonElement rootElement = jsonDocument.RootElement;

                JsonElement versionElement;
                // The property name is matched case-sensitively. A root that is not an object, or
                // a Version that is not a string, throws here, and the catch block turns that into
                // null.
                if (rootElement.TryGetProperty("Version", out versionElement)) {
                    return versionElement.GetString();
                }
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка в GetLatestVersionFromJson: Не удалось обратиться к файлу настроек: " + ex);
            }

            return null;
        }

        /// <summary>
        /// Downloads the archive and hands it to the install step. Any exception from either step
        /// ends with starting the launcher that is already installed.
        /// </summary>
        private async void StartDownloadLauncher()
        {
            try
            {
                string tempZipPath = GetTempZipPath();

                App.LogsWriter($"Скачиваем архив во временную папку: {tempZipPath}");

                // Progress switches from indeterminate to percentage mode, because
                // DownloadFileWithProgressAsync sets the bar's Value.
                loadingProgressBar.IsIndeterminate = false;
                
                infoProcent.Text = "0%";
                procentSpeed.Text = "0 MB/s";
                
                await DownloadFileWithProgressAsync(_urlLauncher, tempZipPath);
                
                // Download errors arrive as exceptions in the catch block below, so null event
                // args are passed and the error-args branch is not taken.
                await OnDownloadFileCompleted(AppDomain.CurrentDomain.BaseDirectory, tempZipPath, null);
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при скачивании лаунчера: " + ex);
                StartLauncher(AppDomain.CurrentDomain.BaseDirectory);
            }
        }
        
        /// <summary>
        /// Streams the response to disk in 8 KB chunks and updates the progress bar and speed text
        /// as it goes. Errors are logged and rethrown to the caller.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destinationPath)
        {
            try
            {
                string directoryPath = Path.GetDirectoryName(destinationPath);
                if (!Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);
                
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // as a stream instead of being buffered whole in memory.
                using (HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    
                    // When there is no Content-Length this is -1, so no progress is shown during
                    // the download; only the final 100% update appears.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    // FileMode.Create truncates any zip left from an earlier run at the same temp
                    // path.
                    using (FileStream fileStream = new FileStream(
                        destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[8192];
                            long totalBytesRead = 0;
                            int bytesRead;
                            
                            Stopwatch stopwatch = new Stopwatch();
                            stopwatch.Start();
                            DateTime lastUpdate = DateTime.Now;
                            
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;
                                
                                if (totalBytes > 0)
                                {
                                    // Example: 25,000,000 bytes read out of 100,000,000 gives 25.
                                    // The cast truncates, so 99.9% shows as 99.
                                    int progressPercentage = (int)((double)totalBytesRead / totalBytes * 100);
                                    loadingProgressBar.Value = progressPercentage;
                                    
                                    // The text and speed labels change at most about every 500 ms,
                                    // while the bar value changes on every chunk.
                                    if ((DateTime.Now - lastUpdate).TotalMilliseconds > 500)
                                    {
                                        lastUpdate = DateTime.Now;
                                        
                                        double seconds = stopwatch.Elapsed.TotalSeconds;
                                        if (seconds > 0)
                                        {
                                            // This is the average speed since the download
                                            // started, not the current rate. For example, 50 MB
                                            // read in 20 s shows as 2.50 MB/s.
                                            double downloadSpeedMbps = (totalBytesRead / 1024.0 / 1024.0) / seconds;
                                            
                                            await Dispatcher.InvokeAsync(() => {
                                                infoProcent.Text = $"{progressPercentage}%";
                                                procentSpeed.Text = $"{downloadSpeedMbps:F2} MB/s";
                                            });
                                        }
                                    }
                                }
                            }
                            
                            stopwatch.Stop();
                            
                            await Dispatcher.InvokeAsync(() => {
                                loadingProgressBar.Value = 100;
                                infoProcent.Text = "100%";
                                procentSpeed.Text = "Завершено";
                            });
                            
                            App.LogsWriter($"Загрузка файла {url} завершена. Загружено {totalBytesRead} байт");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при загрузке файла {url}: {ex}");
                // Rethrowing lets StartDownloadLauncher fall back to starting the installed
                // launcher.
                throw;
            }
        }

        /// <summary>
        /// Extracts the downloaded zip into a fresh temp folder and deletes the zip. A top-level
        /// Updater.exe in the archive selects the self-update path; without it, only launcher files
        /// are installed.
        /// </summary>
        private async Task OnDownloadFileCompleted(string basePath, string zipPath, AsyncCompletedEventArgs e)
        { 
            // When args carry an error, the updater shuts down without starting the launcher,
            // unlike the other failure paths.
            if (e != null && e.Error != null) {
                SentrySdk.CaptureException(e.Error);
                App.LogsWriter("Ошибка при скачивании файла: " + e.Error.ToString());
                Application.Current.Shutdown();
                return;
            }

            try {
                info.Text = "Устанавливаем новую версию...";
                
                App.LogsWriter("Скачивание завершено. Начинаем установку новой версии");
                await Task.Delay(1250);
                
                string tempFolderPath = Path.Combine(Path.GetTempPath(), TempUpdateFolder);
                // The old folder is deleted first because ZipFile.ExtractToDirectory throws when a
                // file it would write already exists.
                if (Directory.Exists(tempFolderPath)) {
                    Directory.Delete(tempFolderPath, true);
                    App.LogsWriter($"Удалена существующая временная папка: {tempFolderPath}");
                }

                Directory.CreateDirectory(tempFolderPath);
                App.LogsWriter($"Создана временная папка для распаковки: {tempFolderPath}");
                
                App.LogsWriter($"Распаковываем архив {zipPath} во временную папку");
                
                ZipFile.ExtractToDirectory(zipPath, tempFolderPath);
                
                App.LogsWriter("Распаковка архива завершена");
                
                File.Delete(zipPath);
                App.LogsWriter($"Удален временный файл архива: {zipPath}");
                
                // Only the top level of the extracted folder is checked for the updater
                // executable.
                if (File.Exists(Path.Combine(tempFolderPath, UpdaterExeName))) {
                    info.Text = "Обновляюсь...";
                    App.LogsWriter("Обнаружено обновление для Updater");
                    
                    await Task.Delay(500);
                    
                    await UpdateUpdater(basePath, tempFolderPath);
                } else {
                    info.Text = "Обновляем лаунчер...";
                    App.LogsWriter("Обновление для Updater не найдено, обновляем только лаунчер");
                    
                    await Task.Delay(500);

                    await UpdateLauncher(basePath, tempFolderPath);
                }
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при установке новой версии: " + ex);
                App.LogsWriter("Пытаемся запустить лаунчер после ошибки обновления");
                StartLauncher(basePath);
            }
        }
        
        /// <summary>
        /// Copies the launcher files, moves the running updater to a backup name, puts the new
        /// updater in its place and starts it elevated. Any failure falls back to UpdateLauncher.
        /// </summary>
        private async Task UpdateUpdater(string basePath, string tempFolderPath) {
            try {
                string currentProcessPath = Process.GetCurrentProcess().MainModule.FileName;
                string newUpdaterPath = Path.Combine(tempFolderPath, UpdaterExeName);

                App.LogsWriter($"Начинаем обновление Updater. Текущий путь: {currentProcessPath}, новый путь: {newUpdaterPath}");
                
                App.LogsWriter("Копируем файлы из временной папки в основную директорию (кроме Updater)");
                // The exclusion is applied at every folder depth, so no file named Updater.exe is
                // copied by this step.
                CopyDirectory(tempFolderPath, basePath, new[] { UpdaterExeName });
                
                string backupOldPath = Path.Combine(Path.GetDirectoryName(currentProcessPath), "Updater.old.exe");
                
                // File.Move throws if the target already exists, so the backup from a previous
                // update is removed first.
                if (File.Exists(backupOldPath)) 
                {
                    File.Delete(backupOldPath);
                    App.LogsWriter($"Удален старый файл резервной копии: {backupOldPath}");
                }
                
                App.LogsWriter($"Переименовываем текущий Updater в: {backupOldPath}");
                // Windows lets a running executable be renamed but not overwritten. Renaming frees
                // its name for the new copy.
                File.Move(currentProcessPath, backupOldPath);

                App.LogsWriter($"Копируем новый Updater в основную директорию: {Path.Combine(basePath, UpdaterExeName)}");
                // The copy does not overwrite. It succeeds only because the move above freed the
                // name, when the install folder is the folder the updater runs from.
                File.Copy(newUpdaterPath, Path.Combine(basePath, UpdaterExeName));
                
                if (Directory.Exists(tempFolderPath)) {
                    Directory.Delete(tempFolderPath, true);
                    App.LogsWriter($"Удалена временная папка: {tempFolderPath}");
                }
                
                // Example: in test mode the arguments are "--after-update --test", so the new
                // instance skips the single-instance check and stays in test mode.
                string args = UpdateArgument + (_environment == TestEnvironment ? $" {TestArgument}" : "");
                App.LogsWriter($"Запускаем обновленный Updater с аргументами: {args}");
                
                Process.Start(new ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = Path.Combine(basePath, UpdaterExeName),
                    Arguments = args,
                    Verb = "runas"
                });
                
                App.LogsWriter("Обновленный Updater запущен, завершаем текущий процесс");
                Application.Current.Shutdown();
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при обновлении Updater: " + ex);
                App.LogsWriter("Пытаемся обновить только лаунчер после ошибки обновления Updater");
                // This retry copies the launcher files again from the temp folder and then starts
                // the launcher.
                await UpdateLauncher(basePath, tempFolderPath);
            }
        }

        /// <summary>
        /// Installs the extracted files except Updater.exe, then starts the launcher. On any error
        /// it still tries to start whatever launcher is present.
        /// </summary>
        private async Task UpdateLauncher(string basePath, string tempFolderPath) {
            try {
                App.LogsWriter("Копируем файлы лаунчера из временной папки в основную директорию");
                CopyDirectory(tempFolderPath, basePath, new[] { UpdaterExeName });
                
                if (Directory.Exists(tempFolderPath)) {
                    Directory.Delete(tempFolderPath, true);
                    App.LogsWriter($"Удалена временная папка: {tempFolderPath}");
                }
                
                App.LogsWriter("Обновление лаунчера завершено, запускаем лаунчер");
                StartLauncher(basePath);
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при обновлении лаунчера: " + ex);
                App.LogsWriter("Пытаемся запустить лаунчер после ошибки обновления");
                StartLauncher(basePath);
            }
        }
        
        /// <summary>
        /// Recursively copies sourceDir into targetDir, replacing files that already exist. Files
        /// whose names match excludeFiles, ignoring case, are skipped at every level.
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir, string[] excludeFiles = null) {
            if (!Directory.Exists(targetDir)) {
                Directory.CreateDirectory(targetDir);
                App.LogsWriter($"Создана директория: {targetDir}");
            }
            
            // The counters belong to this call only, so each subfolder logs its own totals rather
            // than a running total.
            int copiedFiles = 0;
            int skippedFiles = 0;
            
            foreach (string file in Directory.GetFiles(sourceDir)) {
                string fileName = Path.GetFileName(file);

                if (excludeFiles != null && Array.Exists(excludeFiles, x => x.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    App.LogsWriter($"Пропущен исключенный файл: {fileName}");
                    skippedFiles++;
                    continue;
                }
                
                string destinationFilePath = Path.Combine(targetDir, fileName);

                // File.Copy without the overwrite flag throws if the destination exists, so the
                // old file is deleted first.
                if (File.Exists(destinationFilePath)) {
                    File.Delete(destinationFilePath);
                }

                File.Copy(file, destinationFilePath);
                copiedFiles++;
                App.LogsWriter($"Скопировано файлов: {copiedFiles}");
            }

            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                string directoryName = Path.GetFileName(directory);
                string destinationDirectoryPath = Path.Combine(targetDir, directoryName);
                
                App.LogsWriter($"Копирование поддиректории: {directoryName}");

                CopyDirectory(directory, destinationDirectoryPath, excludeFiles);
            }
            
            App.LogsWriter($"Завершено копирование директории {sourceDir}. Всего скопировано файлов: {copiedFiles}, пропущено: {skippedFiles}");
        }
        
        /// <summary>
        /// Starts the launcher with the test flag when needed, then shuts the updater down, whether
        /// the start succeeded or failed.
        /// </summary>
        private void StartLauncher(string basePath) {
            try {
                string argument = _environment == TestEnvironment ? TestArgument : "";
                
                string launcherPath = Path.Combine(basePath, LauncherExeName);
                App.LogsWriter($"Запускаем лаунчер: \"{launcherPath}\"" + 
                    (string.IsNullOrEmpty(argument) ? "" : $" с аргументами: \"{argument}\""));
                
                // With shell execute, the "runas" verb asks Windows for elevation. If the user
                // declines, Process.Start throws, and the catch block still shuts down.
                Process.Start(new ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = launcherPath,
                    Arguments = argument,
                    Verb = "runas"
                });
                
                App.LogsWriter("Лаунчер запущен, закрываем обновлятор");
                Application.Current.Shutdown();
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при запуске лаунчера: " + ex);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Returns the file version string of the given executable, or null when the file is
        /// missing or can't be read. InitUpdater treats null as "no launcher installed".
        /// </summary>
        private string GetVersionLauncher(string programPath) {
            try {
                if (!File.Exists(programPath)) {
                    App.LogsWriter($"Файл лаунчера не найден по пути: {programPath}");
                    return null;
                }
                
                return FileVersionInfo.GetVersionInfo(programPath).FileVersion;
            }
            catch (FileNotFoundException) {
                App.LogsWriter($"Файл лаунчера не найден по пути: {programPath}");
                return null;
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка при получении версии лаунчера: " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Used only for the startup log line. Any failure returns the same fixed placeholder text
        /// instead of throwing.
        /// </summary>
        private string GetCurrentUpdaterVersion() {
            try {
                string path = Process.GetCurrentProcess().MainModule.FileName;
                return FileVersionInfo.GetVersionInfo(path).FileVersion ?? "Неизвестно";
            }
            catch (Exception ex) {
                SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при получении версии обновлятора: {ex}");
                return "Неизвестно";
            }
        }

        /// <summary>
        /// The path is fixed in the user temp folder, so every download writes to the same file.
        /// </summary>
        private string GetTempZipPath()
        {
            return Path.Combine(Path.GetTempPath(), LauncherZipFileName);
        }
    }
}
