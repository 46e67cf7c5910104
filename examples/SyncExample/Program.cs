/*
 * Runs one whole session of the sync library from the command line. It adds a login, starts
 * synchronization and polls its status every half second until it stops running. Then it prints
 * each client's last message and every stored log, checks for a newer version and exports every
 * feature of each client to the given folder. Each async library call is blocked on with
 * GetAwaiter().GetResult(), so every step finishes before the next one starts.
 */
using System;
using System.Threading;
using Telnenia.Norrevan.Sync.Lib;
using Telnenia.Norrevan.Sync.Lib.Entities;

namespace SyncExample
{
    /// <summary>
    /// Does the program's part in its working folder: adds a client, synchronizes it, shows the
    /// status, messages and error log, checks for a newer version and exports everything.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly three arguments (login, password and export folder) are needed; any other
            // count prints the usage line and exits with 2, while a finished run returns 0.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Uso: SyncExample.exe LOGIN SENHA PASTA_DE_EXPORTACAO");
                return 2;
            }

            SyncManager.AddSyncLogin(args[0], args[1]).GetAwaiter().GetResult();
            SyncManager.Synchronize(true);
            SyncStatus status;
            // The status is read only after each 500 ms wait, and the loop ends on the first
            // status other than Running.
            do
            {
                Thread.Sleep(500);
                status = LocalDB.GetConfigurationData().GenerateSyncStatus();
                Console.WriteLine($"{status.CurrentStatus}: clientes {status.ClientsSynchronized}/{status.ClientsTotal}, feições {status.ActiveClientFeaturesSynchronized}/{status.ActiveClientFeaturesTotal}, dados {status.ActiveFeatureDataSynchronized}/{status.ActiveFeatureDataTotal}");
            } while (status.CurrentStatus == CurrentSyncStatus.Running);

            // The configuration is read again after the loop, so the messages printed are the ones
            // stored once the polling has ended.
            var config = LocalDB.GetConfigurationData();
            foreach (var client in config.Clients)
            {
                Console.WriteLine($"Cliente {client.ClientID}: {client.LastSyncMessage}");
            }
            foreach (var clientLog in LocalDB.ListFullLog())
            {
                for (var i = 0; i < clientLog.Log.Count; i++)
                {
                    Console.WriteLine($"Log {i + 1} do cliente {clientLog.ClientID} [ADM:{clientLog.AdmLogin}]: {clientLog.Log[i].Count} linha(s)");
                    clientLog.Log[i].ForEach(line => Console.WriteLine("  " + line));
                }
            }

            Console.WriteLine("Nova versão baixada: " + SyncManager.CheckForNewerVersion().GetAwaiter().GetResult());

            foreach (var client in config.Clients)
            {
                // Feature ID -1 exports every feature of the client, as the whole-feature export
                // tests show, and all seven flags ask for every kind of output; a false result is
                // printed as refused.
                var exported = SyncManager.Export(args[2], client.ClientID, -1, true, true, true, true, true, true, true).GetAwaiter().GetResult();
                Console.WriteLine($"Exportação do cliente {client.ClientID}: {(exported ? "concluída" : "recusada")}");
            }
            return 0;
        }
    }
}
