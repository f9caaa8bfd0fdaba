// Stands in for Squirrel.Windows' UpdateManager (the package is not served). The update server
// can't be had: releases are read from a RELEASES file at the address given (a folder, or a file://
// or http(s) address); with none there, no release is found. Only full packages are used: a
// download is checked against the size and SHA1 in RELEASES and kept in the packages folder, and
// applying unpacks the package's lib/ files into app-<version> under the program's root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NuGet;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        private const string RELEASES_FILE_NAME = "RELEASES";
        private readonly string _urlOrPath;

        public UpdateManager(string urlOrPath)
        {
            _urlOrPath = urlOrPath ?? string.Empty;
            ApplicationName = Assembly.GetEntryAssembly()?.GetName().Name ?? "Application";
            RootAppDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationName);
        }

        internal string ApplicationName { get; }

        /// <summary>
        /// The folder the program's versions (app-&lt;version&gt;) and downloaded packages live in.
        /// </summary>
        private string RootAppDirectory { get; }

        private string packagesDirectory => Path.Combine(RootAppDirectory, "packages");

        /// <summary>
        /// Reads the RELEASES file at the address and returns the newest full package that is newer
        /// than the running program. Delta packages are not used, so ignoreDeltaUpdates changes
        /// nothing.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null)
        {
            progress?.Invoke(0);
            var current = currentlyInstalledVersion();
            var releasesFile = await readAtAddress(RELEASES_FILE_NAME);
            progress?.Invoke(50);

            var releasesText = releasesFile == null ? null : new StreamReader(new MemoryStream(releasesFile)).ReadToEnd();
            var newest = ReleaseEntry.ParseReleaseFile(releasesText)
                .Where(r => !r.IsDelta && r.Version.CompareTo(current) > 0)
                .OrderBy(r => r.Version)
                .LastOrDefault();
            progress?.Invoke(100);
            return new UpdateInfo(newest == null ? new List<ReleaseEntry>() : new List<ReleaseEntry> { newest });
        }

        /// <summary>
        /// Fetches each package from the address into the packages folder, after checking its size
        /// and SHA1 against RELEASES.
        /// </summary>
        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            var releases = releasesToDownload?.ToList() ?? new List<ReleaseEntry>();
            Directory.CreateDirectory(packagesDirectory);
            for (int i = 0; i < releases.Count; i++)
            {
                var release = releases[i];
                var bytes = await readAtAddress(release.Filename);
                if (bytes == null)
                    throw new FileNotFoundException($"The package {release.Filename} is not at {_urlOrPath}.");
                var sha1 = Convert.ToHexString(SHA1.HashData(bytes));
                if (bytes.Length != release.Filesize || !string.Equals(sha1, release.SHA1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The package {release.Filename} does not match the size and checksum in RELEASES.");
                await File.WriteAllBytesAsync(Path.Combine(packagesDirectory, release.Filename), bytes);
                progress?.Invoke((i + 1) * 100 / releases.Count);
            }
            progress?.Invoke(100);
        }

        /// <summary>
        /// Unpacks the newest downloaded full package into app-&lt;version&gt; and returns that
        /// folder; null when there is nothing to apply.
        /// </summary>
        public async Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            var release = updateInfo?.ReleasesToApply?.Where(r => !r.IsDelta).OrderBy(r => r.Version).LastOrDefault();
            if (release == null)
            {
                progress?.Invoke(100);
                return null;
            }

            var package = Path.Combine(packagesDirectory, release.Filename);
            if (!File.Exists(package))
                throw new FileNotFoundException("The package has not been downloaded.", package);
            var target = Path.Combine(RootAppDirectory, "app-" + release.Version);
            await Task.Run(() => extractLibFiles(package, target, progress));
            progress?.Invoke(100);
            return target;
        }

        /// <summary>
        /// Holds no lock or connection, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private static SemanticVersion currentlyInstalledVersion()
        {
            return new SemanticVersion(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0));
        }

        /// <summary>
        /// The bytes of a file at the address, or null when it is not there.
        /// </summary>
        private async Task<byte[]> readAtAddress(string fileName)
        {
            if (string.IsNullOrWhiteSpace(_urlOrPath))
                return null;

            Uri.TryCreate(_urlOrPath, UriKind.Absolute, out var uri);
            if (uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    using (var client = new HttpClient())
                    using (var response = await client.GetAsync(_urlOrPath.TrimEnd('/') + "/" + fileName))
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            return null;
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (HttpRequestException ex)
                {
                    throw new WebException(ex.Message, ex);
                }
            }

            var folder = uri != null && uri.IsFile ? uri.LocalPath : _urlOrPath;
            var path = Path.Combine(folder, fileName);
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }

        /// <summary>
        /// Copies lib/&lt;framework&gt;/... of the package to target/...
        /// </summary>
        private static void extractLibFiles(string package, string target, Action<int> progress)
        {
            using (var zip = ZipFile.OpenRead(package))
            {
                var files = zip.Entries
                    .Select(e => (entry: e, parts: e.FullName.Replace('\\', '/').Split('/', 3)))
                    .Where(f => f.parts.Length == 3 && f.parts[0].Equals("lib", StringComparison.OrdinalIgnoreCase) && f.entry.Name.Length > 0)
                    .ToList();
                var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
                for (int i = 0; i < files.Count; i++)
                {
                    var destination = Path.GetFullPath(Path.Combine(target, files[i].parts[2]));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"The package entry {files[i].entry.FullName} points outside the program folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    files[i].entry.ExtractToFile(destination, true);
                    progress?.Invoke((i + 1) * 100 / files.Count);
                }
            }
        }
    }
}
