/*
 * Drives the launcher's main window. At startup it swaps in a pending updater executable, loads
 * the nickname and saved settings from the current user's registry hive, and resolves service URLs
 * before downloading server settings, the online player count and the news cards. The settings
 * panel edits shared static fields and copies or deletes preset files inside resources\game. The
 * start button runs a chain: a file check, then a download of any missing gzip files, then the
 * game process with command-line arguments. Most steps catch their own exceptions, report them to
 * Sentry, log them and show a numbered error in the info text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows.Input;
using System.IO;
using SampQueryApi;
using System.Security.Principal;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using DiscordRPC;
using System.Linq;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using System.IO.Compression;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Net.Sockets;
using System.Net;

namespace SoltaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor with a 5-second interval. Each tick runs CheckProcess, which
        /// shows or hides runGame, and ButtonStartGame reads that visibility to refuse a second
        /// launch.
        /// </summary>
        private DispatcherTimer TimerCheckGame;
        /// <summary>
        /// Assigned in DiscordDisplay, which the constructor calls synchronously. LoadSetting runs
        /// later as a dispatcher continuation and calls LoadOnline, which uses this client through
        /// UpdateDetails, so by then it has already been assigned, unless the DiscordRpcClient
        /// constructor threw.
        /// </summary>
        public DiscordRpcClient DiscordClient;

        //Файлы для дозагрузки: путь файла и каталог назначения
        //Files to download: file path and target directory
        public static Dictionary<string,string> fileUrls = new Dictionary<string,string>();

        /// <summary>
        /// These link fields hold defaults until LoadSetting overwrites all six with values from
        /// the server JSON. ButtonLink picks one by the Tag of the clicked button, and OpenWebLink
        /// opens it only if it is an absolute http or https address.
        /// </summary>
        public static string URL_SITE = "https://google.com/";
        public static string URL_FORUM = "https://google.com/";
        public static string URL_DONATE = "https://google.com/";
        public static string URL_VK = "https://google.com/";
        public static string URL_DS = "https://google.com/";
        public static string URL_YT = "https://google.com/";

        /// <summary>
        /// This is the committed memory value, written to the game as the -mem argument and tagged
        /// as megabytes. WindowContentRendered reads it from the registry value "Memory" and
        /// ButtonSaveSettings writes it back. While the panel is open the slider may hold an
        /// unsaved value. 768 is used only when the registry has no stored value yet.
        /// </summary>
        public static int SliderMemoryCount = 768;
        /// <summary>
        /// The committed effect and leaves states. ButtonSettingsClose copies them back into the
        /// checkboxes to discard unsaved edits, and ApplyEffect and ApplyLeaves read them to choose
        /// which source folder to copy from.
        /// </summary>
        public static bool CheckedEffect = true;
        public static bool CheckedLeaves = true;
        /// <summary>
        /// These are indexes into PresetsGraphis (five names, 0 = "Стандартные") and PresetsRadar
        /// (two names). The toggle handlers advance them and apply the files immediately, and they
        /// are stored as the registry values "Garphis" and "Radar".
        /// </summary>
        public static int CurrentPresetGraphis = 0;
        public static int CurrentPresetRadar = 0;

        // Имена файлов обновлятора
        private const string UpdaterExeName = "Updater.exe";
        /// <summary>
        /// CheckAndUpdateUpdater rotates these three names: the "next" file becomes the current
        /// updater, and the previous current updater becomes the "old" backup.
        /// </summary>
        private const string UpdaterNextExeName = "Updater.next.exe";
        private const string UpdaterOldExeName = "Updater.old.exe";

        // Метод для проверки обновлений обновлятора
        private async Task CheckAndUpdateUpdater()
        {
            // The method has no await, so it runs to completion synchronously inside the
            // constructor. When the "next" updater file exists, it swaps the files, starts the new
            // updater and shuts the launcher down. Otherwise it only logs that nothing is pending.
            try
            {
                App.LogsWriter("Проверяем наличие обновления для обновлятора...");

                // Путь к текущему каталогу лаунчера
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;

                // Путь к обновленной версии обновлятора и к будущему файлу обновлятора
                string newUpdaterPath = System.IO.Path.Combine(exeDir, UpdaterNextExeName);

                // Проверяем, существует ли обновленная версия обновлятора
                if (File.Exists(newUpdaterPath))
                {
                    App.LogsWriter("Найден файл Updater.next.exe, начинаем обновление обновлятора");

                    // Путь к текущей версии обновлятора и к будущей резервной копии
                    string currentUpdaterPath = System.IO.Path.Combine(exeDir, UpdaterExeName);
                    string backupUpdaterPath = System.IO.Path.Combine(exeDir, UpdaterOldExeName);

                    // Если резервная копия уже существует, удаляем её
                    if (File.Exists(backupUpdaterPath))
                    {
                        // The old backup must go first, because File.Move throws when its
                        // destination already exists, and the next step moves the current updater
                        // onto that same name.
                        File.Delete(backupUpdaterPath);
                        App.LogsWriter($"Удален старый файл резервной копии: {backupUpdaterPath}");
                    }

                    // Если существует текущий Updater.exe, делаем его резервную копию
                    if (File.Exists(currentUpdaterPath))
                    {
                        // When there is no current Updater.exe, this step is skipped and the
                        // "next" file is simply renamed into place. If any move throws, the catch
                        // below logs it and the launcher keeps running with the files as they are
                        // at that point.
                        File.Move(currentUpdaterPath, backupUpdaterPath);
                        App.LogsWriter($"Переименован текущий обновлятор в: {backupUpdaterPath}");
                    }

                    // Переименовываем обновленную версию в оригинальное имя
                    File.Move(newUpdaterPath, currentUpdaterPath);
                    App.LogsWriter($"Переименован новый обновлятор {UpdaterNextExeName} в {UpdaterExeName}");

                    App.LogsWriter("Обновление обновлятора успешно завершено");

                    // Определяем, был ли запущен лаунчер с флагом --test
                    string args = App.Environment == "test" ? "--test" : "";
                    // App.Environment equal to "test" passes "--test" on to the new updater, so a
                    // test-mode launcher hands that mode over. Any other value starts the updater
                    // with no arguments.
                    App.LogsWriter($"Запускаем обновленный обновлятор: {currentUpdaterPath}" +
                        (string.IsNullOrEmpty(args) ? "" : $" с аргументами: {args}"));

                    // Запускаем обновленный обновлятор
                    var proc = new System.Diagnostics.Process();
                    // With UseShellExecute set, the "runas" verb asks Windows for elevation. If
                    // the user declines, Start throws, the catch logs the exception, and Shutdown
                    // is never reached, so the launcher stays open.
                    proc.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = currentUpdaterPath,
                        Arguments = args,
                        Verb = "runas"
                    };
                    proc.Start();

                    // Shutdown is called only after Start has returned, so the launcher closes
                    // only once the new updater process has been started.
                    App.LogsWriter("Обновленный обновлятор запущен, завершаем текущий процесс лаунчера");

                    // Завершаем работу лаунчера, так как теперь обновленный обновлятор запущен
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    App.LogsWriter("Файл обновления обновлятора не найден, обновление не требуется");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the swap or the start ends up here and is logged. The launcher
                // then continues its normal startup.
                Sentry.SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при обновлении обновлятора: {ex}");
            }
        }

        //Инициализация Discord RPC
        //Discord RPC Initialization
        public void DiscordDisplay()
        {
            // This runs the body through SentryHelper.ExecuteInSpan under the name
            // "launcher.discord_setup". The nickname text at this moment becomes the presence
            // State, and later edits to the nickname do not update it. LoadOnline later replaces
            // Details with the player count.
            SentryHelper.ExecuteInSpan("launcher.discord_setup", "integration.discord", span =>
            {
                try
                {
                    DiscordClient = new DiscordRpcClient("YOUR_DISCORD_APP_ID");

                    // Only warnings and errors from the RPC client reach the console logger.
                    DiscordClient.Logger = new DiscordRPC.Logging.ConsoleLogger() { Level = DiscordRPC.Logging.LogLevel.Warning };
                    DiscordClient.OnReady += (sender, e) =>
                    {
                        App.LogsWriter($"Получен пользователь Discrod: {e.User.Username}");
                    };
                    DiscordClient.OnPresenceUpdate += (sender, e) =>
                    {
                        App.LogsWriter($"Получено обновление! {e.Presence}");
                    };
                    // Initialize connects the client, and SetPresence below is called after it.
                    // The two event handlers only log what they receive.
                    DiscordClient.Initialize();

                    // Timestamps.Now starts the elapsed-time display from the moment the presence
                    // is set up, not from when the game starts. The button gives one fixed label
                    // and link.
                    DiscordClient.SetPresence(new RichPresence()
                    {
                        Details = "Играет",
                        State = nick.Text,
                        Assets = new Assets()
                        {
                            LargeImageKey = "solvilor",
                            LargeImageText = "Играет на SolviLor RP",
                            SmallImageKey = "launcher",
                            SmallImageText = "Лаунчер SolviLor RP"
                        },
                        Timestamps = Timestamps.Now,
                        Buttons = new DiscordRPC.Button[]
                        {
                            new DiscordRPC.Button { Label = "Тоже хочу!",Url = "https://solvilor.example/" }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    // Error #000 is shown when creating the client or setting its presence throws.
                    // The rest of the window keeps working without rich presence.
                    info.Text = "Ошибка #000, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в DiscordDisplay: {ex}");
                }
            });
        }
        //Конец Инициализация Discord RPC
        //End Discord RPC Initialization

        //Окно лаунчера: перемещение
        //Launcher window: move
        private void WindowsDragMove(object sender, MouseButtonEventArgs e) => DragMove();

        //Окно лаунчера: закрыть окно
        //Window launcher: close window
        private void WindowsClose(object sender, RoutedEventArgs e) => Close();

        //Окно лаунчера: свернуть окно
        //Window launcher: Collapse window
        private void WindowsRollup(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        //Кнопка настроек лаунчера: открыть окно настроек
        //Launcher settings button: Open the settings window
        private void ButtonSettingsOpen(object sender, RoutedEventArgs e)
        {
            // Opening the panel blurs the main border and disables it, so nothing behind the
            // settings can be clicked until the panel is closed or saved.
            settingPanel.Visibility = Visibility.Visible;

            var blur = new BlurEffect { Radius = 10 };
            mainBorder.Effect = blur;

            mainBorder.IsEnabled = false;
        }

        //Кнопка настроек лаунчера: закрыть окно настроек
        //Button of the launcher: close the settings window
        private void ButtonSettingsClose(object sender, RoutedEventArgs e)
        {

            // Closing without saving undoes only the memory, effect and leaves edits, by copying
            // the committed static values back into the controls. Preset toggles are not undone
            // here, because they have already changed the preset indexes and the files.
            settingPanel.Visibility = Visibility.Hidden;
            mainBorder.Effect = null;
            mainBorder.IsEnabled = true;
            memorySlider.Value = SliderMemoryCount;
            effect.IsChecked = CheckedEffect;
            leaves.IsChecked = CheckedLeaves;
        }

        //Кнопка настроек лаунчера: ручная установка значения памяти
        //Launcher settings button: manually setting the memory value
        private void MemoryValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            // SelectionEnd follows the thumb, so a slider that shows a selection range fills up to
            // the current value.
            slider.SelectionEnd = e.NewValue;
        }

        private void ScrollViewerMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;

            // The wheel moves the content sideways: Delta times 0.2 is subtracted from the offset.
            // One notch with Delta 120 moves 24 pixels, so wheel-up (positive Delta) scrolls left.
            // The result is clamped to the range from 0 to ScrollableWidth.
            double newOffset = scrollViewer.HorizontalOffset - e.Delta * 0.2;
            if (newOffset < 0)
            {
                newOffset = 0;
            }
            else if (newOffset > scrollViewer.ScrollableWidth)
            {
                newOffset = scrollViewer.ScrollableWidth;
            }

            scrollViewer.ScrollToHorizontalOffset(newOffset);
            // Marking the event handled stops the wheel from also reaching parent scroll handling.
            e.Handled = true;
        }

        //Функция при стабильной загрузки основного окна
        //The function of stable loading the main window
        private void WindowContentRendered(object sender, EventArgs e)
        {
            // For each of five values, this loads the stored value into the static field and the
            // control, or seeds the registry with the current default when no value exists. Only
            // the controls are updated. No preset, effect or leaves files are copied here.
            try
            {
                //Считывание и запись настроек в реестр
                //Reading and recording settings in the registry
                string gtaKeySub = $"{WindowsIdentity.GetCurrent().User.Value}\\Software\\SolviLor Launcher";
                // The key is the current user's hive under HKEY_USERS, addressed by the account
                // SID. CreateSubKey opens the key, or creates it on first run.
                var gtaKey = Registry.Users.CreateSubKey(gtaKeySub);

                //Работа с памятью
                //Memory Manager
                if (gtaKey.GetValue("Memory") != null)
                {
                    // "Memory" is written as an int, which is stored as a DWORD, so
                    // Convert.ToInt32 reads it straight back.
                    SliderMemoryCount = Convert.ToInt32(gtaKey.GetValue("Memory"));
                    memorySlider.Value = SliderMemoryCount;
                }
                else
                {
                    gtaKey.SetValue("Memory", SliderMemoryCount);
                }

                //Работа с графикой
                //Graphics Manager
                if (gtaKey.GetValue("Effect") != null)
                {
                    // SetValue with a bool stores its text, "True" or "False", as a string value.
                    // Convert.ToBoolean parses that text back, for example "False" gives false.
                    CheckedEffect = Convert.ToBoolean(gtaKey.GetValue("Effect"));
                    effect.IsChecked = CheckedEffect;
                }
                else
                {
                    gtaKey.SetValue("Effect", CheckedEffect);
                    effect.IsChecked = CheckedEffect;
                }

                //Работа с листьями
                //Manager of the leaves
                if (gtaKey.GetValue("Leaves") != null)
                {
                    CheckedLeaves = Convert.ToBoolean(gtaKey.GetValue("Leaves"));
                    leaves.IsChecked = CheckedLeaves;
                }
                else
                {
                    gtaKey.SetValue("Leaves", CheckedLeaves);
                    leaves.IsChecked = CheckedLeaves;
                }

                //Работа с графическими пресетами
                //Graph Preset Manager
                if (gtaKey.GetValue("Garphis") != null)
                {
                    // The stored number is used as an index. A value outside 0..4 throws, and the
                    // catch shows error #001, so the radar steps after it are also skipped. Only
                    // the button label changes here.
                    CurrentPresetGraphis = Convert.ToInt32(gtaKey.GetValue("Garphis"));
                    graphis.Content = PresetsGraphis[CurrentPresetGraphis];
                }
                else
                {
                    gtaKey.SetValue("Garphis", CurrentPresetGraphis);
                }

                //Работа с пресетами радара
                //Radar Preset Manager
                if (gtaKey.GetValue("Radar") != null)
                {
                    CurrentPresetRadar = Convert.ToInt32(gtaKey.GetValue("Radar"));
                    // The radar index must be 0 or 1 for the two PresetsRadar entries. Any other
                    // value throws into the same #001 handler.
                    radar.Content = PresetsRadar[CurrentPresetRadar];
                }
                else
                {
                    gtaKey.SetValue("Radar", CurrentPresetRadar);
                }
                // The key is closed only on the path where every step succeeded.
                gtaKey.Close();

            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                // Any registry or index failure while loading settings lands here as error #001.
                // Fields not yet read keep their defaults.
                info.Text = "Ошибка #001, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в WindowContentRendered: {ex}");
            }
        }

        //Окно лаунчера: Переход по ссылке в боковом меню
        //Launcher window: Go to the link in the navigation menu
        private void ButtonLink(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both pattern checks silently ignore senders that are not Buttons and Tags that
                // are not strings.
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        //Кейс для присвоения url-адреса для кнопки
                        //Case for assigning the url address for the button
                        switch (tag)
                        {
                            // Each known Tag maps to one of the static URL fields. A Tag that
                            // matches no case does nothing.
                            case "buttonSite":
                                OpenWebLink(URL_SITE);
                                break;
                            case "buttonForum":
                                OpenWebLink(URL_FORUM);
                                break;
                            case "buttonDonate":
                                OpenWebLink(URL_DONATE);
                                break;
                            case "buttonVk":
                                OpenWebLink(URL_VK);
                                break;
                            case "buttonDs":
                                OpenWebLink(URL_DS);
                                break;
                            case "buttonYt":
                                OpenWebLink(URL_YT);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #002, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в ButtonLink: {ex}");
            }
        }

        //Открытие ссылки при нажатии на новость
        //Open the link when you click on the news
        private void ButtonLinkNews(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        // News buttons carry their target link in Tag, set by LoadNews, and it
                        // goes through the same scheme check as the menu links.
                        OpenWebLink(tag);
                    }
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #003, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в ButtonLinkNews: {ex}");
            }
        }

        //Открытие веб-ссылки (http/https) в браузере
        //Opening a web link (http/https) in the browser
        private void OpenWebLink(string url)
        {
            // Only absolute URIs with the http or https scheme are handed to the shell. A null,
            // relative or other-scheme value fails this test, is logged and is not opened.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // UseShellExecute lets Windows open the address with the user's default browser.
                // uri.AbsoluteUri passes on the normalised form of the address.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            else
            {
                App.LogsWriter($"Ссылка не открыта, неподдерживаемый адрес: {url}");
            }
        }

        //Обработчик события для обновления никнейма в реестре при потере фокуса
        //Event handler for updating the nickname in the registry when losing focus
        private void Nick_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank or whitespace-only nickname is not written, so the registry keeps the
                // previous name. LoadNickname reads this same value at startup, and StartGame
                // writes it again before launching.
                string newNickname = nick.Text;
                if (!string.IsNullOrWhiteSpace(newNickname))
                {
                    string gtaUserRegKeyName = $"{WindowsIdentity.GetCurrent().User.Value}\\Software\\SAMP";
                    var gtaUserRegKey = Registry.Users.CreateSubKey(gtaUserRegKeyName);
                    // PlayerName goes under Software\SAMP in the same user hive as the launcher
                    // settings.
                    gtaUserRegKey.SetValue("PlayerName", newNickname);
                    gtaUserRegKey.Close();
                    
                    // Обновляем Sentry User с новым никнеймом
                    // Updating Sentry User with a new nickname
                    App.SetSentryUser(newNickname);
                    
                    App.LogsWriter($"Никнейм '{newNickname}' сохранен в реестр и зарегистрирован в Sentry");
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #028, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в Nick_LostFocus. Детали: {ex}");
            }
        }

        //Переключатель графики
        //Graphic switcher
        private void ToggleButtonGraphis(object sender, RoutedEventArgs e)
        {
            try
            {
                // Циклически переключаемся между пресетами
                CurrentPresetGraphis = (CurrentPresetGraphis + 1) % PresetsGraphis.Length;
                // The index cycles through the five presets. For example, from 4
                // ("Пользовательские") (4+1)%5 gives 0 ("Стандартные"). The new preset's files are
                // applied immediately, before Save is pressed, and Save only stores the index.
                graphis.Content = PresetsGraphis[CurrentPresetGraphis];

                // Применяем настройки для выбранного пресета
                ApplyPresetGraphis(PresetsGraphis[CurrentPresetGraphis]);
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #004, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в ToggleButtonGraphis: {ex}");
            }
        }

        //Переключатель радара
        //Radar switch
        private void ToggleButtonRadar(object sender, RoutedEventArgs e)
        {
            try
            {
                // Циклически переключаемся между пресетами
                CurrentPresetRadar = (CurrentPresetRadar + 1) % PresetsRadar.Length;
                // With two radar presets the index alternates 0, 1, 0. The chosen preset's files
                // are swapped right away.
                radar.Content = PresetsRadar[CurrentPresetRadar];

                // Применяем настройки для выбранного пресета
                ApplyPresetRadar(PresetsRadar[CurrentPresetRadar]);
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #0042, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в ToggleButtonRadar: {ex}");
            }
        }

        // Сохранение настроек
        // Saving settings
        private void ButtonSaveSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save reads the controls into the static fields, writes all five registry values,
                // applies the effect and leaves files, and closes the panel.
                string gtaKeySub = $"{WindowsIdentity.GetCurrent().User.Value}\\Software\\SolviLor Launcher";
                var gtaKey = Registry.Users.CreateSubKey(gtaKeySub);

                // Сохранение значений в реестр
                // Saving values in the registry
                SliderMemoryCount = (int)memorySlider.Value;
                // IsChecked is a nullable bool, and Convert.ToBoolean turns null into false. The
                // memory cast just above drops the fraction, so 1023.7 becomes 1023.
                CheckedEffect = Convert.ToBoolean(effect.IsChecked);
                CheckedLeaves = Convert.ToBoolean(leaves.IsChecked);
                gtaKey.SetValue("Memory", SliderMemoryCount);
                gtaKey.SetValue("Effect", CheckedEffect);
                
                // ApplyEffect and ApplyLeaves read the static fields, so they must run after those
                // fields are updated. Each catches its own errors, so a failed copy does not stop
                // the remaining registry writes.
                ApplyEffect();
                gtaKey.SetValue("Leaves", CheckedLeaves);
                ApplyLeaves();

                // The preset files were already applied by the toggle handlers. Here only the
                // chosen indexes are stored.
                gtaKey.SetValue("Garphis", CurrentPresetGraphis);
                gtaKey.SetValue("Radar", CurrentPresetRadar);

                gtaKey.Close();

                // Закрытие окна настроек
                // Close the settings window
                settingPanel.Visibility = Visibility.Hidden;
                // These are the same steps as ButtonSettingsClose without the reset, because the
                // fields now hold the saved values.
                mainBorder.Effect = null;
                mainBorder.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #005, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в ButtonSaveSettings: {ex}");
            }
        }

        // Применение настроек графики
        // Application of graphic settings
        private void ApplyEffect()
        {
            // This copies the three effect files from a launchfunc subfolder into
            // resources\game\models, overwriting whatever is there.
            SentryHelper.ExecuteInSpan("launcher.apply_effect", "settings.apply", span =>
            {
                span.SetTag("effect_enabled", CheckedEffect.ToString());

                try
                {
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string gta_sa = System.IO.Path.Combine(exeDir, "resources\\game\\");
                    string[] filesToCopy = new string[] { "effects.fxp", "effectsPC.txd", "particle.txd" };
                    // The folder name is inverted against the flag. With CheckedEffect true the
                    // files come from launchfunc\OFF, and with false from launchfunc\ON.
                    string statusLoadGraphicsSetting = CheckedEffect ? "OFF" : "ON";
                    foreach (var fileName in filesToCopy)
                    {
                        // A source file that is absent is skipped without a message, so the target
                        // keeps its current version.
                        if (File.Exists(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\{statusLoadGraphicsSetting}\\{fileName}")))
                        {
                            File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\{statusLoadGraphicsSetting}\\{fileName}"), System.IO.Path.Combine(gta_sa, $"models\\{fileName}"), true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #006, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в ApplyEffect: {ex}");
                }
            });
        }

        // Применение настроек листвы
        // Application of foliage settings
        private void ApplyLeaves()
        {
            SentryHelper.ExecuteInSpan("launcher.apply_leaves", "settings.apply", span =>
            {
                span.SetTag("leaves_enabled", CheckedLeaves.ToString());

                try
                {
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string gta_sa = System.IO.Path.Combine(exeDir, "resources\\game\\");
                    string[] filesToCopy = new string[] { "default.dat" };
                    // This uses the same inversion as ApplyEffect, for the single file
                    // default.dat. CheckedLeaves true copies from launchfunc\OFF.
                    string statusLoadLeavesSetting = CheckedLeaves ? "OFF" : "ON";
                    foreach (var fileName in filesToCopy)
                    {
                        if (File.Exists(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\{statusLoadLeavesSetting}\\{fileName}")))
                        {
                            // Unlike the effect files, default.dat goes to
                            // resources\game\solvilor, not to models.
                            File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\{statusLoadLeavesSetting}\\{fileName}"), System.IO.Path.Combine(gta_sa, $"solvilor\\{fileName}"), true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #007, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в ApplyLeaves: {ex}");
                }
            });
        }

        // Применение выбранного пресета графики
        // Application of the selected graphics preset
        private void ApplyPresetGraphis(string preset)
        {
            SentryHelper.ExecuteInSpan("launcher.apply_graphics_preset", "settings.apply", span =>
            {
                span.SetTag("graphics_preset", preset);

                try
                {
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string gta_sa = System.IO.Path.Combine(exeDir, "resources\\game\\");
                    // Every preset change first removes the enbseries folder and the three root
                    // files, so nothing from the previous preset is left behind. For "Стандартные"
                    // nothing is copied afterwards, so that preset ends with none of these files.
                    string[] filesToDelete = new string[] { "enblocal.ini", "enbseries.ini", "enbseries.asi" };
                    string folderToDelete = System.IO.Path.Combine(exeDir, "resources\\game\\enbseries");

                    // Удаление папки enbseries, если она существует
                    // Deleting the enbseries folder, if it exists
                    if (Directory.Exists(folderToDelete))
                    {
                        Directory.Delete(folderToDelete, true);
                    }

                    // Удаление файлов, если они существуют
                    // Deleting files if they exist
                    foreach (var fileName in filesToDelete)
                    {
                        string filePath = System.IO.Path.Combine(gta_sa, fileName);
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }

                    string sourceDir = null;
                    // Each named preset maps to one source folder under launchfunc\enb. Any other
                    // name leaves sourceDir null.
                    switch (preset)
                    {
                        case "Низкие":
                            sourceDir = System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\enb\\light\\");
                            break;
                        case "Средние":
                            sourceDir = System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\enb\\medium\\");
                            break;
                        case "Высокие":
                            sourceDir = System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\enb\\hard\\");
                            break;
                        case "Пользовательские":
                            sourceDir = System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\enb\\user\\");
                            break;
                    }

                    // "Стандартные" is the only preset that skips both copy steps.
                    if (preset != "Стандартные")
                    {
                        // Копирование основного файла enbseries.asi
                        // Copying the main enbseries.asi file
                        try
                        {
                            // A missing enbseries.asi is logged and skipped, and the preset folder
                            // is still copied below.
                            File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\enb\\enbseries.asi"), System.IO.Path.Combine(gta_sa, $"enbseries.asi"), true);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            App.LogsWriter("Файл enbseries.asi не найден, пропускаем копирование");
                        }
                        catch (FileNotFoundException)
                        {
                            App.LogsWriter("Файл enbseries.asi не найден, пропускаем копирование");
                        }

                        try
                        {
                            // Копирование всех файлов и папок модификации в корневую папку игры
                            // Copying all files and modification folders to the root folder of the game
                            foreach (var sourceFile in Directory.GetFiles(sourceDir, "*", System.IO.SearchOption.AllDirectories))
                            {
                                // The path relative to sourceDir is reused under the game folder.
                                // For example, ...\enb\medium\enbseries.ini becomes
                                // resources\game\enbseries.ini, and files in subfolders keep their
                                // subfolder.
                                string relativePath = System.IO.Path.GetRelativePath(sourceDir, sourceFile);
                                string destFile = System.IO.Path.Combine(gta_sa, relativePath);
                                string destFileDir = System.IO.Path.GetDirectoryName(destFile);

                                if (!Directory.Exists(destFileDir))
                                {
                                    // Subfolders of the preset are created as needed before their
                                    // files are copied.
                                    Directory.CreateDirectory(destFileDir);
                                }

                                // Existing files are overwritten, so files shared by several
                                // presets always take the current preset's version.
                                File.Copy(sourceFile, destFile, true);
                            }
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // Only a missing preset folder is handled here. A null sourceDir from
                            // an unknown preset name throws an ArgumentNullException instead,
                            // which the outer catch reports as error #008.
                            App.LogsWriter($"Директория пресета графики не найдена: {sourceDir}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #008, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в ApplyPresetGraphis: {ex}");
                }
            });
        }

        // Применение выбранного пресета радара
        // Application of the selected radar preset
        private void ApplyPresetRadar(string preset)
        {
            SentryHelper.ExecuteInSpan("launcher.apply_radar_preset", "settings.apply", span =>
            {
                span.SetTag("radar_preset", preset);

                try
                {
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string gta_sa = System.IO.Path.Combine(exeDir, "resources\\game\\");
                    // Preset names that are neither of the two cases change nothing.
                    switch (preset)
                    {
                        case "Круглый":
                            //Удаление файла radar.asi и возвращение hud.txd в исходное состояние.
                            //Removing the radar.asi file and returning hud.txd to its original state.
                            if (File.Exists(System.IO.Path.Combine(gta_sa, $"radar.asi")))
                            {
                                File.Delete(System.IO.Path.Combine(gta_sa, $"radar.asi"));
                            }
                            // This copy has no existence check, unlike the square branch, so a
                            // missing OFF\hud.txd throws and shows error #0082.
                            File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\OFF\\hud.txd"), System.IO.Path.Combine(gta_sa, $"solvilor\\hud.txd"), true);
                            break;
                        case "Квадратный":
                            //Применение файла radar.asi и hud.txd.
                            //Application of the radar.asi file and hud.txd..
                            if (File.Exists(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\ON\\hud.txd")))
                            {
                                // Each file is copied only if present, so the square preset may
                                // apply only one of the two files.
                                File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\ON\\hud.txd"), System.IO.Path.Combine(gta_sa, $"solvilor\\hud.txd"), true);
                            }
                            if (File.Exists(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\ON\\radar.asi")))
                            {
                                File.Copy(System.IO.Path.Combine(gta_sa, $"solvilor\\launchfunc\\ON\\radar.asi"), System.IO.Path.Combine(gta_sa, $"radar.asi"), true);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #0082, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в ApplyPresetRadar: {ex}");
                }
            });
        }

        // Загрузка настроек на сервере с последующей десериализацией
        // Loading settings on the server with subsequent deserialization
        public async Task LoadSetting(string paths)
        {
            // This fetches the settings JSON, replaces the link fields and the server address, and
            // then loads the online count and the news in that order. Every failure path returns
            // before any field is replaced, so the defaults stay in place and neither follow-up
            // load runs.
            await SentryHelper.ExecuteInSpan("launcher.load_settings", "http.request", async span =>
            {
                try
                {
                    string json = null;
                    try
                    {
                        // Использование общего HttpClient
                        // Using a shared HttpClient
                        json = await App.HttpClient.GetStringAsync(paths);
                        // App.HttpClient is a single client shared with the news and file
                        // downloads.
                        if (json == null)
                        {
                            info.Text = "Ошибка #009, обратитесь в тех.поддержку!";
                            App.LogsWriter($"Ошибка в LoadSetting: сервер вернул пустой json`");
                            return;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        Sentry.SentrySdk.CaptureException(ex);
                        App.LogsWriter($"Ошибка в LoadSetting: {ex.Message}");

                        // A socket-level cause gives a specific message only for NetworkDown
                        // (#0091) and HostNotFound (#0092). Other causes are only logged, and info
                        // keeps its previous text.
                        if (ex.InnerException is SocketException socketEx)
                        {
                            // Обработка ошибок на основе детальных кодов сокета
                            // Handling errors based on detailed socket codes
                            switch (socketEx.SocketErrorCode)
                            {
                                case SocketError.NetworkDown:
                                    info.Text = "Ошибка #0091, cеть не работает. Пожалуйста, проверьте подключение к Интернету.";
                                    App.LogsWriter("Ошибка в LoadSetting: сеть недоступна");
                                    break;
                                case SocketError.HostNotFound:
                                    info.Text = "Ошибка #0092, сеть недоступна (DNS). Пожалуйста, проверьте подключение к Интернету.";
                                    App.LogsWriter("Ошибка в LoadSetting: хост не найден (проблема DNS)");
                                    break;
                                default:
                                    App.LogsWriter($"Ошибка в LoadSetting: ошибка сокета {socketEx.SocketErrorCode}");
                                    break;
                            }
                        }
                        // After an HTTP failure the method stops, so LoadOnline and LoadNews are
                        // not run.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Sentry.SentrySdk.CaptureException(ex);
                        info.Text = "Ошибка #010, обратитесь в тех.поддержку!";
                        App.LogsWriter($"Ошибка в LoadSetting: {ex}");
                        return;
                    }

                    // If the body is the JSON literal null, DeserializeObject returns null, which
                    // gives error #011. Invalid JSON throws instead and reaches the outer catch as
                    // error #012.
                    Settings settings = JsonConvert.DeserializeObject<Settings>(json);
                    if (settings == null)
                    {
                        info.Text = "Ошибка #011, обратитесь в тех.поддержку!";
                        App.LogsWriter("Ошибка в LoadSetting: не удалось десериализовать json с настройками");
                        return;
                    }

                    URL_DONATE = settings.LinkDonate;
                    URL_FORUM = settings.LinkForum;
                    URL_SITE = settings.LinkSite;
                    URL_VK = settings.LinkVk;
                    URL_DS = settings.LinkDs;
                    URL_YT = settings.LinkYt;
                    // The server address must be set before LoadOnline, which queries exactly
                    // these two fields.
                    SERVER_IP = settings.Ip;
                    SERVER_PORT = settings.Port;

                    // The online count and the news load one after the other, each catching its
                    // own errors.
                    await LoadOnline();
                    await LoadNews();
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #012, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в LoadSetting: {ex}");
                }
            });
        }

        // Загрузка данных онлайн пользователей игры
        // Loading data of online players of the game
        public async Task LoadOnline()
        {
            await SentryHelper.ExecuteInSpan("launcher.load_online", "samp.query", async span =>
            {
                span.SetTag("server_ip", SERVER_IP);
                span.SetTag("server_port", SERVER_PORT.ToString());

                try
                {
                    // The query uses the address from the settings. The port is cast to ushort,
                    // the type the query API takes.
                    SampQuery api = new SampQuery(SERVER_IP, (ushort)SERVER_PORT);
                    // The blocking GetServerInfo call runs on the thread pool to keep the window
                    // responsive. The await resumes on the calling context, so the control updates
                    // below happen on the UI thread when this runs from the UI.
                    SampServerInfoData data = await Task.Run(() => api.GetServerInfo());

                    if (data == null)
                    {
                        return;
                    }

                    // The player count goes into the first Run inside the online text block. If
                    // that block has no Run, indexing throws and error #013 is shown.
                    online.Inlines.OfType<System.Windows.Documents.Run>().ToArray()[0].Text = $"{data.Players}";
                    // Details becomes, for example, "Играет (57 из 100)" when 57 of 100 slots are
                    // taken.
                    DiscordClient.UpdateDetails($"Играет ({data.Players} из {data.MaxPlayers})");
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #013, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в LoadOnline: {ex}");
                }
            });
        }

        // Загрузка новостей налаунчер
        // Download news launcher
        public async Task LoadNews()
        {
            // This builds one card per news item and adds it to newsPanel. A null list returns
            // without cards, and an empty list adds none.
            await SentryHelper.ExecuteInSpan("launcher.load_news", "http.request", async span =>
            {
                try
                {
                    var newsList = await GetNewsItems(App.URL_NEWS_JSON);
                    
                    // The tag records the number of items, or "0" when the list is null.
                    span.SetTag("news_count", newsList?.Count.ToString() ?? "0");

                    if (newsList == null)
                    {
                        return;
                    }
                    
                    foreach (var i in newsList)
                    {
                        // Cards are 30 units apart on the right, and the last card, found with
                        // Equals against Last(), gets no right margin, so the row ends flush.
                        Thickness margin;

                        // Если элемент является последним в списке newsList
                        // If the item is the last one in the newsList list
                        if (i.Equals(newsList.Last()))
                        {
                            margin = new Thickness(0, 0, 0, 0);
                        }
                        else
                        {
                            margin = new Thickness(0, 0, 30, 0);
                        }

                        // Each card is a fixed 293×165 panel. Its children are stacked vertically,
                        // so the negative top margins further down pull the button and text back
                        // up over the image.
                        StackPanel stackPanel = new StackPanel
                        {
                            Width = 293,
                            Height = 165,
                            Margin = margin
                        };

                        Image img = new Image();
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // The image source comes from ImgUrl, which may be relative or absolute. A
                        // null ImgUrl throws, and then this card and the rest are skipped with
                        // error #014.
                        bitmap.UriSource = new Uri(i.ImgUrl, UriKind.RelativeOrAbsolute);
                        bitmap.EndInit();
                        img.Source = bitmap;

                        // The button keeps the item's Link in Tag, which ButtonLinkNews opens. Its
                        // margin places it over the top-right area of the image.
                        Button button = new Button
                        {
                            Tag = i.Link,
                            Content = "Подробнее",
                            Cursor = Cursors.Hand,
                            Template = (ControlTemplate)FindResource("ButtonTemplateNews"),
                            Style = (Style)FindResource("NewsButton"),
                            Margin = new Thickness(215, -295, 0, 0),
                            Height = 17,
                            Width = 59,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                            FontSize = 7,
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#90000000")),
                            FocusVisualStyle = null
                        };
                        button.Click += ButtonLinkNews;

                        // The title and description sit at fixed negative offsets over the lower
                        // part of the image. Only the description wraps, within 30 units of
                        // height.
                        TextBlock textBlock = new TextBlock
                        {
                            Text = i.Title,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                            FontSize = 10,
                            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Montserrat"),
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0, -97, 0, 0),
                            Width = 270,
                            Height = 12
                        };

                        TextBlock textBlock2 = new TextBlock
                        {
                            Text = i.Desc,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                            FontSize = 8,
                            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Montserrat Light"),
                            Margin = new Thickness(0, -48, 0, 0),
                            Width = 270,
                            Height = 30,
                            TextWrapping = TextWrapping.Wrap
                        };

                        // The image is added first so the later children are drawn on top of it.
                        stackPanel.Children.Add(img);
                        stackPanel.Children.Add(button);
                        stackPanel.Children.Add(textBlock);
                        stackPanel.Children.Add(textBlock2);
                        newsPanel.Children.Add(stackPanel);
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #014, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в LoadNews: {ex}");
                }
            });
        }

        // Загрузка новостей с сервера с последующей десериализацией json
        // Loading news from the server with subsequent json deserialization
        public async Task<List<News>> GetNewsItems(string url)
        {
            // The result means three things. Null means a 404 or an outer failure. An empty list
            // means a request or parse failure inside. Otherwise it is the parsed items.
            return await SentryHelper.ExecuteInSpan("launcher.get_news_items", "http.request", async span =>
            {
                try
                {
                    // This empty list is what gets returned when the inner catch handles an error,
                    // so LoadNews then adds no cards rather than stopping.
                    List<News> newsList = new List<News>();

                    try
                    {
                        // Использование общего HttpClient из класса App
                        // Using the shared HttpClient from the App class
                        HttpResponseMessage response = await App.HttpClient.GetAsync(url);
                        // A 404 gets its own message (#015) and null. Other error statuses throw
                        // in EnsureSuccessStatusCode and reach the inner catch as error #017.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            App.LogsWriter($"Ошибка в GetNewsItems: сервер вернул статус 404 (не найдено)");
                            info.Text = "Ошибка #015, обратитесь в тех.поддержку!";
                            return null;
                        }

                        response.EnsureSuccessStatusCode();
                        string json = await response.Content.ReadAsStringAsync();

                        if (json == null)
                        {
                            App.LogsWriter($"Ошибка в GetNewsItems: сервер вернул пустой ответ");
                            info.Text = "Ошибка #016, обратитесь в тех.поддержку!";
                            return null;
                        }

                        // A body of the JSON literal null leaves newsList null, which LoadNews
                        // treats as nothing to show.
                        newsList = JsonConvert.DeserializeObject<List<News>>(json);
                        App.LogsWriter($"Запрос к {url} выполнен с использованием HTTP/{response.Version}");
                    }
                    catch (Exception ex)
                    {
                        Sentry.SentrySdk.CaptureException(ex);
                        info.Text = "Ошибка #017, обратитесь в тех.поддержку!";
                        App.LogsWriter($"Ошибка в GetNewsItems: {ex}");
                    }

                    // Every exception is caught by the inner handler, so a normal run and an inner
                    // failure both reach this return.
                    return newsList;
                }
                catch (HttpRequestException ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    App.LogsWriter($"Ошибка в GetNewsItems: {ex.Message}");

                    if (ex.InnerException is SocketException socketEx)
                    {
                        // Обработка ошибок на основе детальных кодов сокета
                        // Handling errors based on detailed socket codes
                        switch (socketEx.SocketErrorCode)
                        {
                            case SocketError.NetworkDown:
                                info.Text = "Ошибка #0181, cеть не работает. Пожалуйста, проверьте подключение к Интернету.";
                                App.LogsWriter("Ошибка в GetNewsItems: сеть недоступна");
                                break;
                            case SocketError.HostNotFound:
                                info.Text = "Ошибка #0182, сеть недоступна (DNS). Пожалуйста, проверьте подключение к Интернету.";
                                App.LogsWriter("Ошибка в GetNewsItems: хост не найден (проблема DNS)");
                                break;
                            default:
                                App.LogsWriter($"Ошибка в GetNewsItems: ошибка сокета {socketEx.SocketErrorCode}");
                                break;
                        }
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #018, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в GetNewsItems: {ex}");
                    span.Finish(ex);
                    return null;
                }
            });
        }

        //Кнопка запуска игры
        //Game launch button
        private void ButtonStartGame(object sender, RoutedEventArgs e)
        {
            // This is the entry to the launch chain: it locks the buttons and starts
            // CheckGameFiles, which leads to either StartGame or DownloadingMissingFiles.
            SentryHelper.ExecuteInSpan("launcher.start_game", "ui.action", span =>
            {
                try
                {
                    // While CheckProcess shows the game as running, clicks are ignored. That state
                    // updates only every 5 seconds, so a second click in that window is not
                    // blocked.
                    if (runGame.Visibility == Visibility.Visible)
                    {
                        return;
                    }
                    startGameText.Text = "Ожидайте";
                    startGameIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Images/time.png"));
                    // Both buttons stay disabled until some later step in the chain re-enables
                    // them.
                    startGame.IsEnabled = false;
                    settings.IsEnabled = false;
                    // The returned task is not awaited, so this handler returns while the check is
                    // still running. Later failures are handled inside CheckGameFiles.
                    CheckGameFiles();
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #019, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в ButtonStartGame: {ex}");
                }
            });
        }

        //Проверка файлов игры
        //Checking the game files
        public async Task CheckGameFiles()
        {
            // The file check runs on the thread pool. It then either launches the game directly or
            // hands over to the download routine.
            await SentryHelper.ExecuteInSpan("launcher.check_files", "file.validation", async span =>
            {
                try
                {
                    info.Text = "Проверка файлов..";
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string gta_sa = System.IO.Path.Combine(exeDir, "resources\\game\\");
                    // StartCheckFiles is given the game folder and the hash and whitelist URLs
                    // resolved at startup. Its bool result decides between launching the game and
                    // downloading files.
                    bool status = await Task.Run(() => { return CheckFiles.StartCheckFiles(gta_sa, App.URL_HASHES_FILE_JSON, App.URL_WHITELIST_FILE_JSON, true); });
                    // "100%" is shown after the check whatever its result.
                    infoProcent.Text = "100%";
                    
                    span.SetTag("is_files_valid", status.ToString());
                    
                    if (status)
                    {
                        info.Text = "Все готово для запуска. Приятной игры!";
                        startGameText.Text = "Играть";
                        startGameIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Images/play.png"));
                        // When the check passes, the game starts with no download step, and
                        // StartGame re-enables the buttons.
                        StartGame();
                    }
                    else
                    {
                        // DownloadingMissingFiles is async void, so it is started here and its
                        // completion is not waited for.
                        DownloadingMissingFiles();
                    }
                    
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #020, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в CheckGameFiles: {ex}");
                }
            });
        }

        // Дозагрузка отсутствующих файлов
        // Additional download of missing files
        public async void DownloadingMissingFiles()
        {
            // This downloads every entry in fileUrls one by one and starts the game only if the
            // last download reports success.
            await SentryHelper.ExecuteInSpan("launcher.download_files", "file.download", async span =>
            {
                try
                {
                    procentSpeed.Visibility = Visibility.Visible;
                    downloadFile.Visibility = Visibility.Visible;
                    int fileIndex = 0;
                    bool downloadStatus = false;
                    // The loop stops at the first failed file, so later entries are not tried in
                    // that run.
                    foreach (var urls in fileUrls)
                    {
                        fileIndex++;
                        // Leading slashes are removed and backslashes become forward slashes. For
                        // example, "\models\a.txd" becomes "models/a.txd", and the URL is
                        // URL_GAME_FILES without its trailing slash + "/models/a.txd.gz".
                        string fileName = urls.Key.TrimStart('\\', '/').Replace("\\", "/");
                        string fileUrl = App.URL_GAME_FILES.TrimEnd('/') + "/" + fileName + ".gz";
                        App.LogsWriter($"Загрузка файла: {fileName + ".gz"}");
                        downloadStatus = await DownloadFileAsync(fileUrl, urls.Value, fileIndex);

                        if (!downloadStatus)
                        {
                            break;
                        }
                    }
                    // When fileUrls is empty, the loop never runs and downloadStatus stays false,
                    // so this branch only re-enables the buttons and the game is not started. The
                    // progress fields also stay visible.
                    if (!downloadStatus)
                    {
                        startGame.IsEnabled = true;
                        settings.IsEnabled = true;
                        return;
                    }
                    // The list is cleared only after a fully successful pass.
                    fileUrls.Clear();
                    info.Text = "Все готово для запуска. Приятной игры!";
                    startGameText.Text = "Играть";
                    startGameIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Images/play.png"));
                    procentSpeed.Visibility = Visibility.Hidden;
                    downloadFile.Visibility = Visibility.Hidden;
                    span.Finish(Sentry.SpanStatus.Ok);
                    // StartGame checks the nickname and the executable again and re-enables the
                    // buttons.
                    StartGame();
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #021, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в DownloadingMissingFiles: {ex}");
                    span.Finish(ex);
                }
            });
        }

        // Скачивание файлов
        // Downloading files
        private async Task<bool> DownloadFileAsync(string url, string downloadDirectory, int curCountDownload, int maxRetries = 3)
        {
            // This downloads one .gz file into downloadDirectory, unpacks it next to the archive
            // and deletes the archive. It retries up to maxRetries times on corrupt archives and
            // request errors, and fails at once on a 404.
            return await SentryHelper.ExecuteInSpan("launcher.download_file", "file.download", async span =>
            {
                span.SetTag("url", url);
                span.SetTag("retry_count", maxRetries.ToString());
                span.SetTag("file_index", curCountDownload.ToString());

                int attempts = 0;
                // Retries follow each other immediately, with no delay between attempts.
                while (attempts < maxRetries)
                {
                    try
                    {
                        attempts++;
                        App.LogsWriter($"Попытка {attempts} скачивания файла: {url}");

                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed in chunks below instead of being buffered whole.
                        using (var response = await App.HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // A 404 returns false without another attempt.
                            if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                info.Text = "Ошибка #022, обратитесь в тех.поддержку!";
                                App.LogsWriter($"Ошибка в DownloadFileAsync: файл не был найден по пути на CDN {url}");
                                return false;
                            }

                            response.EnsureSuccessStatusCode();

                            // For a URL ending in "/models/a.txd.gz", the archive is written as
                            // downloadDirectory\a.txd.gz and unpacked to downloadDirectory\a.txd.
                            string finalFileName = Path.Combine(downloadDirectory, Path.GetFileNameWithoutExtension(url));
                            string exePath = AppDomain.CurrentDomain.BaseDirectory;
                            string fileName = Path.Combine(downloadDirectory, Path.GetFileName(url));

                            info.Text = "Загрузка и распаковка файлов игры...";
                            // The label shows the target folder with the launcher directory cut
                            // off, followed by the archive's file name.
                            downloadFile.Text = $"{downloadDirectory.Replace(exePath, "").Trim()}\\{Path.GetFileName(fileName)}";
                            // The target folder is created if missing before the archive file is
                            // opened.
                            Directory.CreateDirectory(downloadDirectory);

                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                // FileMode.Create overwrites a partial archive left by an earlier
                                // attempt. The last argument opens the file for asynchronous
                                // writes.
                                using (Stream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                                {
                                    byte[] buffer = new byte[8192];
                                    long totalBytesRead = 0;
                                    Stopwatch stopwatch = new Stopwatch();

                                    stopwatch.Start();

                                    int bytesRead;
                                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                    {
                                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                                        totalBytesRead += bytesRead;

                                        // Обновляем прогресс
                                        // Updating progress
                                        int progress = (int)((float)totalBytesRead / (response.Content.Headers.ContentLength ?? totalBytesRead) * 100);
                                        // Progress is bytes read divided by Content-Length, times
                                        // 100. For example, 4096 of 16384 bytes gives 25. Without
                                        // a Content-Length the divisor is the bytes read so far,
                                        // so the bar shows 100.
                                        downloadProgressBar.Value = progress;
                                        infoProcent.Text = $"{progress}%";

                                        // Вычисляем скорость
                                        // Calculating speed
                                        double elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                                        // Speed is the average since the download started, in MB
                                        // per second. For example, 5 MB after 2 seconds shows
                                        // "2.50 MB/s".
                                        double currentSpeed = totalBytesRead / 1024.0 / 1024.0 / elapsedSeconds;
                                        procentSpeed.Text = $"{currentSpeed:F2} MB/s";
                                    }

                                    stopwatch.Stop();
                                    // After the stream ends, the label switches to unpacking.
                                    downloadFile.Text = $"Распаковка файла: {Path.GetFileName(fileName)}";
                                }
                            }

                            // Проверяем, если файл, который был удален, существует в папке игры
                            // Check if the file that was deleted exists in the game folder
                            if ((Path.GetFileName(fileName).Replace(".gz", "") == "gtaweap3.ttf" &&
                                 File.Exists(System.IO.Path.Combine(exePath, "resources\\game\\gtaweap3.ttf"))) ||
                                (Path.GetFileName(fileName).Replace(".gz", "") == "sampaux3.ttf" &&
                                 File.Exists(System.IO.Path.Combine(exePath, "resources\\game\\sampaux3.ttf"))))
                            {
                                // For gtaweap3.ttf and sampaux3.ttf, a copy already in
                                // resources\game counts as success. The fresh archive is deleted
                                // and not unpacked.
                                File.Delete(fileName); // Удаляем файл, так как он уже существует в папке игры
                                return true;
                            }

                            // GZipStream throws InvalidDataException on a damaged archive, which
                            // the catch below turns into another download attempt.
                            using (FileStream compressedFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream decompressedFileStream = new FileStream(finalFileName, FileMode.Create, FileAccess.Write))
                                {
                                    using (GZipStream decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
                                    {
                                        await decompressionStream.CopyToAsync(decompressedFileStream);
                                    }
                                }
                            }

                            // The archive is removed only after unpacking succeeds.
                            File.Delete(fileName);
                            App.LogsWriter($"Файл {Path.GetFileName(finalFileName)} успешно загружен и распакован");
                        }

                        return true;
                    }
                    catch (InvalidDataException ex)
                    {
                        // A damaged archive is logged with its attempt number. Only after the last
                        // attempt does it show error #0213 and return false.
                        Sentry.SentrySdk.CaptureException(ex);
                        App.LogsWriter($"Попытка {attempts} повторного скачивания из-за поврежденного архива: {Path.GetFileName(url)}");
                        if (attempts >= maxRetries)
                        {
                            info.Text = "Ошибка #0213, обратитесь в тех.поддержку!";
                            App.LogsWriter($"Ошибка в DownloadFileAsync: не удалось скачать и распаковать файл {url}");
                            span.Finish(ex);
                            return false;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        // Socket causes get the same NetworkDown and HostNotFound messages as
                        // LoadSetting, with their own codes. The request is then tried again until
                        // attempts reach maxRetries.
                        Sentry.SentrySdk.CaptureException(ex);
                        App.LogsWriter($"Ошибка в DownloadFileAsync: {ex.Message}");

                        if (ex.InnerException is SocketException socketEx)
                        {
                            // Обработка ошибок на основе детальных кодов сокета
                            // Handling errors based on detailed socket codes
                            switch (socketEx.SocketErrorCode)
                            {
                                case SocketError.NetworkDown:
                                    info.Text = "Ошибка #0232, cеть не работает. Пожалуйста, проверьте подключение к Интернету.";
                                    App.LogsWriter("Ошибка в DownloadFileAsync: сеть недоступна");
                                    break;
                                case SocketError.HostNotFound:
                                    info.Text = "Ошибка #0233, сеть недоступна (DNS). Пожалуйста, проверьте подключение к Интернету.";
                                    App.LogsWriter("Ошибка в DownloadFileAsync: хост не найден (проблема DNS)");
                                    break;
                                default:
                                    App.LogsWriter($"Ошибка в DownloadFileAsync: ошибка сокета {socketEx.SocketErrorCode}");
                                    break;
                            }
                        }

                        // Before the last attempt the loop simply continues and the next request
                        // is made.
                        if (attempts >= maxRetries)
                        {
                            span.Finish(ex);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Sentry.SentrySdk.CaptureException(ex);
                        App.LogsWriter($"Ошибка в DownloadFileAsync: {ex}");

                        // Any other exception, such as a file access error, is retried the same
                        // way and shows error #0234 only at the end.
                        if (attempts >= maxRetries)
                        {
                            info.Text = "Ошибка #0234, обратитесь в тех.поддержку!";
                            span.Finish(ex);
                            return false;
                        }
                    }
                }
                // This is reached only when maxRetries is zero or less, so the loop never runs.
                return false;
            });
        }

        //Запуск игры
        //Starting the game
        public void StartGame()
        {
            // This launches the game with the nickname, the server address and the memory value.
            // Every exit path re-enables the start and settings buttons.
            SentryHelper.ExecuteInSpan("launcher.start_game_process", "process.start", span =>
            {
                span.SetTag("nickname", nick.Text);
                span.SetTag("server_ip", SERVER_IP);
                span.SetTag("server_port", SERVER_PORT.ToString());
                span.SetTag("memory_mb", SliderMemoryCount.ToString());

                try
                {
                    // A blank nickname stops the launch before any registry write or process
                    // start.
                    if (string.IsNullOrWhiteSpace(nick.Text))
                    {
                        info.Text = "Вы не указали никнейм!";
                        startGame.IsEnabled = true;
                        settings.IsEnabled = true;
                        return;
                    }

                    // Обновляем Sentry User
                    App.SetSentryUser(nick.Text);

                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    // The check passes if either file exists, but the process started below is
                    // always the game executable. If only samp.dll is present, Start throws and
                    // error #025 is shown.
                    if (File.Exists(System.IO.Path.Combine(exeDir, "resources\\game\\samp.dll")) || File.Exists(System.IO.Path.Combine(exeDir, "resources\\game\\solvilor_gta.exe")))
                    {
                        string currentUser = WindowsIdentity.GetCurrent().User.Value;
                        string newNick = nick.Text;
                        string gtaUserGame = $"{currentUser}\\Software\\SAMP";
                        //Запись в реестр новый никнейм
                        //Writing a new nickname to the registry
                        var gtaUserGameSubKey = Registry.Users.CreateSubKey(gtaUserGame);
                        // The nickname is stored again here, so the value in the registry matches
                        // the one passed on the command line.
                        gtaUserGameSubKey.SetValue("PlayerName", newNick);
                        gtaUserGameSubKey.Close();

                        //Создание запуска игры
                        //Starting a game
                        var dirGame = System.IO.Path.Combine(exeDir, "resources\\game\\");
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = dirGame + "solvilor_gta.exe",
                            ArgumentList = { "-solvilor", "-c", "-n", newNick, "-h", SERVER_IP ?? string.Empty, "-p", SERVER_PORT.ToString(), "-mem", SliderMemoryCount.ToString() },
                            UseShellExecute = false,
                            RedirectStandardOutput = false,
                            RedirectStandardError = false,
                            RedirectStandardInput = false,
                            CreateNoWindow = false,
                            WorkingDirectory = dirGame,
                        };

                        var process = new Process { StartInfo = startInfo };
                        process.Start();
                        // Disposing the Process object only releases the launcher's handle. The
                        // started game keeps running, and CheckProcess finds it by name.
                        process.Dispose();
                        startGame.IsEnabled = true;
                        settings.IsEnabled = true;
                        info.Text = "Все готово для запуска. Приятной игры!";
                    }
                    else
                    {
                        info.Text = "Ошибка #024, обратитесь в тех.поддержку!";
                        App.LogsWriter($"Ошибка в StartGame: файл solvilor_gta.exe или samp.dll не найден");
                        startGame.IsEnabled = true;
                        settings.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    info.Text = "Ошибка #025, обратитесь в тех.поддержку!";
                    App.LogsWriter($"Ошибка в StartGame: {ex}");
                    startGame.IsEnabled = true;
                    settings.IsEnabled = true;
                }
            });
        }

        //Проверка: запущен ли процесс игры
        //Check: whether the game process is running
        private void CheckProcess(object sender, EventArgs e)
        {
            try
            {
                // GetProcessesByName matches the process name without ".exe". Any matching process
                // shows runGame, which ButtonStartGame uses to block a new launch.
                if (Process.GetProcessesByName("solvilor_gta").Length != 0)
                {
                    runGame.Visibility = Visibility.Visible;
                }
                else
                {
                    runGame.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #026, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в CheckProcess: {ex}");
            }
        }

        //Загрузка никнейма из реестра
        //Loading the nickname from the registry
        public void LoadNickname()
        {
            // This fills the nickname box from the registry at construction, before the LostFocus
            // handler is attached. A missing or whitespace value gives an empty box and a logged
            // warning.
            try
            {
                //Анализ реестра на наличие никнейма пользователя
                //Analysis of the registry for the presence of the user's nickname
                string gtaUserRegKeyName = $"{WindowsIdentity.GetCurrent().User.Value}\\Software\\SAMP";
                // CreateSubKey also creates the Software\SAMP key when it is absent, so a first
                // run reads a null value instead of failing.
                var gtaUserRegKey = Registry.Users.CreateSubKey(gtaUserRegKeyName);
                var nickUserRegKey = gtaUserRegKey.GetValue("PlayerName");
                string nickUser = null;

                if (nickUserRegKey != null)
                {
                    nickUser = Convert.ToString(nickUserRegKey);
                    // Whitespace-only names are shown as empty, which StartGame then refuses.
                    if (string.IsNullOrWhiteSpace(nickUser))
                    {
                        nickUser = string.Empty;
                        App.LogsWriter("Предупреждение: Никнейм в реестре пустой или содержит только пробельные символы");
                    }
                }
                else
                {
                    nickUser = string.Empty;
                    App.LogsWriter("Предупреждение: Значение никнейма в реестре отсутствует (null)");
                }

                // Устанавливаем никнейм в поле ввода
                // Setting the nickname in the input field
                nick.Text = nickUser;
                gtaUserRegKey.Close();

                // Обновляем Sentry User если никнейм не пустой
                // Updating Sentry User if the nickname is not empty
                if (!string.IsNullOrWhiteSpace(nickUser))
                {
                    // The Sentry user is set only for a real name. An empty box leaves it
                    // unchanged.
                    App.SetSentryUser(nickUser);
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                info.Text = "Ошибка #027, обратитесь в тех.поддержку!";
                App.LogsWriter($"Ошибка в LoadNickname: {ex}");
            }
        }

        // Инициализация URL из DNS записей
        // Initializing URLs from DNS records
        private async Task InitializeUrlsAsync()
        {
            // This resolves five service URLs one after another through App.ResolveDnsUrlAsync.
            // Each null or empty result keeps the URL already in App as the fallback.
            try
            {
                App.LogsWriter("Начинаем инициализацию URL из DNS-записей");
                
                // Получаем основные URL из DNS записей
                // Retrieving main URLs from DNS records
                string settingsUrl = await App.ResolveDnsUrlAsync(App.SettingsDnsBaseDomain);
                // All lookups finish before any field is assigned, so an exception in any one of
                // them means none of the five URLs is replaced.
                string newsUrl = await App.ResolveDnsUrlAsync(App.NewsUrlDnsBaseDomain);
                string gameFilesUrl = await App.ResolveDnsUrlAsync(App.GameFilesUrlDnsBaseDomain);
                string hashesFileUrl = await App.ResolveDnsUrlAsync(App.HashesFileUrlDnsBaseDomain);
                string whitelistUrl = await App.ResolveDnsUrlAsync(App.WhitelistFileUrlDnsBaseDomain);
                
                // Устанавливаем полученные URL с проверкой на null
                // Setting the retrieved URLs with null check
                if (!string.IsNullOrEmpty(settingsUrl))
                {
                    // The settings URL resolved here is the one the constructor's continuation
                    // passes to LoadSetting, which runs only after this task completes.
                    App.URL_SETTINGS_JSON = settingsUrl;
                    App.LogsWriter($"Установлен URL настроек из DNS: {App.URL_SETTINGS_JSON}");
                }
                else
                {
                    App.LogsWriter($"Используем резервный URL настроек: {App.URL_SETTINGS_JSON}");
                }
                
                if (!string.IsNullOrEmpty(newsUrl))
                {
                    App.URL_NEWS_JSON = newsUrl;
                    App.LogsWriter($"Установлен URL новостей из DNS: {App.URL_NEWS_JSON}");
                }
                else
                {
                    App.LogsWriter($"Используем резервный URL новостей: {App.URL_NEWS_JSON}");
                }
                
                // Обрабатываем URL для игровых файлов
                // Processing URL for game files
                if (!string.IsNullOrEmpty(gameFilesUrl))
                {
                    // The game-files base is later trimmed of its trailing slash and prefixed to
                    // each relative path in DownloadingMissingFiles.
                    App.URL_GAME_FILES = gameFilesUrl;
                    App.LogsWriter($"Установлен URL файлов игры из DNS: {App.URL_GAME_FILES}");
                }
                else
                {
                    App.LogsWriter($"Используем резервный URL файлов игры: {App.URL_GAME_FILES}");
                }
                
                // Обрабатываем URL для файла хешей
                // Processing URL for hashes file
                if (!string.IsNullOrEmpty(hashesFileUrl))
                {
                    App.URL_HASHES_FILE_JSON = hashesFileUrl;
                    App.LogsWriter($"Установлен URL хешей файлов из DNS: {App.URL_HASHES_FILE_JSON}");
                }
                else
                {
                    App.LogsWriter($"Используем резервный URL хешей файлов: {App.URL_HASHES_FILE_JSON}");
                }
                
                // Обрабатываем URL для файла whitelist
                // Processing URL for whitelist file
                if (!string.IsNullOrEmpty(whitelistUrl))
                {
                    App.URL_WHITELIST_FILE_JSON = whitelistUrl;
                    App.LogsWriter($"Установлен URL белого списка файлов из DNS: {App.URL_WHITELIST_FILE_JSON}");
                }
                else
                {
                    App.LogsWriter($"Используем резервный URL белого списка файлов: {App.URL_WHITELIST_FILE_JSON}");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged and reported, with no message on screen. The
                // constructor's continuation still runs LoadSetting with whatever URL App holds.
                Sentry.SentrySdk.CaptureException(ex);
                App.LogsWriter($"Ошибка при инициализации URL: {ex}");
            }
        }
    }
}
