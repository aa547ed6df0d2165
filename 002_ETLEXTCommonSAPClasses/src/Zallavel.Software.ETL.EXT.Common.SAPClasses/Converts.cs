/*
 * Converts values between .NET types and the raw byte buffers, unmanaged memory and text forms
 * used when moving field data to and from RFC calls. Packed decimals go through two
 * InteropFunctions routines: DecimalToRawBCDBytes builds a signed text number and has it packed,
 * and RawBCDBytesToDecimal unpacks bytes to text and then parses that text into a decimal. The
 * parse also cross-checks two readings of the same value and writes any mismatch, negative value
 * or parse failure, with a snapshot of the current culture settings, to hourly text files in a
 * shared folder. Integer and double helpers read bytes in machine order or reverse them, depending
 * on an IntegerType flag. Character fields are encoded with the shared _encoding, padded according
 * to RFCTYPE and the shared IsUnicode flag, and mapped to and from invariant-style text for SOAP.
 */
using System;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Globalization;
using System.Collections.Generic;

using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class Converts
	{
		/// <summary>
		/// Process-wide switch read by StringToRawBytes: when true, DATE, TIME and NUM values are
		/// zero-padded to half the byte length.
		/// </summary>
		public static bool IsUnicode = false;

        /// <summary>
        /// Single shared encoding for every string-to-byte and byte-to-string conversion in this
        /// class.
        /// </summary>
        internal static Encoding _encoding = System.Text.Encoding.GetEncoding(1252);

        /// <summary>
        /// Lookup from code page string to table index, built on the first GetCodepage call and
        /// reused afterwards.
        /// </summary>
        private static Dictionary<string, int> dictCodepage = null;

        /// <summary>
        /// Maps six specific code page strings to replacement strings and returns "1100" for null
        /// or any other input, so the result is always a key in the GetCodepage table.
        /// </summary>
        internal static string ConvertCodepage(string codepage)
        {
            if (codepage != null)
            {
                if (codepage == "0120")
                {
                    return "1100";
                }
                else
                {
                    if (codepage == "0410")
                    {
                        return "1404";
                    }
                    else
                    {
                        if (codepage == "0500")
                        {
                            return "1504";
                        }
                        else
                        {
                            if (codepage == "0610")
                            {
                                return "1614";
                            }
                            else
                            {
                                if (codepage == "0700")
                                {
                                    return "1704";
                                }
                                else
                                {
                                    if (codepage == "0800")
                                    {
                                        return "1804";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return "1100";
        }
        /// <summary>
        /// Resolves a code page string to a .NET code page number through the lazily built index
        /// table and the switch below, and falls back to 1252 for null or unknown keys.
        /// </summary>
        internal static int GetCodepage(string codepage)
        {
            if (codepage != null)
            {
                // The table is filled in a local variable and published only once it holds all 28
                // keys, so a lookup never sees a partly filled table.
                if (dictCodepage == null)
                {
                    Dictionary<string, int> dict = new Dictionary<string, int>(28);
                    dict.Add("1100", 0);
                    dict.Add("1160", 1);
                    dict.Add("4102", 2);
                    dict.Add("4103", 3);
                    dict.Add("4110", 4);
                    dict.Add("8604", 5);
                    dict.Add("8000", 6);
                    dict.Add("8004", 7);
                    dict.Add("8400", 8);
                    dict.Add("8404", 9);
                    dict.Add("8500", 10);
                    dict.Add("8504", 11);
                    dict.Add("8300", 12);
                    dict.Add("8304", 13);
                    dict.Add("1404", 14);
                    dict.Add("1405", 15);
                    dict.Add("1504", 16);
                    dict.Add("1704", 17);
                    dict.Add("1614", 18);
                    dict.Add("1804", 19);
                    dict.Add("8704", 20);
                    dict.Add("1904", 21);
                    dict.Add("0120", 22);
                    dict.Add("0410", 23);
                    dict.Add("0500", 24);
                    dict.Add("0610", 25);
                    dict.Add("0700", 26);
                    dict.Add("0800", 27);

                    dictCodepage = dict;
                }

                int value;
                if (dictCodepage.TryGetValue(codepage, out value))
                {
                    // Indexes from 4 upward are shifted by two before the switch. For example,
                    // "4110" has index 4, becomes case 6 and returns 65001, while "1160" has index
                    // 1, stays case 1 and returns 1252.
                    switch (value >= 4 ? value + 2 : value)
                    {
                        case 0:
                            return 1252;
                        case 1:
                            return 1252;
                        case 2:
                            return 1201;
                        case 3:
                            return 1200;
                        case 4:
                            return 28595;
                        case 5:
                            return 28592;
                        case 6:
                            return 65001;
                        case 7:
                            return 874;
                        case 8:
                            return 932;
                        case 9:
                            return 932;
                        case 10:
                            return 936;
                        case 11:
                            return 936;
                        case 12:
                            return 949;
                        case 13:
                            return 949;
                        case 14:
                            return 950;
                        case 15:
                            return 950;
                        case 16:
                            return 1250;
                        case 17:
                            return 1250;
                        case 18:
                            return 1251;
                        case 19:
                            return 1253;
                        case 20:
                            return 1254;
                        case 21:
                            return 1255;
                        case 22:
                            return 1256;
                        case 23:
                            return 1257;
                        case 24:
                            return 1252;
                        case 25:
                            return 1250;
                        case 26:
                            return 1251;
                        case 27:
                            return 1254;
                    }
                }
            }
            return 1252;
        }

        /// <summary>
        /// Copies Length bytes one at a time with no bounds checks, so both arrays must hold the
        /// requested range or an IndexOutOfRangeException is thrown.
        /// </summary>
        public static void CopyBytes(byte[] Source, ref byte[] Destination, int SourceOffset, int DestinationOffset, int Length)
        {
            for (int cnt = 0; cnt < Length; cnt++)
            {
                Destination[DestinationOffset + cnt] = Source[SourceOffset + cnt];
            }
        }

        /// <summary>
        /// Packs a decimal into Length bytes of packed BCD by building a right-aligned signed text
        /// number and passing it to RfcConvertCharToBcd. Any failure, including a non-OK status, is
        /// logged to the event log and rethrown as a plain Exception that carries the inputs and
        /// culture details.
        /// </summary>
        public static byte[] DecimalToRawBCDBytes(decimal val, int Length, int Decimals)
        {

            string dados = string.Format("val = {0} , Length = '{1}' , Decimals ='{2}' ", val, Length, Decimals);
            try
            {
                string valor;
                long numnew = 0;

                // Scales to an integer by the number of decimals and truncates toward zero: 12.345
                // with Decimals 2 becomes 1234.5, then 1234.
                numnew = (long)(val * (decimal)Math.Pow(10, Decimals));
                string str = Math.Abs(numnew).ToString();

                // Re-inserts the decimal point using digit positions, not the current culture, so
                // the text always uses '.'.
                if (Decimals > 0)
                {

                    // Values with no integer digits get a leading "0.". For example, 0.05 with
                    // Decimals 2 and Length 3 gives "5", padded to "005", then "0.05".
                    if (!(str.Length > Decimals))
                    {
                        str = str.PadLeft(Length, '0');
                        valor = "0." + str.Substring(str.Length - Decimals, Decimals);
                    }
                    else
                        valor = str.Substring(0, str.Length - Decimals) + "." + str.Substring(str.Length - Decimals, Decimals);
                }
                else
                    valor = str;


                // The sign is a trailing character, '-' or a space, so -12.34 becomes "12.34-" and
                // 12.34 becomes "12.34 ".
                if (numnew < 0)
                    valor += "-";
                else
                    valor += " ";

                // Right-aligns the text in twice the byte count, which is the character width
                // handed to the packer.
                valor = valor.PadLeft(Length * 2, ' ');

                IntPtr pStorage = GetNewPointer(Length);

                // Decimals is passed by reference as the interop signature requires; the packed
                // result lands in the unmanaged buffer of Length bytes.
                int status = InteropFunctions.RfcConvertCharToBcd(valor, valor.Length, ref Decimals, pStorage, Length);

                // The unmanaged buffer is freed before throwing. The outer catch then logs and
                // wraps this ERPException as well.
                if (status != (int)RFC_RC.RFC_OK)
                {
                    DestroyPointer(pStorage);
                    throw new ERPException("RfcConvertCharToBcd returned " + status.ToString() + " Source: " + valor);
                }

                byte[] Resultado = new byte[Length];
                Marshal.Copy(pStorage, Resultado, 0, Length);

                DestroyPointer(pStorage);

                return Resultado;
            }
            catch (Exception e)
            {
                // The dados string was captured before the try so that the original inputs appear
                // in the log even if the conversion throws.
                string msg =string.Format("Falha na Conversão  InteropFunctions.RfcConvertBcdToChar dos dados: ({0}) Erro: '{1}' - StackTrace: '{2}'",
                   dados, e.Message, e.StackTrace) + CultureInfoText();
                ETLUtils.ETLWriteEventLog("PW.ETL", msg, EventLogEntryType.Error);
                throw new Exception(msg);
            }

        }


        /// <summary>
        /// Releases memory obtained from GetNewPointer or RawBytesToPointer; each pointer must be
        /// freed exactly once.
        /// </summary>
        public static void DestroyPointer(IntPtr dest)
        {
            Marshal.FreeHGlobal(dest);
        }

        /// <summary>
        /// Writes the 8 machine-order bytes of the double into a zeroed array of Length bytes.
        /// Length must be at least 8 or CopyTo throws.
        /// </summary>
        public static byte[] DoubleToRawBytes(double src, int Length)
        {
            byte[] dest = new byte[Length];
            BitConverter.GetBytes(src).CopyTo(dest, 0);
            return dest;
        }

        /// <summary>
        /// Allocates Length bytes of unmanaged memory, retrying up to three attempts in total and
        /// rethrowing the last failure. The caller owns the pointer and must release it with
        /// DestroyPointer.
        /// </summary>
        public static IntPtr GetNewPointer(int Length)
        {
            IntPtr pointer;

            try
            {
                pointer = Marshal.AllocHGlobal(Length);
            }
            catch (System.Exception)
            {
                try
                {
                    pointer = Marshal.AllocHGlobal(Length);
                }
                catch (System.Exception)
                {
                    try
                    {
                        pointer = Marshal.AllocHGlobal(Length);
                    }
                    catch (System.Exception)
                    {
                        throw;
                    }
                }
            }
            return pointer;
        }

        /// <summary>
        /// Takes the first Length bytes of the machine-order Int32 bytes. Length must not exceed 4,
        /// since BitConverter yields exactly four bytes here.
        /// </summary>
        public static byte[] Int32ToRawBytes(int src, int Length)
        {
            byte[] Resultado = new byte[Length];
            CopyBytes(BitConverter.GetBytes(src), ref Resultado, 0, 0, Length);
            return Resultado;
        }

        /// <summary>
        /// Unpacks Length BCD bytes at Offset into text through RfcConvertBcdToChar, then derives
        /// two decimals from that text. One comes from a scan for sign, digits and point; the other
        /// comes from splitting on '.'. The first, parsed with the invariant culture, is returned.
        /// The second is used for the negative and mismatch checks, and is the fallback result when
        /// the first cannot be parsed.
        /// </summary>
        public static decimal RawBCDBytesToDecimal(string campo, byte[] RawBytes, int Offset, int Length, int Decimals)
        {
            string dados = string.Empty;
            try
            {
                // The whole input array is Base64-encoded only for diagnostics; a failure here
                // just replaces the text and does not stop the conversion.
                dados = Convert.ToBase64String(RawBytes);
            }
            catch (System.Exception)
            {
                dados = "Falha ao obter Base64String do byte[] RawBytes";
            }
            string Teste = string.Format("campo = {0} , Offset = '{1}', Length = '{2}' , Decimals ='{3}' ,  RawBytes(Base64String) = '{4}'",
                campo, Offset, Length, Decimals, dados);

            Int32 ret;
            IntPtr pStorage = IntPtr.Zero;
            StringBuilder stBuilder;

            try
            {
                // The unmanaged copy is freed in the finally block whether the interop call
                // succeeds, fails or throws.
                pStorage = Marshal.AllocHGlobal(Length);
                Marshal.Copy(RawBytes, Offset, pStorage, Length);
                // Each byte holds two digits, so Length * 2 characters plus two extra cover the
                // digits with room for the point and sign.
                stBuilder = new StringBuilder(Length * 2 + 2);
                ret = InteropFunctions.RfcConvertBcdToChar(pStorage, Length, Decimals, stBuilder, Length * 2 + 2);
            }
            catch (Exception e)
            {
                ETLUtils.ETLWriteEventLog("PW.ETL",
                    string.Format("Falha na Conversão  InteropFunctions.RfcConvertBcdToChar dos dados: ({0}) - Erro: '{1}' - StackTrace: '{2}'", Teste, e.Message, e.StackTrace) +
                       CultureInfoText()
                    , EventLogEntryType.Error);
                throw;
            }
            finally
            {
                // Skips the free when allocation itself threw, leaving pStorage at IntPtr.Zero.
                if (pStorage != IntPtr.Zero)
                    DestroyPointer(pStorage);
            }

            // A non-OK status is logged and then thrown as ERPException; no parsing is attempted.
            if (ret != (int)RFC_RC.RFC_OK)
            {
                ETLUtils.ETLWriteEventLog("PW.ETL", string.Format("Falha na Conversão RawBCDBytesToDecimal dos dados: ({0})", Teste) + CultureInfoText(), EventLogEntryType.Error);
                throw new ERPException(string.Format("Falha na Conversão do Campo: '{0}' RawBCDBytesToDecimal: Erro InteropFunctions.RfcConvertBcdToChar retornou: '{1}'",
                    campo, ret.ToString()) + CultureInfoText());
            }

            bool IsNegativo = false;
            decimal retorno;
            string decString = stBuilder.ToString();
            try
            {
                Teste = string.Format("stBuilder.ToString() = '{0}' , {1}", decString, Teste);

                // Scans for inicio, the first digit, and decIndex, the first '.' that still has
                // Decimals characters after it. fim is then either decIndex + Decimals or the last
                // digit of the run that starts at inicio.
                if (!(string.IsNullOrEmpty(decString)))
                {
                    char[] caracteres = decString.ToCharArray();
                    int? inicio = null;
                    int? decIndex = null;
                    int? fim = null;
                    for (int i = 0; i < caracteres.Length; i++)
                    {
                        if (!inicio.HasValue)
                        {
                            int temp;
                            if (int.TryParse(caracteres[i].ToString(), out temp))
                            {
                                inicio = i;
                            }
                        }

                        // The (i + Decimals) < Length test rejects a point too close to the end to
                        // hold all the decimal digits.
                        if (!decIndex.HasValue && decString.Contains(".") && caracteres[i].ToString() == "." && (i + Decimals) < caracteres.Length)
                            decIndex = i;
                    }
                    // Retorna o nro com decimal
                    if (decIndex.HasValue && caracteres.Length > (decIndex + Decimals))
                    {
                        fim = decIndex + Decimals;
                    }
                    else
                    {
                        // Without a usable point, fim becomes the end of the first unbroken run of
                        // digits. For "  123 " this gives inicio 2 and fim 4, so decString is
                        // "123".
                        for (int i = inicio.Value; i < caracteres.Length; i++)
                        {
                            int temp;
                            if (int.TryParse(caracteres[i].ToString(), out temp))
                                fim = i;
                            else
                            {
                                break;
                            }
                        }
                    }

                    // Trims decString to the digits from inicio to fim and prefixes '-' when the
                    // character right after fim is '-'. For "   12.34-" with Decimals 2: inicio is
                    // 3, decIndex is 5, fim is 7, and the result is "-12.34".
                    if (inicio.HasValue && fim.HasValue)
                    {
                        if ((caracteres.Length > (fim + 1)) && caracteres[fim.Value + 1] == '-')
                        {
                            decString = string.Format("-{0}", decString.Substring(inicio.Value, fim.Value - inicio.Value + 1));
                        }
                        else
                            decString = decString.Substring(inicio.Value, fim.Value - inicio.Value + 1);

                    }
                    else
                    {
                        //formata retorno em Nro Válido
                        string decimalValido = DecimalStringFromCharArray(caracteres);
                        if (!string.IsNullOrEmpty(decimalValido))
                            decString = decimalValido;
                    }

                    // Records the sign separately for the split-based calculation below, using the
                    // same trailing '-' test.
                    if (caracteres.Length > (fim + 1) && caracteres[fim.Value + 1].ToString() == "-")
                        IsNegativo = true;
                }

                string sNum, sDec;
                // The second reading splits the raw text on '.' and drops the last character of
                // the fractional part, which is the sign position. "   12.34-" gives sNum "   12"
                // and sDec "34".
                if (Decimals > 0)
                {
                    // With Decimals above zero, text without a '.' is treated as malformed: it is
                    // logged and thrown, and the catch below may still recover a value from
                    // decString.
                    string[] temp = (stBuilder.ToString().Split('.'));

                    if (temp.GetLength(0) < 2)
                    {
                        string msgaux = string.Format("Falha na Conversão RawBCDBytesToDecimal. Formato não esperado para o valor: '{0}', (dados = {1})",stBuilder.ToString(), Teste);
                        ETLUtils.ETLWriteEventLog("PW.ETL", msgaux + CultureInfoText(), EventLogEntryType.Error);
                        throw new ERPException(string.Format("Falha na Conversão do Campo: '{0}' RawBCDBytesToDecimal.Formato não esperado para o valor: '{1}', Comprimento = '{2}', Decimais = '{3}'.",
                         campo, decString, Length, Decimals) + CultureInfoText());
                    }

                    sNum = temp[0];
                    sDec = temp[1].Substring(0, temp[1].Length - 1);
                }
                else
                {
                    // With no decimals, only the trailing sign character is removed, and sDec "0"
                    // adds nothing.
                    sNum = stBuilder.ToString().Substring(0, stBuilder.ToString().Length - 1);
                    sDec = "0";
                }
                // Combines integer and scaled fraction, then negates when needed: (12 + 34 / 100)
                // * -1 = -12.34. Convert.ToDecimal here uses the current culture.
                if (IsNegativo)
                    retorno = (Convert.ToDecimal(sNum) + Math.Abs(Convert.ToDecimal(sDec)) / Convert.ToDecimal(Math.Pow(10, Decimals))) * -1;
                else
                    retorno = Convert.ToDecimal(sNum) + Convert.ToDecimal(sDec) / Convert.ToDecimal(Math.Pow(10, Decimals));
            }
            catch (Exception exe)
            {
                string msgError = string.Format("Erro na Conversão RawBCDBytesToDecimal do Campo: '{0}' - valores decString: '{1}' (- dados = '{2}'). Erro: '{3}'.",
                campo, decString, Teste, exe.Message);

                decimal valOut;

                // Recovers from a failed split-based parse when decString is a valid
                // invariant-culture number: that value is used and the event is logged. Otherwise
                // the error is logged and thrown.
                if (!string.IsNullOrEmpty(decString) && decimal.TryParse(decString, NumberStyles.Number, CultureInfo.InvariantCulture, out valOut))
                {
                    msgError = string.Format("{0} - Usando Valor decString:'{1}'", msgError, decString);
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError + CultureInfoText(), EventLogEntryType.Error);
                    EscreveDocAnalise(msgError, "ErroTesteConversao");
                }
                else
                {
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError + CultureInfoText(), EventLogEntryType.Error);
                    EscreveDocAnalise(msgError, "ErroTesteConversao");
                    throw new Exception(msgError + CultureInfoText());
                }

                retorno = valOut;
            }

            //04/09/2015: Teste Conversão 
            try
            {
                // decString is parsed with the invariant culture, so '.' is the decimal point
                // regardless of the machine's regional settings.
                decimal testDecimal = Convert.ToDecimal(decString, CultureInfo.InvariantCulture);

                if (retorno < 0)
                {
                    string mngAux = string.Format("Conversão RawBCDBytesToDecimal é recebido é Negativo. Campo: '{0}' os valores num:'{1}' e decTeste: '{2}' (decString: '{3}' - dados = {4}).",
                        campo, retorno, decimal.Round(testDecimal, Decimals), decString, Teste);
                    EscreveDocAnalise(mngAux, "ValoresNegativos");
                }
                // Compares the split-based result with the invariant parse rounded to Decimals. A
                // difference is only written to the "ValoresDiferentes" file; it does not change
                // the returned value.
                if (retorno != decimal.Round(testDecimal, Decimals))
                {
                    string msg = string.Format("Falha no teste de Conversão RawBCDBytesToDecimal do Campo: '{0}' os valores são diferentes num:'{1}' e decTeste: '{2}' (decString: '{3}' - dados = {4}).",
                        campo, retorno, decimal.Round(testDecimal, Decimals), decString, Teste);
                    EscreveDocAnalise(msg, "ValoresDiferentes");
                }

                // The returned value is always the invariant parse of decString when that parse
                // succeeds.
                return testDecimal;
            }
            catch (Exception exception)
            {
                string msg = string.Format("Erro no teste de Conversão RawBCDBytesToDecimal do Campo: '{0}'  entre os valores num:'{1}' e decString: '{2}' (- dados = '{3}'). Erro: '{4}'.",
                      campo, retorno, decString, Teste, exception.Message);

                ETLUtils.ETLWriteEventLog("PW.ETL", msg + CultureInfoText(), EventLogEntryType.Error);
                EscreveDocAnalise(msg, "ErroTesteConversao");
                // When decString cannot be parsed, the split-based value is returned after
                // logging, so this method only throws from the earlier stages.
                return retorno;            
            }
        }

        /// <summary>
        /// Builds a short text block with the name and number separators of the current culture and
        /// of the current thread's culture; it is appended to every error message in this class.
        /// </summary>
        private static string CultureInfoText()
        {
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("CultureInfo-------------");
            CultureInfo ci = CultureInfo.CurrentCulture;
            strbld.AppendLine(string.Format(" CurrentCulture - Name: '{0}'; DecimalSeparator: '{1}'; GroupSeparator: '{2}'",
                ci.Name, ci.NumberFormat.NumberDecimalSeparator, ci.NumberFormat.NumberGroupSeparator));
            ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            strbld.AppendLine(string.Format(" Thread.CurrentCulture - Name: '{1}'; DecimalSeparator: '{2}'; GroupSeparator: '{3}'",
                strbld, ci.Name, ci.NumberFormat.NumberDecimalSeparator, ci.NumberFormat.NumberGroupSeparator));
            strbld.AppendLine("----------------------");
            return strbld.ToString();
        }

        /// <summary>
        /// Rebuilds a number from characters: digits are kept, spaces are skipped, and the first
        /// '.' or ',' after a digit becomes ','. A leading '-' starts the string, a later '-' is
        /// moved to the front and ends the scan, and any other character ends it. "  12.34-" yields
        /// "-12,34".
        /// </summary>
        private static string DecimalStringFromCharArray(char[] charArray)
        {
            string newString = string.Empty;
            for (int i = 0; i < charArray.Length; i++)
            {
                int temp;
                if (int.TryParse(charArray[i].ToString(), out temp))
                    newString += temp.ToString();
                else
                {
                    // Only one separator is accepted, and only after at least one digit, so a
                    // point before any digit stops the scan at the next branch.
                    if (((charArray[i].ToString() == "." || charArray[i].ToString() == ",")) && !newString.Contains(",") && !string.IsNullOrEmpty(newString))
                        newString += ",";
                    else
                    {
                        if (charArray[i].ToString() == "-")
                        {
                            if (string.IsNullOrEmpty(newString))
                                newString = "-";
                            else
                            {
                                newString = "-" + newString;
                                break;
                            }

                        }
                        else
                        {
                            // The IsNullOrEmpty test never matches, since a single character's
                            // string always has length one; only spaces are skipped.
                            if (charArray[i].ToString() == " " || string.IsNullOrEmpty(charArray[i].ToString()))
                            {
                                continue;
                            }
                            else
                                break;
                        }
                    }
                }
            }

            return newString;
        }

        /// <summary>
        /// Returns a shared analysis folder under the common application data directory, creating
        /// it and granting the built-in Users group full control on first use.
        /// </summary>
        public static string GetTempAnaliseBCDPath()
        {
            string pridenorITPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pridenor IT");
            string tempAnaliseBCDPath = Path.Combine(pridenorITPath, "TempAnaliseBCD");
            // An existing folder is returned as is, without checking or changing its permissions.
            if (!Directory.Exists(tempAnaliseBCDPath))
            {
                try
                {
                    Directory.CreateDirectory(tempAnaliseBCDPath);
                    SetUsersAccessFullControl(tempAnaliseBCDPath);
                }
                catch (Exception)
                {
                    // If creation or the permission change fails, the general temp path from
                    // ETLUtils is used, which EscreveDocAnalise detects by the missing folder
                    // name.
                    tempAnaliseBCDPath = ETLUtils.GetTempPath();
                }
            }
            return tempAnaliseBCDPath;
        }

        /// <summary>
        /// Replaces the folder's access rules with one Allow rule for the built-in Users SID,
        /// translated to an account name. The rule is inherited by child files and folders only.
        /// </summary>
        private static void SetUsersAccessFullControl(string path)
        {
            SecurityIdentifier usuarios = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            NTAccount usuariosConta = usuarios.Translate(typeof(NTAccount)) as NTAccount;

            DirectorySecurity directorySecurity = new DirectorySecurity();
            directorySecurity.AddAccessRule(new FileSystemAccessRule(
                usuariosConta,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow));
            Directory.SetAccessControl(path, directorySecurity);
        }

        //04/09/2015: Teste Conversão BCD
        private static void EscreveDocAnalise(string msg, string titulo)
        {
            // Appends msg to a text file named from titulo and the current day, month, year and
            // hour, written without padding or separators, so each title gets a new file every
            // hour. Any failure sends msg to the event log instead.
            try
            {
                string path = GetTempAnaliseBCDPath();
                // A fallback temp path gets an extra "AnaliseBCD_" prefix, so these files can be
                // told apart from other temp files.
                if (path.Contains("TempAnaliseBCD"))// GetTempAnaliseBCDPath retorna TempPath em erro....
                    path = string.Format("{0}\\{1}_{2}{3}{4}{5}h.txt", path, titulo,
                        DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.Hour);
                else
                    path = string.Format("{0}\\AnaliseBCD_{1}_{2}{3}{4}{5}h.txt", path, titulo,
                        DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.Hour);

                // A new file starts with a full culture snapshot before the first message; later
                // messages in the same hour are appended without it.
                if (!File.Exists(path))
                {
                    //Guarda count info (testes para conversões no servidor) --------
                    try
                    {
                        // If building the snapshot fails, the bare message is still written.
                        StringBuilder bldr = ValidaCultureInfo();
                        bldr.AppendLine("----------------------");
                        bldr.AppendLine(msg);
                        msg = bldr.ToString();
                    }
                    catch (Exception)
                    { }

                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.WriteLine(msg);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        sw.WriteLine(msg);
                    }
                }
            }
            catch (Exception)
            {
                // Keeps the diagnostic message when the file cannot be written, for example when
                // the folder is not writable.
                ETLUtils.ETLWriteEventLog("PW.ETL", msg, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Collects region names, date patterns, number separators and sample formatted numbers,
        /// first for CultureInfo.CurrentCulture and then for the current thread's culture, so that
        /// culture-dependent parsing differences can be seen in the analysis files.
        /// </summary>
        private static StringBuilder ValidaCultureInfo()
        {

            CultureInfo ci = CultureInfo.CurrentCulture;

            long numInt = 12345;
            // The Decimal constructor with scale 4 gives 0.6789, so the sample value is
            // 12345.6789, formatted with "N" to show group and decimal separators.
            decimal numDecJust = numInt + new Decimal(6789, 0, 0, false, 4);

            StringBuilder strAux = new StringBuilder();
            strAux.AppendLine("CurrentCulture ----------------");
            strAux.AppendLine(string.Format("The .NET Region name: {0}", GetNetCountryRegionName(ci)));
            strAux.AppendLine(string.Format("The Win32 Region name: {0}", GetWinCountryRegionName(ci)));

            strAux.AppendLine("CurrentCulture ----------------");
            strAux.AppendLine(string.Format("Name: '{0}'", ci.Name));
            strAux.AppendLine(string.Format("NativeName: '{0}'", ci.NativeName));
            strAux.AppendLine(string.Format("DisplayName: '{0}'", ci.DisplayName));
            strAux.AppendLine(string.Format("EnglishName: '{0}'", ci.EnglishName));

            strAux.AppendLine("CurrentCulture.DateTimeFormat ----------------");
            strAux.AppendLine(string.Format("DateSeparator: '{0}'", ci.DateTimeFormat.DateSeparator));
            strAux.AppendLine(string.Format("ShortDate: '{0}'", ci.DateTimeFormat.ShortDatePattern));
            strAux.AppendLine(string.Format("LongDate: '{0}'", ci.DateTimeFormat.LongDatePattern));
            strAux.AppendLine(string.Format("ShortTime: '{0}'", ci.DateTimeFormat.ShortTimePattern));
            strAux.AppendLine(string.Format("LongTime: '{0}'", ci.DateTimeFormat.LongTimePattern));

            strAux.AppendLine("CurrentCulture.NumberFormat ----------------");

            strAux.AppendLine(string.Format("DecimalSeparator: '{0}'", ci.NumberFormat.NumberDecimalSeparator));
            strAux.AppendLine(string.Format("DecimalDigits: '{0}'", ci.NumberFormat.NumberDecimalDigits));

            strAux.AppendLine(string.Format("GroupSeparator: '{0}'", ci.NumberFormat.NumberGroupSeparator));
            strAux.AppendLine(string.Format("GroupSizes: '{0}'", numInt.ToString("N", ci.NumberFormat)));

            strAux.AppendLine(string.Format("NegativeSign: '{0}'", ci.NumberFormat.NegativeSign));
            strAux.AppendLine(string.Format("Ex.NegativeSign: '{0}'", (-numInt).ToString("N", ci)));
            strAux.AppendLine(string.Format("Zeros a Esquerda: '{0}'", (numDecJust).ToString("N", ci)));

            strAux.AppendLine(string.Format("CurrencySymbol: '{0}'", ci.NumberFormat.CurrencySymbol));

            strAux.AppendLine(string.Format("Ex.Positivo: '{0}'", (numDecJust).ToString("N", ci)));
            strAux.AppendLine(string.Format("Ex.Negativo: '{0}'", (-numDecJust).ToString("N", ci)));
            strAux.AppendLine("----------------------------------------------------------------");

            ci = System.Threading.Thread.CurrentThread.CurrentCulture;

            strAux.AppendLine("Thread.CurrentThread ----------------");
            strAux.AppendLine(string.Format("ManagedThreadId: '{0}'", System.Threading.Thread.CurrentThread.ManagedThreadId));
            strAux.AppendLine(string.Format("The .NET Region name: {0}", GetNetCountryRegionName(ci)));
            strAux.AppendLine(string.Format("The Win32 Region name: {0}", GetWinCountryRegionName(ci)));

            strAux.AppendLine("Thread.CurrentCulture ----------------");
            strAux.AppendLine(string.Format("Name: '{0}'", ci.Name));
            strAux.AppendLine(string.Format("NativeName: '{0}'", ci.NativeName));
            strAux.AppendLine(string.Format("DisplayName: '{0}'", ci.DisplayName));
            strAux.AppendLine(string.Format("EnglishName: '{0}'", ci.EnglishName));

            strAux.AppendLine("Thread.CurrentCulture.DateTimeFormat ----------------");
            strAux.AppendLine(string.Format("DateSeparator: '{0}'", ci.DateTimeFormat.DateSeparator));
            strAux.AppendLine(string.Format("ShortDate: '{0}'", ci.DateTimeFormat.ShortDatePattern));
            strAux.AppendLine(string.Format("LongDate: '{0}'", ci.DateTimeFormat.LongDatePattern));
            strAux.AppendLine(string.Format("ShortTime: '{0}'", ci.DateTimeFormat.ShortTimePattern));
            strAux.AppendLine(string.Format("LongTime: '{0}'", ci.DateTimeFormat.LongTimePattern));

            strAux.AppendLine("Thread.CurrentCulture.NumberFormat ----------------");

            strAux.AppendLine(string.Format("DecimalSeparator: '{0}'", ci.NumberFormat.NumberDecimalSeparator));
            strAux.AppendLine(string.Format("DecimalDigits: '{0}'", ci.NumberFormat.NumberDecimalDigits));

            strAux.AppendLine(string.Format("GroupSeparator: '{0}'", ci.NumberFormat.NumberGroupSeparator));
            strAux.AppendLine(string.Format("GroupSizes: '{0}'", numInt.ToString("N", ci.NumberFormat)));

            strAux.AppendLine(string.Format("NegativeSign: '{0}'", ci.NumberFormat.NegativeSign));
            strAux.AppendLine(string.Format("Ex.NegativeSign: '{0}'", (-numInt).ToString("N", ci)));
            strAux.AppendLine(string.Format("Zeros a Esquerda: '{0}'", (numDecJust).ToString("N", ci)));

            strAux.AppendLine(string.Format("CurrencySymbol: '{0}'", ci.NumberFormat.CurrencySymbol));

            strAux.AppendLine(string.Format("Ex.Positivo: '{0}'", (numDecJust).ToString("N", ci)));
            strAux.AppendLine(string.Format("Ex.Negativo: '{0}'", (-numDecJust).ToString("N", ci)));
            strAux.AppendLine("----------------------------------------------------------------");
            return strAux;
        }

        /// <summary>
        /// Returns the English region name for the culture's LCID, or an empty string when
        /// RegionInfo rejects it, for instance for a neutral culture.
        /// </summary>
        private static string GetNetCountryRegionName(CultureInfo ci)
        {
            try
            {
                RegionInfo ri = new RegionInfo(ci.LCID);
                return ri.EnglishName;
            }
            catch
            {
                return String.Empty;
            }
        }

        
        /// <summary>
        /// Win32 locale query type used to request the English country name from GetLocaleInfo.
        /// </summary>
        private const int LOCALE_SENGCOUNTRY = 0x1002;

        /// <summary>
        /// Win32 locale query in its Unicode form. With a null buffer and size zero it returns the
        /// required size in characters, including the terminator.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetLocaleInfo(int Locale, int LCType,
          [Out] StringBuilder lpLCData, int cchData);

        private static string GetWinCountryRegionName(CultureInfo ci)
        {
            // The first call only measures the needed buffer; the second fills it. A zero return
            // means failure and yields an empty string.
            int Sz = GetLocaleInfo(ci.LCID, LOCALE_SENGCOUNTRY, null, 0);
            StringBuilder Result = new StringBuilder(Sz);
            int Done = GetLocaleInfo(ci.LCID, LOCALE_SENGCOUNTRY, Result, Sz);
            if (Done != 0)
                return Result.ToString();
            else
                return String.Empty;
        }
		//04/09/2015: Teste Conversão BCD----->

		public static double RawBytesToDouble(byte[] RawBytes, int Offset, int Length, int IntegerType)
		{
			// IntegerType 1 reads 8 bytes at Offset in machine order; Length is then ignored.
			if (IntegerType == 1)
			{
				return BitConverter.ToDouble(RawBytes, Offset);
			}
			else
			{
				// Any other IntegerType reverses the Length bytes before reading. Length must be
				// at least 8 for BitConverter to read a double.
				byte[] Bytes = new byte[Length];

				for (int cnt = 0; cnt < Length; cnt++)
				{
					Bytes[Length - cnt - 1] = RawBytes[Offset + cnt];
				}
				return BitConverter.ToDouble(Bytes, 0);
			}
		}

		/// <summary>
		/// Copies the first Length bytes of src into memory the caller already owns; nothing is
		/// allocated or freed here.
		/// </summary>
		public static void RawBytesToExistingPointer(byte[] src, int Length, IntPtr dest)
		{
			Marshal.Copy(src, 0, dest, Length);
		}

		/// <summary>
		/// Reads a 1-, 2- or 4-byte integer at Offset. IntegerType 1 uses machine byte order,
		/// IntegerType 2 uses most-significant-byte-first order, and any other type throws
		/// ERPException.
		/// </summary>
		public static int RawBytesToInt32(byte[] RawBytes, int Offset, int Length, int IntegerType)
		{
			if (IntegerType == 1)
			{
				if (Length == 2)
				{
					// A 2-byte value is sign-extended through Int16, while a 1-byte value is
					// returned unsigned, from 0 to 255.
					return BitConverter.ToInt16(RawBytes, Offset);
				}
				else if (Length == 1)
				{
					return RawBytes[Offset];
				}
				else
				{
					return BitConverter.ToInt32(RawBytes, Offset);
				}

			}
			else if (IntegerType == 2)
			{
				int Resultado=0;
				// Each byte is weighted by its position, first byte highest: bytes 00 00 01 02
				// give 1 * 0x100 + 2 = 258.
				if (Length == 4)
				{
					for (int cnt = 0; cnt < Length; cnt++)
					{
						switch (cnt)
						{
							case 3:
								Resultado += RawBytes[Offset + cnt];
								break;
							case 2:
								Resultado += RawBytes[Offset + cnt] * 0x100;
								break;
							case 1:
								Resultado += RawBytes[Offset + cnt] * 0x10000;
								break;
							case 0:
								Resultado += RawBytes[Offset + cnt] * 0x1000000;
								break;
						}
					}
					return Resultado;
				}
				else if (Length==2)
				{
					// Same weighting over two bytes, unsigned: bytes FF FE give 0xFF * 0x100 +
					// 0xFE = 65534.
					for (int cnt = 0; cnt < Length; cnt++)
					{
						switch (cnt)
						{
							case 1:
								Resultado += RawBytes[Offset + cnt];
								break;
							case 0:
								Resultado += RawBytes[Offset + cnt] * 0x100;
								break;
						}
					}
					return Resultado;
				}
				else
				{
					// Under IntegerType 2, any length other than 4, 2 or 1 returns 0.
					if (Length == 1)
						Resultado = RawBytes[Offset];
					return Resultado;
				}
			}
			else
			{
				throw new ERPException("IntegerType Desconhecido"+IntegerType.ToString());
			}
		}

		/// <summary>
		/// Copies Length bytes into a new unmanaged block two bytes larger, whose extra bytes are
		/// not written here. The caller owns the pointer and must free it with DestroyPointer.
		/// </summary>
		public static IntPtr RawBytesToPointer(byte[] src, int Length)
		{
			IntPtr pointer = Marshal.AllocHGlobal(Length + 2);
			Marshal.Copy(src, 0, pointer, Length);
			return pointer;
		}

		public static string RawBytesToString(byte[] RawBytes, int Offset, int Length, RFCTYPE Type)
		{
			try
			{
				// Decodes with the shared encoding; the RFCTYPE argument does not affect the
				// result.
				return _encoding.GetString(RawBytes, Offset, Length);
			}
			catch (Exception e)
			{
				throw(e);
			}
		}

		/// <summary>
		/// Pads the text for its RFC type, then encodes it with the shared encoding. Padding never
		/// truncates, so input longer than Length produces more bytes than Length.
		/// </summary>
		public static byte[] StringToRawBytes(string src, int Length, RFCTYPE type)
		{
			string dest = src;
			// Character-like types are padded on the right with spaces, and DATE, TIME and NUM on
			// the left with '0'. NUM "42" with Length 6 becomes "000042", or "042" when IsUnicode
			// is set. Any other type throws.
			if (type==RFCTYPE.CHAR || type==RFCTYPE.BYTE  || type==RFCTYPE.STRING)
				dest = dest.PadRight(Length);
			else if (!(type==RFCTYPE.DATE || type==RFCTYPE.TIME || type==RFCTYPE.NUM))
				throw new Exception("Type "+type.ToString()+" is not allowed in Converts.StringToRawBytes");
			else
				if (IsUnicode)
					dest = dest.PadLeft(Length / 2, '0');  //Unicode gambizado
				else
					dest = dest.PadLeft(Length, '0');  //Unicode gambizado

			// STRING alone passes an empty string in place of null to the encoder.
			if (type == RFCTYPE.STRING)
			{
				return _encoding.GetBytes(dest ?? "");
			}
			return _encoding.GetBytes(dest);
		}

		/// <summary>
		/// Formats a .NET value as SOAP text. BCD and FLOAT always use '.' as the decimal separator
		/// with no grouping, so 1234.5 becomes "1234.5". CHAR falls through to ToString, and
		/// unsupported types throw ERPException.
		/// </summary>
		internal static string NETToSoap(object NetValue, RFCTYPE Type)
		{
			switch (Type)
			{
				case RFCTYPE.CHAR:
					break;
				case RFCTYPE.DATE:
					return NetValue.ToString();
				case RFCTYPE.BCD:
					//03/09/2015: Alterado NumberDecimalSeparator de "," para "."
					System.Globalization.NumberFormatInfo fmt1 = new System.Globalization.NumberFormatInfo();
					// A new NumberFormatInfo starts from invariant settings; only the two
					// separators are set explicitly here.
					fmt1.NumberDecimalSeparator = ".";
					fmt1.NumberGroupSeparator = "";
					return ((decimal)NetValue).ToString(fmt1); 
				case RFCTYPE.BYTE:
					return NetValue.ToString();
				case RFCTYPE.FLOAT:
					//03/09/2015: Alterado NumberDecimalSeparator de "," para "."
					System.Globalization.NumberFormatInfo fmt2 = new System.Globalization.NumberFormatInfo();
					fmt2.NumberDecimalSeparator = ".";
					fmt2.NumberGroupSeparator = "";
					return ((double)NetValue).ToString(fmt2);
				case RFCTYPE.INT:
					return System.Convert.ToString(NetValue);
				case RFCTYPE.NUM:
					return NetValue.ToString();
				case RFCTYPE.TIME:
					return NetValue.ToString();
				default:
					throw new ERPException("NETToSoap Type=" + Type.ToString() + " não suportado neste contexto");
			}
			return NetValue.ToString();
		}

		/// <summary>
		/// Reverses NETToSoap. BCD and FLOAT are parsed with '.' as the separator and no grouping,
		/// INT uses Convert.ToInt32, and CHAR, DATE, BYTE, NUM and TIME come back as the original
		/// string.
		/// </summary>
		internal static object SOAPToNET(string SOAPValue, RFCTYPE Type)
		{
			switch (Type)
			{
				case RFCTYPE.CHAR:
					break;
				case RFCTYPE.DATE:
					return SOAPValue;
				case RFCTYPE.BCD:
					// "1234.5" parses to 1234.5 whatever the current culture, matching the text
					// NETToSoap produces.
					System.Globalization.NumberFormatInfo fmt1 = new System.Globalization.NumberFormatInfo();
					fmt1.NumberDecimalSeparator = ".";
					fmt1.NumberGroupSeparator = "";
					return Convert.ToDecimal(SOAPValue, fmt1);
				case RFCTYPE.BYTE:
					return SOAPValue;
				case RFCTYPE.FLOAT:
					System.Globalization.NumberFormatInfo fmt2 = new System.Globalization.NumberFormatInfo();
					fmt2.NumberDecimalSeparator = ".";
					fmt2.NumberGroupSeparator = "";
					return Convert.ToDouble(SOAPValue, fmt2);
				case RFCTYPE.INT:
					return System.Convert.ToInt32(SOAPValue);
				case RFCTYPE.NUM:
					return SOAPValue;
				case RFCTYPE.TIME:
					return SOAPValue;
				default:
					throw new ERPException("SOAPToNET Type=" + Type.ToString() + " não suportado neste contexto");
			}
			return SOAPValue;
		}

		/// <summary>
		/// Matches the type name exactly and case-sensitively; any other name, including lower
		/// case, throws ERPException.
		/// </summary>
		internal static RFCTYPE StringTypeToRFCType(string strType)
		{
			if (strType == "CHAR")
			{
				return RFCTYPE.CHAR;
			}
			else if (strType == "DATE")
			{
				return RFCTYPE.DATE;
			}
			else if (strType == "TIME")
			{
				return RFCTYPE.TIME;
			}
			else if (strType == "BCD")
			{
				return RFCTYPE.BCD;
			}
			else if (strType == "INT")
			{
				return RFCTYPE.INT;
			}
			else if (strType == "NUM")
			{
				return RFCTYPE.NUM;
			}
			else if (strType == "FLOAT")
			{
				return RFCTYPE.FLOAT;
			}
			else if (strType == "STRUCTURE")
			{
				return RFCTYPE.STRUCTURE;
			}
			else
			{
				throw new ERPException("Não é possível converter '" + strType + "' para um tipo RFC interno");
			}
		}

		/// <summary>
		/// Gives the .NET type used for each scalar RFC type. STRUCTURE and any other type without
		/// a scalar mapping throw ERPException, even though StringTypeToRFCType can return
		/// STRUCTURE.
		/// </summary>
		internal static System.Type RFCTypeToSystemType(RFCTYPE type)
		{
			if (type == RFCTYPE.CHAR)
			{
				return System.Type.GetType("System.String");
			}
			else if (type == RFCTYPE.DATE)
			{
				return System.Type.GetType("System.DateTime");
			}
			else if (type == RFCTYPE.TIME)
			{
				return System.Type.GetType("System.String");
			}
			else if (type == RFCTYPE.BCD)
			{
				return System.Type.GetType("System.Decimal");
			}
			else if (type == RFCTYPE.INT)
			{
				return System.Type.GetType("System.Int32");
			}
			else if (type == RFCTYPE.NUM)
			{
				return System.Type.GetType("System.String");
			}
			else if (type == RFCTYPE.FLOAT)
			{
				return System.Type.GetType("System.Double");
			}
			else
			{
				throw new ERPException("Não é possível converter o tipo RFC " + type.ToString() + " para um tipo de sistema escalar");
			}
		}

	}
}
