/*
 * Exercises RFCTable and RFCFunction in memory, without opening a connection. A shared helper
 * builds a three-column table. One test fills that table's rows through name and index accessors
 * and converts them to an ADO.NET DataTable. Another writes a byte column and reads it back around
 * calls to Handle and GetItFill. The last saves a function with values in every parameter group to
 * XML and loads it into a second function.
 */
using System;
using System.Xml;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class RFCTableTests
    {
        /// <summary>
        /// The name is passed padded and in lower case so the test can check that it is trimmed and
        /// upper-cased. The column lengths are 30, 4 and 7, which is why RowLength is expected to
        /// be 41.
        /// </summary>
        private static RFCTable Tabela()
        {
            RFCTable t = new RFCTable(" Functions ");
            t.Columns.Add("FUNCNAME", 30, RFCTYPE.CHAR);
            t.Columns.Add("QTD", 4, RFCTYPE.INT);
            t.Columns.Add("VALOR", 7, 2, RFCTYPE.BCD);
            return t;
        }

        [Fact]
        public void LinhasIndexadoresETabelaADO()
        {
            RFCTable t = Tabela();
            RFCStructure r = t.AddRow();
            r["funcname"] = "Z_TESTE";
            r["QTD"] = "12";
            // Column index 2 is VALOR. A double written here is read back below as the decimal
            // 3.5m.
            t[0, 2] = 3.5;
            t.AddRow()["FUNCNAME"] = "Z_OUTRA";

            Assert.Equal("FUNCTIONS", t.Name);
            Assert.Equal(2, t.RowCount);
            // The string "12" written to the INT column comes back as the integer 12.
            Assert.Equal(12, t[0, "QTD"]);
            Assert.Equal(3.5m, t.Rows[0, "VALOR"]);
            Assert.Equal(41, t.RowLength());

            // Only the two named columns are copied, and QTD keeps its integer type in the
            // DataTable.
            var ado = t.ToADOTable(new[] { "FUNCNAME", "QTD" });
            Assert.Equal(2, ado.Rows.Count);
            Assert.Equal(12, ado.Rows[0]["QTD"]);
            Assert.Equal("Z_OUTRA", ado.Rows[1]["FUNCNAME"]);

            // edição cancelada numa linha antiga não apaga a última incluída
            ((System.ComponentModel.IEditableObject)r).BeginEdit();
            ((System.ComponentModel.IEditableObject)r).CancelEdit();
            Assert.Equal(2, t.RowCount);

            // A non-numeric string for the INT column raises ERPException instead of being stored.
            Assert.Throws<Zallavel.Software.ETL.EXT.Common.Extracao.ERPException>(() => r["QTD"] = "doze");
            // A row built on its own empty column collection is refused by this table's row
            // collection.
            Assert.Throws<Exception>(() => t.Rows.Add(new RFCStructure(new RFCTableColumnCollection())));
            Assert.Throws<Exception>(() => { var x = t[0, "NAO_EXISTE"]; });
        }

        [Fact]
        public void ColunaDeBytesPelaTabelaInternaDaLibrfc()
        {
            RFCTable t = new RFCTable("BYTES");
            t.Columns.Add("ID", 2, RFCTYPE.BYTE);
            t.AddRow()["ID"] = new byte[] { 1, 2 };
            t.Handle();
            // After Handle, GetItFill is expected to report the single row added above.
            Assert.Equal(1, t.GetItFill());
            // The byte array reaches the DataTable unchanged.
            Assert.Equal(new byte[] { 1, 2 }, t.ToADOTable(new[] { "ID" }).Rows[0]["ID"]);
            t.Handle();
            t.Dispose();
        }

        [Fact]
        public void FuncaoSalvaERecarregaEmXML()
        {
            // The lower-case name is expected back upper-cased after the reload.
            RFCFunction f = new RFCFunction("z_teste", 5, "");
            f.Exports.Add("TEXTO", RFCTYPE.CHAR, 10, 0, "abc");
            // No value is given for the FLOAT export, so after the reload it reads 0d.
            f.Exports.Add("TAXA", RFCTYPE.FLOAT, 8);
            f.Exports.Add("PRECO", RFCTYPE.BCD, 7, 2, 1234.56m);
            RFCTableColumnCollection cols = new RFCTableColumnCollection();
            cols.Add("DATA", 8, RFCTYPE.DATE);
            cols.Add("QTD", 4, RFCTYPE.INT);
            RFCParameter estrutura = f.Imports.Add("CAB", cols);
            estrutura.ToStructure()["DATA"] = "20261210";
            estrutura.ToStructure()["QTD"] = 7;
            RFCTable t = Tabela();
            f.Tables.Add(t);
            t.AddRow()["VALOR"] = -0.5m;

            XmlDocument xml = f.SaveToXML();
            RFCFunction g = new RFCFunction("X", 5, "");
            // g starts with a different name, so every value asserted below must have come from
            // the XML.
            g.LoadFromXML(xml);

            Assert.Equal("Z_TESTE", g.Name);
            Assert.Equal("abc", g.Exports["TEXTO"].ParamValue.ToString().Trim());
            Assert.Equal(0d, g.Exports["TAXA"].ParamValue);
            Assert.Equal(1234.56m, g.Exports["PRECO"].ParamValue);
            Assert.Equal("20261210", g.Imports["CAB"].ToStructure()["DATA"]);
            Assert.Equal(7, g.Imports["CAB"].ToStructure()["QTD"]);
            // Table lookup by name ignores case here, and the negative BCD value keeps its sign
            // and two decimals through the XML.
            Assert.Equal(-0.5m, g.Tables["functions"][0, "VALOR"]);
            Assert.Equal(3, g.Tables["FUNCTIONS"].Columns.Count);
        }
    }
}
