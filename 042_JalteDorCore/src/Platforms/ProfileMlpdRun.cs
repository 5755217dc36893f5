/*
 * Log-file profiling run that only forwards its options and progress report to ProfileRun.
 */
using JalteDor.Core.Analysis;
using JalteDor.Core.Framework;
using JalteDor.Core.UI;

namespace JalteDor.Core.Platforms
{
	class ProfileMlpdRun : ProfileRun
	{

		public ProfileMlpdRun (ProfileOptions options, IProgressReport progressReport) : base (options, progressReport)
		{
		}
	}
}
