using System;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace ExemploSAP
{
    /// <summary>
    /// Exemplo: abre uma conexão RFC, descobre a interface de uma função, executa e mostra o retorno.
    /// Uso: ExemploSAP.exe ["USER=... PASSWD=... LANG=.. CLIENT=... SYSNR=.. ASHOST=..."] [FUNÇÃO] [TIPO DE MATERIAL]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            string logon = args.Length > 0 ? args[0] : "USER=ETL PASSWD=segredo LANG=PT CLIENT=800 SYSNR=0 ASHOST=127.0.0.1";
            string funcao = args.Length > 1 ? args[1] : "Z_ETL_MATERIAIS";
            using (R3Connection conexao = new R3Connection(logon, 1, "EXEMPLO"))
            {
                conexao.Open();
                RFCFunction f = conexao.CreateFunction(funcao);
                if (args.Length > 2)
                    f.Exports["MTART"].ParamValue = args[2];
                f.Execute();

                foreach (RFCParameter p in f.Imports)
                    Console.WriteLine("{0} = {1}", p.Name, p.ParamValue);
                foreach (RFCTable t in f.Tables)
                {
                    Console.WriteLine("{0}: {1} linha(s)", t.Name, t.RowCount);
                    foreach (RFCStructure linha in t.Rows)
                    {
                        for (int i = 0; i < t.Columns.Count; i++)
                            Console.Write("{0}{1}", i == 0 ? "  " : " | ", linha[i]);
                        Console.WriteLine();
                    }
                }
                conexao.Close();
            }
            return 0;
        }
    }
}
