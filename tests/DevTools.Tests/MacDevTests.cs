/*
 * Tests the MacDev layer against a throwaway home folder. A static constructor redirects HOME and
 * initializes the developer portal once. Each test instance triggers that setup through Init
 * before any test body runs. Helpers build property-list dictionaries and write them as CMS-signed
 * profile files, so profile lookup and filtering run on real files alongside a malformed one.
 * Other tests cover the portal store, keychain certificate status, refusal of incomplete portal
 * answers and platform name parsing. All tests sit in the MacDev collection, so xUnit runs them
 * one at a time rather than in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xamarin.MacDev;
using Xunit;

// The MacDev store, profiles and keychain live in the user's Personal folder (on Linux .NET gives
// $HOME/Documents when it exists): these tests point HOME at a folder of their own before any
// MacDev type reads it, then open the store as the program does first.
public class MacDevHome
{
    /// <summary>
    /// Folder the runtime reports as Personal once HOME points at the temp folder; the portal test
    /// builds the expected store file path from it.
    /// </summary>
    public static readonly string Path;

    /// <summary>
    /// Runs once, on the first use of a static member. HOME is changed before GetFolderPath and
    /// Initialize read anything, so both see the temp folder.
    /// </summary>
    static MacDevHome()
    {
        var home = Directory.CreateTempSubdirectory("macdev").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Directory.CreateDirectory(System.IO.Path.Combine(home, "Documents"));
        Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        // The portal test expects the store file under a folder named 8.1, the same version passed
        // here.
        DeveloperPortal.Initialize(new Version(8, 1));
    }

    /// <summary>
    /// Has no body: calling any static member forces the static constructor to finish first, so
    /// this call is how tests trigger the setup.
    /// </summary>
    public static void Init() { }
}

[Collection("MacDev")]
public class MacDevTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so every test passes through the setup before
    /// its body.
    /// </summary>
    public MacDevTests() => MacDevHome.Init();

    /// <summary>
    /// Keys are added in the order given, one Add per pair.
    /// </summary>
    static PDictionary Dict(params (string Key, PObject Value)[] items)
    {
        var dict = new PDictionary();
        foreach (var (key, value) in items)
            dict.Add(key, value);
        return dict;
    }

    /// <summary>
    /// A minimal profile with a UUID, a name of "Dev " plus the UUID, one team prefix, one platform
    /// and an expiry date; for example, "AAAA-1" gets the name "Dev AAAA-1", which a test checks
    /// below.
    /// </summary>
    static PDictionary Profile(string uuid, string platform, DateTime expires) => Dict(
        ("UUID", new PString(uuid)), ("Name", new PString("Dev " + uuid)),
        ("TeamIdentifierPrefix", new PArray(new PObject[] { new PString("TEAM123") })),
        ("Platform", new PArray(new PObject[] { new PString(platform) })),
        ("ExpirationDate", new PDate(expires)));

    // A provisioning profile file: the property list signed as CMS, as the portal hands it out.
    static void Install(PDictionary profile, string extension = ".mobileprovision")
    {
        // A new key and self-signed certificate are made on each call, valid from a day ago to a
        // day ahead, and used only to sign this one file.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Apple Inc test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Passing false for the second argument makes the signature attached rather than detached,
        // so the encoded file carries the serialized property list inside it.
        var cms = new SignedCms(new ContentInfo(profile.ToByteArray(false)), false);
        cms.ComputeSignature(new CmsSigner(cert));
        Directory.CreateDirectory(MobileProvision.ProfileDirectory);
        // The file name is the profile's UUID plus the extension, so installing the same UUID
        // twice overwrites the earlier file.
        File.WriteAllBytes(System.IO.Path.Combine(MobileProvision.ProfileDirectory, profile.GetString("UUID").Value + extension), cms.Encode());
    }

    [Fact]
    public void Portal_store_keeps_a_developer_parsed_from_the_portal_answer()
    {
        var answer = Dict(("personId", new PNumber(42)), ("developerId", new PString("DEV1")), ("developerStatus", new PString("active")),
            ("firstName", new PString("Ada")), ("lastName", new PString("Lovelace")), ("email", new PString("ada@example.com")));

        // TryParse also stores the developer: the lookup by developerId below finds it with no
        // separate save step.
        Assert.True(AppleDeveloper.TryParse(answer, "ada", Guid.Empty, out var developer));

        var stored = DeveloperPortal.GetDeveloperById("DEV1");
        Assert.NotNull(stored);
        // A positive primary key shows a row was inserted; Description joins the first and last
        // name with a space.
        Assert.True(stored.PrimaryKey > 0);
        Assert.Equal("Ada Lovelace", stored.Description);
        Assert.Equal(42, stored.PersonId);
        Assert.True(File.Exists(System.IO.Path.Combine(MacDevHome.Path, "Library", "VisualStudio", "8.1", "Developer Portal.db")));
    }

    [Fact]
    public void Installed_profiles_are_found_by_uuid_and_filtered_by_platform_and_expiry()
    {
        // Three profiles (a current iOS one, an expired iOS one and a current tvOS one) plus a
        // file that is not CMS at all; the listings below must skip that file rather than fail.
        Install(Profile("AAAA-1", "iOS", DateTime.Now.AddDays(30)));
        Install(Profile("AAAA-2", "iOS", DateTime.Now.AddDays(-1)));
        Install(Profile("AAAA-3", "tvOS", DateTime.Now.AddDays(30)));
        File.WriteAllText(System.IO.Path.Combine(MobileProvision.ProfileDirectory, "broken.mobileprovision"), "not a profile");

        var profile = DeveloperPortal.GetMobileProvision(MobileProvisionPlatform.iOS, "AAAA-1");
        Assert.Equal("Dev AAAA-1", profile.Name);
        Assert.Equal(new[] { "TEAM123" }, profile.TeamIdentifierPrefix);

        // Passing false leaves out expired profiles and the iOS filter leaves out tvOS, so of the
        // three only AAAA-1 remains; passing true below brings AAAA-2 back.
        var current = DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.iOS, false).Select(p => p.Uuid).ToList();
        Assert.Contains("AAAA-1", current);
        Assert.DoesNotContain("AAAA-2", current);
        Assert.DoesNotContain("AAAA-3", current);
        Assert.Contains("AAAA-2", DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.iOS, true).Select(p => p.Uuid));
        // The StartsWith filter limits the check to this test's own profiles, whatever other tvOS
        // profiles the folder holds.
        Assert.Equal(new[] { "AAAA-3" }, DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.tvOS, true).Select(p => p.Uuid).Where(u => u.StartsWith("AAAA")));
    }

    [Fact]
    public void Certificates_are_checked_against_the_keychain()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Apple Inc Development", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        // Importing the PKCS#12 export puts the certificate and its key into the keychain under
        // the test home; the status checks below match certificates by serial number.
        Security.SecIdentity.Import(cert.Export(X509ContentType.Pkcs12, "pw"), "pw");

        // Builds an AppleCertificate the way a portal JSON answer would, by a serialize and
        // deserialize round trip, so only serialNum, expirationDate and name are set.
        AppleCertificate Portal(string serial, DateTime expires) => Newtonsoft.Json.JsonConvert.DeserializeObject<AppleCertificate>(
            Newtonsoft.Json.JsonConvert.SerializeObject(new { serialNum = serial, expirationDate = expires, name = "Apple Development" }));

        // The imported serial with a future date gives Valid, an unknown serial gives
        // NotInKeychain, and the imported serial with a past date gives Expired. Expiry therefore
        // follows the portal's date, not the certificate's own 30-day validity.
        Assert.Equal(AppleCertificateStatus.Valid, Portal(cert.SerialNumber, DateTime.Now.AddDays(30)).GetCertificateStatus());
        Assert.Equal(AppleCertificateStatus.NotInKeychain, Portal("0102", DateTime.Now.AddDays(30)).GetCertificateStatus());
        Assert.Equal(AppleCertificateStatus.Expired, Portal(cert.SerialNumber, DateTime.Now.AddDays(-1)).GetCertificateStatus());
    }

    [Fact]
    public void Portal_answers_missing_a_required_key_are_refused()
    {
        // The answer has teamId, name, status and type, yet TryParse fails, so the parser requires
        // some other key; on failure the out value is null.
        var team = Dict(("teamId", new PString("T1")), ("name", new PString("Team")), ("status", new PString("active")), ("type", new PString("Company")));
        Assert.False(AppleTeam.TryParse(team, out var parsed));
        Assert.Null(parsed);
    }

    [Fact]
    public void Platforms_parse_from_free_text_and_names()
    {
        // Free text such as a simulator SDK name maps to iOS, while a name outside these
        // platforms, such as android, is refused.
        Assert.True(ApplePlatform.TryParse("iPhoneSimulator", out var ios));
        Assert.Equal(ApplePlatform.iOS, ios);
        Assert.True(ApplePlatform.TryGetPlatformForName(PlatformName.TvOS, out var tv));
        Assert.Equal(ApplePlatform.tvOS, tv);
        Assert.NotEqual(ios, tv);
        Assert.False(ApplePlatform.TryParse("android", out _));
    }
}
