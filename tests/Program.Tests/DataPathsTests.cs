/*
 * Checks that Mask swaps the local application data folder for %LOCALAPPDATA%, hides the user name
 * under C:\Users behind an ellipsis and turns null into an empty string, and that DeleteCategory
 * refuses Backups.
 */
using Xunit;

namespace PCOptimizer.Tests;

public sealed class DataPathsTests
{
    [Fact]
    public void MaskHidesUserFoldersAndNames()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.Equal("%LOCALAPPDATA%/Temp/a.tmp", DataPaths.Mask(local + "/Temp/a.tmp"));
        Assert.Equal(@"Failed: C:\Users\…\Desktop\x.exe", DataPaths.Mask(@"Failed: C:\Users\someone\Desktop\x.exe"));
        Assert.Equal("", DataPaths.Mask(null));
    }

    [Fact]
    public void BackupsCannotBeDeleted()
    {
        Assert.Throws<InvalidOperationException>(() => DataPaths.DeleteCategory("Backups"));
    }
}
