/*
 * Tests the on/off state of datatypes and the state of configuration profiles. It also checks that
 * a profile state change survives a restart on the same store folder.
 */
namespace InstrumentationDataManager.Tests;

public class StateTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task DatatypeState_SavedOnceIfAbsent_LoadedAndUpdated_UnknownIsOffAndNotUpdated()
    {
        await using var host = await TestHost.StartAsync();
        var (datatype, unknown) = (DatatypeId.New(), DatatypeId.New());

        await host.DataManager.SaveIfNotFoundDatatypeStateAsync(datatype, "Cpu", new Version(1, 0), DatatypeState.On, None);
        // The second save finds the existing record and changes nothing, so the state stays On.
        await host.DataManager.SaveIfNotFoundDatatypeStateAsync(datatype, "Cpu", new Version(1, 0), DatatypeState.Off, None);
        Assert.Equal(DatatypeState.On, await host.DataManager.LoadDatatypeStateAsync(datatype, None));
        // A datatype that was never saved reads as Off.
        Assert.Equal(DatatypeState.Off, await host.DataManager.LoadDatatypeStateAsync(unknown, None));

        Assert.True(await host.DataManager.UpdateDatatypeStateAsync(datatype, DatatypeState.Off, None));
        // Updating an unknown datatype returns false and does not create it, as the later Off read
        // shows.
        Assert.False(await host.DataManager.UpdateDatatypeStateAsync(unknown, DatatypeState.On, None));
        Assert.Equal(DatatypeState.Off, await host.DataManager.LoadDatatypeStateAsync(datatype, None));
        Assert.Equal(DatatypeState.Off, await host.DataManager.LoadDatatypeStateAsync(unknown, None));
    }

    [Fact]
    public async Task ConfigurationProfiles_LoadedWithTheirContent_StateUpdated_AndKeptOverARestart()
    {
        ProfileId changed;
        string folder;
        await using (var host = await TestHost.StartAsync())
        {
            folder = host.Folder;
            var profiles = await host.DataManager.LoadConfigurationProfilesAsync(None);
            var dominator = profiles.Single(p => p.ProfileName == "Dominator_Data_Parity");
            Assert.Equal("Dominator", Assert.Single(dominator.AssociatedClientApplications).Name);
            Assert.Equal(2, dominator.DatatypeIds.Count());
            // Distinct counts each id once, whatever duplicates the profile's list holds.
            Assert.Equal(61, profiles.Single(p => p.ProfileName == "DDV_Data_Parity").DatatypeIds.Distinct().Count());
            Assert.All(profiles, p => Assert.Equal(ProfileState.Active, p.State));
            changed = dominator.ProfileId;

            Assert.True(await host.DataManager.UpdateConfigurationProfileStateAsync(changed, ProfileState.Inactive, None));
            // A profile id that is not stored is not updated.
            Assert.False(await host.DataManager.UpdateConfigurationProfileStateAsync(ProfileId.New(), ProfileState.Inactive, None));
            Assert.Equal(ProfileState.Inactive, await host.DataManager.GetProfileStateAsync(changed, None));
        }

        await using var restarted = await TestHost.StartAsync(folder);
        Assert.Equal(ProfileState.Inactive, await restarted.DataManager.GetProfileStateAsync(changed, None));
        // The restart does not reset stored state: five of the six profiles stay Active and
        // Dominator stays Inactive.
        Assert.Equal(5, (await restarted.DataManager.LoadConfigurationProfilesAsync(None)).Count(p => p.State == ProfileState.Active));
    }
}
