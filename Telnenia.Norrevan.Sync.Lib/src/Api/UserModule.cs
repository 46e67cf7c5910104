namespace Telnenia.Norrevan.Api.Models.V1.UserModule.Entities
{
    /// <summary>
    /// Corpo do login no serviço de mapas.
    /// </summary>
    public class AuthenticationParams
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string App { get; set; }
        public string ApiVersion { get; set; }
    }

    /// <summary>
    /// Sessão aberta no serviço, com o usuário e o cliente a que pertence.
    /// </summary>
    public class SessionInfo
    {
        public string SessionId { get; set; }
        public UserDTO User { get; set; }
        public ClientDTO Client { get; set; }
    }

    public class UserDTO
    {
        /// <summary>
        /// Papel do usuário; somente "admin" pode sincronizar.
        /// </summary>
        public string Role { get; set; }
    }

    public class ClientDTO
    {
        public int Id { get; set; }
    }
}
