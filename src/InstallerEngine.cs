/*
 * Installs the studio for the current user. It writes an embedded executable into a fresh
 * temporary folder, checks the file's size and SHA-256 against an embedded hash, and runs it
 * silently with the chosen directory. InstallAsync drives the sequence: validate the target,
 * extract and verify, run the payload and require exit code 0, then confirm that both the
 * installed file version and the uninstall DisplayVersion equal StudioRelease.Version.
 * StatusChanged reports each stage as it starts, and the temporary folder is removed afterwards
 * whether or not the install succeeded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Dorvarix.Studio.Installer;

internal sealed class InstallerEngine
{
    private const string PayloadResourceName = "DORVARIX.Installer.Payload.exe";
    private const string PayloadHashResourceName = "DORVARIX.Installer.Payload.sha256";
    private const string RegistryPath = @"Software\DORVARIX\DORVARIX Studio";
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DORVARIX Studio";
    private const string MainExecutableName = "dorvarix-studio.exe";

    /// <summary>
    /// Raised at the start of each InstallAsync stage with a user-facing message, up to three times
    /// per install.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Reuses the recorded folder only when the settings key's value, the uninstall DisplayVersion
    /// and the main executable all exist. Any registry or path error falls through to Programs
    /// under local application data.
    /// </summary>
    public string GetPreferredInstallDirectory()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using var settingsKey = baseKey.OpenSubKey(RegistryPath);
            // GetValue(null) reads the key's unnamed default value.
            var currentDirectory = settingsKey?.GetValue(null) as string;
            using var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath);
            var uninstallVersion = uninstallKey?.GetValue("DisplayVersion") as string;
            if (!string.IsNullOrWhiteSpace(currentDirectory)
                && !string.IsNullOrWhiteSpace(uninstallVersion)
                && File.Exists(Path.Combine(currentDirectory, MainExecutableName)))
            {
                return Path.GetFullPath(currentDirectory);
            }
        }
        catch
        {
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "DORVARIX Studio");
    }

    public async Task<string> InstallAsync(string requestedDirectory, bool createShortcut, CancellationToken cancellationToken)
    {
        // Validation runs before anything is created, so a rejected path leaves no temporary
        // folder behind.
        var installDirectory = ValidateInstallDirectory(requestedDirectory);
        var workRoot = Path.Combine(Path.GetTempPath(), "DORVARIX", "installer");
        // A new GUID per run keeps separate runs in separate folders.
        var runDirectory = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
        var payloadPath = Path.Combine(runDirectory, "DORVARIX.Studio.Payload.exe");

        Directory.CreateDirectory(runDirectory);
        try
        {
            StatusChanged?.Invoke(this, "설치 파일을 준비하고 있습니다");
            await ExtractPayloadAsync(payloadPath, cancellationToken);

            StatusChanged?.Invoke(this, "DORVARIX Studio를 설치하고 있습니다");
            var arguments = createShortcut ? "/S" : "/S /NS";
            // For example, createShortcut false with C:\Apps\Dorvarix gives "/S /NS
            // /D=C:\Apps\Dorvarix".
            arguments += $" /D={installDirectory}";

            var startInfo = new ProcessStartInfo
            {
                FileName = payloadPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = runDirectory
            };

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("설치 엔진을 시작할 수 없습니다.");
            // Cancellation ends the wait with an exception but does not stop the payload process;
            // the finally block still runs.
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"설치 엔진이 오류 코드 {process.ExitCode}로 종료되었습니다.");
            }

            StatusChanged?.Invoke(this, "설치 결과를 확인하고 있습니다");
            var installedExecutable = Path.Combine(installDirectory, MainExecutableName);
            if (!File.Exists(installedExecutable))
            {
                throw new InvalidOperationException("설치된 DORVARIX Studio 실행 파일을 확인할 수 없습니다.");
            }
            // A zero exit code is not enough on its own: both version checks below must pass or
            // the method throws.
            ValidateInstalledExecutableVersion(installedExecutable);
            ValidateInstalledVersion();

            return installedExecutable;
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("Windows가 설치 엔진을 시작하지 못했습니다.", exception);
        }
        finally
        {
            // Cleanup swallows IO and access errors, so these cannot replace an exception already
            // in flight.
            await TryDeleteRunDirectoryAsync(runDirectory);
        }
    }

    public static void LaunchInstalledApplication(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("DORVARIX Studio 실행 파일이 없습니다.", executablePath);
        }

        // Shell execution opens the program the way Explorer would, rather than as a child sharing
        // this process's console settings.
        Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Expands environment variables and resolves the input to an absolute path. It rejects paths
    /// inside the Windows, Program Files and Program Files (x86) trees. For example, "
    /// %LOCALAPPDATA%\Apps\ " becomes the expanded full path without its trailing backslash.
    /// </summary>
    private static string ValidateInstallDirectory(string requestedDirectory)
    {
        if (string.IsNullOrWhiteSpace(requestedDirectory))
        {
            throw new ArgumentException("설치 위치를 선택해 주세요.", nameof(requestedDirectory));
        }

        var expanded = Environment.ExpandEnvironmentVariables(requestedDirectory.Trim());
        var fullPath = Path.GetFullPath(expanded);
        var windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        var programFilesX86 = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));

        if (IsSameOrChild(fullPath, windows)
            || IsSameOrChild(fullPath, programFiles)
            || IsSameOrChild(fullPath, programFilesX86))
        {
            throw new InvalidOperationException("관리자 권한이 필요한 위치입니다. 사용자 폴더나 다른 쓰기 가능한 위치를 선택해 주세요.");
        }

        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Appending one separator to both paths makes the prefix test match whole folder names. With
    /// root C:\Windows, both C:\Windows and C:\windows\System32 match, but C:\WindowsApps does not.
    /// </summary>
    private static bool IsSameOrChild(string candidate, string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedCandidate = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task ExtractPayloadAsync(string targetPath, CancellationToken cancellationToken)
    {
        await using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("내장 설치 엔진을 찾을 수 없습니다.");
        // CreateNew makes the open fail instead of overwriting an existing file. The 128 KiB
        // (131072-byte) buffer size matches the read buffer below.
        await using var destination = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Each chunk is written and hashed in the same pass, so the hash covers exactly the bytes
        // written.
        var buffer = new byte[131072];
        while (true)
        {
            var bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (bytesRead == 0)
            {
                break;
            }
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            hasher.AppendData(buffer, 0, bytesRead);
        }
        await destination.FlushAsync(cancellationToken);
        // A payload smaller than 512 KiB (524288 bytes) is rejected before the hashes are
        // compared.
        if (destination.Length < 512 * 1024)
        {
            throw new InvalidOperationException("내장 설치 엔진이 올바르지 않습니다.");
        }

        var expectedHash = ReadExpectedPayloadHash();
        // ToHexString produces uppercase hex, the same case as the expected value, so matching
        // hashes give identical 64-byte ASCII arrays.
        var actualHash = Convert.ToHexString(hasher.GetHashAndReset());
        var expected = System.Text.Encoding.ASCII.GetBytes(expectedHash);
        var actual = System.Text.Encoding.ASCII.GetBytes(actualHash);
        // FixedTimeEquals returns false for arrays of different lengths; for equal lengths, it
        // takes the same time whatever the contents.
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            throw new InvalidOperationException("내장 설치 엔진의 무결성을 확인할 수 없습니다.");
        }
    }

    private static string ReadExpectedPayloadHash()
    {
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadHashResourceName)
            ?? throw new InvalidOperationException("내장 설치 엔진의 무결성 정보를 찾을 수 없습니다.");
        using var reader = new StreamReader(source, System.Text.Encoding.UTF8, true);
        // Trimming and uppercasing accept surrounding whitespace and lowercase digits, and the
        // StreamReader skips a byte order mark. Anything that is not 64 hex characters is
        // rejected.
        var hash = reader.ReadToEnd().Trim().ToUpperInvariant();
        if (hash.Length != 64 || hash.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("내장 설치 엔진의 무결성 정보가 올바르지 않습니다.");
        }

        return hash;
    }

    private static void ValidateInstalledExecutableVersion(string installedExecutable)
    {
        // FileVersion is null when the file has no version resource; the comparison is
        // case-insensitive.
        var version = FileVersionInfo.GetVersionInfo(installedExecutable).FileVersion;
        if (!string.Equals(version, StudioRelease.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("설치된 DORVARIX Studio 실행 파일의 버전을 확인할 수 없습니다.");
        }
    }

    private static void ValidateInstalledVersion()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath);
        // A missing key or value gives null here, and the comparison is case-insensitive.
        var installedVersion = uninstallKey?.GetValue("DisplayVersion") as string;
        if (!string.Equals(installedVersion, StudioRelease.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("설치 버전 정보를 확인할 수 없습니다.");
        }
    }

    private static async Task TryDeleteRunDirectoryAsync(string runDirectory)
    {
        // Makes up to five tries, pausing 250, 500, 750 and then 1000 ms after each failure. Once
        // attempt reaches 4, the filtered handlers stop matching and the last failure is ignored.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(runDirectory))
                {
                    Directory.Delete(runDirectory, true);
                }
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                await Task.Delay(250 * (attempt + 1));
            }
            catch (UnauthorizedAccessException) when (attempt < 4)
            {
                await Task.Delay(250 * (attempt + 1));
            }
            catch (IOException)
            {
                // 정리에 실패해도 사용자의 설치 결과에는 영향이 없습니다.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
        }
    }
}
