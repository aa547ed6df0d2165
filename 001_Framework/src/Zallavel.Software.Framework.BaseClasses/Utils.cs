using System;
using System.Configuration;
using System.IO;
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
