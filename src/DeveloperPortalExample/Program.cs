// Example: does the caller's part of AppleDeveloperServices, as the IDE would, against the developer
// portal stand-in (stubs/Portal, reached through DEVELOPER_PORTAL_URL):
//   DeveloperPortalExample -user=NAME -password=PASSWORD [-code=DIGITS]
// It signs in and downloads all the things, adds a device and an app id, creates a development
// certificate and a development provisioning profile for them, downloads it, and prints what the
// context and the DeveloperPortal store then hold. The store, keychain and profiles are in the
// user's Personal folder.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.MacDev;

namespace DeveloperPortalExample
{
    // The device that the IDE would find connected: here one named by the example, with a new UDID.
    class ConnectedDevice : IMobileDevice
    {
        public AppleDeviceFamily DeviceFamily => AppleDeviceFamily.iPhone;
        public bool IsSimulator => false;
        public string Name => "Example iPhone";
        public string OSVersionString => "17.0";
        public IPhoneSdkVersion OSVersion => IPhoneSdkVersion.Parse(OSVersionString);
        public string Udid { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        public bool SupportsFeature(string service) => false;
        public Task<DTXConnection> GetPrimaryInstrumentsServerAsync() => throw new NotSupportedException();
        public Task MountDeveloperDiskImageAsync() => throw new NotSupportedException();
        public IMobileDevice GetContainerDevice() => null;
        public Task<IMobileDevice> GetContainerDeviceAsync() => Task.FromResult<IMobileDevice>(null);
        public IMobileDevice GetWatchDevice() => null;
        public Task<IMobileDevice> GetWatchDeviceAsync() => Task.FromResult<IMobileDevice>(null);
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string Option(string name) => args.Where(a => a.StartsWith("-" + name + "=")).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            var password = Option("password");
            var code = Option("code");
            // The sign-in caches the service key in Library/Xamarin of the Personal folder, which the IDE's install makes.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "Library", "Xamarin"));
            DeveloperPortal.Initialize(new Version(1, 0));

            var ctx = new AppleDeveloperServicesContext(null, Option("user"),
                (Guid passItemId, out string passwd) => (passwd = password) != null,
                (object transientFor, string userName, int length, out string securityCode) =>
                {
                    // Each call signs in again; the code read once is given again.
                    if (code == null)
                    {
                        Console.Write($"Two-step code for {userName} ({length} digits): ");
                        code = Console.ReadLine();
                    }
                    securityCode = code;
                    return !string.IsNullOrEmpty(securityCode);
                });

            await AppleDeveloperServices.DownloadAllTheThingsAsync(ctx);
            Console.WriteLine($"Developer: {ctx.Developer.FirstName} {ctx.Developer.LastName} <{ctx.Developer.Email}>");
            foreach (var t in ctx.Teams)
                Console.WriteLine($"Team: {t.Id} {t.Name} ({t.Type}; {string.Join(", ", t.Roles.Select(r => r.Role))})");
            var team = ctx.Teams.First();

            await AppleDeveloperServices.AddDeviceAsync(ctx, team, new AppleDevice(team, new ConnectedDevice()));
            Console.WriteLine($"Device added: {ctx.AddedDevice.Id} {ctx.AddedDevice.Name} {ctx.AddedDevice.SerialNumber}");

            await AppleDeveloperServices.AddAppIdAsync(ctx, new AppleApp(team, "ios", "Example", "com.example.devtools"));
            Console.WriteLine($"App id: {ctx.UpdatedApp.Id} {ctx.UpdatedApp.Prefix}.{ctx.UpdatedApp.Identifier} ({ctx.UpdatedApp.Name})");

            await AppleDeveloperServices.CreateNewCertificate(ctx, team, AppleCertificate.CertificateType.iOSDevelopment);
            var certificate = ctx.Certificates.First(c => c.SerialNumber == ctx.CreatedCertificate.SerialNumber);
            Console.WriteLine($"Certificate: {certificate.Id} {ctx.CreatedCertificate.Subject} (serial {certificate.SerialNumber}, {certificate.GetCertificateStatus()})");

            await AppleDeveloperServices.CreateProvisioningProfileAsync(ctx, ctx.UpdatedApp, new[] { certificate }, new[] { ctx.AddedDevice }, AppleProfileType.iOSDevelopment);
            Console.WriteLine($"Profile: {ctx.CreatedProfile.Id} {ctx.CreatedProfile.Name} ({ctx.CreatedProfile.RawType})");

            Console.WriteLine($"Store: {DeveloperPortal.GetDevices(team).Count()} devices, {DeveloperPortal.GetAppIds(team).Count()} app ids, {DeveloperPortal.GetCertificates(team).Count()} certificates");
            foreach (var provision in DeveloperPortal.GetMobileProvisions(MobileProvisionPlatform.iOS))
                Console.WriteLine($"Installed profile: {provision.Uuid} {provision.Name}");
        }
    }
}
