/*
 * Checks how SAPConnectionStringBuilder parses a space-separated logon string, in both the plain
 * ASHOST form and the LOADBALANCE form with MSHOST. It also covers how PASSWD is deciphered, how
 * the string is rebuilt, and what the builder keeps when parsing fails.
 */
using Xunit;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class SAPConnectionStringBuilderTests
    {
        // "bcTS0KeqYPA=" é "segredo" cifrado pelo framework
        [Fact]
        public void FormaSimplesDecifraASenha()
        {
            var b = new SAPConnectionStringBuilder("ASHOST=sap01 USER=etl PASSWD=bcTS0KeqYPA= SYSNR=00 CLIENT=800 LANGUAGE=PT");
            Assert.Equal("sap01", b.ServerName);
            Assert.Equal("segredo", b.Password);
            Assert.Equal(800, b.Client);
            // The rebuilt string carries the deciphered password. SYSNR is written as 0, the
            // parsed integer, not the original "00".
            Assert.Equal("ASHOST=sap01 USER=etl PASSWD=segredo SYSNR=0 CLIENT=800 LANGUAGE=PT", b.ConnectionString);
        }

        [Fact]
        public void FormaLoadBalance()
        {
            var b = new SAPConnectionStringBuilder("LOADBALANCE MSHOST=ms01 USER=etl PASSWD=bcTS0KeqYPA= SYSNR=01 CLIENT=300 LANGUAGE=EN");
            Assert.Equal("ms01", b.ServerName);
            Assert.Equal("etl", b.UserName);
            Assert.Equal("segredo", b.Password);
            // SYSNR "01" is read as the integer 1.
            Assert.Equal(1, b.System);
            Assert.Equal("EN", b.Language);
        }

        [Fact]
        public void TextoMalFormadoLimpaTudo()
        {
            var b = new SAPConnectionStringBuilder("ASHOST=sap01 USER=etl PASSWD=naoCifrada SYSNR=00 CLIENT=800 LANGUAGE=PT");
            // A PASSWD that cannot be deciphered leaves ServerName, Password and Client all empty
            // or zero, not just the password.
            Assert.Equal(string.Empty, b.ServerName);
            Assert.Equal(string.Empty, b.Password);
            Assert.Equal(0, b.Client);
        }
    }
}
