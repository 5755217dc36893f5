// Resources that Strings (008) reads and the Resources class (017) does not declare; the values are in Resources.resx.
namespace Xamarin.Messaging.Ssh.Properties {
    internal partial class Resources {
        /// <summary>
        /// Each property calls ResourceManager.GetString on every read, with the culture then held
        /// in resourceCulture, and keeps no copy, so a change to that field shows on the next read.
        /// Whatever the lookup returns, null included, goes to the caller unchecked.
        /// </summary>
        internal static string AgentMonitor_AgentDisconnectionSubscribe_Error => ResourceManager.GetString("AgentMonitor_AgentDisconnectionSubscribe_Error", resourceCulture);
        /// <summary>
        /// The key is a string literal that repeats the property's name. Renaming a property
        /// therefore leaves it looking up the old key, and renaming an entry in Resources.resx
        /// needs the literal changed with it.
        /// </summary>
        internal static string MessagingCommands_Install_Error => ResourceManager.GetString("MessagingCommands_Install_Error", resourceCulture);
        internal static string MessagingCommands_LocalChecksum_CantVerify => ResourceManager.GetString("MessagingCommands_LocalChecksum_CantVerify", resourceCulture);
        internal static string MessagingCommands_LocalChecksum_Computing => ResourceManager.GetString("MessagingCommands_LocalChecksum_Computing", resourceCulture);
        internal static string MessagingCommands_ProcessInitialization_Successfully => ResourceManager.GetString("MessagingCommands_ProcessInitialization_Successfully", resourceCulture);
        internal static string MessagingCommands_ServerChecksum_CantVerify => ResourceManager.GetString("MessagingCommands_ServerChecksum_CantVerify", resourceCulture);
        internal static string MessagingCommands_ServerChecksum_ServerNotExists => ResourceManager.GetString("MessagingCommands_ServerChecksum_ServerNotExists", resourceCulture);
        internal static string MessagingCommands_Unzip_Local_File => ResourceManager.GetString("MessagingCommands_Unzip_Local_File", resourceCulture);
        internal static string MessagingCommands_Upload_CreatingDir => ResourceManager.GetString("MessagingCommands_Upload_CreatingDir", resourceCulture);
        internal static string MessagingCommands_Upload_Error => ResourceManager.GetString("MessagingCommands_Upload_Error", resourceCulture);
        internal static string MessagingCommands_Upload_Starting => ResourceManager.GetString("MessagingCommands_Upload_Starting", resourceCulture);
        internal static string MessagingCommands_Upload_Successfully => ResourceManager.GetString("MessagingCommands_Upload_Successfully", resourceCulture);
        internal static string MessagingCommands_Upload_Unzipping => ResourceManager.GetString("MessagingCommands_Upload_Unzipping", resourceCulture);
        /// <summary>
        /// The entries run in ordinal order of their keys; here the Verify group follows Upload and
        /// comes before the MessagingFileManager keys.
        /// </summary>
        internal static string MessagingCommands_Verify_Checksum_Failed => ResourceManager.GetString("MessagingCommands_Verify_Checksum_Failed", resourceCulture);
        internal static string MessagingCommands_Verify_Checksum_Succeeded => ResourceManager.GetString("MessagingCommands_Verify_Checksum_Succeeded", resourceCulture);
        internal static string MessagingCommands_Verify_Error => ResourceManager.GetString("MessagingCommands_Verify_Error", resourceCulture);
        internal static string MessagingCommands_Verify_NotFound => ResourceManager.GetString("MessagingCommands_Verify_NotFound", resourceCulture);
        internal static string MessagingFileManager_Delete_File_Error => ResourceManager.GetString("MessagingFileManager_Delete_File_Error", resourceCulture);
        internal static string MessagingFileManager_ExistsFile_Error => ResourceManager.GetString("MessagingFileManager_ExistsFile_Error", resourceCulture);
        /// <summary>
        /// A key that the other part of Resources already declares cannot be added here as well.
        /// Two parts of a partial class may not declare the same member, so the build would fail.
        /// </summary>
        internal static string MessagingService_Agent_Unknown => ResourceManager.GetString("MessagingService_Agent_Unknown", resourceCulture);
        internal static string MessagingService_ConnectMqtt_ConnectError => ResourceManager.GetString("MessagingService_ConnectMqtt_ConnectError", resourceCulture);
        internal static string MessagingService_ConnectMqtt_StartBrokerError => ResourceManager.GetString("MessagingService_ConnectMqtt_StartBrokerError", resourceCulture);
        internal static string MessagingService_RegisterHandler_Error => ResourceManager.GetString("MessagingService_RegisterHandler_Error", resourceCulture);
        internal static string MessagingService_StartBroker_AlreadyStarted => ResourceManager.GetString("MessagingService_StartBroker_AlreadyStarted", resourceCulture);
        /// <summary>
        /// These properties are internal and static and have no setter. Callers can only read the
        /// looked-up text; they cannot replace it from outside the class.
        /// </summary>
        internal static string PortForwarder_Start_Error => ResourceManager.GetString("PortForwarder_Start_Error", resourceCulture);
        internal static string PortForwarder_Stop_Error => ResourceManager.GetString("PortForwarder_Stop_Error", resourceCulture);
        internal static string SshCommandExtensions_ShellStreamError => ResourceManager.GetString("SshCommandExtensions_ShellStreamError", resourceCulture);
        internal static string SshCommandRunner_SudoHandshake_Error => ResourceManager.GetString("SshCommandRunner_SudoHandshake_Error", resourceCulture);
        internal static string SshCommands_CouldNotStartProcessBecauseUserIsNotLoggedIn => ResourceManager.GetString("SshCommands_CouldNotStartProcessBecauseUserIsNotLoggedIn", resourceCulture);
        internal static string SshCommands_Md5NotFound => ResourceManager.GetString("SshCommands_Md5NotFound", resourceCulture);
        internal static string SshCommands_MonoFound => ResourceManager.GetString("SshCommands_MonoFound", resourceCulture);
        internal static string SshCommands_ShellStream_Unresponsive => ResourceManager.GetString("SshCommands_ShellStream_Unresponsive", resourceCulture);
        /// <summary>
        /// The last entry follows the same lookup as the first. Adding an entry means writing both
        /// the property and a resx entry whose name matches the literal exactly.
        /// </summary>
        internal static string SshMessagingConnection_ConnectSsh_Authentication_Error => ResourceManager.GetString("SshMessagingConnection_ConnectSsh_Authentication_Error", resourceCulture);
    }
}
