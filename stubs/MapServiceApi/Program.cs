// Stand-in for the map web service (EnvironmentSettings' API and app servers), which cannot be had here.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MapServiceApi
{
    public static class Program
    {
        /// <summary>
        /// Usage: MapServiceApi.exe DATA.json [PREFIX]; PREFIX defaults to http://127.0.0.1:5080/.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Uso: MapServiceApi.exe DADOS.json [http://127.0.0.1:5080/]");
                Environment.Exit(2);
            }
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
            new MapService(JObject.Parse(File.ReadAllText(args[0]))).Start(prefix);
            Console.WriteLine("Serviço de mapas (stand-in) em " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
