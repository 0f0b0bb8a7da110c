/*
 * Checks a local game folder against MD5 hashes published by the server. It downloads a hash list
 * and a whitelist as JSON, hashes every local file, then compares the results. Files that are
 * missing or differ are queued in MainWindow.fileUrls with their target directory. Local files
 * that appear in neither list are deleted unless their extension or an enbseries folder exempts
 * them. StartCheckFiles runs the whole pass inside a Sentry span and returns false when a required
 * file is missing or differs, when a list cannot be loaded, or on an exception.
 */
using Newtonsoft.Json;
using Sentry;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoltaDex
{
    class CheckFiles
    {
        /// <summary>
        /// VerifyIntegrity never deletes extra local files with these extensions; the comparison
        /// uses the lower-cased extension.
        /// </summary>
        private static string[] NotDeleteExtensionFile = new string[] { ".txt", ".log", ".cfg", ".ini" };

        public static bool StartCheckFiles(string directoryPath, string jsonFilePath, string jsonWhiteList, bool whiteList = true)
        {
            return SentryHelper.ExecuteInSpan<bool>("check_files", "function", (span) =>
            {
                try
                {
                    // The two lists are fetched one after the other, because each .Result blocks
                    // before the next load starts.
                    var savedFileHashes = LoadFileHashesFromJson(jsonFilePath).Result;
                    var whiteListFiles = LoadWhiteListFileFromJson(jsonWhiteList).Result;

                    if (savedFileHashes == null)
                    {
                        App.LogsWriter("Ошибка в StartCheckFiles: не удалось загрузить хеши файлов с сервера");
                        return false;
                    }
                    if (whiteListFiles == null)
                    {
                        App.LogsWriter("Ошибка в StartCheckFiles: не удалось загрузить белый список файлов");
                        return false;
                    }

                    // Приводим пути всех сохранённых файлов к Windows-формату
                    foreach (var savedFileHash in savedFileHashes)
                    {
                        // Only leading slashes and backslashes are removed; separators inside the
                        // path stay as the server wrote them.
                        savedFileHash.FileName = CleanPath(savedFileHash.FileName);
                    }

                    // Приводим пути всех файлов из белого списка к Windows-формату
                    foreach (var whiteListFile in whiteListFiles)
                    {
                        whiteListFile.FileName = CleanPath(whiteListFile.FileName);
                    }

                    // Загружаем текущие хеши локальных файлов, используя оптимизированный алгоритм
                    var currentFileHashes = new List<FileHash>();
                    // The limit is two threads per logical processor and at least two, so 8
                    // processors give 16.
                    int maxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount * 2);
                    App.LogsWriter($"Проверка файлов: SSD режим, потоков: {maxDegreeOfParallelism}");
                    // directoryPath is passed twice: once as the folder to walk and once as the
                    // base that relative paths are computed from.
                    ProcessDirectory(directoryPath, currentFileHashes, directoryPath, maxDegreeOfParallelism);

                    // Выполняем проверку целостности
                    bool result = VerifyIntegrity(savedFileHashes, currentFileHashes, whiteListFiles, whiteList);
                    span.Finish(SpanStatus.Ok);
                    return result;
                }
                catch (Exception ex)
                {
                    App.LogsWriter("Ошибка в StartCheckFiles: " + ex);
                    span.Finish(ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// jsonFilePath is fetched over HTTP with the shared client, so it is a URL. Any download
        /// or parse failure is reported and gives null, and so does a JSON null body.
        /// </summary>
        public static async Task<List<WhiteListFile>?> LoadWhiteListFileFromJson(string jsonFilePath)
        {
            return await Task.Run(() =>
            {
                return SentryHelper.ExecuteInSpan<List<WhiteListFile>?>("load_whitelist_file", "function", (span) =>
                {
                    try
                    {
                        App.LogsWriter("Загрузка белого списка файлов из: " + jsonFilePath);
                        
                        // Загружаем JSON из указанного источника
                        string jsonString = App.HttpClient.GetStringAsync(jsonFilePath).Result;
                        var whiteListFiles = JsonConvert.DeserializeObject<List<WhiteListFile>>(jsonString);
                        
                        App.LogsWriter($"Загружено {whiteListFiles?.Count ?? 0} записей в белом списке файлов");
                        span.Finish(SpanStatus.Ok);
                        return whiteListFiles;
                    }
                    catch (Exception ex)
                    {
                        SentrySdk.CaptureException(ex);
                        App.LogsWriter("Ошибка в LoadWhiteListFileFromJson: " + ex);
                        span.Finish(ex);
                        return null;
                    }
                });
            });
        }

        /// <summary>
        /// Follows the same pattern as the whitelist loader but reads FileName and Hash pairs;
        /// StartCheckFiles treats null as a failure.
        /// </summary>
        public static async Task<List<FileHash>?> LoadFileHashesFromJson(string jsonFilePath)
        {
            return await Task.Run(() => {
                return SentryHelper.ExecuteInSpan<List<FileHash>?>("load_files_hashes_file", "function", (span) =>
                {
                    try
                    {
                        App.LogsWriter("Загрузка хешей файлов из: " + jsonFilePath);
                        // Загружаем JSON из указанного источника
                        string jsonString = App.HttpClient.GetStringAsync(jsonFilePath).Result;
                        var fileHashes = JsonConvert.DeserializeObject<List<FileHash>>(jsonString);
                        
                        App.LogsWriter($"Загружено {fileHashes?.Count ?? 0} хешей файлов");
                        span.Finish(SpanStatus.Ok);
                        return fileHashes;
                    }
                    catch (Exception ex)
                    {
                        SentrySdk.CaptureException(ex);
                        App.LogsWriter("Ошибка в LoadFileHashesFromJson: " + ex);
                        span.Finish(ex);
                        return null;
                    }
                });
            });
        }

        /// <param name="maxDegree">Максимальное количество потоков</param>
        public static void ProcessDirectory(string directoryPath, List<FileHash> fileHashes, string basePath, int maxDegree)
        {
            // A missing folder is created, so a fresh install walks an empty tree and every server
            // file counts as missing.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            // Обработка файлов в параллельном режиме
            Parallel.ForEach(Directory.GetFiles(directoryPath),
                new ParallelOptions { MaxDegreeOfParallelism = maxDegree },
                fileName =>
                {
                    string relativePath = CleanPath(GetRelativePath(fileName, basePath));
                    // .log files are listed with an empty hash and are not read.
                    if (Path.GetExtension(fileName).ToLower() == ".log")
                    {
                        lock (fileHashes)
                        {
                            fileHashes.Add(new FileHash { FileName = relativePath, Hash = "" });
                        }
                        return;
                    }
                    string fileHash = CalculateFileHashSync(fileName);
                    lock (fileHashes)
                    {
                        fileHashes.Add(new FileHash { FileName = relativePath, Hash = fileHash });
                    }

                });

            // Рекурсивная обработка вложенных папок (последовательно)
            foreach (var subDirectory in Directory.GetDirectories(directoryPath))
            {
                // Subdirectories are walked one at a time, and each gets its own parallel pass
                // over its files.
                ProcessDirectory(subDirectory, fileHashes, basePath, maxDegree);
            }
        }
        private static string GetRelativePath(string filespec, string folder)
        {
            Uri pathUri = new Uri(filespec, UriKind.Absolute);
            // The trailing separator makes MakeRelativeUri treat the folder as a directory.
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folder += Path.DirectorySeparatorChar;
            Uri folderUri = new Uri(folder, UriKind.Absolute);
            // For C:\game and C:\game\data\a b.pak this returns data\a b.pak, after %20 is
            // unescaped and the slashes are turned back.
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        private static string CleanPath(string path)
        {
            // Only leading separators are removed, so /data/a.pak becomes data/a.pak.
            return path.TrimStart('\\', '/');
        }

        private static bool IsInsideGameFolder(string relativePath)
        {
            try
            {
                // The path is resolved under BaseDirectory\resources\game and accepted only if it
                // stays inside that folder. ..\x.dll or a rooted path therefore returns false, and
                // the trailing separator stops a sibling such as game2 from matching. An invalid
                // path throws and also returns false.
                string gameRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "game"));
                string rootWithSeparator = gameRoot.EndsWith(Path.DirectorySeparatorChar) ? gameRoot : gameRoot + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(gameRoot, relativePath));
                return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string CalculateFileHashSync(string fileName)
        {
            // Используем стандартный MD5 для совместимости с серверными хешами
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(fileName))
            {
                // The hash is 32 lower-case hex characters with no dashes, compared with server
                // hashes by plain string equality.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool VerifyIntegrity(
            List<FileHash> savedFileHashes,
            List<FileHash> currentFileHashes,
            List<WhiteListFile> whiteListFiles,
            bool whiteList = true)
        {
            try
            {
                // Проверяем, что коллекции не равны null
                if (savedFileHashes == null)
                {
                    App.LogsWriter("Ошибка в VerifyIntegrity: отсутствуют хеши файлов с сервера");
                    return false;
                }

                if (currentFileHashes == null)
                {
                    App.LogsWriter("Ошибка в VerifyIntegrity: отсутствуют хеши локальных файлов");
                    return false;
                }

                if (whiteListFiles == null)
                {
                    App.LogsWriter("Ошибка в VerifyIntegrity: отсутствует белый список файлов");
                    return false;
                }

                bool isVerify = true;

                // More server entries than local files means at least one file is missing. The
                // flag is set, but checking continues so that every missing file is still queued.
                if (savedFileHashes.Count > currentFileHashes.Count)
                {
                    App.LogsWriter("Количество файлов не совпадает. Целостность нарушена.");
                    isVerify = false;
                }

                // Список необходимых файлов
                foreach (var savedFileHash in savedFileHashes)
                {
                    // Each lookup is a case-insensitive linear Find on cleaned paths, so the pass
                    // grows with the square of the file count.
                    var currentFileHash = currentFileHashes.Find(fh => string.Equals(CleanPath(fh.FileName), CleanPath(savedFileHash.FileName), StringComparison.OrdinalIgnoreCase));
                    var whiteListFile = whiteListFiles.Find(wl => string.Equals(CleanPath(wl.FileName), CleanPath(savedFileHash.FileName), StringComparison.OrdinalIgnoreCase));

                    if (currentFileHash == null || currentFileHash.Hash != savedFileHash.Hash)
                    {
                        // Если проверка включена, проигнорируем неправильный хеш только в том случае, если он есть в белом списке
                        if (!(whiteList && currentFileHash != null && currentFileHash.Hash != savedFileHash.Hash && whiteListFile != null))
                        {
                            // Entries whose path would leave the game folder are skipped and do
                            // not change the result.
                            if (!IsInsideGameFolder(savedFileHash.FileName))
                            {
                                App.LogsWriter($"Файл '{savedFileHash.FileName}' пропущен: путь выходит за пределы папки игры.");
                                continue;
                            }

                            App.LogsWriter($"Файл '{savedFileHash.FileName}' не прошел проверку целостности.");

                            // Формируем путь для загрузки в MainWindow
                            string? fileDirectoryPath = Path.GetDirectoryName(savedFileHash.FileName);
                            string urlPath;

                            if (string.IsNullOrWhiteSpace(fileDirectoryPath))
                                urlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "game");
                            else
                                urlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "game", fileDirectoryPath);
                            // The key is the server-relative path and the value is the local
                            // directory it belongs in, so data\a.pak maps to
                            // …\resources\game\data. TryAdd ignores a file that is already queued.
                            MainWindow.fileUrls.TryAdd(savedFileHash.FileName, urlPath);

                            isVerify = false;
                        }
                    }
                }

                // Проверка на лишние файлы
                foreach (var currentFileHash in currentFileHashes)
                {
                    var savedFileHash = savedFileHashes.Find(fh => string.Equals(CleanPath(fh.FileName), CleanPath(currentFileHash.FileName), StringComparison.OrdinalIgnoreCase));
                    var whiteListFile = whiteListFiles.Find(wl => string.Equals(CleanPath(wl.FileName), CleanPath(currentFileHash.FileName), StringComparison.OrdinalIgnoreCase));

                    // Only files found in neither the server list nor the whitelist can be
                    // removed.
                    if (savedFileHash == null && whiteListFile == null)
                    {
                        // Проверяем, может ли файл лежать в папке с исключениями
                        bool inNotDeleteFolder = Path.GetDirectoryName(currentFileHash.FileName)?.Split(Path.DirectorySeparatorChar).Contains("enbseries") ?? false;
                        // ИЛИ если расширение файла в списке исключений
                        bool isNotDeleted = NotDeleteExtensionFile.Contains(Path.GetExtension(currentFileHash.FileName).ToLower());
                        
                        if (!(inNotDeleteFolder || isNotDeleted))
                        {
                            App.LogsWriter($"Файл '{currentFileHash.FileName}' удален, т.к. его не было в списках.");

                            // Безопасное удаление файла
                            try
                            {
                                // The path is built from the application's base folder, not from
                                // the scanned directoryPath, so both must point to the same tree
                                // for the right file to be deleted.
                                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\game", currentFileHash.FileName);
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                App.LogsWriter($"Ошибка при удалении файла '{currentFileHash.FileName}': {ex.Message}");
                                // Мы не меняем isVerify = false здесь, т.к. это обычная ошибка удаления файла
                            }
                        }
                    }
                }

                // The result is true only if the counts fit and no required file was missing or
                // mismatched; deletions never change it.
                return isVerify;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                App.LogsWriter("Ошибка в VerifyIntegrity: " + ex);
                return false;
            }
        }
    }
}
