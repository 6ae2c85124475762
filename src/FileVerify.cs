/*
 * Keeps a baseline of MD5 hashes for files under the application directory and checks files
 * against it later. Verify creates a default settings file if none exists and loads it through
 * XML, then takes one of two paths. If file or type patterns are set, InitBase hashes every
 * matching file, stores a map from relative path to hash and clears the patterns. Otherwise, the
 * stored map is compared with the files' current hashes. basePath and configPath are filled on the
 * first call and reused by every later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PublicSphere
{
    public sealed class FileVerify
    {
        private static string configPath, basePath;

        /// <summary>
        /// Returns true if a new baseline was stored or the stored hashes matched. Each catch
        /// overwrites error, so it holds the message of the last stage that failed.
        /// </summary>
        public static bool Verify(ref string error)
        {
            bool rtv = false;
            error = string.Empty;

            // Trims and re-appends the separator so the path ends in exactly one, letting InitBase
            // strip it cleanly from full paths.
            basePath = basePath ?? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            configPath = configPath ?? Path.Combine(basePath, "PublicSphereConfig.xml");
            XML config = null;

            try
            {
                if (!File.Exists(configPath))
                {
                    // A missing settings file is written with the type pattern set, so the first
                    // run takes the baseline path.
                    StringBuilder str = new StringBuilder();
                    str.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
                    str.Append("<appSettings>\r\n");
                    str.Append("<!--Configuration for common functions such as cross-domain, file verification ect.-->\r\n");
                    str.Append("  <add key=\"verify_types\" value=\"*.exe\" />\r\n");
                    str.Append("  <add key=\"verify_files\" value=\"\" />\r\n");
                    str.Append("</appSettings>");
                    File.WriteAllText(configPath, str.ToString(), Encoding.UTF8);
                }

                config = new XML(configPath);
            }
            catch(Exception ex)
            {
                error = ex.Message;
            }

            try
            {
                if(config != null)
                {
                    // If InitBase throws, rtv stays false, so the verification step below still
                    // runs against the stored items.
                    if (!string.IsNullOrWhiteSpace(config.Files) || !string.IsNullOrWhiteSpace(config.Types))
                    {
                        InitBase(config);
                        rtv = true;
                    }
                }
            }
            catch(Exception ex)
            {
                error = ex.Message;
            }

            try
            {
                if(!rtv && config != null)
                {
                    Verify(config);
                    rtv = true;
                }
            }
            catch(Exception ex)
            {
                error = ex.Message;
            }

            return rtv;
        }

        private static void InitBase(XML config)
        {
            // Patterns are split on '|', lower-cased and deduplicated, so "*.exe|*.EXE|" becomes
            // just "*.exe".
            List<string> files = config.Files.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.ToLower()).Distinct().ToList();
            List<string> types = config.Types.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.ToLower()).Distinct().ToList();

            DirectoryInfo dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            Dictionary<string, string> fileInfos = new Dictionary<string, string>();
            files.ForEach(n =>
            {
                // Each entry is used as a search pattern over all subdirectories of the
                // application base directory.
                FileInfo[] info = dirInfo.GetFiles(n, SearchOption.AllDirectories);
                if (info == null) return;
                info.ToList().ForEach(i =>
                {
                    // Strips the base directory to build a relative key, such as "/app/bin/a.exe"
                    // becoming "bin/a.exe". The ContainsKey check lets a file matched by both
                    // lists be kept once.
                    string key = i.FullName.Replace(basePath, string.Empty);
                    if (!fileInfos.ContainsKey(key))
                    {
                        fileInfos.Add(key, i.FullName);
                    }
                });
            });

            types.ForEach(t =>
            {
                FileInfo[] info = dirInfo.GetFiles(t, SearchOption.AllDirectories);
                if (info == null) return;
                info.ToList().ForEach(i =>
                {
                    string key = i.FullName.Replace(basePath, string.Empty);
                    if (!fileInfos.ContainsKey(key))
                    {
                        fileInfos.Add(key, i.FullName);
                    }
                });
            });

            // Keys are copied to an array so the dictionary is not enumerated while its values are
            // being replaced. At most five files are hashed at a time.
            Parallel.ForEach(
                fileInfos.Keys.ToArray(),
                new ParallelOptions() { MaxDegreeOfParallelism = 5 }, k =>
            {
                fileInfos[k] = GetFileHash(fileInfos[k]);
            });

            // Clearing both patterns makes the next call skip InitBase and verify against the
            // stored items instead.
            config.SetItems(fileInfos);
            config.Files = string.Empty;
            config.Types = string.Empty;
        }

        private static void Verify(XML config)
        {
            Dictionary<string, string> fileInfos = config.GetItems();
            if(fileInfos?.Count > 0)
            {
                string errFile = string.Empty;
                Parallel.ForEach(fileInfos, new ParallelOptions() { MaxDegreeOfParallelism = 5 }, (i, pls) =>
                {
                    // Rebuilds the full path from the relative key. Stored files that no longer
                    // exist are skipped, not reported.
                    string filePath = Path.Combine(basePath, i.Key);
                    if(File.Exists(filePath) && !i.Value.Equals(GetFileHash(filePath)))
                    {
                        errFile = i.Key;
                        // Break stops new iterations from starting, but iterations already running
                        // may still finish and overwrite errFile.
                        pls.Break();
                    }
                });

                if (!string.IsNullOrWhiteSpace(errFile))
                {
                    throw new Exception($"{errFile} is invalid.");
                }
            }
        }

        private static string GetFileHash(string filePath)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Hex with the dashes removed, so bytes rendering as "0A-1B" become "0A1B".
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }
    }
}
