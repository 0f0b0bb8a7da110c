using System;
using System.Windows;

namespace SoltaDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Переменные и константы класса
        // Variables and constants of the class
        public string SERVER_IP = "127.0.0.1";
        /// <summary>
        /// Defaults until LoadSetting assigns the server's values.
        /// </summary>
        public int SERVER_PORT = 7777;
        
        /// <summary>
        /// The order defines the toggle cycle and the meaning of the index stored in the registry,
        /// so reordering changes which preset a saved index selects. Every name here except
        /// "Стандартные" needs a case in ApplyPresetGraphis.
        /// </summary>
        private string[] PresetsGraphis = new string[] { "Стандартные", "Низкие", "Средние", "Высокие", "Пользовательские" };
        /// <summary>
        /// The index stored under "Radar" points into this array. The names must match the cases in
        /// ApplyPresetRadar.
        /// </summary>
        private string[] PresetsRadar = new string[] { "Круглый", "Квадратный" };
        public MainWindow()
        {
            // Controls exist only after InitializeComponent, so it comes first. LoadNickname runs
            // before the LostFocus handler is attached and before DiscordDisplay, which reads
            // nick.Text. The ContinueWith runs LoadSetting on the UI thread after URL setup ends,
            // even if that setup faulted. CheckAndUpdateUpdater runs synchronously here and can
            // call Shutdown during construction.
            SentryHelper.ExecuteInSpan("launcher.initialization", "ui.load", span =>
            {
                InitializeComponent(); // Инициализация основного компонента окна / Main window component initialization
                
                LoadNickname(); // Загрузка никнейма в окно / Loading the nickname into the window

                // Обработчик события для обновления никнейма в реестре при потере фокуса в поле никнейма
                // Event handler for updating the nickname in the registry when losing focus in the nickname field
                nick.LostFocus += new System.Windows.RoutedEventHandler(Nick_LostFocus);

                // Отдельный вызов инициализации URL
                // Separate call to initialize URLs
                var initializeUrls = InitializeUrlsAsync();

                // Загрузка настроек лаунчера из файла json в окно
                // Loading launcher settings from a json file into a window
                initializeUrls.ContinueWith(t => LoadSetting(App.URL_SETTINGS_JSON), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

                // Проверяем и обновляем обновлятор, если доступно обновление
                // Check and update the updater if an update is available
                _ = CheckAndUpdateUpdater();

                //Просмотр запущен ли игровой процесс
                //View if the gaming process is running
                TimerCheckGame = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                TimerCheckGame.Tick += new System.EventHandler(CheckProcess);
                TimerCheckGame.Start();

                //Инициализация Discord RPC
                //Discord RPC Initialization
                DiscordDisplay();
            });
        }
    }
}
