/*
 * Parses a semicolon-separated key=value connection string into a case-insensitive map and exposes
 * the entries as typed properties. ExistsCertificate resolves the client certificate such a
 * setting names, first as a file path and then in the current user's personal store.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Common.Connectors.WebService
{
    /// <summary>
    /// Dados de conexão de um conector WebService: "Wsdl=url;UseProxy=true;ProxyServer=h;ProxyPort=n;ProxyUserName=u;
    /// ProxyPassword=&lt;cifrada&gt;;UseAuthentication=true;AuthenticName=u;AuthenticPassword=&lt;cifrada&gt;;UseCertificate=true;
    /// Certificate=assunto, impressão digital ou arquivo". As senhas ficam cifradas (Utils) e saem decifradas.
    /// </summary>
    [Serializable]
    public class WSConnectorData
    {
        /// <summary>
        /// Keys compare without regard to case, so "wsdl" and "Wsdl" are the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public WSConnectorData(string connectionString)
        {
            // A null string yields no entries. Each item is split only at its first '=' and
            // trimmed, so "Wsdl=a=b" stores "a=b", but a value cannot contain ';'.
            foreach (string item in (connectionString ?? string.Empty).Split(';'))
            {
                int igual = item.IndexOf('=');
                // Items with no '=' or an empty key are skipped, and a repeated key keeps its last
                // value.
                if (igual > 0)
                    _valores[item.Substring(0, igual).Trim()] = item.Substring(igual + 1).Trim();
            }
        }

        private string Texto(string nome)
        {
            string valor;
            // An absent key reads as an empty string, never as null.
            return _valores.TryGetValue(nome, out valor) ? valor : string.Empty;
        }

        private bool Sim(string nome)
        {
            // Only "true" in any case, or "1", counts as yes; "yes" or an absent key gives false.
            return string.Equals(Texto(nome), "true", StringComparison.OrdinalIgnoreCase) || Texto(nome) == "1";
        }

        private string Senha(string nome)
        {
            // An empty or absent value returns empty without calling Utils.Decrypt; otherwise
            // every read decrypts again.
            return Texto(nome).Length == 0 ? string.Empty : Utils.Decrypt(Texto(nome));
        }

        public string Wsdl { get { return Texto("Wsdl"); } }
        public bool UseProxy { get { return Sim("UseProxy"); } }
        public string ProxyServer { get { return Texto("ProxyServer"); } }
        public string ProxyPort { get { return Texto("ProxyPort"); } }
        public string ProxyUserName { get { return Texto("ProxyUserName"); } }
        public string ProxyPassword { get { return Senha("ProxyPassword"); } }
        public bool UseAuthentication { get { return Sim("UseAuthentication"); } }
        public string AuthenticName { get { return Texto("AuthenticName"); } }
        public string AuthenticPassword { get { return Senha("AuthenticPassword"); } }
        public bool UseCertificate { get { return Sim("UseCertificate"); } }
        public string Certificate { get { return Texto("Certificate"); } }
    }

    public static class WebServiceUtils
    {
        /// <summary>
        /// Certificado do cliente: arquivo, ou o do repositório pessoal com esse assunto ou impressão digital.
        /// </summary>
        public static X509Certificate ExistsCertificate(string certificate)
        {
            // A path to an existing file wins over any store lookup.
            if (System.IO.File.Exists(certificate))
                return new X509Certificate2(certificate);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Returns the first certificate whose thumbprint equals the value ignoring case,
                // or whose subject contains it as written. The finally block closes the store on
                // that return as well.
                foreach (X509Certificate2 c in store.Certificates)
                    if (string.Equals(c.Thumbprint, certificate, StringComparison.OrdinalIgnoreCase) || c.Subject.Contains(certificate))
                        return c;
            }
            finally
            {
                store.Close();
            }
            // Reached only when neither a file nor a store certificate matches.
            throw new ApplicationException(string.Format("Certificado '{0}' não encontrado.", certificate));
        }
    }
}
