// Stand-in for CerebellumRestLib (task server client): the session objects. The signed-in user
// comes from the local store (the seed names one; the sign-in stand-in accepts only the users the
// store holds), the server address is the stand-in's own local file server.
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CerebellumRestLib.Helpers;
using WebException = CerebellumRestLib.Helpers.WebException;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Events;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;
using Microsoft.Extensions.Logging;

namespace CerebellumRestLib
{
    /// <summary>Keeps the selected cluster of the session in the store.</summary>
    public class RequestHandler : IRequestHandler
    {
        public int? GetCurrentClusterId() => LocalStore.Instance.Get<StoredSession>(StoreSections.Session).ClusterId;

        public void SetCurrentClusterId(int? clusterId) =>
            LocalStore.Instance.Update<StoredSession, int?>(StoreSections.Session, s => s.ClusterId = clusterId);
    }
}

namespace CerebellumRestLib.Queries.Providers
{
    public class CurrentUserProvider : ICurrentUserProvider
    {
        private readonly IRequestHandler _requestHandler;
        private User _user;

        public CurrentUserProvider(IRequestHandler requestHandler, ILogger<CurrentUserProvider> logger)
        {
            _requestHandler = requestHandler ?? new RequestHandler();
            Current = this;
            LocalStore.Changed += (_, e) =>
            {
                if (e.Section == StoreSections.Users)
                    DictionariesChanged?.Invoke(this, new DictionariesChangedEventArgs(EDictionaryType.Users));
            };
        }

        /// <summary>The provider of this process (the sign-in stand-in hands the new user to it).</summary>
        internal static CurrentUserProvider Current { get; private set; }

        public event EventHandler<TokenChangedEventArgs> TokenChanged;

        public event EventHandler<DictionariesChangedEventArgs> DictionariesChanged;

        /// <summary>Raised when the session's token is no longer accepted (the user was removed from the store).</summary>
        public event EventHandler<TokenObsoletedEventArgs> TokenObsoleted;

        public User GetCurrentUser()
        {
            if (_user == null)
            {
                var session = LocalStore.Instance.Get<StoredSession>(StoreSections.Session);
                var stored = UserDirectory.Find(session.Login);
                if (stored == null)
                {
                    TokenObsoleted?.Invoke(this, new TokenObsoletedEventArgs(session.Login));
                    return null;
                }

                _user = UserDirectory.ToUser(stored, session);
            }

            return _user;
        }

        public IRequestHandler GetRequestHandler() => _requestHandler;

        /// <summary>Starts a new session for the user; a new token is issued.</summary>
        internal void SetUser(User user)
        {
            _user = user;
            TokenChanged?.Invoke(this, new TokenChangedEventArgs(user.Token));
        }
    }

    /// <summary>Looks users up in the store and turns them into session users.</summary>
    internal static class UserDirectory
    {
        public static StoredUser Find(string login) =>
            LocalStore.Instance.List<StoredUser>(StoreSections.Users)
                .FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

        public static User ToUser(StoredUser stored, StoredSession session)
        {
            var clusters = LocalStore.Instance.List<Models.JSON.Entities.Cluster>(StoreSections.Clusters);
            return new User
            {
                Id = stored.Id,
                Username = stored.Login,
                Password = stored.Password,
                FullName = stored.Fio,
                Token = Guid.NewGuid().ToString("N"),
                Uri = new Uri(FileServer.Instance.BaseUri),
                Role = stored.Role,
                DepartamentId = stored.DepartmentId,
                WorkgroupIds = stored.WorkgroupIds,
                AvailableClusters = clusters.Where(c => stored.ClusterIds.Contains(c.Id)).ToList(),
                Tags = stored.Tags,
                UserType = stored.UserType,
                MapExtent = stored.MapExtent,
                AvatarUpdateDate = stored.AvatarUpdateDate,
                UserInfo = stored.UserInfo,
            };
        }
    }
}

namespace CerebellumRestLib.Queries.Services
{
    using CerebellumRestLib.Queries.Providers;

    /// <summary>Sign-in stand-in: accepts a user of the store with the stored password, refuses everybody else.</summary>
    public class AuthorizationService : IAuthorizationService
    {
        public Task<User> Authorize(string login, string password)
        {
            var stored = UserDirectory.Find(login);
            if (stored == null || stored.Password != password)
                throw new WebException(HttpStatusCode.Unauthorized, "Неверный логин или пароль");
            var session = LocalStore.Instance.Update<StoredSession, StoredSession>(StoreSections.Session, s =>
            {
                s.Login = stored.Login;
                s.ClusterId ??= stored.ClusterIds.FirstOrDefault();
                return s;
            });
            var user = UserDirectory.ToUser(stored, session);
            CurrentUserProvider.Current?.SetUser(user);
            return Task.FromResult(user);
        }
    }

    public class SystemInfoService : ISystemService
    {
    }

    public class CapabilityServiceV2 : ICapabilityServiceV2
    {
    }

    public class ServiceObjectService : IServiceObjectsService
    {
    }

    public class VersionService : IVersionService
    {
    }
}
