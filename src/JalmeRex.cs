/*
 * Downloads an application archive in parts, checks each part's size and SHA-256 as it streams in,
 * and joins the parts into one zip in a temporary folder. The joined file is then checked against
 * an expected total size and hash. Download drives the flow: for each part it tries the primary
 * address, then the fallback. DownloadPart validates the address, sends a GET that does not follow
 * redirects and checks the headers, and CopyBounded copies, counts and hashes the bytes. Guard
 * holds the path and hash helpers: extended-length paths, reparse-point checks, delete limits and
 * file hashing.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalmeRex
{
    /// <summary>
    /// One slice of the archive: two candidate addresses, its exact byte count and its hex SHA-256,
    /// which is compared without regard to case.
    /// </summary>
    internal sealed class PayloadPart
    {
        public readonly string Primary; public readonly string Fallback; public readonly string Sha256; public readonly long Size;
        public PayloadPart(string primary, string fallback, long size, string sha256) { Primary = primary; Fallback = fallback; Size = size; Sha256 = sha256; }
    }
    internal sealed class InstallProgress { public readonly int Percent; public readonly string Message; public InstallProgress(int percent, string message) { Percent = percent; Message = message; } }

    internal static class Guard
    {
        /// <summary>
        /// These switches are read once and then cached, so this must run before other System.IO
        /// calls for long paths to be accepted.
        /// </summary>
        public static void EnableLongPaths() { AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false); AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false); }
        /// <summary>
        /// Strips an extended-length prefix, so that comparisons see plain paths. For example,
        /// \\?\UNC\srv\share\ becomes \\srv\share, and \\?\C:\x\ becomes C:\x.
        /// </summary>
        public static string Full(string path) { var full = Path.GetFullPath(path); if (full.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) full = @"\\" + full.Substring(8); else if (full.StartsWith(@"\\?\", StringComparison.Ordinal)) full = full.Substring(4); return full.TrimEnd(Path.DirectorySeparatorChar); }
        /// <summary>
        /// For example, \\srv\share becomes \\?\UNC\srv\share, and C:\x becomes \\?\C:\x. Where the
        /// separator is not \ (Mono on Linux) there is no such prefix, and the full path is used as it is.
        /// </summary>
        public static string IO(string path) { var full = Full(path); if (Path.DirectorySeparatorChar != '\\') return full; return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full; }
        /// <summary>
        /// Walks from the path up to its root and rejects any existing component that is a reparse
        /// point. Components that do not exist yet are skipped, so paths still to be created can be
        /// checked.
        /// </summary>
        public static void NoLinks(string path)
        {
            string full = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(full))
            {
                string io = IO(full);
                if ((File.Exists(io) || Directory.Exists(io)) && (File.GetAttributes(io) & FileAttributes.ReparsePoint) != 0) throw new IOException("Un lien ou une jonction empêche cette opération : " + full);
                string parent = Path.GetDirectoryName(full);
                // At the root, GetDirectoryName returns null or the same string, and either case
                // ends the walk.
                if (parent == full) return;
                full = parent;
            }
        }
        /// <summary>
        /// The trailing separator keeps a sibling from matching. C:\app2\f fails against parent
        /// C:\app, because C:\app\ is not its prefix.
        /// </summary>
        public static void Within(string path, string parent)
        { string fullPath = Full(path), fullParent = Full(parent) + Path.DirectorySeparatorChar; if (!fullPath.StartsWith(fullParent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin hors du dossier prévu."); NoLinks(path); NoLinks(parent); }
        /// <summary>
        /// Every entry is tested for a reparse point before the method descends, so recursion never
        /// follows a link.
        /// </summary>
        public static void NoLinksInTree(string path)
        { NoLinks(path); foreach (string entry in Directory.GetFileSystemEntries(IO(path))) { if ((File.GetAttributes(IO(entry)) & FileAttributes.ReparsePoint) != 0) throw new IOException("Un lien ou une jonction est présent dans le dossier."); if (Directory.Exists(IO(entry))) NoLinksInTree(entry); } }
        /// <summary>
        /// Deletes only when three things hold: the path lies inside parent, its last name starts
        /// with prefix, and the tree has no links. A folder that is already missing is a no-op.
        /// </summary>
        public static void DeleteCreatedTree(string path, string parent, string prefix)
        { Within(path, parent); if (!Path.GetFileName(path).StartsWith(prefix, StringComparison.Ordinal)) throw new IOException("Suppression hors du périmètre de l'installateur."); if (Directory.Exists(IO(path))) { NoLinksInTree(path); Directory.Delete(IO(path), true); } }
        public static string Sha256(string path) { using (FileStream stream = File.OpenRead(IO(path))) using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream)); }
        /// <summary>
        /// {0xAB, 0x01} gives "AB-01" from BitConverter, which becomes "ab01".
        /// </summary>
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The size is compared first, and because of the short-circuit the hash is only computed
        /// when the size matches.
        /// </summary>
        public static void Verify(string path, long expectedSize, string expectedHash) { var info = new FileInfo(IO(path)); if (info.Length != expectedSize || !String.Equals(Sha256(path), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Le fichier téléchargé ne correspond pas à la version attendue."); }
        /// <summary>
        /// Each Process object is disposed, and any instance that has not exited stops the
        /// operation.
        /// </summary>
        public static void EnsureNotRunning() { foreach (Process p in Process.GetProcessesByName("GalbeNor")) using (p) { if (!p.HasExited) throw new IOException("Fermez GalbeNor avant d'installer, de mettre à jour ou de désinstaller."); } }
    }
    internal static class Downloader
    {
        private static readonly string[] Hosts = { "audit.vendor.example", "mirror.vendor.example" };
        /// <summary>
        /// ContentLength is -1 when the server does not send one, so only a non-negative value is
        /// compared. For an expected 1000, a length of -1 passes and 999 fails. Decompression is
        /// off, so any encoding but identity is refused.
        /// </summary>
        internal static void ValidateHeaders(HttpStatusCode status, long contentLength, string encoding, long expected)
        {
            if (status != HttpStatusCode.OK || (contentLength >= 0 && contentLength != expected)) throw new InvalidDataException("Réponse HTTP ou taille inattendue.");
            if (!String.IsNullOrEmpty(encoding) && !String.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Encodage HTTP inattendu.");
        }
        /// <summary>
        /// An address must be absolute https on port 443, with no user info or fragment. Its host
        /// must be in Hosts and its path must start with /downloads/payload/.
        /// </summary>
        internal static Uri ValidateUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Port != 443 || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment) || !Hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase) || !uri.AbsolutePath.StartsWith("/downloads/payload/", StringComparison.Ordinal))
                throw new InvalidDataException("Adresse de téléchargement non autorisée.");
            return uri;
        }
        internal static async Task CopyBounded(Stream input, Stream output, long expectedSize, string expectedHash, CancellationToken token, Action<long> progress)
        {
            long total = 0; byte[] buffer = new byte[65536]; using (var hash = SHA256.Create()) { int read;
                // The size cap is checked before a chunk is hashed or written, so a stream that
                // runs past the expected size stops without writing the excess.
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) { token.ThrowIfCancellationRequested(); total += read; if (total > expectedSize) throw new InvalidDataException("Le serveur a envoyé un fichier trop volumineux."); hash.TransformBlock(buffer, 0, read, null, 0); await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false); if (progress != null) progress(total); }
                // An empty final block completes the hash. A stream that ends early fails the size
                // test here.
                token.ThrowIfCancellationRequested(); hash.TransformFinalBlock(new byte[0], 0, 0); if (total != expectedSize || !String.Equals(Guard.Hex(hash.Hash), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Le contrôle SHA-256 du téléchargement a échoué."); }
        }
        private static async Task DownloadPart(string address, string destination, PayloadPart part, CancellationToken outer, Action<long> progress)
        {
            // With redirects off, a 3xx reply reaches ValidateHeaders, which rejects any status
            // other than 200.
            Uri uri = ValidateUrl(address); var request = (HttpWebRequest)WebRequest.Create(uri); request.Method = "GET"; request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None; request.UserAgent = "GalbeNorSetup/" + InstallerConfig.Version; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(outer))
            {
                // Each attempt gets a three-minute ceiling on top of the 30-second request and
                // read timeouts.
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                // Aborting the request on cancellation breaks out of a pending network call.
                using (timeout.Token.Register(request.Abort))
                {
                    // If the caller's token is cancelled, that cancellation propagates. A
                    // cancellation caused only by the timer becomes a TimeoutException, which
                    // Download treats as a failed attempt and answers by trying the fallback.
                    try
                    {
                        using (var response = (HttpWebResponse)(await request.GetResponseAsync().ConfigureAwait(false)))
                        {
                            ValidateHeaders(response.StatusCode, response.ContentLength, response.ContentEncoding, part.Size);
                            using (Stream input = response.GetResponseStream()) using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                                await CopyBounded(input, output, part.Size, part.Sha256, timeout.Token, progress).ConfigureAwait(false);
                        }
                    }
                    catch (WebException) { outer.ThrowIfCancellationRequested(); if (timeout.IsCancellationRequested) throw new TimeoutException("Le serveur a mis trop de temps à répondre."); throw; }
                    catch (OperationCanceledException) { outer.ThrowIfCancellationRequested(); throw new TimeoutException("Le téléchargement a dépassé le délai prévu."); }
                }
            }
        }
        public static async Task<string> Download(string temp, CancellationToken token, IProgress<InstallProgress> progress)
        {
            // Forces TLS 1.2 and certificate revocation checks for every request made in this
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
            // CreateNew throws if an archive is already there, so an earlier run's file is never
            // appended to.
            string combined = Path.Combine(temp, "application.zip");
            long downloaded = 0;
            using (var output = new FileStream(combined, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                for (int index = 0; index < InstallerConfig.Parts.Length; index++)
                {
                    // D3 pads the index, so index 7 writes part-007.bin.
                    token.ThrowIfCancellationRequested(); PayloadPart part = InstallerConfig.Parts[index]; string partFile = Path.Combine(temp, "part-" + index.ToString("D3") + ".bin"); bool ok = false; Exception last = null;
                    // The loop breaks on the first success. Only IO, data, web and timeout errors
                    // move on to the fallback. Other exceptions, and any cancellation, propagate
                    // at once.
                    foreach (string address in new[] { part.Primary, part.Fallback })
                    {
                        token.ThrowIfCancellationRequested();
                        // Downloading covers 0 to 70 percent. With 30 MiB already done, 5 MiB of
                        // the current part read and a 100 MiB ZipSize, the report is 35 × 70 / 100
                        // = 24 after integer division.
                        try { await DownloadPart(address, partFile, part, token, bytes => { if (progress != null) progress.Report(new InstallProgress((int)(((downloaded + bytes) * 70) / InstallerConfig.ZipSize), "Téléchargement du logiciel · " + ((downloaded + bytes) / 1048576.0).ToString("0.0") + " / " + (InstallerConfig.ZipSize / 1048576.0).ToString("0.0") + " Mo")); }).ConfigureAwait(false); ok = true; break; }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { if (!(ex is IOException || ex is InvalidDataException || ex is WebException || ex is TimeoutException)) throw; last = ex; }
                    }
                    // The last attempt's error travels as the inner exception.
                    if (!ok) throw new IOException("Les deux serveurs de téléchargement sont indisponibles ou le fichier a échoué au contrôle d'intégrité.", last);
                    // Parts are appended in the order given by Parts. The counter advances by the
                    // declared size, which CopyBounded has already confirmed.
                    using (FileStream input = File.OpenRead(partFile)) await input.CopyToAsync(output, 65536, token).ConfigureAwait(false); File.Delete(partFile); downloaded += part.Size;
                }
            }
            // The whole-file check reports 72 percent and guards against a wrong join order or a
            // mismatch between the part list and the expected archive.
            token.ThrowIfCancellationRequested(); if (progress != null) progress.Report(new InstallProgress(72, "Vérification de l'archive complète…")); Guard.Verify(combined, InstallerConfig.ZipSize, InstallerConfig.ZipSha256); return combined;
        }
    }
}
