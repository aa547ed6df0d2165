/*
 * Runs R3Connection and RFCFunction against an SAP system at the loopback address, with the logon
 * data kept in Logon and the Abre helper. The tests cover open, ping and close; refused logons;
 * pooled load-balanced connections; and round trips of each scalar type and a structure through an
 * echo function. They also cover interface discovery with filtered table reads and a transactional
 * call repeated with one TID. The last test repeats calls over HTTP against a separate process
 * started on a free port. The assertions depend on the function names and rows the server side
 * provides.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class R3ConnectionTests
    {
        /// <summary>
        /// SYSNR 0 and ASHOST on loopback. Other tests derive wrong-password variants by replacing
        /// the password text in this string.
        /// </summary>
        internal const string Logon = "USER=ETL PASSWD=segredo LANG=PT CLIENT=800 SYSNR=0 ASHOST=127.0.0.1";

        internal static R3Connection Abre()
        {
            // The second argument is read back as IntegerType, asserted to be 1.
            R3Connection con = new R3Connection(Logon, 1, "T1");
            con.Open();
            return con;
        }

        [Fact]
        public void AbrePingaEFecha()
        {
            using (R3Connection con = Abre())
            {
                Assert.True(con.RFCHandle > 0);
                Assert.Equal(1, con.IntegerType);
                Assert.Equal("800", con.Client);
                // LANG=PT in the logon is reported as the one-letter code "P".
                Assert.Equal("P", con.Language);
                Assert.True(con.Ping());
                using (RFCFunction si = RFCStandardFunction.GetSystemInfoFunction(false))
                {
                    // The function is created without a connection, so it has to be attached
                    // before Execute.
                    si.Connection = con;
                    si.Execute();
                    // Results arrive in Imports and values sent go in Exports, as the echo test
                    // also shows.
                    RFCStructure sistema = si.Imports["RFCSI_EXPORT"].ToStructure();
                    Assert.Equal("standin", sistema["RFCHOST"]);
                    Assert.Equal("ZAL", sistema["RFCSYSID"]);
                    Assert.Equal("MARIADB", sistema["RFCDBSYS"]);
                }
                con.Close();
                // After Close, Ping returns false instead of throwing.
                Assert.False(con.Ping());
            }
        }

        [Fact]
        public void LogonRecusado()
        {
            var errado = new R3Connection(Logon.Replace("segredo", "errada"), 1, "T1");
            var ex = Assert.Throws<ERPException>(() => errado.Open());
            Assert.Contains("password is incorrect", ex.Message);
            // Load-balanced logon naming R3NAME OUTRO, where the pooling test uses ZAL; Open is
            // expected to fail.
            var balanceamento = new R3Connection("USER=ETL PASSWD=segredo LANG=PT CLIENT=800 MSHOST=127.0.0.1 R3NAME=OUTRO GROUP=PUBLIC", 1, "T1");
            Assert.Throws<ERPException>(() => balanceamento.Open());
        }

        [Fact]
        public void BalanceamentoDeCargaEPool()
        {
            const string lb = "USER=ETL PASSWD=segredo LANG=EN CLIENT=800 MSHOST=127.0.0.1 R3NAME=ZAL GROUP=PUBLIC";
            // With ConnectionPooling on, two connections built from the same string share one RFC
            // handle, as asserted below.
            var a = new R3Connection(lb, 1, "T1") { ConnectionPooling = true };
            var b = new R3Connection(lb, 1, "T1") { ConnectionPooling = true };
            a.Open();
            b.Open();
            Assert.Equal("E", a.Language);
            Assert.Equal(a.RFCHandle, b.RFCHandle);
            // Closing b zeroes only b's handle; a still answers Ping afterwards.
            b.Close();
            Assert.Equal(0, b.RFCHandle);
            Assert.True(a.Ping());
            a.Close();
        }

        [Fact]
        public void EcoDeTodosOsTipos()
        {
            using (R3Connection con = Abre())
            {
                RFCFunction f = con.CreateFunction("Z_ETL_ECO");
                // Replacing the parameter object by name keeps the slot filled from the interface.
                // The non-ASCII text checks encoding in both directions.
                f.Exports["I_TEXTO"] = new RFCParameter("I_TEXTO", RFCTYPE.CHAR, 20, 0, "Ação");
                f.Exports["I_NUMERO"].ParamValue = "42";
                f.Exports["I_DATA"].ParamValue = "20261210";
                f.Exports["I_INTEIRO"].ParamValue = -7;
                f.Exports["I_VALOR"].ParamValue = -1234.5m;
                f.Exports["I_TAXA"].ParamValue = 2.25;
                RFCStructure s = f.Exports["I_TIPOS"].ToStructure();
                s["TEXTO"] = "linha"; s["INTEIRO"] = 99; s["VALOR"] = 0.01m; s["TAXA"] = 0.5; s["DATA"] = "20260101";
                f.Execute();
                Assert.Equal("Ação", f.Imports["E_TEXTO"].ParamValue.ToString().Trim());
                // The numeric text "42" comes back left-padded with zeros to six characters.
                Assert.Equal("000042", f.Imports["E_NUMERO"].ParamValue);
                Assert.Equal("20261210", f.Imports["E_DATA"].ParamValue);
                Assert.Equal(-7, f.Imports["E_INTEIRO"].ParamValue);
                Assert.Equal(-1234.5m, f.Imports["E_VALOR"].ParamValue);
                Assert.Equal(2.25, f.Imports["E_TAXA"].ParamValue);
                RFCStructure e = f.Imports["E_TIPOS"].ToStructure();
                Assert.Equal("linha", e["TEXTO"]);
                Assert.Equal(99, e["INTEIRO"]);
                Assert.Equal(0.01m, e["VALOR"]);
                Assert.Equal(0.5, e["TAXA"]);
                Assert.Equal("20260101", e["DATA"]);

                // estrutura criada por nome e tipo, colunas lidas do dicionário
                RFCFunction g = new RFCFunction(con, "Z_ETL_ECO", 1, "T1");
                g.Exports.Add("I_TIPOS", RFCTYPE.STRUCTURE).RetrieveColumnsByStructure(con, "ZETL_TIPOS", false);
                g.Imports.Add("E_TIPOS", RFCTYPE.STRUCTURE).RetrieveColumnsByStructure(con, "ZETL_TIPOS", false);
                g.Exports["I_TIPOS"].ToStructure()["TEXTO"] = "por nome";
                g.Execute();
                Assert.Equal("por nome", g.Imports["E_TIPOS"].ToStructure()["TEXTO"]);
                con.Close();
            }
        }

        [Fact]
        public void InterfaceDescobertaETabelaFiltrada()
        {
            using (R3Connection con = Abre())
            {
                RFCFunction f = con.CreateFunction("z_etl_materiais");
                // These counts come from the interface CreateFunction reads from the server; the
                // test sets none of them.
                Assert.Equal(4, f.Exports.Count);
                Assert.Equal(3, f.Imports.Count);
                Assert.Equal(RFCTYPE.BCD, f.Imports["ESTOQUE"].Type);
                Assert.Equal(3, f.Imports["ESTOQUE"].Decimals);
                RFCTable t = f.Tables["MATERIAIS"];
                Assert.Equal(RFCTYPE.DATE, t.Columns["ERSDA"].Type);
                // 89 is the total of the MATERIAIS column lengths as described by the server.
                Assert.Equal(89, t.RowLength());

                f.Exports["MTART"].ParamValue = "FERT";
                f.Execute();
                // Filtering by MTART FERT yields two rows in t.
                Assert.Equal(2, f.Imports["TOTAL"].ParamValue);
                Assert.Equal(16.5m, f.Imports["ESTOQUE"].ParamValue);
                Assert.Equal("Motor elétrico 2cv", t[0, "MAKTX"]);
                Assert.Equal(12m, t[0, "LABST"]);
                Assert.Equal(1890.5, t[0, "PRECO"]);
                Assert.Equal(3, t[0, "QTDE"]);
                Assert.Equal("20260315", t[1, "ERSDA"]);

                // MTART is cleared while DATA_DE and MAXROWS are set, capping the result at two
                // rows. The same t object then shows the new rows, starting at MAT-0002.
                f.Exports["MTART"].ParamValue = "";
                f.Exports["DATA_DE"].ParamValue = "20260110";
                f.Exports["MAXROWS"].ParamValue = 2;
                f.Execute();
                Assert.Equal(new object[] { "MAT-0002", "MAT-0003" }, new[] { t[0, "MATNR"], t[1, "MATNR"] });

                // DATA_DE and MAXROWS are still set. A MATNR pattern that matches nothing makes
                // the server raise NENHUM_MATERIAL, surfacing as an ERPException with that text.
                f.Exports["MATNR"].ParamValue = "XYZ*";
                var ex = Assert.Throws<ERPException>(() => f.Execute());
                Assert.Contains("NENHUM_MATERIAL", ex.Message);

                // An unknown function name fails already in CreateFunction, and the message names
                // the function.
                ex = Assert.Throws<ERPException>(() => con.CreateFunction("Z_NAO_EXISTE"));
                Assert.Contains("Z_NAO_EXISTE", ex.Message);
                con.Close();
            }
        }

        [Fact]
        public void ChamadaTransacionalUmaVezPorTID()
        {
            using (R3Connection con = Abre())
            {
                // A fresh task key per run keeps rows from earlier runs out of the count read back
                // below.
                string tarefa = Guid.NewGuid().ToString("N");
                RFCFunction grava = con.CreateFunction("Z_ETL_GRAVA_LOG");
                RFCTable linhas = grava.Tables["LINHAS"];
                for (int i = 1; i <= 3; i++)
                {
                    RFCStructure r = linhas.AddRow();
                    r["TAREFA"] = tarefa; r["LINHA"] = i; r["TEXTO"] = "linha " + i;
                }
                // The TID is the first 24 characters of a new GUID, upper-cased.
                string tid = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper();
                grava.Execute(tid);
                // The second call with the same TID must not write the rows again: the read below
                // still finds exactly 3.
                grava.Execute(tid);

                RFCFunction le = con.CreateFunction("Z_ETL_LE_LOG");
                le.Exports["TAREFA"].ParamValue = tarefa;
                le.Execute();
                Assert.Equal(3, le.Imports["TOTAL"].ParamValue);
                Assert.Equal("linha 2", le.Tables["LINHAS"][1, "TEXTO"]);
                con.Close();
            }
        }

        [Fact]
        public void MesmaChamadaPorSoap()
        {
            int porta;
            // Binding port 0 lets the OS pick a free port, which is then released for the SOAP
            // process to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string dir = Path.GetDirectoryName(typeof(R3Connection).Assembly.Location);
            // The sapsoap program next to the test assembly is started through /bin/sh with exec.
            // The shell is replaced by the program, so Kill below reaches the program itself.
            var psi = new ProcessStartInfo("/bin/sh", string.Format("-c 'exec \"{0}/sapsoap\" {1}'", dir, porta)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process soap = Process.Start(psi))
            {
                try
                {
                    // Blocks until the program prints its first line, before any request is sent.
                    soap.StandardOutput.ReadLine();
                    // This constructor takes an HTTP URL plus user, password, language and client,
                    // instead of a logon string.
                    var con = new R3Connection(string.Format("http://127.0.0.1:{0}/sap/bc/soap/rfc", porta), "ETL", "segredo", "PT", "800");
                    RFCFunction f = con.CreateFunction("Z_ETL_MATERIAIS");
                    f.Exports["MTART"].ParamValue = "FERT";
                    f.Execute();
                    Assert.Equal(2, f.Imports["TOTAL"].ParamValue);
                    Assert.Equal(16.5m, f.Imports["ESTOQUE"].ParamValue);
                    Assert.Equal(1890.5, f.Tables["MATERIAIS"][0, "PRECO"]);

                    RFCFunction centros = con.CreateFunction("Z_ETL_CENTROS");
                    // A row is added before execution and WERKS 9999 is used as the filter. The
                    // table comes back empty, so the row sent in is not kept in the result.
                    centros.Tables["CENTROS"].AddRow()["WERKS"] = "9999";
                    centros.Exports["WERKS"].ParamValue = "9999";
                    centros.Execute();
                    Assert.Equal(0, centros.Tables["CENTROS"].RowCount);

                    f.Exports["MTART"].ParamValue = "NADA";
                    var ex = Assert.Throws<ERPException>(() => f.Execute());
                    Assert.Contains("NENHUM_MATERIAL", ex.Message);

                    // Building the connection with a wrong password does not throw; the error
                    // surfaces on Execute.
                    var errado = new R3Connection(con.HttpUrl, "ETL", "errada", "PT", "800");
                    RFCFunction g = new RFCFunction(errado, "RFC_PING", 1, "");
                    Assert.Throws<ERPException>(() => g.Execute());
                }
                finally { soap.Kill(); }
            }
        }
    }
}
