namespace Zallavel.Software.Framework.BaseInterfaces
{
    /// <summary>
    /// Serviço do framework publicado em "ZallavelFramework.soap".
    /// </summary>
    public interface IFrameworkServer
    {
        /// <summary>
        /// Entrada no servidor (stand-in: não há autenticação): abre uma sessão para um usuário de PWF_USER.
        /// </summary>
        string Logon(string userLogin);
    }
}
