using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Unity;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON
{
    /// <summary>
    /// Answers a JSON request with the serialized response of the command registered under its
    /// method name; the names match exactly, case included. An unknown method answers "", which
    /// the server turns into QVX_UNSUPPORTED_COMMAND.
    /// </summary>
    public abstract class JsonRequestHandlerBase : IJsonRequestHandler
    {
        private readonly Dictionary<string, IJsonRequestCommand> commands = new Dictionary<string, IJsonRequestCommand>();
        private readonly TableInfoCacheService tableInfoCacheService;

        /// <summary>
        /// The commands share one TableInfoCacheService with this handler (the start registers it
        /// as a singleton), which gives it the session of each request.
        /// </summary>
        protected JsonRequestHandlerBase(IUnityContainer container)
        {
            tableInfoCacheService = container.Resolve<TableInfoCacheService>();

            RegisterCommands(container);
        }

        /// <summary>
        /// Registers each method name with its command, resolved from the container so that the
        /// commands' named dependencies are injected.
        /// </summary>
        protected abstract void RegisterCommands(IUnityContainer container);

        protected void RegisterCommand(string method, IJsonRequestCommand command)
        {
            commands[method] = command;
        }

        public string HandleJsonRequest(string method, string connectionString, string userId, string password, string[] parameters)
        {
            IJsonRequestCommand command;
            if (method == null || !commands.TryGetValue(method, out command))
                return string.Empty;

            var sessionId = GetSessionId(userId, connectionString);
            tableInfoCacheService.CurrentSessionId = sessionId;

            var response = command.Execute(connectionString, userId, password, parameters);
            response.SessionId = sessionId;
            return JsonUtils.ToJson(response);
        }

        /// <summary>
        /// A session is one app on one connection. The id is a hash, so it is safe as part of the
        /// cache file name whatever the app id and connection string hold.
        /// </summary>
        private static string GetSessionId(string appId, string connectionString)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(appId + "\n" + connectionString));
                return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
