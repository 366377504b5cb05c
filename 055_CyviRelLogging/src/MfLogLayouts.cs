using NLog.Layouts;

namespace CyviRel.Logging
{
    /// <summary>
    /// Basic logging layouts that can be used when configuring logging when using NLog as the logging system.
    /// </summary>
    public static class MfLogLayouts
    {
        /// <summary>
        /// Separates the call site from the message, and the message from the session info, so
        /// lines can be split on it.
        /// </summary>
        private const string Delimiter = "|";

        /// <summary>
        /// Basic layout containing the following fields:
        /// <para>
        /// [Log level] [Thread id] [Time] [Call site] [Log message] 
        /// </para>
        /// </summary>
        public static string BaseInfoLayout
        {
            get
            {
                return LogLevel + " " + ThreadId + " " + Time + " " + CallSite + " " + Delimiter + " " + Message;
            }
        }

        /// <summary>
        /// Layout containing the following fields:
        /// <para>
        /// [Log level] [Thread id] [Time] [Call site] [Log message] [Session info]
        /// </para>
        /// </summary>
        public static string DetailedInfoLayout
        {
            get
            {
                return BaseInfoLayout + " " + Delimiter + " " + SessionInfo;
            }
        }

        /// <summary>
        /// Layout containing the following fields:
        /// <para>
        /// [Log level] [Thread id] [Time] [Call site] [Log message]
        /// [Exception stack trace]
        /// </para>
        /// </summary>
        public static string ErrorInfoLayout
        {
            get
            {
                string detailedInfoLayout = BaseInfoLayout;
                // Adds the exception stack trace and data, up to ten inner exceptions, between
                // CRLF line breaks after the base line.
                return detailedInfoLayout + "\r\n" + "${exception:format=StackTrace,Data:maxInnerExceptionLevel=10}" + "\r\n";
            }
        }

        private static string SessionInfo
        {
            get
            {
                // Gives e.g. "[SessionInfo: Default - provider - user]". The second part is the
                // client id instead in an app-only session.
                return "[SessionInfo: " + AuthenticationReason + " - " + Condition + "]";
            }
        }

        private static string Condition
        {
            get
            {
                // NLog whenEmpty renders the client id, and the user info when there is no client
                // id.
                return "${whenEmpty:" + "whenEmpty=" + UserInfo + ":" + "inner=" + ClientId + "}";
            }
        }

        private static string UserInfo
        {
            get
            {
                return AuthProvider + " - " + Username;
            }
        }

        private static string AuthProvider
        {
            get
            {
                return "${mdc" + ":item=" + "authProvider}";
            }
        }

        private static string Username
        {
            get
            {
                return "${mdc" + ":item=" + "username}";
            }
        }

        private static string AuthenticationReason
        {
            get
            {
                return "${mdc" + ":item=" + "authenticationReason}";
            }
        }
        private static string ClientId
        {
            get
            {
                return "${mdc" + ":item=" + "clientId}";
            }
        }

        private static string Time
        {
            get
            {
                return "${time" + ":universalTime=" + "false" + ":format=" + @"HH\:mm\:ss}";
            }
        }

        private static string ThreadId
        {
            get
            {
                // A negative pad width pads on the right, keeping the following columns aligned
                // for thread ids up to five characters.
                return AddPadding("[${threadid}]", -5);
            }
        }

        private static string Message
        {
            get
            {
                return "${message}";
            }
        }

        private static string MethodName
        {
            get
            {
                return "${callsite" + ":className=" + "false" + ":methodName=" + "true" + ":includeNamespace=" + "false" + "}";
            }
        }

        private static string ClassName
        {
            get
            {
                // Read from an event property that logging calls must set; the callsite renderer
                // supplies only the method name.
                return "${event-properties:item=callingClass}";
            }
        }

        private static string CallSite
        {
            get
            {
                // Fixed to 55 characters. Longer call sites are cut from the left, so the method
                // name at the end is kept.
                return  TruncateMessage(ClassName + "." + MethodName, -55, true);
            }
        }

        private static string LogLevel
        {
            get
            {
                // Prints only the first letter of the level, and only for Warn and above; lower
                // levels give a blank two-character column.
                return AddPadding("${level" +
                    ":format=" + "FirstCharacter" +
                    ":when=" + "level>=LogLevel.Warn" + "}", -2);
            }
        }

        private static string AddPadding(string message, int padding)
        {
            return "${pad" + $":padding={padding}" + $":inner={message}" + "}";
        }

        private static string TruncateMessage(string message, int padding, bool alignRight)
        {
            string alignment = alignRight ? "right" : "left";
            return "${pad" + 
                $":fixedLength=True" + 
                $":alignmentOnTruncation={alignment}" + 
                $":padding={padding}" + 
                $":inner={message}" + "}";
        }
    }
}
