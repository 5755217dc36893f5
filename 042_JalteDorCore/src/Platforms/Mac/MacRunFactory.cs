/*
 * Maps an ios or mac application type straight to its run class; other types are settled from the
 * local executable.
 */
namespace JalteDor.Core.Platforms.Mac
{
    public class MacRunFactory : RunFactory
    {
        public override ProfileRun CreateRun(ProfileOptions runOptions, Framework.IProgressReport progressReport)
        {
            switch (runOptions.ApplicationType)
            {
                case PlatformType.ios:
                    return new Platforms.iOS.ProfileIosRun(runOptions, progressReport);
                case PlatformType.mac:
                    return new ProfileMacRun(runOptions, progressReport);
                default:
                    break;
            }

            // Only reached for types besides ios and mac; a file found to be mac still gets a Mac
            // run, otherwise the base factory decides.
            PlatformType platformType = ProfileOptions.GetPlatformForLocalFile(runOptions.ExecutableFileName);

            if (platformType == PlatformType.mac)
            {
                return new ProfileMacRun(runOptions, progressReport);
            }

            return base.CreateRun(runOptions, progressReport);
        }
    }
}
