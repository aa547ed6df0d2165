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
            Assert.True(eo.CompileFormula("return campos[\"A\"].ToString().ToUpper();", out codigo, out erros, sessao));
            Assert.Contains("ToUpper", codigo);
            Assert.False(eo.CompileFormula("return x;", out codigo, out erros, sessao));
            Assert.Contains("x", erros);
            Assert.ThrowsAny<Exception>(() => eo.CompileFormula("return 1;", out codigo, out erros, "sessao-invalida"));
        }

        [Fact]
        public void SapPesquisaTestaCamposEVersao()
        {
            ExtracaoObject eo = Servidor.Extracao();
            DataTable funcoes = eo.SearchSAPRFC(Sap, "Z_ETL_%");
            Assert.Contains(funcoes.Rows.Cast(), r => (string)r["FUNCNAME"] == "Z_ETL_MATERIAIS");
            Assert.Equal(0, eo.SearchSAPRFC(Sap, "NADA").Rows.Count);
            Assert.True(eo.TestConnectionSAPRFC(Sap));
            Assert.ThrowsAny<Exception>(() => eo.TestConnectionSAPRFC(Sap.Replace("segredo", "x")));
            Assert.True(eo.TestConnectionRFC("ASHOST=127.0.0.1 USER=ETL PASSWD=bcTS0KeqYPA= SYSNR=00 CLIENT=800 LANGUAGE=PT", false));
            Assert.Equal("2.1", eo.GetVersionMapSAP(Sap, "Z_ETL_MATERIAIS").Trim());
            Assert.Equal("1.0", eo.GetVersionMapSAP(Sap, "Z_ETL_ECO"));
            DataTable campos = eo.GetSAPRFCFields(Sap, "Z_ETL_MATERIAIS");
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
            const string lb = "LOADBALANCE MSHOST=127.0.0.1 USER=ETL PASSWD=bcTS0KeqYPA= SYSNR=00 CLIENT=800 LANGUAGE=PT R3NAME=ZAL GROUP=PUBLIC";
            Assert.True(eo.TestConnectionSAPRFC(lb));
            Assert.True(eo.TestConnectionRFC(lb, true));
            Assert.Equal(1, eo.SearchSAPRFC(lb, "Z_ETL_ECO").Rows.Count);
            DataTable campos = eo.GetSAPRFCFields(lb, "Z_ETL_MATERIAIS");
            Assert.Contains(campos.Rows.Cast(), r => (string)r[0] == "MATERIAIS" && (string)r[1] == "LABST" && (string)r[3] == "System.Object");
            Assert.ThrowsAny<Exception>(() => eo.TestConnectionSAPRFC(lb.Replace("ZAL", "XYZ")));
        }
    }

    internal static class Linhas
    {
        internal static IEnumerable<DataRow> Cast(this DataRowCollection linhas)
        {
            foreach (DataRow r in linhas) yield return r;
        }
    }
}
