/*
 * Builds a throwaway game folder holding one model file and one log, runs
 * CheckFiles.ProcessDirectory over it, and checks that each file comes back under its path
 * relative to that folder, the model with its lowercase hex MD5 and the log with an empty hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace SoltaDex.Tests
{
    public class CheckFilesTests
    {
        [Fact]
        public void ProcessDirectory_ListsEachFileRelativeWithMd5AndLogWithoutHash()
        {
            string gameDir = Path.Combine(Path.GetTempPath(), "soltadex-tests-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(gameDir, "models"));
            File.WriteAllText(Path.Combine(gameDir, "models", "hud.txd"), "hud");
            File.WriteAllText(Path.Combine(gameDir, "samp.log"), "log");
            try
            {
                var fileHashes = new List<FileHash>();
                CheckFiles.ProcessDirectory(gameDir, fileHashes, gameDir, 2);

                var byName = fileHashes.ToDictionary(f => f.FileName, f => f.Hash);
                Assert.Equal(2, fileHashes.Count);
                Assert.Equal(Convert.ToHexString(MD5.HashData("hud"u8.ToArray())).ToLowerInvariant(), byName[Path.Combine("models", "hud.txd")]);
                Assert.Equal("", byName["samp.log"]);
            }
            finally
            {
                // Runs in finally, so the temp folder is removed even when an assertion fails.
                Directory.Delete(gameDir, true);
            }
        }
    }
}
