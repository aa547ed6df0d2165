/*
 * Converts between SAP logon fields and a space-separated KEY=value connection string. Reading
 * ConnectionString formats the six fields. Assigning it parses tokens by position in one of two
 * layouts and decrypts the password through the framework's Utils.Decrypt. Formatting writes the
 * password exactly as stored, while parsing expects an encrypted one, so output and input differ
 * in that field.
 */
using System;
using System.Collections.Generic;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    [Serializable()]
    public class SAPConnectionStringBuilder
    {
        private string _serverName;
        private string _userName;
        private string _password;
        private string _language;
        private int _system;
        private int _client;

        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        /// <summary>
        /// Emitted and parsed as SYSNR.
        /// </summary>
        public int System
        {
            get { return _system; }
            set { _system = value; }
        }

        public int Client
        {
            get { return _client; }
            set { _client = value; }
        }

        public string ConnectionString
        {
            get { return GetConnectionString(); }
            set { SetConnectionString(value); }
        }

        public SAPConnectionStringBuilder()
        {
        }

        /// <summary>
        /// Parses immediately through the ConnectionString setter.
        /// </summary>
        public SAPConnectionStringBuilder(string _connectionString)
        {
            this.ConnectionString = _connectionString;
        }

        private string GetConnectionString()
        {
            // For example, server h1, user U, password p, system 0, client 100 and language EN
            // give "ASHOST=h1 USER=U PASSWD=p SYSNR=0 CLIENT=100 LANGUAGE=EN"; SYSNR is printed
            // without zero padding.
            return string.Format("ASHOST={0} USER={1} PASSWD={2} SYSNR={3} CLIENT={4} LANGUAGE={5}",
                                    _serverName, _userName, _password, _system, _client, _language);
        }

        private void SetConnectionString(string value)
        {
            // Splitting on single spaces fixes each field's token position, so a value with a
            // space, or a doubled space, shifts every later field. A null value throws here,
            // outside the try.
            string[] sa = value.Split(new char[] { ' ' });

            try
            {
                // The text LOADBALANCE anywhere in the string selects a layout whose fields start
                // at token 1 instead of token 0.
                if (value.Contains("LOADBALANCE"))
                {
                    _serverName = sa[1].Split(new char[] { '=' })[1].Trim();
                    _userName = sa[2].Split(new char[] { '=' })[1].Trim();
                    // Remove(0, 7) drops the first seven characters, the length of "PASSWD=",
                    // leaving the encrypted value for Decrypt.
                    _password = Zallavel.Software.Framework.BaseClasses.Utils.Decrypt(sa[3].Remove(0, 7).Trim());
                    _system = Convert.ToInt32(sa[4].Split(new char[] { '=' })[1]);
                    _client = Convert.ToInt32(sa[5].Split(new char[] { '=' })[1]);
                    _language = sa[6].Split(new char[] { '=' })[1].Trim();
                }
                else
                {
                    // With six or fewer tokens and no LOADBALANCE, nothing is parsed and every
                    // field keeps its previous value.
                    if (sa.Length > 5)
                    {
                        _serverName = sa[0].Split(new char[] { '=' })[1].Trim();
                        _userName = sa[1].Split(new char[] { '=' })[1].Trim();
                        _password = Zallavel.Software.Framework.BaseClasses.Utils.Decrypt(sa[2].Remove(0, 7));
                        _system = Convert.ToInt32(sa[3].Split(new char[] { '=' })[1]);
                        _client = Convert.ToInt32(sa[4].Split(new char[] { '=' })[1]);
                        // Unlike the LOADBALANCE branch, the language is not trimmed here.
                        _language = sa[5].Split(new char[] { '=' })[1];
                    }

                }
            }
            catch (Exception)
            {
                // Any failure, such as a token without '=', a non-numeric SYSNR or a failed
                // decrypt, resets all six fields, including those already parsed.
                _serverName = string.Empty;
                _userName = string.Empty;
                _password = string.Empty;
                _system = 0;
                _client = 0;
                _language = string.Empty;
            }
        }

    }
}
