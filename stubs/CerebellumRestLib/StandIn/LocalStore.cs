// Stand-in for the task server and the map-layer server: the one small local store that every
// stand-in service reads and changes. It is a JSON file in the user's data folder, made from the
// seed file shipped beside this library on first use. The environment variable IXLEZO_STANDIN_STORE
// (a path to the JSON file) points it elsewhere, e.g. at a temporary copy for tests.
// Several processes may share the file (two clients as two users of one server): each change is
// also logged in the file, and a process reloads the file when another one changed it (looking each
// second and before each answer and change) and tells its listeners of the logged changes; the
// session (the signed-in user and cluster) stays per process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.StandIn
{
    /// <summary>Tells what changed in the store: the section, the kind of change and the ids touched.</summary>
    public class StoreChangedEventArgs : EventArgs
    {
        public StoreChangedEventArgs(string section, string kind, int id, int userId, object item)
        {
            Section = section;
            Kind = kind;
            Id = id;
            UserId = userId;
            Item = item;
        }

        public string Section { get; }
        public string Kind { get; }
        public int Id { get; }
        public int UserId { get; }
        public object Item { get; }
    }

    public sealed class LocalStore
    {
        public const string PathVariable = "IXLEZO_STANDIN_STORE";

        private static readonly object InstanceLock = new();
        private static LocalStore _instance;

        private readonly object _lock = new();
        private readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
        });
        private const string ChangesSection = "changes";
        private readonly List<StoreChangedEventArgs> _pending = new();
        private readonly Timer _timer;
        private JObject _root;
        private string _text;
        private int _seen;

        private LocalStore(string path)
        {
            StorePath = path;
            FilesFolder = Path.Combine(Path.GetDirectoryName(path) ?? ".", "files");
            Load();
            _timer = new Timer(_ => Reload(), null, 1000, 1000);
        }

        /// <summary>The store of this process, opened (and seeded when missing) on first use.</summary>
        public static LocalStore Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    return _instance ??= new LocalStore(DefaultPath());
                }
            }
        }

        /// <summary>
        /// Opens the store at another path (seeding it when the file is missing) for the rest of the
        /// process; the first use of Instance does the same with IXLEZO_STANDIN_STORE or the default path.
        /// </summary>
        public static LocalStore Open(string path)
        {
            lock (InstanceLock)
            {
                _instance?._timer.Dispose();
                return _instance = new LocalStore(Path.GetFullPath(path));
            }
        }

        /// <summary>Raised after every change of any store of the process, outside the store's lock.</summary>
        public static event EventHandler<StoreChangedEventArgs> Changed;

        public string StorePath { get; }

        /// <summary>Folder where stored files (attachments, layer files, reports, avatars) live.</summary>
        public string FilesFolder { get; }

        public static string SeedFolder => Path.Combine(AppContext.BaseDirectory, "StandInSeed");

        private static string DefaultPath()
        {
            var fromEnv = Environment.GetEnvironmentVariable(PathVariable);
            if (!string.IsNullOrWhiteSpace(fromEnv))
                return Path.GetFullPath(fromEnv);
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            return Path.Combine(dataFolder, "IxleZoStandIn", "store.json");
        }

        private void Load()
        {
            if (!File.Exists(StorePath))
                Seed();
            _text = File.ReadAllText(StorePath);
            _root = JObject.Parse(_text);
            _seen = Changes().Select(c => c.Value<int>("Seq")).DefaultIfEmpty(0).Max();
        }

        private JArray Changes() => _root[ChangesSection] as JArray ?? new JArray();

        /// <summary>Reads the file again when another process changed it and queues the changes it logged.</summary>
        private void Refresh()
        {
            var text = File.Exists(StorePath) ? File.ReadAllText(StorePath) : _text;
            if (text == _text)
                return;
            var session = _root[StoreSections.Session];
            _text = text;
            _root = JObject.Parse(text);
            if (session != null)
                _root[StoreSections.Session] = session;
            foreach (var change in Changes().Where(c => c.Value<int>("Seq") > _seen))
            {
                var type = change.Value<string>("Type");
                _pending.Add(new StoreChangedEventArgs(change.Value<string>("Section"), change.Value<string>("Kind"), change.Value<int>("Id"),
                    change.Value<int>("UserId"), type == null ? null : change["Item"].ToObject(Type.GetType(type), _serializer)));
                _seen = change.Value<int>("Seq");
            }
        }

        /// <summary>
        /// Reloads the file if it changed (unless the caller has just done so under the lock) and tells the listeners of
        /// other processes' changes (outside the lock).
        /// </summary>
        private void Reload(bool refresh = true)
        {
            if (Monitor.IsEntered(_lock))
                return;
            StoreChangedEventArgs[] pending;
            lock (_lock)
            {
                if (refresh)
                    Refresh();
                pending = _pending.ToArray();
                _pending.Clear();
            }

            foreach (var args in pending)
                Changed?.Invoke(this, args);
        }

        /// <summary>Copies the shipped seed (the JSON and its files) to the store's place.</summary>
        private void Seed()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath) ?? ".");
            File.Copy(Path.Combine(SeedFolder, "seed.json"), StorePath);
            var seedFiles = Path.Combine(SeedFolder, "files");
            Directory.CreateDirectory(FilesFolder);
            if (!Directory.Exists(seedFiles))
                return;
            foreach (var file in Directory.GetFiles(seedFiles, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(FilesFolder, Path.GetRelativePath(seedFiles, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? FilesFolder);
                File.Copy(file, target, true);
            }
        }

        /// <summary>Reads a section as the given type (a fresh copy: changing it changes nothing stored).</summary>
        public T Get<T>(string section) where T : new()
        {
            Reload();
            lock (_lock)
            {
                var token = _root[section];
                return token == null || token.Type == JTokenType.Null ? new T() : token.ToObject<T>(_serializer);
            }
        }

        public List<T> List<T>(string section) => Get<List<T>>(section);

        /// <summary>Reads, changes and writes back a section in one step, then tells the listeners.</summary>
        public TResult Update<T, TResult>(string section, Func<T, TResult> change, Func<TResult, StoreChangedEventArgs> describe = null)
            where T : new()
        {
            TResult result;
            StoreChangedEventArgs args;
            lock (_lock)
            {
                Refresh();
                var token = _root[section];
                var value = token == null || token.Type == JTokenType.Null ? new T() : token.ToObject<T>(_serializer);
                result = change(value);
                _root[section] = JToken.FromObject(value, _serializer);
                args = describe?.Invoke(result);
                if (args != null)
                    Log(args);
                Save();
            }

            Reload(refresh: false);
            if (args != null)
                Changed?.Invoke(this, args);
            return result;
        }

        /// <summary>Gives the next free id of a counter kept in the store.</summary>
        public int NextId(string counter)
        {
            int next;
            lock (_lock)
            {
                Refresh();
                var counters = _root["counters"] as JObject ?? new JObject();
                next = (counters[counter]?.Value<int>() ?? 1000) + 1;
                counters[counter] = next;
                _root["counters"] = counters;
                Save();
            }

            Reload(refresh: false);
            return next;
        }

        /// <summary>Logs a change in the file (the last 50) for the other processes on it.</summary>
        private void Log(StoreChangedEventArgs args)
        {
            var changes = Changes();
            changes.Add(new JObject
            {
                ["Seq"] = ++_seen, ["Section"] = args.Section, ["Kind"] = args.Kind, ["Id"] = args.Id, ["UserId"] = args.UserId,
                ["Type"] = args.Item?.GetType().AssemblyQualifiedName, ["Item"] = args.Item == null ? null : JToken.FromObject(args.Item, _serializer),
            });
            while (changes.Count > 50)
                changes.RemoveAt(0);
            _root[ChangesSection] = changes;
        }

        private void Save()
        {
            var temp = StorePath + ".tmp";
            _text = _root.ToString(Formatting.Indented);
            File.WriteAllText(temp, _text);
            File.Move(temp, StorePath, true);
        }

        /// <summary>Copies a file into the store's file folder and answers its name there.</summary>
        public string StoreFile(string sourcePath, string subFolder)
        {
            var folder = Path.Combine(FilesFolder, subFolder);
            Directory.CreateDirectory(folder);
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath);
            File.Copy(sourcePath, Path.Combine(folder, name));
            return name;
        }

        public string StoredFilePath(string subFolder, string name) => Path.Combine(FilesFolder, subFolder, name);
    }
}
