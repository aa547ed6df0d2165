using System;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class R3ConnectionTests
    {
        internal const string Logon = "USER=ETL PASSWD=segredo LANG=PT CLIENT=800 SYSNR=0 ASHOST=127.0.0.1";

        [Fact]
        public void AbrePingaEFecha()
        {
            using (R3Connection con = new R3Connection(Logon, 1, "T1"))
            {
                con.Open();
                Assert.True(con.RFCHandle > 0);
                Assert.Equal(1, con.IntegerType);
                Assert.Equal("800", con.Client);
                Assert.True(con.Ping());
                con.Close();
                Assert.False(con.Ping());
            }
        }

        [Fact]
        public void EcoDeTodosOsTipos()
        {
            using (R3Connection con = new R3Connection(Logon, 1, "T1"))
            {
                con.Open();
                RFCFunction f = con.CreateFunction("Z_ETL_ECO");
                f.Exports["I_TEXTO"].ParamValue = "Ação";
                f.Exports["I_NUMERO"].ParamValue = "42";
                f.Exports["I_DATA"].ParamValue = "20261210";
                f.Exports["I_INTEIRO"].ParamValue = -7;
                f.Exports["I_VALOR"].ParamValue = -1234.5m;
                f.Exports["I_TAXA"].ParamValue = 2.25;
                RFCStructure s = f.Exports["I_TIPOS"].ToStructure();
                s["TEXTO"] = "linha"; s["INTEIRO"] = 99; s["VALOR"] = 10.01m; s["TAXA"] = 0.5; s["DATA"] = "20260101";
                f.Execute();
                Assert.Equal("Ação", f.Imports["E_TEXTO"].ParamValue.ToString().Trim());
                Assert.Equal("000042", f.Imports["E_NUMERO"].ParamValue);
                Assert.Equal(-7, f.Imports["E_INTEIRO"].ParamValue);
                Assert.Equal(-1234.5m, f.Imports["E_VALOR"].ParamValue);
                Assert.Equal(2.25, f.Imports["E_TAXA"].ParamValue);
                RFCStructure e = f.Imports["E_TIPOS"].ToStructure();
                Assert.Equal("linha", e["TEXTO"]);
                Assert.Equal(99, e["INTEIRO"]);
                Assert.Equal(10.01m, e["VALOR"]);
                Assert.Equal("20260101", e["DATA"]);
                con.Close();
            }
        }
    }
}
