/*
 * Covers ExtracaoObject through the test server. It tests job files zipped for download, formula
 * compilation, SAP function search, connection tests, field listing and map versions over direct
 * and load-balanced logon. It also tests database and schema queries on the framework connection,
 * server file operations, and WSDL checks against a local listener. Servidor supplies the service
 * object and the session id that some methods require.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class ExtracaoObjectTests
    {
        private const string Sap = R3ConnectionTests.Logon;

        /// <summary>
        /// Each call creates a new empty folder under the temp path, so tests never see each
        /// other's files.
        /// </summary>
        private static string Pasta()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "etl-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        [Fact]
        public void ArquivosDaTarefaEmZip()
        {
            ExtracaoObject eo = Servidor.Extracao();
            string pasta = Pasta();
            File.WriteAllText(Path.Combine(pasta, "saida.txt"), "linha");
            // GetJobFiles zips the folder's files into bytes; for an empty folder it returns null
            // instead of an empty archive.
            using (var zip = new ZipFile(new MemoryStream(eo.GetJobFiles("T", pasta))))
                Assert.Equal("saida.txt", zip[0].Name);
            Assert.Null(eo.GetJobFiles("T", Pasta()));
        }

        [Fact]
        public void CompilaFormula()
        {
            ExtracaoObject eo = Servidor.Extracao();
            string sessao = Servidor.Sessao();
            string codigo, erros;
            // A valid formula body returns true, and the generated code contains the body. An
            // unknown name makes compilation fail with that name in the errors.
            Assert.True(eo.CompileFormula("return campos[\"A\"].ToString().ToUpper();", out codigo, out erros, sessao));
            Assert.Contains("ToUpper", codigo);
            Assert.False(eo.CompileFormula("return x;", out codigo, out erros, sessao));
            Assert.Contains("x", erros);
            // The session id is checked, and an unknown one throws.
            Assert.ThrowsAny<Exception>(() => eo.CompileFormula("return 1;", out codigo, out erros, "sessao-invalida"));
        }

        [Fact]
        public void SapPesquisaTestaCamposEVersao()
        {
            ExtracaoObject eo = Servidor.Extracao();
            // % works as a wildcard. A pattern that matches nothing returns an empty table, not
            // null.
            DataTable funcoes = eo.SearchSAPRFC(Sap, "Z_ETL_%");
            Assert.Contains(funcoes.Rows.Cast(), r => (string)r["FUNCNAME"] == "Z_ETL_MATERIAIS");
            Assert.Equal(0, eo.SearchSAPRFC(Sap, "NADA").Rows.Count);
            Assert.True(eo.TestConnectionSAPRFC(Sap));
            Assert.Contains("incorrect", Assert.Throws<ERPException>(() => eo.TestConnectionSAPRFC(Sap.Replace("segredo", "x"))).Message);
            Assert.Contains("FU_NOT_FOUND", Assert.Throws<ERPException>(() => eo.GetVersionMapSAP(Sap, "Z_NAO_EXISTE")).Message);
            // With false, TestConnectionRFC takes a direct logon text with ASHOST and SYSNR;
            // PASSWD carries the same stored value as the load-balance text below.
            Assert.True(eo.TestConnectionRFC("ASHOST=127.0.0.1 USER=ETL PASSWD=bcTS0KeqYPA= SYSNR=00 CLIENT=800 LANGUAGE=PT", false));
            // The version text can come back padded, hence the Trim.
            Assert.Equal("2.1", eo.GetVersionMapSAP(Sap, "Z_ETL_MATERIAIS").Trim());
            Assert.Equal("1.0", eo.GetVersionMapSAP(Sap, "Z_ETL_ECO"));
            DataTable campos = eo.GetSAPRFCFields(Sap, "Z_ETL_MATERIAIS");
            // Field rows hold the table name, the field name and, in the fourth column, the type,
            // which is BCD for LABST.
            Assert.Contains(campos.Rows.Cast(), r => (string)r[0] == "MATERIAIS" && (string)r[1] == "LABST" && (string)r[3] == "BCD");
            bool? nco, librfc;
            // parâmetros out bool? não voltam certos pelo Remoting do Mono: chamada local
            new ExtracaoObject().VerificaInstalacaoSAPDlls(out nco, out librfc);
            Assert.True(librfc);
        }

        [Fact]
        public void SapComBalanceamentoDeCarga()
        {
            ExtracaoObject eo = Servidor.Extracao();
            // MSHOST, R3NAME and GROUP take the place of ASHOST; the last check changes R3NAME to
            // a system that does not exist.
            const string lb = "LOADBALANCE MSHOST=127.0.0.1 USER=ETL PASSWD=bcTS0KeqYPA= SYSNR=00 CLIENT=800 LANGUAGE=PT R3NAME=ZAL GROUP=PUBLIC";
            Assert.True(eo.TestConnectionSAPRFC(lb));
            Assert.True(eo.TestConnectionRFC(lb, true));
            Assert.Equal(1, eo.SearchSAPRFC(lb, "Z_ETL_ECO").Rows.Count);
            DataTable campos = eo.GetSAPRFCFields(lb, "Z_ETL_MATERIAIS");
            // Through this logon the same field shows System.Object in the type column instead of
            // BCD.
            Assert.Contains(campos.Rows.Cast(), r => (string)r[0] == "MATERIAIS" && (string)r[1] == "LABST" && (string)r[3] == "System.Object");
            Assert.ThrowsAny<Exception>(() => eo.TestConnectionSAPRFC(lb.Replace("ZAL", "XYZ")));
        }
    }

    public class ExtracaoObjectBancoEArquivosTests
    {
        [Fact]
        public void BancoDoCliente()
        {
            ExtracaoObject eo = Servidor.Extracao();
            // zallavel is both a listed server connection and the framework connection.
            Assert.Contains("zallavel", eo.GetServerConnections());
            Assert.Equal("zallavel", eo.GetFrameworkConnection());
            Assert.True(eo.TestDatabaseConnection("zallavel"));
            Assert.Equal("MySql", eo.GetDatabaseTypeFromConnection("zallavel"));
            // No database name is reported for this connection, so the schema calls below pass an
            // empty one.
            Assert.Equal("", eo.GetDatabaseNameFromConnection("zallavel"));
            DataTable usuarios = eo.Select("zallavel", "SELECT USR_LOGIN FROM PWF_USER WHERE USR_LOGIN = 'ADMIN'");
            Assert.Equal("ADMIN", usuarios.Rows[0]["USR_LOGIN"]);
            // With the boolean set, Select returns only the structure, even though PWF_USER has
            // the ADMIN row.
            Assert.Equal(0, eo.Select("zallavel", "SELECT * FROM PWF_USER", true).Rows.Count);
            string cs = Zallavel.Software.Framework.Server.BaseClasses.DataUtils.GetConnectionString(
                Zallavel.Software.Framework.Server.BaseClasses.DataUtils.LoadDatabaseConfiguration("zallavel"));
            Assert.Equal(1, eo.Select(ETLDatabaseType.MySql, cs, "SELECT 1 AS UM").Rows.Count);
            // The count is taken before the schema calls so it can be compared after them.
            long conexoes = Convert.ToInt64(eo.Select("zallavel", "SELECT COUNT(*) AS N FROM information_schema.PROCESSLIST").Rows[0]["N"]);
            Assert.Contains(eo.GetDatabaseSchema("zallavel", "").Rows.Cast(), r => (string)r["TABLE_NAME"] == "ETL_MAPPING");
            DataTable colunas = eo.GetTableSchema("zallavel", "ETL_REMOTE_SYSTEM", "");
            Assert.Equal(new object[] { "ERS_DESC", "ERS_ID" }, new[] { colunas.Rows[0]["COLUMN_NAME"], colunas.Rows[1]["COLUMN_NAME"] });
            Assert.True(eo.GetTableStructure("ETL_MAPPING").Columns.Contains("ETM_XML"));
            // cada consulta de esquema devolve a sua conexão: nenhuma fica aberta
            Assert.Equal(conexoes, Convert.ToInt64(eo.Select("zallavel", "SELECT COUNT(*) AS N FROM information_schema.PROCESSLIST").Rows[0]["N"]));
            Assert.True(eo.IsATable("ETL_MAPPING"));
            Assert.False(eo.IsATable("NAO_EXISTE"));
            // Text with a semicolon and a second statement is answered with false, like any
            // unknown name.
            Assert.False(eo.IsATable("X; DROP TABLE Y"));
            Assert.ThrowsAny<Exception>(() => eo.TestDatabaseConnection("nao_existe"));
        }

        [Fact]
        public void PastasEArquivosDoServidor()
        {
            ExtracaoObject eo = Servidor.Extracao();
            string sessao = Servidor.Sessao();
            string pasta = Path.Combine(Path.GetTempPath(), "etl-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(pasta, "sub"));
            List<string> log;
            Assert.True(eo.ValidatePath(pasta));
            Assert.Equal("sub", eo.GetFoldersServer(pasta, sessao)[0].Name);
            Assert.True(eo.TestFilesServerConnection(pasta));

            // UploadFile writes a.txt, and UploadFileNew with false adds its bytes to the same
            // file, giving the five bytes read back below.
            Assert.True(eo.UploadFile(new byte[] { 1, 2, 3 }, "a.txt", pasta, out log, sessao));
            Assert.True(eo.UploadFileNew(new byte[] { 4, 5 }, "a.txt", pasta, out log, sessao, false));
            string arquivo = Path.Combine(pasta, "a.txt");
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, eo.DowloadFile(pasta, arquivo, out log, sessao));
            // With 10 and 3, the call returns the bytes from index 3 onward, here 4 and 5; a
            // missing file gives null.
            Assert.Equal(new byte[] { 4, 5 }, eo.DownloadFileNew(10, 3, pasta, arquivo, out log, sessao));
            Assert.Null(eo.DownloadFileNew(10, 0, pasta, Path.Combine(pasta, "nao.txt"), out log, sessao));
            Assert.Equal(new[] { arquivo }, eo.GetFilesServer(pasta, out log, sessao).ToArray());
            // With a block size of 2, the five-byte file counts as 3 blocks: 2, 2 and 1 bytes.
            ETLUtilsFileInfoContract info = eo.GetFileInfoServer(arquivo, 2, sessao);
            Assert.Equal(5, info.LengthFileServer);
            Assert.Equal(3, info.CountBlocksFile);
            File.WriteAllText(Path.Combine(pasta, "semextensao"), "x");
            // A file without an extension comes back as the single path, unsplit.
            Assert.Equal(new[] { Path.Combine(pasta, "semextensao") }, eo.SplitFilesServer(Path.Combine(pasta, "semextensao"), out log, sessao).ToArray());
            Assert.True(eo.DeleteFile(pasta, new[] { arquivo }, out log, sessao));
            Assert.False(File.Exists(arquivo));
            // Once the file is deleted, asking for its info throws.
            Assert.ThrowsAny<Exception>(() => eo.GetFileInfoServer(arquivo, 2, sessao));
        }

        [Fact]
        public void TestaWebService()
        {
            // The listener answers one request with a minimal WSDL document; the work item then
            // ends.
            int porta = Servidor.Porta();
            var http = new System.Net.HttpListener();
            http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", porta));
            http.Start();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var ctx = http.GetContext();
                byte[] wsdl = System.Text.Encoding.UTF8.GetBytes("<definitions xmlns=\"http://schemas.xmlsoap.org/wsdl/\" name=\"Teste\" targetNamespace=\"urn:teste\"/>");
                ctx.Response.OutputStream.Write(wsdl, 0, wsdl.Length);
                ctx.Response.Close();
            });
            try
            {
                ExtracaoObject eo = Servidor.Extracao();
                // The listener accepts any path under the prefix, so /servico?wsdl receives the
                // WSDL.
                Assert.True(eo.TestConnectionWebService(string.Format("Wsdl=http://127.0.0.1:{0}/servico?wsdl;UseProxy=false", porta)));
                // The second check asks Servidor.Porta for a port again, and the assert expects no
                // working answer there.
                Assert.ThrowsAny<Exception>(() => eo.TestConnectionWebService(string.Format("Wsdl=http://127.0.0.1:{0}/nada?wsdl", Servidor.Porta())));
            }
            finally { http.Stop(); }
        }
    }

    internal static class Linhas
    {
        /// <summary>
        /// Enumerable.Cast needs a type argument, while this overload takes none and yields DataRow
        /// directly, so Assert.Contains predicates can read columns.
        /// </summary>
        internal static IEnumerable<DataRow> Cast(this DataRowCollection linhas)
        {
            foreach (DataRow r in linhas) yield return r;
        }
    }
}
