/*
 * Builds and checks signed release folders. ListFiles hashes every file under a folder into the
 * list that a signed manifest carries. Extract unzips a package into a fresh folder within limits
 * on entry count and total size. Check reads Verimport/release.json, verifies it with a
 * ReleaseVerifier, and then CheckFiles requires the files on disk to match the signed list
 * exactly. Expected problems come back as a PackageProblem with a short detail text.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace SAP_AddOns_License;

public sealed record PackageCheck(
    PackageProblem Problem,
    string Detail,
    ReleaseManifest? Manifest = null,
    SignedRelease? Signed = null,
    ReleaseVerifyError? VerifyError = null)
{
    public bool Ok => Problem == PackageProblem.None;
}

public static class ReleasePackage
{
    public const string RootFolder = "Verimport";
    public const string ManifestName = "release.json";
    /// <summary>
    /// 2147483648 is 2^31 bytes.
    /// </summary>
    public const long MaxUnzippedBytes = 2147483648L; // 2 GB
    public const int MaxEntries = 20000;

    /// <summary>File path trong bản ký: không tuyệt đối, không `..`, gạch chéo xuôi.</summary>
    public static bool ValidPath(string path) =>
        !string.IsNullOrEmpty(path) && path.Length <= 400 &&
        !path.Contains('\\') && !path.StartsWith('/') && !path.Contains(':') &&
        path.Split('/').All(p => p.Length > 0 && p != "." && p != ".." &&
            p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !p.EndsWith(' ') && !p.EndsWith('.'));

    /// <summary>Mọi file trong thư mục gốc Verimport (trừ release.json) — đem đi ký.</summary>
    public static List<ReleaseFile> ListFiles(string folder)
    {
        // The root gets exactly one trailing separator, so slicing each full path at root.Length
        // leaves a relative path such as "bin/app.dll".
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Path: f[root.Length..].Replace(Path.DirectorySeparatorChar, '/')))
            .Where(x => !string.Equals(x.Path, ManifestName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Path, StringComparer.Ordinal)
            .Select(x => new ReleaseFile(x.Path, new FileInfo(x.Full).Length, Hash(x.Full)))
            .ToList();
    }

    public static string Hash(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        // The output is lower-case hex, and CheckFiles compares hashes case-insensitively.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Giải nén gói ra thư mục đích (xoá + tạo lại). Chống file lọt ra ngoài thư mục.</summary>
    public static PackageProblem Extract(string zip, string target)
    {
        // Wiping the target keeps files from an earlier extraction from showing up later as
        // unlisted files.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(target);
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            if (archive.Entries.Count > MaxEntries) return PackageProblem.TooLarge;
            long total = 0;
            // Declared entry sizes are summed before anything is written, with negative sizes
            // counted as zero.
            foreach (var entry in archive.Entries) total += Math.Max(0, entry.Length);
            if (total > MaxUnzippedBytes) return PackageProblem.TooLarge;
            foreach (var entry in archive.Entries)
            {
                var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // An entry that resolves outside the root, such as "../x", stops extraction with
                // Unreadable, and entries already written stay on disk.
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return PackageProblem.Unreadable;
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(dest);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // With overwrite off, a second entry of the same name throws an IOException, which
                // the filtered catch below handles only when the zip is gone.
                entry.ExtractToFile(dest, overwrite: false);
            }
        }
        catch (InvalidDataException) { return PackageProblem.Unreadable; }
        catch (IOException) when (!File.Exists(zip)) { return PackageProblem.Unreadable; }
        return PackageProblem.None;
    }

    /// <summary>Có release.json + chữ ký hợp lệ, và mọi file trong gói khớp đúng bản ký.</summary>
    public static PackageCheck Check(string unzipped, ReleaseVerifier verifier)
    {
        var folder = Path.Combine(unzipped, RootFolder);
        var manifestPath = Path.Combine(folder, ManifestName);
        if (!File.Exists(manifestPath))
            return new PackageCheck(PackageProblem.NotOurs, "Không có Verimport/release.json");
        // A missing manifest or a failed signature both count as NotOurs, and in the second case
        // the verifier's error is kept.
        var verification = verifier.Verify(File.ReadAllText(manifestPath));
        if (!verification.Ok)
            return new PackageCheck(PackageProblem.NotOurs, "Chữ ký: " + verification.Error, VerifyError: verification.Error);
        // This relies on a successful verification carrying both Manifest and Signed.
        return CheckFiles(folder, verification.Manifest!, verification.Signed!);
    }

    /// <summary>File trên đĩa khớp đúng danh sách trong bản ký, không thêm gì — nghiêm như gói cho khách.</summary>
    public static PackageCheck CheckFiles(string folder, ReleaseManifest manifest, SignedRelease signed)
    {
        // The set is case-insensitive, so "A.dll" and "a.dll" in one manifest fail as a duplicate.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (!listed.Add(file.Path))
                return new PackageCheck(PackageProblem.Broken, "Trùng file trong danh sách: " + file.Path, manifest, signed);
            var path = Path.Combine(folder, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                return new PackageCheck(PackageProblem.Broken, "Thiếu file " + file.Path, manifest, signed);
            // Size is compared first, so a size mismatch skips the hashing.
            if (new FileInfo(path).Length != file.Size || !string.Equals(Hash(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                return new PackageCheck(PackageProblem.Broken, "File khác bản ký: " + file.Path, manifest, signed);
        }
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The second pass looks for extra files under Verimport only. Files elsewhere in the
        // unzipped folder are not checked.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var rel = file[root.Length..].Replace(Path.DirectorySeparatorChar, '/');
            // Because listed is case-insensitive, a file on disk whose name differs from its
            // manifest entry only in case still counts as listed.
            if (!string.Equals(rel, ManifestName, StringComparison.OrdinalIgnoreCase) && !listed.Contains(rel))
                return new PackageCheck(PackageProblem.Broken, "File không có trong danh sách: " + rel, manifest, signed);
        }
        return new PackageCheck(PackageProblem.None, "", manifest, signed);
    }
}
