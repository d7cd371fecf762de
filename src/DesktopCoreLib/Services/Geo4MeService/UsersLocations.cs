/*
 * Provides one shared source of user locations, published through a replay subject that hands each
 * new subscriber the latest array. Start runs a timer loader and opens a location web socket; Stop
 * halts both, drops the socket and publishes an empty array. Socket status events stop the timer
 * on close and restart it on open while enabled. A token change reconnects the existing socket
 * with the new token.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CerebellumRestLib.Models.Events;
using CerebellumRestLib.Models.JSON.Entities.UserLocation;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.WS;
using CerebellumRestLib.WS.EventArgs;
using CerebellumRestLib.WS.Models;
using Microsoft.Extensions.Logging;

namespace DesktopCoreLib.Services.Geo4MeService
{
    public partial class UsersLocations
    {
        private static readonly object _instanceLocker = new object();

        private static UsersLocations _instance;

        /// <summary>
        /// The unlocked check skips the lock once the instance exists, and the check under the lock
        /// stops two threads from both constructing one; later calls ignore their arguments.
        /// </summary>
        public static UsersLocations GetInstance(IUsersLocationService geo4MeService,
            ICurrentUserProvider currentUserProvider, ILogger<UserLocationTimerLoader> logger)
        {
            if (_instance != null)
            {
                return _instance;
            }

            lock (_instanceLocker)
            {
                return _instance ??
                       (_instance = new UsersLocations(currentUserProvider,
                           new UserLocationTimerLoader(geo4MeService, logger)));
            }
        }

        /// <summary>
        /// Null until GetInstance has run once.
        /// </summary>
        public static UsersLocations Instance => _instance;


        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly UserLocationTimerLoader _userLocationTimerLoader;
        private DateTime _lastPointDate;
        private IDisposable _locationsWebSocketSubscription;
        private UserLocationNotification _userLocationsWebSocketSource;
        
        
        /// <summary>
        /// Mirrors the last array published on Locations through the constructor's subscription; it
        /// starts empty.
        /// </summary>
        private UserLocation[] _lastLocations = new UserLocation[]{}; 

        private UsersLocations(ICurrentUserProvider currentUserProvider, UserLocationTimerLoader userLocationTimerLoader)
        {
            _currentUserProvider = currentUserProvider;
            _userLocationTimerLoader = userLocationTimerLoader;

            _currentUserProvider.TokenChanged += CurrentUserProviderTokenChangedEventHandler;

            // Buffer size 1 means only the most recent array is replayed to late subscribers.
            Locations = new ReplaySubject<UserLocation[]>(1);

            Locations.Subscribe(x =>
            {
                _lastLocations = x;
            });

            SubscribeToTimerLoader(_userLocationTimerLoader);
        }


        public bool Enabled { get; private set; }


        public ReplaySubject<UserLocation[]> Locations { get; }


        public void SetClusterId(int? clusterId)
        {
            _userLocationsWebSocketSource?.SetClusterId(clusterId);
        }

        public void Start()
        {
            _userLocationTimerLoader.StartTimer();
            WsConnect();
            Enabled = true;
        }

        public void Stop()
        {
            // Cleared first so an Opened event arriving during shutdown does not restart the
            // timer.
            Enabled = false;
            _userLocationTimerLoader.StopTimer();
            WsClose();

            // An empty array clears the shown locations for every subscriber.
            Locations.OnNext(new UserLocation[]{});
        }

        public void Reconnect()
        {
            Stop();
            Start();
        }

        public async Task ResetPoints(bool needReload = false)
        {
            
            // Reloads only when forced or when the last load or merge was over 20 seconds ago; for
            // example, a call 5 seconds after a merge skips the reload.
            if (needReload || _lastPointDate < DateTime.Now.AddSeconds(-20))
            {
                _lastPointDate = DateTime.Now;
                await _userLocationTimerLoader.TriggerUserLocationLoading();
            }
            
            
            // Re-publishes the value the subject currently replays, so subscribers receive it
            // again even without new data.
            var u = Locations;
            var v = await Locations.FirstOrDefaultAsync();
            u.OnNext(v);
        }

        private void CurrentUserProviderTokenChangedEventHandler(object sender, TokenChangedEventArgs e)
        {
            if (_userLocationsWebSocketSource == null)
            {
                return;
            }

            _userLocationsWebSocketSource.ReConnect(_currentUserProvider.GetCurrentUser().Uri.ToString(),
                e.Token);
        }

        private void WsConnect()
        {
            // Created once per Start cycle, since WsClose sets it back to null, and given the
            // request handler's current cluster id before connecting.
            if (_userLocationsWebSocketSource == null)
            {
                _userLocationsWebSocketSource = new UserLocationNotification(_currentUserProvider.GetCurrentUser().Uri.ToString(),
                    _currentUserProvider.GetCurrentUser().Token, null);

                _userLocationsWebSocketSource.SetClusterId(_currentUserProvider.GetRequestHandler()
                    .GetCurrentClusterId());

                SubscribeToWebSocket(_userLocationsWebSocketSource);
            }

            _userLocationsWebSocketSource.OnConnStatusChange += _userLocationsWS_OnConnStatusChange;
            _userLocationsWebSocketSource.Connect();
        }

        private void WsClose()
        {
            if (_userLocationsWebSocketSource != null)
            {
                _locationsWebSocketSubscription?.Dispose();

                _userLocationsWebSocketSource.Close();
            }

            _userLocationsWebSocketSource = null;
        }

        private UserLocation[] Merge(UserLocation[] newLocations, UserLocation[] lastLocations)
        {
            _lastPointDate = DateTime.Now;
            // Keeps, for each Id, the location with the latest Point.Date; if user 5 is at 10:00
            // in the old array and 10:05 in the new one, the 10:05 entry is kept.
            return lastLocations
                .Union(newLocations)
                .GroupBy(x => x.Id)
                .Select(g => g.OrderByDescending(x => x.Point.Date).First()).ToArray();
        }

        private void _userLocationsWS_OnConnStatusChange(object sender, ConnectionStatusChangedArgs e)
        {
            if (e.Status == ConnectionStatus.Closed)
            {
                _userLocationTimerLoader.StopTimer();
            }
            else if (e.Status == ConnectionStatus.Opened)
            {
                // Opening restarts the timer only while Enabled, so a connection that opens after
                // Stop leaves it stopped.
                if (Enabled)
                {
                    _userLocationTimerLoader.StartTimer();
                }
            }
        }

        private static UserLocation MapGeo4MeLocation(UserGeo4MeLocation point)
        {
            // Id takes the user id, while Point.UserId takes the Geo4Me user id.
            return new UserLocation
            {
                Id = point.UserId,
                Point = new UserPoint
                {
                    UserId = point.Geo4MeUserId,
                    Lon = point.Lon,
                    Lat = point.Lat,
                    Active = point.Active,
                    Date = point.Date
                }
            };
        }
    }
}
