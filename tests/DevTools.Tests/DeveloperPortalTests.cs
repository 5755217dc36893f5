/*
 * Runs the client's AppleDeveloperServices calls against a real PortalServer and checks the
 * results both in the returned contexts and in what DeveloperPortal and MobileProvision read back
 * locally. PortalFixture is built once for the MacDev collection: it prepares the MacDev home,
 * starts the portal, points the client at it and signs in once to learn the account's single team,
 * which every test reuses. Each call gets a fresh AppleDeveloperServicesContext from Context(),
 * whose callbacks supply the password and the two-step code. All tests share one portal state, so
 * each adds its own app IDs, devices, groups and merchants under new identifiers and looks for
 * them with Contains or a match on Id or serial number.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DeveloperPortalStandIn;
using Foundation;
using Newtonsoft.Json;
using Xamarin.MacDev;
using Xunit;

// The developer portal stand-in on a free port, with an account that signs in with a two-step code;
// the client's portal requests go to it (DEVELOPER_PORTAL_URL).
public class PortalFixture : IDisposable
{
    /// <summary>
    /// Code has six digits; the sign-in test checks that the code length the client asks for equals
    /// Code.Length.
    /// </summary>
    public const string User = "dev@example.com", Password = "secret", Code = "123456";
    public readonly PortalServer Portal;
    public readonly AppleTeam Team;

    public PortalFixture()
    {
        MacDevHome.Init();
        Directory.CreateDirectory(Path.Combine(MacDevHome.Path, "Library", "Xamarin"));
        // Port 0 lets PortalServer pick the port, read back through Portal.Url; the state goes to
        // a new temporary folder, so the first start there makes a fresh account from User,
        // Password and Code.
        Portal = PortalServer.Start(Directory.CreateTempSubdirectory("portal").FullName, 0, User, Password, Code);
        Environment.SetEnvironmentVariable("DEVELOPER_PORTAL_URL", Portal.Url);
        var ctx = DeveloperPortalTests.Context();
        // Signing in once here gives the account's teams; Single makes the fixture fail if the
        // portal reports anything other than exactly one.
        AppleDeveloperServices.DownloadMinimalThingsAsync(ctx).GetAwaiter().GetResult();
        Team = ctx.Teams.Single();
    }

    public void Dispose() => Portal.Dispose();
}

/// <summary>
/// Every test class in this collection shares the one PortalFixture, and xUnit runs tests of one
/// collection one after another, so the static codeLength and the shared cookie storage are not
/// used by two tests at once.
/// </summary>
[CollectionDefinition("MacDev")]
public class MacDevCollection : ICollectionFixture<PortalFixture> { }

[Collection("MacDev")]
public class DeveloperPortalTests
{
    readonly AppleTeam team;
    /// <summary>
    /// Static because Context() is static and its code callback can only write here; it holds the
    /// length of the last code request.
    /// </summary>
    static int codeLength;

    public DeveloperPortalTests(PortalFixture portal) => team = portal.Team;

    /// <summary>
    /// The password callback hands out the given password and returns false when it is null, which
    /// the sign-in test expects to end in OperationCanceledException; the code callback does the
    /// same for the code and also records the length the client asked for.
    /// </summary>
    public static AppleDeveloperServicesContext Context(string password = PortalFixture.Password, string code = PortalFixture.Code) =>
        new AppleDeveloperServicesContext(null, PortalFixture.User,
            (Guid passItemId, out string passwd) => (passwd = password) != null,
            (object transientFor, string userName, int length, out string securityCode) =>
            {
                codeLength = length;
                return (securityCode = code) != null;
            });

    // A device as the portal's JSON gives it, with a new UDID.
    static AppleDevice Device(string name) => JsonConvert.DeserializeObject<AppleDevice>(JsonConvert.SerializeObject(
        new { deviceNumber = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)), name, deviceClass = "iphone" }));

    /// <summary>
    /// Reads ProvisionedDevices from the profile's plist data and gives null when the profile has
    /// no such entry.
    /// </summary>
    static string[] Devices(MobileProvision provision) => provision.Data.TryGetValue("ProvisionedDevices", out PArray devices) ? devices.ToStringArray() : null;

    /// <summary>
    /// Appends 32 hex digits (Guid format N, no dashes), so each call yields an identifier the
    /// shared portal has not seen yet.
    /// </summary>
    static string NewIdentifier(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns ctx.UpdatedApp, the portal's answer carrying the Id it assigned, not the AppleApp
    /// that was sent.
    /// </summary>
    static async Task<AppleApp> AddAppId(AppleTeam team)
    {
        var ctx = Context();
        await AppleDeveloperServices.AddAppIdAsync(ctx, new AppleApp(team, "ios", "Test", NewIdentifier("com.example.")));
        return ctx.UpdatedApp;
    }

    /// <summary>
    /// Returns ctx.AddedDevice, whose SerialNumber is the value later compared with a profile's
    /// ProvisionedDevices.
    /// </summary>
    static async Task<AppleDevice> AddDevice(AppleTeam team, string name)
    {
        var ctx = Context();
        await AppleDeveloperServices.AddDeviceAsync(ctx, team, Device(name));
        return ctx.AddedDevice;
    }

    [Fact]
    public async Task Sign_in_with_the_two_step_code_then_download_minimal_things_and_list_shoebox_ids()
    {
        // Reset so that a length left by the fixture's sign-in or by another test cannot satisfy
        // the check below.
        codeLength = 0;
        var ctx = Context();
        await AppleDeveloperServices.DownloadMinimalThingsAsync(ctx);

        // The client asks the code callback for as many digits as the portal's code has, six here.
        Assert.Equal(PortalFixture.Code.Length, codeLength);
        Assert.Contains(NSHttpCookieStorage.SharedStorage.Cookies, c => c.Name == "myacinfo" && !c.Expired);
        Assert.Equal(PortalFixture.User, ctx.Developer.Email);
        Assert.Contains(Assert.Single(ctx.Teams).Roles, r => r.Role == "TEAM_ADMIN");
        Assert.StartsWith("pass.", Assert.Single(ctx.Shoeboxes).Identifier);
        // Empty even when other tests have already added app IDs to the shared portal: the minimal
        // download fills neither apps nor root certificates, which DownloadAllTheThingsAsync does.
        Assert.Empty(ctx.Apps);
        Assert.Empty(ctx.RootCertificates);

        // A separate context lists shoeboxes on its own and must find the same single one by Id.
        var shoeboxes = Context();
        await AppleDeveloperServices.ListShoeboxIdsAsync(shoeboxes);
        Assert.Equal(ctx.Shoeboxes.Single().Id, Assert.Single(shoeboxes.Shoeboxes).Id);
    }

    [Fact]
    public async Task Download_all_the_things_brings_app_ids_and_root_certificates()
    {
        var app = await AddAppId(team);
        var ctx = Context();
        await AppleDeveloperServices.DownloadAllTheThingsAsync(ctx);

        Assert.Contains(ctx.Apps, a => a.Id == app.Id && a.Identifier == app.Identifier);
        Assert.Contains(DeveloperPortal.GetAppIds(team), a => a.Id == app.Id);
        Assert.Equal(2, ctx.RootCertificates.Count);
        Assert.All(ctx.RootCertificates, c => Assert.Equal(c.Subject, c.Issuer));
    }

    [Fact]
    public async Task An_added_device_is_listed()
    {
        var device = await AddDevice(team, "Test iPhone");

        var ctx = Context();
        await AppleDeveloperServices.ListDevicesAsync(ctx, team);
        Assert.Contains(ctx.Devices, d => d.Id == device.Id && d.Name == "Test iPhone" && d.SerialNumber == device.SerialNumber);
        Assert.Contains(DeveloperPortal.GetDevices(team), d => d.Id == device.Id);
    }

    [Fact]
    public async Task An_added_app_id_is_updated()
    {
        var app = await AddAppId(team);
        // A new app ID starts with push off, so the true after the update can only come from
        // UpdateAppIdAsync.
        Assert.False(app.Push);

        var ctx = Context();
        await AppleDeveloperServices.UpdateAppIdAsync(ctx, app, "push", new PBoolean(true));
        Assert.Equal(app.Id, ctx.UpdatedApp.Id);
        Assert.True(ctx.UpdatedApp.Push);
    }

    [Fact]
    public async Task An_added_application_group_is_listed_and_assigned_to_an_app_id()
    {
        var ctx = Context();
        await AppleDeveloperServices.AddApplicationGroupAsync(ctx, team, "ios", "Group", NewIdentifier("group."));
        var app = await AddAppId(team);
        await AppleDeveloperServices.AssignApplicationGroupsToAppIdAsync(Context(), app, new[] { ctx.AddedApplicationGroup });

        var groups = Context();
        await AppleDeveloperServices.ListApplicationGroupsAsync(groups);
        Assert.Contains(groups.ApplicationGroups, g => g.Id == ctx.AddedApplicationGroup.Id);
        var updated = Context();
        // An update with no feature and no value is used to read the app ID back; the earlier
        // assignment has turned its ApplicationGroups flag on.
        await AppleDeveloperServices.UpdateAppIdAsync(updated, app, null, null);
        Assert.True(updated.UpdatedApp.ApplicationGroups);
    }

    [Fact]
    public async Task An_added_merchant_is_listed_and_added_for_an_app_id()
    {
        var ctx = Context();
        await AppleDeveloperServices.AddMerchantAsync(ctx, team, "ios", "Merchant", NewIdentifier("merchant."));
        var app = await AddAppId(team);
        await AppleDeveloperServices.AddMerchantsForAppIdAsync(Context(), app, new[] { ctx.AddedMerchant });

        var merchants = Context();
        await AppleDeveloperServices.ListMerchantsAsync(merchants);
        Assert.Contains(merchants.Merchants, m => m.Id == ctx.AddedMerchant.Id);
        var updated = Context();
        // Same read-back as for groups: adding the merchant has turned the app ID's ApplePay flag
        // on.
        await AppleDeveloperServices.UpdateAppIdAsync(updated, app, null, null);
        Assert.True(updated.UpdatedApp.ApplePay);
    }

    [Fact]
    public async Task A_created_certificate_is_signed_by_the_portal_kept_in_the_keychain_and_listed()
    {
        var ctx = Context();
        await AppleDeveloperServices.CreateNewCertificate(ctx, team, AppleCertificate.CertificateType.iOSDevelopment);
        Assert.True(ctx.CreatedCertificate.HasPrivateKey);
        Assert.Contains("Developer Portal Stand-in WWDR CA", ctx.CreatedCertificate.Issuer);

        var listed = Context();
        await AppleDeveloperServices.ListCertificatesAsync(listed, team);
        // Matched by serial number, since other tests create certificates for the same team.
        var certificate = Assert.Single(listed.Certificates, c => c.SerialNumber == ctx.CreatedCertificate.SerialNumber);
        Assert.Equal(AppleCertificateStatus.Valid, certificate.GetCertificateStatus());
    }

    [Fact]
    public async Task A_created_profile_is_installed_refreshed_updated_and_downloaded()
    {
        var device = await AddDevice(team, "Profile iPhone");
        var app = await AddAppId(team);
        var certificates = Context();
        await AppleDeveloperServices.CreateNewCertificate(certificates, team, AppleCertificate.CertificateType.iOSDevelopment);
        // The certificate for the profile is taken from the context's Certificates list by the new
        // serial number.
        var certificate = certificates.Certificates.First(c => c.SerialNumber == certificates.CreatedCertificate.SerialNumber);

        var ctx = Context();
        await AppleDeveloperServices.CreateProvisioningProfileAsync(ctx, app, new[] { certificate }, new[] { device }, AppleProfileType.iOSDevelopment);
        // Creating the profile also installs it: GetMobileProvision finds it by UUID among the
        // locally installed iOS profiles.
        var installed = DeveloperPortal.GetMobileProvision(MobileProvisionPlatform.iOS, ctx.CreatedProfile.Uuid);
        Assert.Equal(ctx.CreatedProfile.Name, installed.Name);
        Assert.Equal(new[] { team.Id }, installed.TeamIdentifierPrefix);
        Assert.Equal(new[] { device.SerialNumber }, Devices(installed));
        Assert.Contains(DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.iOS), p => p.Uuid == installed.Uuid);

        var refreshed = Context();
        await AppleDeveloperServices.RefreshProvisioningProfilesAsync(refreshed, team);
        // The profile is found by Id, which stays the same through the update below while its UUID
        // changes.
        var profile = Assert.Single(refreshed.ProvisioningProfiles, p => p.Id == ctx.CreatedProfile.Id);
        var second = await AddDevice(team, "Second iPhone");
        // Passes null for the certificates and only the second device, yet the regenerated profile
        // lists the first device and then the second, so devices given here are added to those
        // already in it.
        await AppleDeveloperServices.UpdateProvisioningProfile(Context(), profile, null, new[] { second });
        var updated = DeveloperPortal.GetProvisioningProfiles(team).Single(p => p.Id == profile.Id);
        Assert.NotEqual(installed.Uuid, updated.Uuid);
        Assert.Equal(new[] { device.SerialNumber, second.SerialNumber },
            Devices(DeveloperPortal.GetMobileProvision(MobileProvisionPlatform.iOS, updated.Uuid)));

        // Removing the installed file and downloading again shows that
        // DownloadProvisioningProfilesAsync puts the team's current profile back into
        // MobileProvision.ProfileDirectory.
        File.Delete(Path.Combine(MobileProvision.ProfileDirectory, updated.Uuid + ".mobileprovision"));
        await AppleDeveloperServices.DownloadProvisioningProfilesAsync(Context(), team);
        Assert.Contains(DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.iOS), p => p.Uuid == updated.Uuid);
    }

    [Fact]
    public async Task Sign_in_fails_on_a_wrong_password_or_code_and_stops_without_a_password()
    {
        // A wrong password and a wrong code arrive as exactly Exception, as ThrowsAsync requires,
        // carrying the portal's message.
        var wrongPassword = await Assert.ThrowsAsync<Exception>(() => AppleDeveloperServices.ListShoeboxIdsAsync(Context(password: "wrong")));
        Assert.Equal("Invalid combination of username and password.", wrongPassword.Message);
        var wrongCode = await Assert.ThrowsAsync<Exception>(() => AppleDeveloperServices.ListShoeboxIdsAsync(Context(code: "000000")));
        Assert.Equal("Incorrect verification code.", wrongCode.Message);
        // When a callback returns false because its value is null, the sign-in is cancelled
        // instead of failing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AppleDeveloperServices.ListShoeboxIdsAsync(Context(password: null)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AppleDeveloperServices.ListShoeboxIdsAsync(Context(code: null)));
    }

    [Fact]
    public async Task Portal_error_answers_reach_the_caller()
    {
        // An identifier under the nogroup. prefix makes the portal answer with an error, which
        // reaches the caller as AppleDeveloperServicesException with the portal's ErrorCode.
        var group = await Assert.ThrowsAsync<AppleDeveloperServicesException>(() =>
            AppleDeveloperServices.AddApplicationGroupAsync(Context(), team, "ios", "Group", NewIdentifier("nogroup.")));
        Assert.Equal(9120, group.ErrorCode);
        // A four-character deviceNumber is refused, and the message names the rejected value.
        var device = await Assert.ThrowsAsync<Exception>(() =>
            AppleDeveloperServices.AddDeviceAsync(Context(), team, JsonConvert.DeserializeObject<AppleDevice>("{\"deviceNumber\":\"1234\",\"name\":\"Bad\",\"deviceClass\":\"iphone\"}")));
        Assert.Contains("'1234' is not a valid UDID", device.Message);
    }
}
