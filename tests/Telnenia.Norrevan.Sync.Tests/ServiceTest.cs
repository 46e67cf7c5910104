using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MapServiceApi;
using Newtonsoft.Json.Linq;
using Telnenia.Norrevan.Sync.Lib;

namespace Telnenia.Norrevan.Sync.Tests
{
    /// <summary>
    /// A test against the stand-in map service, run in-process on a free loopback port and shared by
    /// all tests; each test starts it over with the sample data.
    /// </summary>
    public abstract class ServiceTest : WorkingFolder
    {
        private static MapService _service;

        protected static JObject Store { get { return _service.Store; } }

        protected ServiceTest()
        {
            if (_service == null)
            {
                var url = FreeLoopbackUrl();
                _service = new MapService(new JObject());
                _service.Start(url + "/");
                Environment.SetEnvironmentVariable("NORREVAN_API_SERVER_URL", url + "/v6");
                Environment.SetEnvironmentVariable("NORREVAN_APP_SERVER_URL", url);
            }
            var sample = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json")));
            lock (Store)
            {
                foreach (var property in sample.Properties())
                    Store[property.Name] = property.Value;
            }
        }

        /// <summary>
        /// An http address on a loopback port that nothing listens on.
        /// </summary>
        protected static string FreeLoopbackUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return url;
        }

        protected static JObject Feature(int id)
        {
            return Store["Features"].Children<JObject>().Single(f => (int)f["Id"] == id);
        }

        /// <summary>
        /// Adds the sample's administrator and runs one whole forced synchronization.
        /// </summary>
        protected static async Task AddAndSynchronize()
        {
            await SyncManager.AddSyncLogin("adm", "senha");
            Synchronize();
        }

        protected static void Synchronize()
        {
            SyncManager.Synchronize(true);
            WaitForSync();
        }

        protected static void WaitForSync()
        {
            var deadline = DateTime.Now.AddSeconds(60);
            while (LocalDB.GetConfigurationData().IsSynchronizing)
            {
                if (DateTime.Now > deadline) throw new TimeoutException("A sincronização não terminou.");
                Thread.Sleep(100);
            }
        }
    }
}
