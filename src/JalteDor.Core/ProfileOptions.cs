// What a profiling run starts: the kind of application and the path of its executable or app bundle.
namespace JalteDor.Core
{
    public class ProfileOptions
    {
        public PlatformType ApplicationType { get; set; }

        public string ExecutableFileName { get; set; }
    }

    public enum PlatformType { exe, dll, mlpd, ios, mac }

    // Why a run reported an error; Unknown is the value of messages that carry no error.
    public enum ProfileRunErrorKind { Unknown, SnapshotFailed }
}

namespace JalteDor.Core.Platforms
{
    public enum LicenseStatus { Inactive, Active, ActiveIfOtherAvailable }
}
