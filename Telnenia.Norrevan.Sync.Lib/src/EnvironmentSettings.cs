using System;

namespace Telnenia.Norrevan.Sync.Lib {
    /// <summary>
    /// Classe para acessar as configurações do ambiente.
    /// </summary>
    public abstract class EnvironmentSettings {
        /// <summary>
        /// Ambiente da aplicação
        /// </summary>
        private const string ENVIRONMENT = "prod";

        /// <summary>
        /// Versão dos sistemas
        /// </summary>
        private const string VERSION = "5.5.2.2021";

        /// <summary>
        /// Versão da API
        /// </summary>
        private const string API_VERSION = "5.5";

        /// <summary>
        /// Sistemas de desenvolvimento
        /// </summary>
        private const string DEV_PORTAL_SERVER_URL = "https://www-sandbox.mapservice.example";
        /// <summary>
        /// The development URLs mirror the production set one for one, so each getter has a
        /// matching pair.
        /// </summary>
        private const string DEV_APP_SERVER_URL = "https://app-sandbox.mapservice.example";
        private const string DEV_API_SERVER_URL = "https://api-sandbox.mapservice.example/v6";

        /// <summary>
        /// Servidores de produção
        /// </summary>
        private const string PORTAL_SERVER_URL = "https://www.mapservice.example";
        /// <summary>
        /// Portal and app URLs end without a trailing slash; joined paths must supply their own.
        /// </summary>
        private const string APP_SERVER_URL = "https://app.mapservice.example";
        /// <summary>
        /// The API base already carries the /v6 path segment and no trailing slash, so callers
        /// append paths that begin with a slash.
        /// </summary>
        private const string API_SERVER_URL = "https://api.mapservice.example/v6";

        /// <summary>
        /// Verifica se o sistema está em modo de desenvolvimento
        /// </summary>
        /// <returns>Retorna true se estiver rodando no sistema de homologação, false se estiver rodando no sistema de produção</returns>
        public static Boolean IsDevelopmentMode() {
            // This always returns false, so every URL getter below yields the production address
            // and the development constants are never selected.
            return false;
        }

        /// <summary>
        /// Obtém a url do servidor de aplicativos
        /// </summary>
        /// <returns>Retorna a url do servidor de aplicativos, ou a da variável de ambiente NORREVAN_APP_SERVER_URL quando definida</returns>
        public static String GetAppServerUrl() {
            // The order is production first: the negated check picks APP_SERVER_URL whenever
            // IsDevelopmentMode is false. Swapping the operands would invert the choice.
            return Environment.GetEnvironmentVariable("NORREVAN_APP_SERVER_URL") ?? (!IsDevelopmentMode() ? APP_SERVER_URL : DEV_APP_SERVER_URL);
        }

        /// <summary>
        /// Obtém a url do servidor de API
        /// </summary>
        /// <returns>Retorna a url do servidor de API, ou a da variável de ambiente NORREVAN_API_SERVER_URL quando definida</returns>
        public static String GetApiServerUrl() {
            return Environment.GetEnvironmentVariable("NORREVAN_API_SERVER_URL") ?? (!IsDevelopmentMode() ? API_SERVER_URL : DEV_API_SERVER_URL);
        }

        /// <summary>
        /// Obtém a url do portal
        /// </summary>
        /// <returns>Retorna a url do portal</returns>
        public static String GetPortalServerUrl() {
            return !IsDevelopmentMode() ? PORTAL_SERVER_URL : DEV_PORTAL_SERVER_URL;
        }

        /// <summary>
        /// Obtém a versão dos sistemas
        /// </summary>
        /// <returns>Retorna a versão dos sistemas</returns>
        public static String GetVersion() {
            return VERSION;
        }

        /// <summary>
        /// Obtém a versão atual da API
        /// </summary>
        /// <returns>Retorna a versão da API</returns>
        public static String GetApiVersion() {
            // This value is kept separately from the /v6 segment in the API URL; changing one does
            // not change the other.
            return API_VERSION;
        }
    }
}
