/*
 * Tests that the installer engine rejects a whitespace-only folder and, with no registered
 * install, suggests a per-user folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dorvarix.Studio.Installer.Tests;

public class InstallerEngineTests
{
    [Fact]
    public async Task InstallAsync_RefusesABlankFolder()
    {
        var engine = new InstallerEngine();

        // Three spaces count as blank, and the exception must surface from the awaited task.
        var exception = await Assert.ThrowsAsync<ArgumentException>(
            () => engine.InstallAsync("   ", true, CancellationToken.None));

        // Only the start of the message is checked, so any trailing text still passes.
        Assert.StartsWith("설치 위치를 선택해 주세요.", exception.Message);
    }

    [Fact]
    public void GetPreferredInstallDirectory_WithoutARegisteredInstall_IsThePerUserProgramsFolder()
    {
        var expected = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "DORVARIX Studio");

        Assert.Equal(expected, new InstallerEngine().GetPreferredInstallDirectory());
    }
}
