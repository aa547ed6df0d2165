/*
 * Wraps a caller's formula body in a generated class whose Execute method receives the row's
 * fields as IDictionary<string, object>. It compiles that source in memory and reports success,
 * with any compiler errors as text.
 */
using System;
using System.CodeDom.Compiler;
using System.Text;
using Microsoft.CSharp;
using Zallavel.Software.Framework.BaseInterfaces;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// Fórmula de transformação: o corpo de um método C# que recebe os campos da linha (nome -> valor) e devolve o
    /// valor calculado. Compile() gera o código completo e o compila.
    /// </summary>
    public class ETLTranformationFormula
    {
        private readonly string _formulaCode;

        public ETLTranformationFormula(string formulaCode)
        {
            _formulaCode = formulaCode;
        }

        public IFrameworkServer FrameServer { get; set; }

        public string FullCode { get; private set; }

        public string Errors { get; private set; }

        public bool Compile()
        {
            FullCode = string.Format(
                "using System;{0}using System.Collections.Generic;{0}{0}namespace Zallavel.Software.ETL.EXT.Formulas{0}{{{0}" +
                "    public class ETLFormula{0}    {{{0}        public object Execute(IDictionary<string, object> campos){0}        {{{0}" +
                "{1}{0}        }}{0}    }}{0}}}{0}", Environment.NewLine, _formulaCode);

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerParameters parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
                parameters.ReferencedAssemblies.Add("System.dll");
                // Apart from the compiler's default core library, only System.dll is referenced,
                // so types from any other assembly do not resolve.
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, FullCode);
                StringBuilder errors = new StringBuilder();
                // Warnings are dropped, so Errors is empty exactly when Compile returns true.
                foreach (CompilerError error in results.Errors)
                    if (!error.IsWarning)
                        errors.AppendLine(string.Format("Linha {0}: {1}", error.Line, error.ErrorText));
                Errors = errors.ToString();
                return errors.Length == 0;
            }
        }
    }
}
