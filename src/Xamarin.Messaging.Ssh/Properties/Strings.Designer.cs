namespace Xamarin.Messaging.Ssh.Properties {
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal static class Strings {
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class ApplicationMessageBuilder {
            
            public static string SenderIdRequired {
                get {
                    return Resources.ApplicationMessageBuilder_SenderIdRequired;
                }
            }
            
            public static string SenderIdRequired1 {
                get {
                    return Resources.ApplicationMessageBuilder_SenderIdRequired1;
                }
            }
            
            public static string TopicRequired {
                get {
                    return Resources.ApplicationMessageBuilder_TopicRequired;
                }
            }
            
            public static string TopicRequired1 {
                get {
                    return Resources.ApplicationMessageBuilder_TopicRequired1;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingClient {
            
            public static string ClientStopped {
                get {
                    return Resources.MessagingClient_ClientStopped;
                }
            }
            
            public static string ClientStopped1 {
                get {
                    return Resources.MessagingClient_ClientStopped1;
                }
            }
            
            public static string PublishIncomplete(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_PublishIncomplete, args);
            }
            
            public static string PublishIncomplete1(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_PublishIncomplete1, args);
            }
            
            public static string SubscribeError(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeError, args);
            }
            
            public static string SubscribeError1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeError1, args);
            }
            
            public static string SubscribeIncomplete(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeIncomplete, args);
            }
            
            public static string SubscribeIncomplete1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingClient_SubscribeIncomplete1, args);
            }
            
            public static string UnderlyingClientDisconnected {
                get {
                    return Resources.MessagingClient_UnderlyingClientDisconnected;
                }
            }
            
            public static string UnderlyingClientDisconnected1 {
                get {
                    return Resources.MessagingClient_UnderlyingClientDisconnected1;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingConnection {
            
            public static string ClientAlreadyConnected {
                get {
                    return Resources.MessagingConnection_ClientAlreadyConnected;
                }
            }
            
            public static string ClientAlreadyConnected1 {
                get {
                    return Resources.MessagingConnection_ClientAlreadyConnected1;
                }
            }
            
            public static string ConnectionIncomplete(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingConnection_ConnectionIncomplete, args);
            }
            
            public static string ConnectionIncomplete1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingConnection_ConnectionIncomplete1, args);
            }
            
            public static string UnderlyingClientError(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingConnection_UnderlyingClientError, args);
            }
            
            public static string UnderlyingClientError1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingConnection_UnderlyingClientError1, args);
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingReceiver {
            
            public static string ClientStopped {
                get {
                    return Resources.MessagingReceiver_ClientStopped;
                }
            }
            
            public static string ClientStopped1 {
                get {
                    return Resources.MessagingReceiver_ClientStopped1;
                }
            }
            
            public static string SubscribeError(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeError, args);
            }
            
            public static string SubscribeError1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeError1, args);
            }
            
            public static string SubscribeIncomplete(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeIncomplete, args);
            }
            
            public static string SubscribeIncomplete1(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingReceiver_SubscribeIncomplete1, args);
            }
            
            public static string UnderlyingClientDisconnected {
                get {
                    return Resources.MessagingReceiver_UnderlyingClientDisconnected;
                }
            }
            
            public static string UnderlyingClientDisconnected1 {
                get {
                    return Resources.MessagingReceiver_UnderlyingClientDisconnected1;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshCommands {
            
            public static string ConfigurablePList(object arg0, object arg1, object arg2, object arg3, object arg4) {
                object[] args = new object[] {
                    arg0,
                    arg1,
                    arg2,
                    arg3,
                    arg4};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_ConfigurablePList, args);
            }
            
            public static string CouldNotStartProcessBecauseUserIsNotLoggedIn(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_CouldNotStartProcessBecauseUserIsNotLoggedIn, args);
            }
            
            public static string Md5NotFound(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_Md5NotFound, args);
            }
            
            public static string MonoFound(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_MonoFound, args);
            }
            
            public static string MonoNotFound {
                get {
                    return Resources.SshCommands_MonoNotFound;
                }
            }
            
            public static string MonoNotFoundDiagnostics(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_MonoNotFoundDiagnostics, args);
            }
            
            public static string SshFolderCreationFailed {
                get {
                    return Resources.SshCommands_SshFolderCreationFailed;
                }
            }
            
            public static string SshKeysGenerationFailed {
                get {
                    return Resources.SshCommands_SshKeysGenerationFailed;
                }
            }
            
            public static string SshKeysGenerationFailedDetailed(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_SshKeysGenerationFailedDetailed, args);
            }
            
            public static string SshKeysRemovalFailed {
                get {
                    return Resources.SshCommands_SshKeysRemovalFailed;
                }
            }
            
            public static string SshKeysRemovalFailedDetailed(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_SshKeysRemovalFailedDetailed, args);
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ShellStream {
                
                public static string Unresponsive(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommands_ShellStream_Unresponsive, args);
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshMessagingConnection {
            
            public static string Disconnected(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshMessagingConnection_Disconnected, args);
            }
            
            public static string DisconnectError {
                get {
                    return Resources.SshMessagingConnection_DisconnectError;
                }
            }
            
            public static string ReconnectError {
                get {
                    return Resources.SshMessagingConnection_ReconnectError;
                }
            }
            
            public static string SessionDisconnected {
                get {
                    return Resources.SshMessagingConnection_SessionDisconnected;
                }
            }
            
            public static string UnexpectedError {
                get {
                    return Resources.SshMessagingConnection_UnexpectedError;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Dispose {
                
                public static string Error {
                    get {
                        return Resources.SshMessagingConnection_Dispose_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DisconnectSsh {
                
                public static string Error {
                    get {
                        return Resources.SshMessagingConnection_DisconnectSsh_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DisconnectScp {
                
                public static string Error {
                    get {
                        return Resources.SshMessagingConnection_DisconnectScp_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class StopForwardedPort {
                
                public static string Error {
                    get {
                        return Resources.SshMessagingConnection_StopForwardedPort_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ConnectSsh {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Authentication {
                    
                    public static string Error {
                        get {
                            return Resources.SshMessagingConnection_ConnectSsh_Authentication_Error;
                        }
                    }
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshCommandExtensions {
            
            public static string DefaultError(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommandExtensions_DefaultError, args);
            }
            
            public static string ShellStreamError(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommandExtensions_ShellStreamError, args);
            }
            
            public static string UserNotLoggedInError {
                get {
                    return Resources.SshCommandExtensions_UserNotLoggedInError;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshFingerprintRetriever {
            
            public static string Failed {
                get {
                    return Resources.SshFingerprintRetriever_Failed;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class AgentCommands {
            
            public static string Starting(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Starting, args);
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Check {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Check_Error, args);
                }
                
                public static string Run(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Check_Run, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Install {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Install_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Uninstall {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Uninstall_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Verify {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_Verify_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class StartAgent {
                
                public static string Timeout(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentCommands_StartAgent_Timeout, args);
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class BrokerCommands {
            
            public static string Starting(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.BrokerCommands_Starting, args);
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Check {
                
                public static string Error {
                    get {
                        return Resources.BrokerCommands_Check_Error;
                    }
                }
                
                public static string Run {
                    get {
                        return Resources.BrokerCommands_Check_Run;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Install {
                
                public static string Error {
                    get {
                        return Resources.BrokerCommands_Install_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Verify {
                
                public static string Error {
                    get {
                        return Resources.BrokerCommands_Verify_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class StartBroker {
                
                public static string Timeout(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.BrokerCommands_StartBroker_Timeout, args);
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingAuthenticationMethod {
            
            public static string Error(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingAuthenticationMethod_Error, args);
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshCommandRunner {
            
            public static string Failed(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommandRunner_Failed, args);
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Connect {
                
                public static string Error {
                    get {
                        return Resources.SshCommandRunner_Connect_Error;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Executing {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommandRunner_Executing_Error, args);
                }
                
                public static string Message(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshCommandRunner_Executing_Message, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class SudoHandshake {
                
                public static string Error {
                    get {
                        return Resources.SshCommandRunner_SudoHandshake_Error;
                    }
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingScpClient {
            
            public static string ConnectError {
                get {
                    return Resources.MessagingScpClient_ConnectError;
                }
            }
            
            public static string Downloading(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingScpClient_Downloading, args);
            }
            
            public static string Error {
                get {
                    return Resources.MessagingScpClient_Error;
                }
            }
            
            public static string Uploading(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingScpClient_Uploading, args);
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingEvents {
            
            public static string InitializationError {
                get {
                    return Resources.MessagingEvents_InitializationError;
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingService {
            
            public static string Connected(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Connected, args);
            }
            
            public static string Connecting(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Connecting, args);
            }
            
            public static string KeepAliveError {
                get {
                    return Resources.MessagingService_KeepAliveError;
                }
            }
            
            public static string MessagingConnected(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_MessagingConnected, args);
            }
            
            public static string StartAgentError(object arg0, object arg1) {
                object[] args = new object[] {
                    arg0,
                    arg1};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_StartAgentError, args);
            }
            
            public static string StartAgentWaiting(object arg0, object arg1, object arg2) {
                object[] args = new object[] {
                    arg0,
                    arg1,
                    arg2};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_StartAgentWaiting, args);
            }
            
            public static string UnableToInstallAgent(object arg0) {
                object[] args = new object[] {
                    arg0};
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_UnableToInstallAgent, args);
            }
            
            public static string UnableToInstallBroker {
                get {
                    return Resources.MessagingService_UnableToInstallBroker;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Agent {
                
                public static string Installing(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Installing, args);
                }
                
                public static string Running(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Running, args);
                }
                
                public static string Starting(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Starting, args);
                }
                
                public static string Stopping(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Stopping, args);
                }
                
                public static string Unknown(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Agent_Unknown, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ClientStatus {
                
                public static string Changed(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_ClientStatus_Changed, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Disconnected {
                
                public static string Closed {
                    get {
                        return Resources.MessagingService_Disconnected_Closed;
                    }
                }
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Disconnected_Error, args);
                }
                
                public static string Remote {
                    get {
                        return Resources.MessagingService_Disconnected_Remote;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DownloadFile {
                
                public static string FileNotFound(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_DownloadFile_FileNotFound, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Reconnect {
                
                public static string Error {
                    get {
                        return Resources.MessagingService_Reconnect_Error;
                    }
                }
                
                public static string Starting {
                    get {
                        return Resources.MessagingService_Reconnect_Starting;
                    }
                }
                
                public static string Unable {
                    get {
                        return Resources.MessagingService_Reconnect_Unable;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Restart {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Restart_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class StartBroker {
                
                public static string AlreadyStarted(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_StartBroker_AlreadyStarted, args);
                }
                
                public static string Installing(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_StartBroker_Installing, args);
                }
                
                public static string Starting(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_StartBroker_Starting, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class RegisterHandler {
                
                public static string Error(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_RegisterHandler_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ConnectMqtt {
                
                public static string ConnectError {
                    get {
                        return Resources.MessagingService_ConnectMqtt_ConnectError;
                    }
                }
                
                public static string StartBrokerError {
                    get {
                        return Resources.MessagingService_ConnectMqtt_StartBrokerError;
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Authentication {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Error {
                    
                    public static string Credentials(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_Credentials, args);
                    }
                    
                    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                    public static class SSH {
                        
                        public static string Configuration {
                            get {
                                return Resources.MessagingService_Authentication_Error_SSH_Configuration;
                            }
                        }
                        
                        public static string Keys(object arg0) {
                            object[] args = new object[] {
                                arg0};
                            return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_SSH_Keys, args);
                        }
                        
                        public static string More(object arg0) {
                            object[] args = new object[] {
                                arg0};
                            return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Authentication_Error_SSH_More, args);
                        }
                        
                        public static string Permission {
                            get {
                                return Resources.MessagingService_Authentication_Error_SSH_Permission;
                            }
                        }
                        
                        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                        public static class No {
                            
                            public static string Keys {
                                get {
                                    return Resources.MessagingService_Authentication_Error_SSH_No_Keys;
                                }
                            }
                        }
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ConfigureHost {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Unhandled {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_ConfigureHost_Unhandled_Error, args);
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Connect {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Address {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingService_Connect_Address_Error, args);
                    }
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingCommands {
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Install {
                
                public static string Error(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Install_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Verify {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Error, args);
                }
                
                public static string NotFound(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_NotFound, args);
                }
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Checksum {
                    
                    public static string Failed(object arg0, object arg1) {
                        object[] args = new object[] {
                            arg0,
                            arg1};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Checksum_Failed, args);
                    }
                    
                    public static string Succeeded(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Verify_Checksum_Succeeded, args);
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ProcessInitialization {
                
                public static string Successfully(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_ProcessInitialization_Successfully, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Upload {
                
                public static string CreatingDir(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_CreatingDir, args);
                }
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Error, args);
                }
                
                public static string Starting(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Starting, args);
                }
                
                public static string Successfully(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Successfully, args);
                }
                
                public static string Unzipping(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Upload_Unzipping, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class LocalChecksum {
                
                public static string CantVerify(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_LocalChecksum_CantVerify, args);
                }
                
                public static string Computing(object arg0, object arg1, object arg2) {
                    object[] args = new object[] {
                        arg0,
                        arg1,
                        arg2};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_LocalChecksum_Computing, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ServerChecksum {
                
                public static string CantVerify(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_ServerChecksum_CantVerify, args);
                }
                
                public static string ServerNotExists(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_ServerChecksum_ServerNotExists, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Unzip {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Local {
                    
                    public static string File(object arg0, object arg1) {
                        object[] args = new object[] {
                            arg0,
                            arg1};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingCommands_Unzip_Local_File, args);
                    }
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class MessagingFileManager {
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Progress {
                
                public static string Uploaded(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Progress_Uploaded, args);
                }
                
                public static string Uploading(object arg0, object arg1, object arg2, object arg3) {
                    object[] args = new object[] {
                        arg0,
                        arg1,
                        arg2,
                        arg3};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Progress_Uploading, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Upload {
                
                public static string Copying(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Copying, args);
                }
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Error, args);
                }
                
                public static string PreparingDirectory(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_PreparingDirectory, args);
                }
                
                public static string Success(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Success, args);
                }
                
                public static string VerifyingChecksum(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_VerifyingChecksum, args);
                }
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Checksum {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Checksum_Error, args);
                    }
                }
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Files {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Upload_Files_Error, args);
                    }
                }
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Unhandled {
                    
                    public static string Error {
                        get {
                            return Resources.MessagingFileManager_Upload_Unhandled_Error;
                        }
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class ExistsFile {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_ExistsFile_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Download {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class Files {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Download_Files_Error, args);
                    }
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Delete {
                
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public static class File {
                    
                    public static string Error(object arg0) {
                        object[] args = new object[] {
                            arg0};
                        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.MessagingFileManager_Delete_File_Error, args);
                    }
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class SshService {
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DeleteDirectory {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshService_DeleteDirectory_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DeleteFile {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshService_DeleteFile_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class DirectoryChecksum {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshService_DirectoryChecksum_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class FileChecksum {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.SshService_FileChecksum_Error, args);
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class AgentMonitor {
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class AgentDisconnectionSubscribe {
                
                public static string Error(object arg0) {
                    object[] args = new object[] {
                        arg0};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.AgentMonitor_AgentDisconnectionSubscribe_Error, args);
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static class PortForwarder {
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Stop {
                
                public static string Error(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.PortForwarder_Stop_Error, args);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public static class Start {
                
                public static string Error(object arg0, object arg1) {
                    object[] args = new object[] {
                        arg0,
                        arg1};
                    return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resources.PortForwarder_Start_Error, args);
                }
            }
        }
    }
}
