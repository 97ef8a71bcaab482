/*
 * Works on real application folders: the legacy house_icon_settings.json under Data and the
 * settings file of the Old icon set. Dispose deletes both after each test. Legacy tuning replaces
 * the Old file only while that file holds the default content.
 */
using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

public class HouseIconSetServiceTests : IDisposable
{
    private readonly string _legacyPath = Path.Combine(AppContext.BaseDirectory, "Data", "house_icon_settings.json");
    private readonly string _oldPath = HouseIconSetService.GetSettingsPath(HouseIconSetService.Old);

    public void Dispose()
    {
        File.Delete(_legacyPath);
        Directory.Delete(HouseIconSetService.GetSetRoot(HouseIconSetService.Old), true);
    }

    [Fact]
    public void LegacyTuningMovesToTheOldSetUnlessTheOldSetHasItsOwn()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_oldPath)!);
        var defaults = """[{"Name":"tower.png","ScaleX":1.0}]""";
        var legacy = """[{"Name":"tower.png","ScaleX":1.5}]""";
        var ownTuning = """[{"Name":"villa.png","OffsetX":3}]""";

        File.WriteAllText(_legacyPath, legacy);
        File.WriteAllText(_oldPath, defaults);
        HouseIconSetService.MigrateLegacySettingsIfNeeded();
        Assert.Equal(legacy, File.ReadAllText(_oldPath));

        // Tuning of the set's own must win, so the legacy file stays unused.
        File.WriteAllText(_oldPath, ownTuning);
        HouseIconSetService.MigrateLegacySettingsIfNeeded();
        Assert.Equal(ownTuning, File.ReadAllText(_oldPath));
    }
}
