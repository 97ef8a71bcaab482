/*
 * Each test uses a fresh temp folder, which Dispose removes. A SettingsService is bound to one
 * file path; a second service on the same path shows what the first one saved. The tests cover the
 * save and load round trip, defaults for a missing or broken file, and the check of a data folder.
 */
using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

public class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "uoam-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public void SavedSettingsAreReadBackByANewService()
    {
        // The "sub" folder does not exist yet, so saving has to create it.
        var path = Path.Combine(_folder, "sub", "settings.json");
        var first = new SettingsService(path);
        first.Settings.UODataPath = @"C:\UO";
        first.Settings.DefaultZoom = 2.5;
        first.Settings.ShowLabels = false;
        first.Settings.WindowPositions["ChatWindow"] = new PersistedWindowState { Left = 10, Top = 20, Width = 300, Height = 200, DpiScaleX = 1.5, DpiScaleY = 1.5 };
        first.SaveSettings();

        var second = new SettingsService(path);
        Assert.Equal(@"C:\UO", second.Settings.UODataPath);
        Assert.Equal(2.5, second.Settings.DefaultZoom);
        Assert.False(second.Settings.ShowLabels);
        // WindowLeft was never set and reads back as NaN, which stands for a position not yet
        // known.
        Assert.True(double.IsNaN(second.Settings.WindowLeft));
        var chat = second.Settings.WindowPositions["ChatWindow"];
        Assert.Equal((10.0, 20.0, 300.0, 1.5), (chat.Left, chat.Top, chat.Width, chat.DpiScaleX));
    }

    [Fact]
    public void MissingOrCorruptFileGivesDefaults()
    {
        Directory.CreateDirectory(_folder);
        var corrupt = Path.Combine(_folder, "corrupt.json");
        File.WriteAllText(corrupt, "{ not json");

        // A missing file and text that is not JSON must both give the same defaults.
        foreach (var path in new[] { Path.Combine(_folder, "missing.json"), corrupt })
        {
            var settings = new SettingsService(path).Settings;
            Assert.True(settings.ShowLabels);
            Assert.Equal(1.0, settings.DefaultZoom);
            Assert.Equal(2002, settings.UOAMLastPort);
            Assert.Equal("Houses.csv", settings.HouseRecordFilename);
            Assert.NotNull(settings.WindowPositions);
        }
    }

    [Fact]
    public void DataPathIsValidOnlyWithTheThreeMapFiles()
    {
        Directory.CreateDirectory(_folder);
        var service = new SettingsService(Path.Combine(_folder, "settings.json"));
        // One-byte files are enough, so the check only needs the files to exist. Two of the three
        // are not enough.
        File.WriteAllBytes(Path.Combine(_folder, "map0.mul"), new byte[1]);
        File.WriteAllBytes(Path.Combine(_folder, "statics0.mul"), new byte[1]);
        Assert.False(service.ValidateUODataPath(_folder));

        File.WriteAllBytes(Path.Combine(_folder, "staidx0.mul"), new byte[1]);
        Assert.True(service.ValidateUODataPath(_folder));
        // A null path gives false rather than an exception.
        Assert.False(service.ValidateUODataPath(null));
    }
}
