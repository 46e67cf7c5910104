using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telnenia.Norrevan.Sync.Lib;
using Telnenia.Norrevan.Sync.Lib.Entities;
using Xunit;

namespace Telnenia.Norrevan.Sync.Tests
{
    public class SyncTests : ServiceTest
    {
        [Fact]
        public async Task ClientsAreAddedForAdministratorsAndRemovedByLogin()
        {
            // Adding ADM after adm keeps one client whose login takes the newer casing, so logins
            // match regardless of case; client ID 7 comes from the sample data.
            Assert.True(await SyncManager.AddSyncLogin("adm", "senha"));
            Assert.True(await SyncManager.AddSyncLogin("ADM", "senha"));
            var client = Assert.Single(LocalDB.GetConfigurationData().Clients);
            Assert.Equal(7, client.ClientID);
            Assert.Equal("ADM", client.Login);

            var notAdmin = await Assert.ThrowsAnyAsync<Exception>(() => SyncManager.AddSyncLogin("operador", "senha"));
            Assert.Equal("Usuário não é Administrador!", notAdmin.Message);
            var wrongPassword = await Assert.ThrowsAnyAsync<Exception>(() => SyncManager.AddSyncLogin("adm", "errada"));
            Assert.Equal("Login ou senha inválidos!", wrongPassword.Message);

            // SyncStart is set first so the removal below can be seen to clear it; removing an
            // unknown login changes nothing.
            var config = LocalDB.GetConfigurationData();
            config.SyncStart = DateTime.Now;
            LocalDB.SetConfigurationData(config);
            SyncManager.RemoveSyncLogin("outro");
            Assert.Single(LocalDB.GetConfigurationData().Clients);
            SyncManager.RemoveSyncLogin("adm");
            config = LocalDB.GetConfigurationData();
            Assert.Empty(config.Clients);
            Assert.Null(config.SyncStart);
        }

        [Fact]
        public async Task SynchronizeFillsTheCacheAndFollowsTheServiceChanges()
        {
            await AddAndSynchronize();

            var status = LocalDB.GetConfigurationData().GenerateSyncStatus();
            Assert.Equal(CurrentSyncStatus.Inactive, status.CurrentStatus);
            Assert.Equal(1, status.ClientsSynchronized);
            Assert.Equal("Success!!!", status.Details);
            // Features keep the order 3, 1, 2, while data row ids are sorted before comparing, so
            // their order is not asserted.
            Assert.Equal(new[] { 3, 1, 2 }, LocalDB.ListClientFeatures(7).Select(f => f.FeatureID));
            Assert.Equal(new[] { 101, 102 }, LocalDB.ListClientFeatureData(7, 1).Select(r => r.id).OrderBy(i => i));
            Assert.Equal("http://support.example/postes/101", Assert.Single(LocalDB.ListClientFeatureLinks(7, 1)).Url);
            Assert.Equal("Documentos\\Projetos\\", LocalDB.GetFileFolderHierarchy(7, Assert.Single(LocalDB.ListClientFeatureFiles(7, 1)).Parent));
            Assert.Equal("Vistoria\\", LocalDB.GetPhotoFolderHierarchy(7, Assert.Single(LocalDB.ListClientFeaturePhotos(7, 1)).Parent));
            Assert.Equal("Projeto do poste 101", File.ReadAllText(LocalDB.GetFeatureFileCacheUrl(7, 501)));
            Assert.Equal("foto 701", File.ReadAllText(LocalDB.GetFeaturePhotoCacheUrl(7, 701)));

            // Edits to the shared store are made under the same lock that ServiceTest takes when
            // loading samples.
            lock (Store)
            {
                var postes = Feature(1);
                var data = (JArray)postes["Data"];
                // Row 102 is removed and listed under Deleted, row 101 gets a later stamp and a
                // new value, and link 301 is cleared and listed as deleted. The next sync must
                // drop 102, update 101 and drop the link in the cache.
                data.Single(r => (int)r["id"] == 102).Remove();
                var row = data.Single(r => (int)r["id"] == 101);
                row["epochstamp"] = 1700000500;
                row["attributeValues"][1] = "Poste A reformado";
                postes["Deleted"]["Data"] = JArray.Parse("[[102, 1700000510]]");
                ((JArray)postes["Link"]).Clear();
                postes["Deleted"]["Link"] = JArray.Parse("[[301, 1700000520]]");
            }
            // Deleting the cached photo checks that the next sync downloads it again.
            File.Delete(LocalDB.GetFeaturePhotoCacheUrl(7, 701));
            Synchronize();

            var cached = Assert.Single(LocalDB.ListClientFeatureData(7, 1));
            Assert.Equal("Poste A reformado", cached.attributeValues[1]);
            Assert.Empty(LocalDB.ListClientFeatureLinks(7, 1));
            Assert.Equal("foto 701", File.ReadAllText(LocalDB.GetFeaturePhotoCacheUrl(7, 701)));
            Assert.Equal("Success!!!", Assert.Single(LocalDB.GetConfigurationData().Clients).LastSyncMessage);
        }

        [Fact]
        public async Task WithTheServiceOutOfReachTheClientFailsAndTheLogoffThrowsNothing()
        {
            await AddAndSynchronize();
            // The API address is pointed at a loopback port that nothing listens on. It is
            // restored in finally because the environment is process-wide and later tests rely on
            // it.
            var url = Environment.GetEnvironmentVariable("NORREVAN_API_SERVER_URL");
            Environment.SetEnvironmentVariable("NORREVAN_API_SERVER_URL", FreeLoopbackUrl() + "/v6");
            var window = new WindowContext();
            var previous = SynchronizationContext.Current;
            // The sync starts with WindowContext current, so continuations posted back run there
            // and anything they throw is recorded.
            SynchronizationContext.SetSynchronizationContext(window);
            try
            {
                Synchronize();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Environment.SetEnvironmentVariable("NORREVAN_API_SERVER_URL", url);
            }

            // The client records a failure message, yet nothing escapes onto the window context.
            Assert.NotEqual("Success!!!", Assert.Single(LocalDB.GetConfigurationData().Clients).LastSyncMessage);
            Assert.Empty(window.Thrown);
        }

        /// <summary>
        /// Stands for the program's window thread, on which the sync is started: it runs what is
        /// posted to it and keeps what that throws.
        /// </summary>
        private class WindowContext : SynchronizationContext
        {
            public readonly List<Exception> Thrown = new List<Exception>();

            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Setting itself current on the pool thread makes later awaits in the callback
                    // post back here as well.
                    SetSynchronizationContext(this);
                    try { d(state); }
                    catch (Exception e) { lock (Thrown) Thrown.Add(e); }
                });
            }
        }

        [Fact]
        public void SynchronizeRefusesWithoutClientsTooSoonAndTwice()
        {
            // With no clients, even a forced sync throws.
            Assert.Equal("No clients to synchronize!", Assert.ThrowsAny<Exception>(() => SyncManager.Synchronize(true)).Message);

            var config = LocalDB.GetConfigurationData();
            config.Clients.Add(new ClientData { ClientID = 7, Login = "adm", Password = "senha" });
            // A start one minute back counts as too soon for an unforced sync.
            config.SyncStart = DateTime.Now.AddMinutes(-1);
            LocalDB.SetConfigurationData(config);
            Assert.Equal("Too soon to synchronize!", Assert.ThrowsAny<Exception>(() => SyncManager.Synchronize(false)).Message);

            config.IsSynchronizing = true;
            config.Clients[0].IsSynchronizing = true;
            LocalDB.SetConfigurationData(config);
            Assert.Equal("Already synchronizing!", Assert.ThrowsAny<Exception>(() => SyncManager.Synchronize(true)).Message);

            // StopSynchronization clears the flag and SyncStart and leaves a closing message on
            // the client.
            SyncManager.StopSynchronization();
            config = LocalDB.GetConfigurationData();
            Assert.False(config.IsSynchronizing);
            Assert.Null(config.SyncStart);
            Assert.Equal("Application Closed!!!", config.Clients[0].LastSyncMessage);
        }

        [Fact]
        public async Task AFeatureTheServiceRefusesIsLoggedUnderItsSyncToken()
        {
            lock (Store)
            {
                Feature(2)["Unavailable"] = "Feição bloqueada!";
            }
            await AddAndSynchronize();
            Synchronize();

            // Two syncs give one log entry for the administrator, with one run per sync, each
            // holding a single line for feature 2. The client message also carries the bracketed
            // name, and only two of the three sample features stay cached.
            var log = Assert.Single(LocalDB.ListFullLog());
            Assert.Equal("adm", log.AdmLogin);
            Assert.Equal(2, log.Log.Count);
            Assert.All(log.Log, run => Assert.EndsWith(" - Feição 2 []: Feição bloqueada!", Assert.Single(run)));
            Assert.Contains("Falha ao buscar feição 2 [Redes Elétricas]: Feição bloqueada!", LocalDB.GetConfigurationData().Clients[0].LastSyncMessage);
            Assert.Equal(2, LocalDB.ListClientFeatures(7).Count);
        }

        [Fact]
        public async Task CheckForNewerVersionDownloadsTheInstallerOnlyForAnotherVersion()
        {
            // With the sample's version no installer is downloaded. Once the service reports a
            // different version, the call returns true and writes the installer file, whose text
            // is checked.
            Assert.False(await SyncManager.CheckForNewerVersion());
            Assert.False(File.Exists("NorrevanSyncInstall.exe"));

            lock (Store)
            {
                Store["Version"] = "5.6.0.2022";
            }
            Assert.True(await SyncManager.CheckForNewerVersion());
            Assert.Equal("NorrevanSyncInstall 5.5.2.2021", File.ReadAllText("NorrevanSyncInstall.exe"));
        }
    }
}
