/*
 * Checks the static Converts helpers without any SAP connection. It covers SAP codepage numbers
 * mapped to Windows codepages, integers and doubles packed into raw bytes in both byte orders,
 * packed-decimal round trips, and padding of text by RFC type.
 */
using System.Globalization;
using System.Threading;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class ConvertsTests
    {
        [Fact]
        public void CodepagesDoSAPViramCodepagesWindows()
        {
            Assert.Equal(1252, Converts.GetCodepage("1100"));
            Assert.Equal(1200, Converts.GetCodepage("4103"));
            Assert.Equal(65001, Converts.GetCodepage("4110"));
            Assert.Equal(932, Converts.GetCodepage("8000"));
            Assert.Equal(1250, Converts.GetCodepage("1404"));
            Assert.Equal(1251, Converts.GetCodepage("1504"));
            // codepage antigo e o novo correspondente dão o mesmo codepage Windows
            Assert.Equal("1404", Converts.ConvertCodepage("0410"));
            Assert.Equal(Converts.GetCodepage("1404"), Converts.GetCodepage("0410"));
            Assert.Equal(Converts.GetCodepage("1614"), Converts.GetCodepage("0610"));
            Assert.Equal("1100", Converts.ConvertCodepage("0999"));
        }

        [Fact]
        public void InteirosEmBytesNasDuasOrdens()
        {
            // Int32ToRawBytes writes the low byte first, so 0x01020304 becomes 4,3,2,1. Reading
            // with order 1 restores the value, while order 2 reads the same bytes the other way
            // round and gives 0x04030201.
            byte[] le = Converts.Int32ToRawBytes(0x01020304, 4);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, le);
            Assert.Equal(0x01020304, Converts.RawBytesToInt32(le, 0, 4, 1));
            Assert.Equal(0x04030201, Converts.RawBytesToInt32(le, 0, 4, 2));
            // Offset 1 and length 2 skip the 9 and read 3,4 high byte first, giving 0x0304.
            Assert.Equal(0x0304, Converts.RawBytesToInt32(new byte[] { 9, 3, 4 }, 1, 2, 2));
            Assert.Equal(2.5d, Converts.RawBytesToDouble(Converts.DoubleToRawBytes(2.5d, 8), 0, 8, 1));
        }

        [Fact]
        public void DecimalCompactadoIdaEVoltaEmQualquerCultura()
        {
            var cultura = Thread.CurrentThread.CurrentCulture;
            // The thread culture is switched here and restored in finally, so no later test on
            // this thread sees the change.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                byte[] bcd = Converts.DecimalToRawBCDBytes(-1234.5m, 7, 2);
                // Seven bytes hold 13 digits plus a sign nibble. -1234.5 with 2 decimals is
                // 123450, padded to 0000000123450, and the final nibble D marks it as negative.
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x23, 0x45, 0x0D }, bcd);
                Assert.Equal(-1234.5m, Converts.RawBCDBytesToDecimal("T", bcd, 0, 7, 2));
                Assert.Equal(0.07m, Converts.RawBCDBytesToDecimal("T", Converts.DecimalToRawBCDBytes(0.07m, 4, 2), 0, 4, 2));
                Assert.Equal(42m, Converts.RawBCDBytesToDecimal("T", Converts.DecimalToRawBCDBytes(42m, 3, 0), 0, 3, 0));
                // 123456 needs six digits, but 2 bytes hold only three digits plus the sign, so
                // the conversion throws.
                Assert.Throws<System.Exception>(() => Converts.DecimalToRawBCDBytes(123456m, 2, 0));
            }
            finally { Thread.CurrentThread.CurrentCulture = cultura; }
        }

        [Fact]
        public void TextoPreenchidoConformeOTipo()
        {
            // CHAR pads text with spaces on the right, NUM pads digits with zeros on the left, and
            // StringToRawBytes refuses INT.
            Assert.Equal("AB  ", Converts.RawBytesToString(Converts.StringToRawBytes("AB", 4, RFCTYPE.CHAR), 0, 4, RFCTYPE.CHAR));
            Assert.Equal("0042", Converts.RawBytesToString(Converts.StringToRawBytes("42", 4, RFCTYPE.NUM), 0, 4, RFCTYPE.NUM));
            Assert.Throws<System.Exception>(() => Converts.StringToRawBytes("1", 4, RFCTYPE.INT));
        }
    }
}
