/*
 * Checks the quick-access toolbar store and the start-screen settings against a throwaway profile
 * folder. On Linux and macOS .NET takes ApplicationData from XDG_CONFIG_HOME and
 * LocalApplicationData from XDG_DATA_HOME. The constructor therefore points both at new folders
 * under a unique root, and Dispose puts the old values back and removes the root. Because these
 * variables are process-wide, the UserProfileEnv collection runs its classes without parallelism.
 */
using System.Text.Json;
using Xunit;

namespace GalvoFen.Tests.Shell;

/// <summary>Tests that point the user profile folders elsewhere run alone, so no other test sees the change.</summary>
[CollectionDefinition("UserProfileEnv", DisableParallelization = true)]
public class UserProfileEnvCollection { }

/// <summary>Quick-access toolbar and start-screen stores, each in a temporary user profile folder.</summary>
[Collection("UserProfileEnv")]
public class ShellStoresTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gf-shell-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The original values are kept so Dispose can restore them; a null leaves the variable unset
    /// again.
    /// </summary>
    private readonly string? _cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ShellStoresTests()
    {
        // The folders must exist: GetFolderPath gives "" for a missing one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _cfg);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        try { Directory.Delete(_root, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// This is where the store keeps its file once the variables point at the temporary config
    /// folder.
    /// </summary>
    private string QatFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen", "quick-access.json");

    [Fact]
    public void Quick_access_without_file_or_with_broken_file_gives_the_site_button()
    {
        // With no file the store falls back to one button. An item's Id joins Owner, Button and
        // Cmd with '|'.
        Assert.Equal("3d|btSite|", Assert.Single(QuickAccessStore.Load()).Id);
        Directory.CreateDirectory(Path.GetDirectoryName(QatFile)!);
        // Unreadable JSON gives the same single default rather than an error.
        File.WriteAllText(QatFile, "{ not json");
        Assert.Equal("btSite", Assert.Single(QuickAccessStore.Load()).Button);
    }

    [Fact]
    public void Quick_access_load_drops_duplicates_and_retired_buttons_and_saves_the_cleaned_list()
    {
        // Eight items: a duplicate of the first Id, and entries that the store drops as retired or
        // empty.
        QuickAccessStore.Save(new List<QuickAccessItem>
        {
            new() { Owner = "plan", Button = "BtDim", Cmd = "dim:rad", Label = "first" },
            new() { Owner = "plan", Button = "BtDim", Cmd = "dim:rad", Label = "second" },
            new() { Owner = "plan", Button = "BtDim", Cmd = "dim:ali" },
            new() { Owner = "sheet", Button = "BtRefresh" },
            new() { Owner = "3d", Button = "c:Edit/Move" },
            new() { Owner = "3d", Button = "btTimeline" },
            new() { Owner = "3d", Button = "" },
            new() { Owner = "3d", Button = "btFind" },
        });

        var list = QuickAccessStore.Load();

        // Only two survive, and for the duplicate Id the first item and its label are kept.
        Assert.Equal(new[] { "plan|BtDim|dim:rad", "3d|btFind|" }, list.Select(x => x.Id));
        Assert.Equal("first", list[0].Label);
        using var doc = JsonDocument.Parse(File.ReadAllText(QatFile));
        // Load writes the cleaned list back, so the file now holds two entries.
        Assert.Equal(2, doc.RootElement.GetProperty("Items").GetArrayLength());
    }

    [Fact]
    public void Start_screen_choice_is_kept_and_a_broken_file_shows_the_screen()
    {
        // With no settings file, the start screen is shown.
        Assert.True(StartScreenSettings.Load().ShowOnStartup);
        new StartScreenSettings { ShowOnStartup = false }.Save();
        Assert.False(StartScreenSettings.Load().ShowOnStartup);
        // The literal null is valid JSON but gives no settings object, so Load falls back to
        // showing the screen.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "startscreen.json"), "null");
        Assert.True(StartScreenSettings.Load().ShowOnStartup);
    }
}
