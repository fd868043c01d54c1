/*
 * Holds string constants that name client rights and client roles, in two structs that have only
 * const fields and no instance data.
 */
namespace RemotingRedirectionProvider
{
    /// <summary>
    /// CLIENT_RIGHTS Struct.
    /// </summary>
    public struct CLIENT_RIGHTS
    {
        public const string RECEIVE_REQUESTS = "receiveRequests";
        public const string MONITOR = "monitor";
        public const string SEND_REQUESTS = "sendRequests";
        public const string ANY = "any";
        public const string REMOVE_AS_LISTENER = "removeAsListener";
    }

    /// <summary>
    /// CLIENT_ROLES Struct.
    /// </summary>
    public struct CLIENT_ROLES
    {
        public const string ADMIN = "admin";
        public const string SERVER = "server";
        public const string RECEIVER = "receiver";
        /// <summary>
        /// Same text as the MONITOR right, so a role and a right named monitor cannot be told apart
        /// by their value alone.
        /// </summary>
        public const string MONITOR = "monitor";
        public const string REQUESTOR = "requestor";
    }
}
