/*
 * Sets up logging and error reporting for the updater as the application starts. The constructor
 * empties the log file, writes a session header and resolves the Sentry DSN from a DNS TXT record,
 * falling back to the built-in value. Only then does it initialize Sentry, because SentrySdk.Init
 * reads SENTRY_DSN at that moment. LogsWriter sends timestamped lines to the console and the log
 * file, and the scope attaches that file to Sentry events. Unhandled dispatcher exceptions are
 * reported, logged and marked handled.
 */
using Ae.Dns.Protocol;
using Ae.Dns.Protocol.Enums;
using Ae.Dns.Protocol.Records;
using Launcher_updater.Services.Http;
using Sentry;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Launcher_updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const string FallbackSentryDsn = "https://PUBLIC_KEY@o0.ingest.sentry.io/0";
        /// <summary>
        /// Mutable and shared; InitializeSentryDsn overwrites it only when the lookup returns a
        /// non-empty string.
        /// </summary>
        public static string SENTRY_DSN = FallbackSentryDsn; // Резервный DSN
        private const string SentryDsnDomain = "sentry-dsn.launcher.example"; // Домен для DNS-записи с DSN
        public static string LOG_FILE_NAME = "updater.log";
        /// <summary>
        /// The "{{auto}}" placeholder lets Sentry fill in the sender's IP address on its side.
        /// </summary>
        public static SentryUser SENTRY_USER = new SentryUser { IpAddress = "{{auto}}" };//Ip пользователя
        private static readonly HttpClientFactory httpClientFactory = new HttpClientFactory();
        /// <summary>
        /// Created once during static initialization, before any App constructor runs.
        /// </summary>
        private static readonly IDnsClient dnsClient = httpClientFactory.GetDnsClient();

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            SentrySdk.CaptureException(e.Exception);
            LogsWriter("Необработанное исключение: " + e.Exception.Message);
            // For a missing file the file name is logged instead of the stack trace.
            if (e.Exception is System.IO.FileNotFoundException fileNotFound)
            {
                LogsWriter("Файл не найден: " + fileNotFound.FileName);
            }
            else
            {
                LogsWriter("Стек вызовов: " + e.Exception.StackTrace);
            }
            // Marking the exception handled keeps the dispatcher from shutting the application
            // down.
            e.Handled = true; // Подавляет исключение
        }

        public App()
        {
            // Set before the DNS lookup and Sentry setup, so connections opened later through
            // ServicePointManager negotiate only TLS 1.2 or 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Subscribed early so failures on the dispatcher from here on are reported.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Отладочное сообщение для проверки лог-файла при запуске
            try
            {
                // Очищаем лог-файл при запуске приложения для новой сессии
                System.IO.File.WriteAllText(LOG_FILE_NAME, string.Empty);
                LogsWriter("=== Новая сессия запущена ===");
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                LogsWriter($"Версия обновлятора: {version}");
                LogsWriter($"Операционная система: {Environment.OSVersion}");
            }
            catch (Exception ex)
            {
                // If the reset fails, only the console gets the message; later LogsWriter calls
                // still try to append.
                Console.WriteLine("Не удалось очистить лог-файл: " + ex.Message);
            }

            // Пытаемся получить DSN из DNS
            InitializeSentryDsn();

            // This must come after InitializeSentryDsn, since the DSN is read here once.
            SentrySdk.Init(options =>
            {
                options.Dsn = SENTRY_DSN;
                options.SampleRate = 1.0f;
                options.TracesSampleRate = 1.0;
                options.ProfilesSampleRate = 0.5;
                options.CaptureFailedRequests = true;
                // With CaptureFailedRequests enabled, responses with these client-error codes are
                // reported as failed requests.
                options.FailedRequestStatusCodes.Add(400);
                options.FailedRequestStatusCodes.Add(401);
                options.FailedRequestStatusCodes.Add(403);
                options.FailedRequestStatusCodes.Add(404);
                options.FailedRequestStatusCodes.Add(408);
                options.FailedRequestStatusCodes.Add(416);
                options.FailedRequestStatusCodes.Add(429);
                options.AttachStacktrace = true;
                options.SendDefaultPii = true;
                options.AutoSessionTracking = true;
                options.IsGlobalModeEnabled = false;
                // 10 × 1024 × 1024 = 10,485,760 bytes.
                options.MaxAttachmentSize = 10 * 1024 * 1024; // 10 МБ
            });

            SentrySdk.ConfigureScope(scope =>
            {
                // The log is attached by path, and every event sent from this scope carries the
                // attachment.
                scope.AddAttachment(LOG_FILE_NAME, AttachmentType.Default, "text/plain");
                scope.User = SENTRY_USER;
            });
        }

        private void InitializeSentryDsn()
        {
            try
            {
                // Blocks the constructor until the lookup completes, so Sentry setup always sees
                // the final DSN.
                var dsn = ResolveSentryDsnAsync().GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(dsn))
                {
                    SENTRY_DSN = dsn;
                    LogsWriter($"Получен DSN для Sentry из DNS ({SentryDsnDomain}): {dsn}");
                }
                else
                {
                    LogsWriter($"Не удалось получить DSN из DNS ({SentryDsnDomain}), используем резервный DSN: {FallbackSentryDsn}");
                }
            }
            catch (Exception ex)
            {
                // On an exception SENTRY_DSN keeps the fallback value.
                LogsWriter($"Ошибка при получении DSN из DNS: {ex}");
            }
        }

        private async Task<string?> ResolveSentryDsnAsync()
        {
            try
            {
                LogsWriter($"Запрашиваем DSN для Sentry из DNS-записи: {SentryDsnDomain}");
                
                var queryResult = await dnsClient.Query(DnsQueryFactory.CreateQuery(SentryDsnDomain, DnsQueryType.TXT), CancellationToken.None);
                
                // Only the first TXT answer is used; any further TXT records are ignored.
                var txtRecord = queryResult.Answers
                    .Where(r => r.Type == DnsQueryType.TXT)
                    .FirstOrDefault();

                if (txtRecord != null)
                {
                    // TXT запись может содержать несколько строк с кавычками, объединяем их
                    if (txtRecord.Resource is DnsTextResource textResource)
                    {
                        // Entries are joined without a separator: entries "ab" and "cd" give
                        // "abcd". Trim then strips quotes at the two ends only.
                        var txtValue = string.Join("", textResource.Entries);
                        // Удаляем кавычки, если они есть
                        return txtValue.Trim('"');
                    }
                }

                // Also reached when a TXT answer exists but its resource is not a DnsTextResource.
                LogsWriter($"DNS-запись {SentryDsnDomain} не найдена");
                return null;
            }
            catch (Exception ex)
            {
                LogsWriter($"Ошибка при разрешении DNS-записи {SentryDsnDomain}: {ex}");
                return null;
            }
        }

        public static void LogsWriter(string text)
        {
            // Добавляем мс и timestamp
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The console and the file get the same timestamp.
            Console.WriteLine($"[{timestamp}] {text}");

            // Сохранка в лог-файл
            try
            {
                // The file is opened and closed on each call. FileShare.ReadWrite lets other open
                // handles on it coexist.
                using (var fileStream = new System.IO.FileStream(
                    LOG_FILE_NAME, 
                    System.IO.FileMode.Append, 
                    System.IO.FileAccess.Write, 
                    System.IO.FileShare.ReadWrite))
                using (var writer = new System.IO.StreamWriter(fileStream, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine($"[{timestamp}] {text}");
                }
            }
            catch (System.IO.IOException ioEx)
            {
                // Only IOException is caught here; other exception types reach the caller.
                Console.WriteLine($"[{timestamp}] Ошибка записи в лог-файл: {ioEx.Message}");
            }
        }
    }
}
