using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// One request method and its endpoints. The dispatcher maps a method
    /// string to a handler; it does not know what any handler does.
    /// </summary>
    public interface IRequestHandler
    {
        /// <summary>The method string this handler serves.</summary>
        string Method { get; }

        /// <summary>
        /// Whether this handler does disk, parse, or network work that could
        /// hold up the pipe. The dispatcher runs these off the dispatch thread.
        /// </summary>
        bool IsExpensive { get; }

        /// <summary>Handles one request.</summary>
        RequestResult Handle(string payloadJson, RequestContext context);
    }

    /// <summary>Finds profiles by id.</summary>
    public interface IProfileLookup
    {
        /// <summary>
        /// The profile with this id, or null.
        /// </summary>
        Profile Find(string profileId);
    }
}
