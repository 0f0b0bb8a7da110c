/*
 * Starts the launcher and holds its shared configuration. It picks the prod or test environment
 * from the command line, reads the Sentry DSN and a geographic region from DNS TXT records, then
 * starts Sentry with the log file attached to events. Resource URLs are built on demand from the
 * CDN host, the environment and a path, with the region added to the host; callers can override
 * each URL, for example with a value from ResolveDnsUrlAsync. The static DNS client, HTTP client
 * and LogsWriter are shared by the rest of the program. Every URL getter reads the region and
 * environment fields, so the URLs returned depend on how far startup has got.
 */
using Sentry;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Launcher_updater.Services.Http;
using Ae.Dns.Protocol;
using Ae.Dns.Protocol.Enums;
using System.Net.Http;

namespace SoltaDex
{

    public partial class App : Application
    {
        // ========== КОНФИГУРАЦИЯ DNS ==========
        private const string RootDomain = "game-portal.example";
        
        // Базовые домены для DNS-записей
        public const string SettingsDnsBaseDomain = "url.settings";
        /// <summary>
        /// ResolveDnsUrlAsync turns each base domain into base.environment.root, so every record
        /// name exists once per environment: with --test, url.news becomes
        /// url.news.test.game-portal.example.
        /// </summary>
        public const string NewsUrlDnsBaseDomain = "url.news";
        public const string GameFilesUrlDnsBaseDomain = "url.game-files";
        public const string HashesFileUrlDnsBaseDomain = "url.hashes-file"; 
        public const string WhitelistFileUrlDnsBaseDomain = "url.whitelist-file";
        
        // Домен для получения DSN Sentry
        private const string SentryDsnDomain = "telemetry.game-portal.example";
        /// <summary>
        /// This TXT record holds the region code; an empty value or "NULL" means the main CDN host
        /// is used.
        /// </summary>
        private const string GeoDnsDomain = "region.game-portal.example";
        private const string ProdEnvironment = "prod";
        private const string TestEnvironment = "test";
        
        // Окружение (prod или test)
        public static string Environment { get; private set; } = ProdEnvironment;

        /// <summary>
        /// Any command-line argument that matches this exactly, case-sensitively, switches
        /// Environment to test.
        /// </summary>
        public const string TestArgument = "--test";

        // ========== КОНФИГУРАЦИЯ ОКРУЖЕНИЯ ==========
        
        private const string CdnBaseDomain = "files-cdn.storage.example";
        private const string SettingsPath = "launcher/settings.json";
        private const string NewsPath = "launcher/news.json";
        private const string HashesFilePath = "launcher/hashes.json";
        private const string WhitelistFilePath = "launcher/whitelist_files.json";
        private const string GameFilesPath = "files";
        /// <summary>
        /// SENTRY_DSN starts with this value and is replaced only by a non-empty answer from the
        /// telemetry TXT record.
        /// </summary>
        private const string FallbackSentryDsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
        
        /// <summary>
        /// Each URL property returns its assigned value if one has been set. Otherwise it rebuilds
        /// the CDN URL on every read, so a region found after startup changes later reads.
        /// Assigning null brings back the computed default.
        /// </summary>
        public static string URL_SETTINGS_JSON
        {
            get => _urlSettingJson ?? GetCdnUrl(SettingsPath);
            set => _urlSettingJson = value;
        }
        
        public static string URL_NEWS_JSON
        {
            get => _urlNewsJson ?? GetCdnUrl(NewsPath);
            set => _urlNewsJson = value;
        }
            
        public static string URL_GAME_FILES
        {
            get => _urlGameFiles ?? GetCdnUrl(GameFilesPath);
            set => _urlGameFiles = value;
        }
        
        public static string URL_HASHES_FILE_JSON
        {
            get => _urlHashesFileJson ?? GetCdnUrl(HashesFilePath);
            set => _urlHashesFileJson = value;
        }
        
        public static string URL_WHITELIST_FILE_JSON
        {
            get => _urlWhitelistFileJson ?? GetCdnUrl(WhitelistFilePath);
            set => _urlWhitelistFileJson = value;
        }

        /// <summary>
        /// These are the override backing fields for the URL properties; null means the computed
        /// CDN URL is used.
        /// </summary>
        private static string _urlSettingJson = null;
        private static string _urlNewsJson = null;
        private static string _urlGameFiles = null;
        private static string _urlHashesFileJson = null;
        private static string _urlWhitelistFileJson = null;
        
        /// <summary>
        /// SentrySdk.Init in the constructor reads this once, so changing it later does not
        /// reconfigure the running SDK.
        /// </summary>
        public static string SENTRY_DSN = FallbackSentryDsn;
        /// <summary>
        /// This is a relative name, so the log is written in the process's current working
        /// directory; the same name is attached to Sentry events.
        /// </summary>
        public static string LOG_FILE_NAME = "launcher.log";
        /// <summary>
        /// The "{{auto}}" value asks Sentry to fill in the sender's IP address when it receives the
        /// event.
        /// </summary>
        public static SentryUser SENTRY_USER = new SentryUser { IpAddress = "{{auto}}" };
        /// <summary>
        /// Changes the shared user object and then applies it to the current scope again, so the
        /// nickname appears on events captured after this call.
        /// </summary>
        public static void SetSentryUser(string nickname)
        {
            SENTRY_USER.Username = nickname;
            SentrySdk.ConfigureScope(scope => {
                scope.User = SENTRY_USER;
            });
        }

        // Фабрика для создания HTTP-клиентов с корректными DNS-настройками
        public static readonly HttpClientFactory HttpClientFactory = new HttpClientFactory();
        /// <summary>
        /// The DNS client and the HTTP client come from the same factory and are created during
        /// static initialisation, before the App constructor runs.
        /// </summary>
        public static readonly IDnsClient DnsClient = HttpClientFactory.GetDnsClient();
        /// <summary>
        /// One client is shared by all downloads; the 30-minute timeout applies to each request,
        /// including reading large bodies.
        /// </summary>
        public static readonly HttpClient HttpClient = HttpClientFactory.CreateClient(new HttpClientOptions 
        {
            Timeout = TimeSpan.FromMinutes(30) // 30 минут для загрузки больших файлов
        });

        /// <summary>
        /// The order of steps matters. Environment must be set before any log or URL that includes
        /// it. InitializeSentryDsn blocks until its DNS lookup ends, so SentrySdk.Init below reads
        /// the resolved DSN rather than the fallback.
        /// </summary>
        public App()
        {
            // Connections that use ServicePointManager are limited to TLS 1.2 and 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Environment = DetermineEnvironment();

            LogsWriter($"Запуск лаунчера в режиме: {Environment}");

            this.DispatcherUnhandledException += App_DispatcherUnhandledException;

            InitializeSentryDsn();
            // This call is not awaited: it runs synchronously up to its DNS query and finishes
            // later. _geoRegion can therefore still be empty while Sentry starts and when the
            // first URLs are read.
            DetermineGeoRegionAsync();

            // Инициализация Sentry
            SentrySdk.Init(options =>
            {
                options.Dsn = SENTRY_DSN;
                // Every error event is sent and every transaction is traced; profiles are taken
                // for half of the transactions.
                options.SampleRate = 1.0f;
                options.TracesSampleRate = 1.0;
                options.ProfilesSampleRate = 0.5;
                options.CaptureFailedRequests = true;

                // Добавляем более строгие настройки
                options.FailedRequestStatusCodes.Add(400);
                options.FailedRequestStatusCodes.Add(401);
                options.FailedRequestStatusCodes.Add(403);
                options.FailedRequestStatusCodes.Add(404);
                options.FailedRequestStatusCodes.Add(408);   // Request Timeout
                options.FailedRequestStatusCodes.Add(416);   // Range Not Satisfiable
                options.FailedRequestStatusCodes.Add(429);   // Too Many Requests
                options.AttachStacktrace = true;
                // This includes user data such as the IP address and the username in events.
                options.SendDefaultPii = true;
                options.AutoSessionTracking = true;

                options.IsGlobalModeEnabled = false;

                // The attachment limit is 10 * 1024 * 1024 = 10,485,760 bytes.
                options.MaxAttachmentSize = 10 * 1024 * 1024; // 10MB
            });

            SentrySdk.ConfigureScope(scope =>
            {
                // The log file is attached to the scope by name, so later events carry it.
                scope.AddAttachment(LOG_FILE_NAME, AttachmentType.Default, "text/plain");
                scope.User = SENTRY_USER;
            });
        }

        // Определение окружения на основе аргументов командной строки
        private string DetermineEnvironment()
        {
            // Проверяем аргументы командной строки
            if (System.Environment.GetCommandLineArgs().Any(arg => arg == TestArgument))
            {
                return TestEnvironment; // test окружение
            }
            
            return ProdEnvironment; // prod окружение
        }
        
        // Инициализация DSN для Sentry из DNS
        private void InitializeSentryDsn()
        {
            try 
            {
                // The calling thread blocks on the async lookup. A null or empty answer keeps the
                // fallback that SENTRY_DSN already holds.
                string sentryDsn = ResolveSentryDsnAsync().GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(sentryDsn))
                {
                    SENTRY_DSN = sentryDsn;
                    LogsWriter($"Получен DSN для Sentry из DNS ({SentryDsnDomain}): {sentryDsn}");
                }
                else
                {
                    LogsWriter($"Не удалось получить DSN из DNS ({SentryDsnDomain}), используем резервный DSN: {FallbackSentryDsn}");
                }
            }
            catch (Exception ex)
            {
                LogsWriter($"Ошибка при получении DSN из DNS: {ex}");
            }
        }
        
        // Получение DSN для Sentry из DNS
        private async Task<string?> ResolveSentryDsnAsync()
        {
            try
            {
                LogsWriter($"Запрашиваем DSN для Sentry из DNS-записи: {SentryDsnDomain}");
                var query = DnsQueryFactory.CreateQuery(SentryDsnDomain, DnsQueryType.TXT);
                var response = await DnsClient.Query(query, CancellationToken.None);
                var record = response.Answers
                    .Where(r => r.Type == DnsQueryType.TXT)
                    .FirstOrDefault();

                if (record?.Resource is Ae.Dns.Protocol.Records.DnsTextResource txt)
                {
                    // Only the first TXT answer is used. Its strings are joined with no separator
                    // and surrounding quotes are trimmed, so the entries "abc" and "def" give
                    // abcdef.
                    return string.Join(string.Empty, txt.Entries).Trim('"');
                }
                
                LogsWriter($"DNS-запись {SentryDsnDomain} не найдена");
            }
            catch (Exception ex)
            {
                LogsWriter($"Ошибка при разрешении DNS-записи {SentryDsnDomain}: {ex}");
            }

            // The method reaches this line when the record is missing or on any exception, so the
            // catch in InitializeSentryDsn is seldom reached.
            return null;
        }
        
        // Получение URL из DNS с учетом окружения и регионального CDN
        public static async Task<string?> ResolveDnsUrlAsync(string baseDomain)
        {
            try
            {
                // For example, url.game-files in the test environment gives
                // url.game-files.test.game-portal.example.
                string fullDomain = $"{baseDomain}.{Environment}.{RootDomain}";
                LogsWriter($"Запрос URL из DNS: {fullDomain}");
                
                var query = DnsQueryFactory.CreateQuery(fullDomain, DnsQueryType.TXT);
                var response = await DnsClient.Query(query, CancellationToken.None);
                var record = response.Answers
                    .Where(r => r.Type == DnsQueryType.TXT)
                    .FirstOrDefault();

                if (record?.Resource is Ae.Dns.Protocol.Records.DnsTextResource txt)
                {
                    string? result = string.Join(string.Empty, txt.Entries).Trim('"');
                    
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Применяем региональный CDN к URL, если это CDN URL
                        if (result.Contains(CdnBaseDomain) && !string.IsNullOrEmpty(_geoRegion))
                        {
                            // Only URLs that contain the CDN host are rewritten, and only once a
                            // region is known; other hosts pass through unchanged.
                            result = ApplyGeoRegionToCdnUrl(result);
                        }
                        
                        LogsWriter($"Получен URL из DNS: {result}");
                        return result;
                    }
                }
                
                LogsWriter($"URL не найден в DNS для домена: {fullDomain}");
            }
            catch (Exception ex)
            {
                // Errors are reported to Sentry and swallowed; callers get null, the same as for a
                // missing record.
                SentrySdk.CaptureException(ex);
                LogsWriter($"Ошибка при получении URL из DNS: {ex}");
            }

            return null;
        }

        // Обработка необработанных исключений
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Each exception is reported before it is logged. For FileNotFoundException the
            // missing file's name is logged instead of the stack trace.
            SentrySdk.CaptureException(e.Exception);
            LogsWriter($"Необработанное исключение: {e.Exception.Message}");

            if (e.Exception is FileNotFoundException fnfe)
            {
                LogsWriter($"Файл не найден: {fnfe.FileName}");
            }
            else
            {
                LogsWriter($"Стек вызовов: {e.Exception.StackTrace}");
            }

            // Marking the exception handled keeps the WPF application running instead of letting
            // it terminate.
            e.Handled = true;
        }

        public static void LogsWriter(string text)
        {
            // The timestamp uses local time with milliseconds and prefixes both the console line
            // and the file line.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Console.WriteLine($"[{timestamp}] {text}");
            try
            {
                // The file is opened in append mode and closed on each call. FileShare.ReadWrite
                // lets other handles, such as LogsWriter calls from parallel hashing threads, open
                // it at the same time. Only IOException is caught, so UnauthorizedAccessException
                // and other errors reach the caller.
                using (FileStream fs = new FileStream(LOG_FILE_NAME, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8))
                {
                    sw.WriteLine($"[{timestamp}] {text}");
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine($"[{timestamp}] Ошибка записи в лог-файл: {ex.Message}");
            }
        }
        
        protected override void OnExit(ExitEventArgs e)
        {
            // Sends queued Sentry events before the process exits.
            SentrySdk.Close();
            base.OnExit(e);
        }

        // Добавляем переменную для хранения определенного региона
        private static string _geoRegion = string.Empty;

        // Метод для асинхронного определения региона
        private async Task DetermineGeoRegionAsync()
        {
            try
            {
                LogsWriter($"Определяем географический регион через DNS-запись: {GeoDnsDomain}");
                
                var query = DnsQueryFactory.CreateQuery(GeoDnsDomain, DnsQueryType.TXT);
                var response = await DnsClient.Query(query, CancellationToken.None);
                var record = response.Answers
                    .Where(r => r.Type == DnsQueryType.TXT)
                    .FirstOrDefault();

                if (record?.Resource is Ae.Dns.Protocol.Records.DnsTextResource txt)
                {
                    string? geoResult = string.Join(string.Empty, txt.Entries).Trim('"');
                    
                    // "NULL" in any letter case counts as no region. A valid region is stored in
                    // lower case, so "EU" becomes the host suffix -eu.
                    if (!string.IsNullOrEmpty(geoResult) && geoResult.ToUpper() != "NULL")
                    {
                        // Сохраняем регион для использования в DNS-запросах
                        _geoRegion = geoResult.ToLower();
                        
                        LogsWriter($"Определен географический регион: {geoResult}");
                        LogsWriter($"Будет использоваться региональный CDN с суффиксом: -{_geoRegion}");
                    }
                    else
                    {
                        _geoRegion = string.Empty;
                        LogsWriter("Географический регион не определен или равен NULL, используем основной CDN");
                    }
                }
                else
                {
                    // A missing record leaves _geoRegion unchanged; it is empty at startup.
                    LogsWriter($"DNS-запись {GeoDnsDomain} не найдена");
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                LogsWriter($"Ошибка при определении географического региона: {ex}");
                _geoRegion = string.Empty;
            }
        }
        
        // Функция для вставки региона в домен (для использования в DNS-запросах)
        private static string InsertGeoRegionInDomain(string domain, string region)
        {
            try
            {
                // Returns the domain unchanged when the domain or the region is empty, or when the
                // domain has a single label.
                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(region))
                    return domain;

                // Разбиваем домен на части
                string[] parts = domain.Split('.');
                
                if (parts.Length < 2)
                    return domain;

                // Берем последние две части домена (корневой домен)
                string rootDomain = string.Join(".", parts.Skip(parts.Length - 2));
                
                // Берем все части до корневого домена
                string subdomain = string.Join(".", parts.Take(parts.Length - 2));
                
                // Вставляем регион в последний субдомен и пересобираем домен
                string newDomain = $"{subdomain}-{region}.{rootDomain}";
                
                // The last two labels are treated as the root. For files-cdn.storage.example and
                // eu the result is files-cdn-eu.storage.example. A two-label domain has an empty
                // subdomain and gives -eu.storage.example.
                LogsWriter($"Домен модифицирован с учетом региона: {domain} -> {newDomain}");
                return newDomain;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                LogsWriter($"Ошибка при вставке региона в домен: {ex}");
                return domain;
            }
        }
        
        // Модификация URL для CDN с учетом региона
        public static string ApplyGeoRegionToCdnUrl(string url)
        {
            try
            {
                // These checks make the call a no-op for non-CDN URLs and while no region is
                // known.
                if (string.IsNullOrEmpty(url) || !url.Contains(CdnBaseDomain) || string.IsNullOrEmpty(_geoRegion))
                    return url;
                
                string newCdnDomain = InsertGeoRegionInDomain(CdnBaseDomain, _geoRegion);
                string modifiedUrl = url.Replace(CdnBaseDomain, newCdnDomain);
                
                LogsWriter($"URL модифицирован с учетом региона: {url} -> {modifiedUrl}");
                return modifiedUrl;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                LogsWriter($"Ошибка при модификации URL с учетом региона: {ex}");
                return url;
            }
        }

        // Получение URL с учетом окружения и региона
        public static string GetCdnUrl(string path)
        {
            string baseDomain = CdnBaseDomain;
            
            // Применяем региональный CDN, если регион определен
            if (!string.IsNullOrEmpty(_geoRegion))
            {
                baseDomain = InsertGeoRegionInDomain(CdnBaseDomain, _geoRegion);
            }
            
            return $"https://{baseDomain}/{Environment}/{path}";
        }
    }
}
