using System;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Zallavel.Software.Framework.BaseClasses
{
    /// <summary>
    /// Utilitários do framework.
    /// </summary>
    public static class Utils
    {
        private const string ChaveCriptografia = "Zallavel.Software.Framework";

        /// <summary>
        /// Decifra um texto cifrado pelo framework (TripleDES, chave MD5 da chave do framework, Base64).
        /// </summary>
        public static string Decrypt(string textoCifrado)
        {
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(ChaveCriptografia));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] dados = Convert.FromBase64String(textoCifrado);
                byte[] texto = des.CreateDecryptor().TransformFinalBlock(dados, 0, dados.Length);
                return Encoding.UTF8.GetString(texto);
            }
        }

        /// <summary>
        /// Níveis do trace do servidor (TraceServer).
        /// </summary>
        public enum TraceLevels
        {
            Logon,
            Error,
            Information
        }

        public static string NewGuid()
        {
            return Guid.NewGuid().ToString().ToUpper();
        }

        public static byte[] SerializeObject(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static object DeSerializeObject(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return new BinaryFormatter().Deserialize(stream);
        }

        /// <summary>
        /// Endereço .NET Remoting de um serviço no host do framework ("host:porta").
        /// </summary>
        public static string GetServiceAddress(string host, string serviceFileName)
        {
            return string.Format("http://{0}/{1}", host, serviceFileName);
        }

        /// <summary>
        /// Pasta dos arquivos de conexão (appSettings "ConnectionsDirectory", relativa à pasta do programa).
        /// </summary>
        public static string GetConnectionsDirectory()
        {
            string pasta = ConfigurationManager.AppSettings["ConnectionsDirectory"];
            if (string.IsNullOrEmpty(pasta))
                pasta = "Conexoes";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pasta);
        }
    }
}
