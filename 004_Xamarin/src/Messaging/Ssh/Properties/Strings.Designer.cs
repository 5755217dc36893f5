namespace Xamarin.Messaging.Ssh.Properties {
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Globalization;

    [GeneratedCode("TypedResx", "1.0.0.0")]
    [DebuggerNonUserCode]
    internal static class Strings {

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class ApplicationMessageBuilder {
            public static string SenderIdRequired {
                get { return Resources.ApplicationMessageBuilder_SenderIdRequired; }
            }

            public static string SenderIdRequired1 {
                get { return Resources.ApplicationMessageBuilder_SenderIdRequired1; }
            }

            public static string TopicRequired {
                get { return Resources.ApplicationMessageBuilder_TopicRequired; }
            }

            public static string TopicRequired1 {
                get { return Resources.ApplicationMessageBuilder_TopicRequired1; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingClient {
            public static string ClientStopped {
                get { return Resources.MessagingClient_ClientStopped; }
            }

            public static string ClientStopped1 {
                get { return Resources.MessagingClient_ClientStopped1; }
            }

            public static string PublishIncomplete(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PublishIncomplete, arg0, arg1);
            }

            public static string PublishIncomplete1(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_PublishIncomplete1, arg0, arg1);
            }

            public static string SubscribeError(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeError, arg0);
            }

            public static string SubscribeError1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeError1, arg0);
            }

            public static string SubscribeIncomplete(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeIncomplete, arg0);
            }

            public static string SubscribeIncomplete1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeIncomplete1, arg0);
            }

            public static string UnderlyingClientDisconnected {
                get { return Resources.MessagingClient_UnderlyingClientDisconnected; }
            }

            public static string UnderlyingClientDisconnected1 {
                get { return Resources.MessagingClient_UnderlyingClientDisconnected1; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingConnection {
            public static string ClientAlreadyConnected {
                get { return Resources.MessagingConnection_ClientAlreadyConnected; }
            }

            public static string ClientAlreadyConnected1 {
                get { return Resources.MessagingConnection_ClientAlreadyConnected1; }
            }

            public static string ConnectionIncomplete(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_ConnectionIncomplete, arg0);
            }

            public static string ConnectionIncomplete1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_ConnectionIncomplete1, arg0);
            }

            public static string UnderlyingClientError(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_UnderlyingClientError, arg0);
            }

            public static string UnderlyingClientError1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingConnection_UnderlyingClientError1, arg0);
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingReceiver {
            public static string ClientStopped {
                get { return Resources.MessagingReceiver_ClientStopped; }
            }

            public static string ClientStopped1 {
                get { return Resources.MessagingReceiver_ClientStopped1; }
            }

            public static string SubscribeError(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeError, arg0);
            }

            public static string SubscribeError1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeError1, arg0);
            }

            public static string SubscribeIncomplete(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeIncomplete, arg0);
            }

            public static string SubscribeIncomplete1(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeIncomplete1, arg0);
            }

            public static string UnderlyingClientDisconnected {
                get { return Resources.MessagingReceiver_UnderlyingClientDisconnected; }
            }

            public static string UnderlyingClientDisconnected1 {
                get { return Resources.MessagingReceiver_UnderlyingClientDisconnected1; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshCommands {
            public static string ConfigurablePList(object arg0, object arg1, object arg2, object arg3, object arg4) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_ConfigurablePList, arg0, arg1, arg2, arg3, arg4);
            }

            public static string CouldNotStartProcessBecauseUserIsNotLoggedIn(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_CouldNotStartProcessBecauseUserIsNotLoggedIn, arg0);
            }

            public static string Md5NotFound(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_Md5NotFound, arg0);
            }

            public static string MonoFound(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_MonoFound, arg0);
            }

            public static string MonoNotFound {
                get { return Resources.SshCommands_MonoNotFound; }
            }

            public static string MonoNotFoundDiagnostics(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_MonoNotFoundDiagnostics, arg0);
            }

            public static string SshFolderCreationFailed {
                get { return Resources.SshCommands_SshFolderCreationFailed; }
            }

            public static string SshKeysGenerationFailed {
                get { return Resources.SshCommands_SshKeysGenerationFailed; }
            }

            public static string SshKeysGenerationFailedDetailed(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_SshKeysGenerationFailedDetailed, arg0);
            }

            public static string SshKeysRemovalFailed {
                get { return Resources.SshCommands_SshKeysRemovalFailed; }
            }

            public static string SshKeysRemovalFailedDetailed(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommands_SshKeysRemovalFailedDetailed, arg0);
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ShellStream {
                public static string Unresponsive {
                    get { return Resources.SshCommands_ShellStream_Unresponsive; }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshMessagingConnection {
            public static string Disconnected(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshMessagingConnection_Disconnected, arg0, arg1);
            }

            public static string DisconnectError {
                get { return Resources.SshMessagingConnection_DisconnectError; }
            }

            public static string ReconnectError {
                get { return Resources.SshMessagingConnection_ReconnectError; }
            }

            public static string SessionDisconnected {
                get { return Resources.SshMessagingConnection_SessionDisconnected; }
            }

            public static string UnexpectedError {
                get { return Resources.SshMessagingConnection_UnexpectedError; }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Dispose {
                public static string Error {
                    get { return Resources.SshMessagingConnection_Dispose_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DisconnectSsh {
                public static string Error {
                    get { return Resources.SshMessagingConnection_DisconnectSsh_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DisconnectScp {
                public static string Error {
                    get { return Resources.SshMessagingConnection_DisconnectScp_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class StopForwardedPort {
                public static string Error {
                    get { return Resources.SshMessagingConnection_StopForwardedPort_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ConnectSsh {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Authentication {
                    public static string Error {
                        get { return Resources.SshMessagingConnection_ConnectSsh_Authentication_Error; }
                    }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshCommandExtensions {
            public static string DefaultError(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommandExtensions_DefaultError, arg0);
            }

            public static string ShellStreamError(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommandExtensions_ShellStreamError, arg0);
            }

            public static string UserNotLoggedInError {
                get { return Resources.SshCommandExtensions_UserNotLoggedInError; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshFingerprintRetriever {
            public static string Failed {
                get { return Resources.SshFingerprintRetriever_Failed; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class AgentCommands {
            public static string Starting(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Starting, arg0, arg1);
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Check {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Check_Error, arg0);
                }

                public static string Run(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Check_Run, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Install {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Install_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Uninstall {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Uninstall_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Verify {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_Verify_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class StartAgent {
                public static string Timeout(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.AgentCommands_StartAgent_Timeout, arg0, arg1);
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class BrokerCommands {
            public static string Starting(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.BrokerCommands_Starting, arg0, arg1);
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Check {
                public static string Error {
                    get { return Resources.BrokerCommands_Check_Error; }
                }

                public static string Run {
                    get { return Resources.BrokerCommands_Check_Run; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Install {
                public static string Error {
                    get { return Resources.BrokerCommands_Install_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Verify {
                public static string Error {
                    get { return Resources.BrokerCommands_Verify_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class StartBroker {
                public static string Timeout(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.BrokerCommands_StartBroker_Timeout, arg0);
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingAuthenticationMethod {
            public static string Error(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingAuthenticationMethod_Error, arg0);
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshCommandRunner {
            public static string Failed(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.SshCommandRunner_Failed, arg0, arg1);
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Connect {
                public static string Error {
                    get { return Resources.SshCommandRunner_Connect_Error; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Executing {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshCommandRunner_Executing_Error, arg0);
                }

                public static string Message(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshCommandRunner_Executing_Message, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class SudoHandshake {
                public static string Error {
                    get { return Resources.SshCommandRunner_SudoHandshake_Error; }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingScpClient {
            public static string ConnectError {
                get { return Resources.MessagingScpClient_ConnectError; }
            }

            public static string Downloading(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingScpClient_Downloading, arg0);
            }

            public static string Error {
                get { return Resources.MessagingScpClient_Error; }
            }

            public static string Uploading(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingScpClient_Uploading, arg0);
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingEvents {
            public static string InitializationError {
                get { return Resources.MessagingEvents_InitializationError; }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingService {
            public static string Connected(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Connected, arg0, arg1);
            }

            public static string Connecting(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Connecting, arg0);
            }

            public static string KeepAliveError {
                get { return Resources.MessagingService_KeepAliveError; }
            }

            public static string MessagingConnected(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_MessagingConnected, arg0, arg1);
            }

            public static string StartAgentError(object arg0, object arg1) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_StartAgentError, arg0, arg1);
            }

            public static string StartAgentWaiting(object arg0, object arg1, object arg2) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_StartAgentWaiting, arg0, arg1, arg2);
            }

            public static string UnableToInstallAgent(object arg0) {
                return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_UnableToInstallAgent, arg0);
            }

            public static string UnableToInstallBroker {
                get { return Resources.MessagingService_UnableToInstallBroker; }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Agent {
                public static string Installing(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Installing, arg0);
                }

                public static string Running(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Running, arg0);
                }

                public static string Starting(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Starting, arg0);
                }

                public static string Stopping(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Stopping, arg0);
                }

                public static string Unknown(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Unknown, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ClientStatus {
                public static string Changed(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_ClientStatus_Changed, arg0, arg1);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Disconnected {
                public static string Closed {
                    get { return Resources.MessagingService_Disconnected_Closed; }
                }

                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Disconnected_Error, arg0);
                }

                public static string Remote {
                    get { return Resources.MessagingService_Disconnected_Remote; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DownloadFile {
                public static string FileNotFound(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_DownloadFile_FileNotFound, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Reconnect {
                public static string Error {
                    get { return Resources.MessagingService_Reconnect_Error; }
                }

                public static string Starting {
                    get { return Resources.MessagingService_Reconnect_Starting; }
                }

                public static string Unable {
                    get { return Resources.MessagingService_Reconnect_Unable; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Restart {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Restart_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class StartBroker {
                public static string Installing(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_StartBroker_Installing, arg0);
                }

                public static string Starting(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_StartBroker_Starting, arg0, arg1);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class RegisterHandler {
                public static string Error(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_RegisterHandler_Error, arg0, arg1);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ConnectMqtt {
                public static string ConnectError {
                    get { return Resources.MessagingService_ConnectMqtt_ConnectError; }
                }

                public static string StartBrokerError {
                    get { return Resources.MessagingService_ConnectMqtt_StartBrokerError; }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Authentication {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Error {
                    public static string Credentials(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_Credentials, arg0);
                    }

                    [GeneratedCode("TypedResx", "1.0.0.0")]
                    [DebuggerNonUserCode]
                    public static class SSH {
                        public static string Configuration {
                            get { return Resources.MessagingService_Authentication_Error_SSH_Configuration; }
                        }

                        public static string Keys(object arg0) {
                            return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_SSH_Keys, arg0);
                        }

                        public static string More(object arg0) {
                            return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_SSH_More, arg0);
                        }

                        public static string Permission {
                            get { return Resources.MessagingService_Authentication_Error_SSH_Permission; }
                        }

                        [GeneratedCode("TypedResx", "1.0.0.0")]
                        [DebuggerNonUserCode]
                        public static class No {
                            public static string Keys {
                                get { return Resources.MessagingService_Authentication_Error_SSH_No_Keys; }
                            }
                        }
                    }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ConfigureHost {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Unhandled {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_ConfigureHost_Unhandled_Error, arg0);
                    }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Connect {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Address {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingService_Connect_Address_Error, arg0);
                    }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingCommands {
            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Install {
                public static string Error(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Install_Error, arg0, arg1);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Verify {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Error, arg0);
                }

                public static string NotFound(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_NotFound, arg0);
                }

                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Checksum {
                    public static string Failed(object arg0, object arg1) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Checksum_Failed, arg0, arg1);
                    }

                    public static string Succeeded(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Checksum_Succeeded, arg0);
                    }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ProcessInitialization {
                public static string Successfully(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_ProcessInitialization_Successfully, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Upload {
                public static string CreatingDir(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_CreatingDir, arg0);
                }

                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Error, arg0);
                }

                public static string Starting(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Starting, arg0, arg1);
                }

                public static string Successfully(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Successfully, arg0, arg1);
                }

                public static string Unzipping(object arg0, object arg1) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Unzipping, arg0, arg1);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class LocalChecksum {
                public static string CantVerify(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_LocalChecksum_CantVerify, arg0);
                }

                public static string Computing(object arg0, object arg1, object arg2) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_LocalChecksum_Computing, arg0, arg1, arg2);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ServerChecksum {
                public static string CantVerify(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_ServerChecksum_CantVerify, arg0);
                }

                public static string ServerNotExists(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_ServerChecksum_ServerNotExists, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Unzip {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Local {
                    public static string File(object arg0, object arg1) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingCommands_Unzip_Local_File, arg0, arg1);
                    }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class MessagingFileManager {
            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Progress {
                public static string Uploaded(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Progress_Uploaded, arg0);
                }

                public static string Uploading(object arg0, object arg1, object arg2, object arg3) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Progress_Uploading, arg0, arg1, arg2, arg3);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Upload {
                public static string Copying(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Copying, arg0);
                }

                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Error, arg0);
                }

                public static string PreparingDirectory(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_PreparingDirectory, arg0);
                }

                public static string Success(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Success, arg0);
                }

                public static string VerifyingChecksum(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_VerifyingChecksum, arg0);
                }

                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Checksum {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Checksum_Error, arg0);
                    }
                }

                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Files {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Files_Error, arg0);
                    }
                }

                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Unhandled {
                    public static string Error {
                        get { return Resources.MessagingFileManager_Upload_Unhandled_Error; }
                    }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class ExistsFile {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_ExistsFile_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Download {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class Files {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Download_Files_Error, arg0);
                    }
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class Delete {
                [GeneratedCode("TypedResx", "1.0.0.0")]
                [DebuggerNonUserCode]
                public static class File {
                    public static string Error(object arg0) {
                        return string.Format(CultureInfo.CurrentCulture, Resources.MessagingFileManager_Delete_File_Error, arg0);
                    }
                }
            }
        }

        [GeneratedCode("TypedResx", "1.0.0.0")]
        [DebuggerNonUserCode]
        public static class SshService {
            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DeleteDirectory {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshService_DeleteDirectory_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DeleteFile {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshService_DeleteFile_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class DirectoryChecksum {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshService_DirectoryChecksum_Error, arg0);
                }
            }

            [GeneratedCode("TypedResx", "1.0.0.0")]
            [DebuggerNonUserCode]
            public static class FileChecksum {
                public static string Error(object arg0) {
                    return string.Format(CultureInfo.CurrentCulture, Resources.SshService_FileChecksum_Error, arg0);
                }
            }
        }
    }
}
