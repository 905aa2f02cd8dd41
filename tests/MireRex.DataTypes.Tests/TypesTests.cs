/*
 * Tests the three document types CPF, CNPJ and CPFCNPJ, acting on them the way SQL Server would
 * without needing a server. Text is parsed with or without punctuation, then checked for validity,
 * kind, head office or branch, region, printed forms and conversions between the types. Storage
 * tests pass each value through the Write and Read helpers, which copy a column's round trip, and
 * then compare sizes, byte order and the value that comes back. Null values get their own check.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using Microsoft.SqlServer.Server;
using Xunit;

namespace MireRex.DataTypes.Tests
{
    /// <summary>
    /// Every test builds values only through Parse, Null or the cross-type Parse methods, so the
    /// parsing rules sit under every assertion.
    /// </summary>
    public class TypesTests
    {
        // Stores a value as a column does: Write into bytes.
        private static byte[] Write<T>(T value) where T : IBinarySerialize
        {
            // Disposing the writer is not needed, because ToArray reads the stream's whole buffer
            // whatever the position.
            MemoryStream column = new MemoryStream();
            value.Write(new BinaryWriter(column));
            return column.ToArray();
        }

        // Loads a stored value as SQL Server does: Read into a new value.
        private static T Read<T>(byte[] stored) where T : IBinarySerialize, new()
        {
            // Needs a parameterless constructor, the same empty instance the type must offer
            // before Read can fill it.
            T loaded = new T();
            loaded.Read(new BinaryReader(new MemoryStream(stored)));
            return loaded;
        }

        [Fact]
        public void Cpf_ParsesAndChecksBothCheckDigits()
        {
            // By the standard mod-11 rule, the root 111444777 with weights 10 down to 2 sums to
            // 162. Since 162 mod 11 is 8, the first digit is 11-8=3. Adding that 3 with weights 11
            // down to 2 sums to 204, which is 6 mod 11, so the second digit is 5. That makes 35
            // valid and 36 invalid.
            CPF cpf = CPF.Parse("111.444.777-35");
            Assert.True(cpf.IsValid);
            Assert.Equal("111444777", cpf.Sequencial);
            Assert.Equal("35", cpf.DigitoVerificacao);
            // First check digit 0 and not 0, through both types.
            foreach (string valid in new[] { "123.456.789-09", "111.444.777-35", "529.982.247-25", "000.000.001-91" })
            {
                Assert.True(CPF.Parse(valid).IsValid, valid);
                Assert.True(CPFCNPJ.Parse(valid).IsValid, valid);
            }
            Assert.False(CPF.Parse("111.444.777-36").IsValid);
            Assert.False(CPFCNPJ.Parse("111.444.777-36").IsValid);
        }

        [Fact]
        public void Cnpj_ParsesAndChecks()
        {
            CNPJ cnpj = CNPJ.Parse("11.222.333/0001-81");
            Assert.True(cnpj.IsValid);
            // The eight-digit root comes back padded to nine digits with a leading zero, so
            // Sequencial has the same width in CNPJ as in CPF.
            Assert.Equal("011222333", cnpj.Sequencial);
            Assert.Equal("0001", cnpj.Filial);
            Assert.Equal("81", cnpj.DigitoVerificacao);
            Assert.False(CNPJ.Parse("11.222.333/0001-82").IsValid);
        }

        [Fact]
        public void CpfCnpj_TellsCpfFromCnpjByLength()
        {
            CPFCNPJ cpf = CPFCNPJ.Parse("111.444.777-35");
            CPFCNPJ cnpj = CPFCNPJ.Parse("11.222.333/0001-81");
            Assert.True(cpf.IsCPF);
            Assert.False(cpf.IsCNPJ);
            Assert.True(cnpj.IsCNPJ);
            Assert.False(cnpj.IsCPF);
            Assert.True(cnpj.IsValid);
            Assert.False(CPFCNPJ.Parse("11.222.333/0001-82").IsValid);
        }

        [Fact]
        public void Printing_PlainFormattedAndAsNumber()
        {
            CPF cpf = CPF.Parse("000.000.001-91");
            Assert.Equal("00000000191", cpf.ToString());
            Assert.Equal("000.000.001-91", cpf.ToFormmatedString());
            // ToNumber drops the leading zeros that ToString keeps, so 00000000191 becomes 191.
            Assert.Equal(191m, cpf.ToNumber());

            // Fourteen plain digits parse as well, and the value prints as fifteen digits because
            // of the padded root.
            CNPJ cnpj = CNPJ.Parse("11222333000181");
            Assert.Equal("011222333000181", cnpj.ToString());
            Assert.Equal("011.222.333/0001-81", cnpj.ToFormmatedString());
            Assert.Equal(11222333000181m, cnpj.ToNumber());

            // A short input such as 191 is taken as a CPF and zero-filled to eleven digits, not to
            // a CNPJ's fifteen.
            Assert.Equal("00000000191", CPFCNPJ.Parse("191").ToString());
            Assert.Equal("000.000.001-91", CPFCNPJ.Parse("191").ToFormmatedString());
            Assert.Equal(191m, CPFCNPJ.Parse("191").ToNumber());
            Assert.Equal("011222333000181", CPFCNPJ.Parse("11222333000181").ToString());
            Assert.Equal("011.222.333/0001-81", CPFCNPJ.Parse("11222333000181").ToFormmatedString());
            Assert.Equal(11222333000181m, CPFCNPJ.Parse("11222333000181").ToNumber());
        }

        [Fact]
        public void CpfCnpj_ReadsTheBranchAsOneNumber()
        {
            Assert.True(CPFCNPJ.Parse("11.222.333/0001-81").IsMatriz);
            Assert.False(CPFCNPJ.Parse("11.222.333/0001-81").IsFilial);
            // 0256 has two nonzero branch digits. It must still count as a branch, which shows the
            // four digits are read as one number and not digit by digit.
            foreach (string branch in new[] { "11.222.333/0002-62", "11.222.333/0256-80" })
            {
                Assert.True(CPFCNPJ.Parse(branch).IsFilial, branch);
                Assert.False(CPFCNPJ.Parse(branch).IsMatriz, branch);
            }
        }

        [Fact]
        public void HeadOfficeAndBranch()
        {
            Assert.True(CNPJ.Parse("11.222.333/0001-81").IsMatriz);
            Assert.False(CNPJ.Parse("11.222.333/0001-81").IsFilial);
            Assert.True(CNPJ.Parse("11.222.333/0256-80").IsFilial);
            Assert.False(CNPJ.Parse("11.222.333/0256-80").IsMatriz);

            CNPJ cnpj = CNPJ.Parse("11.222.333/0256-80");
            // The head office can be named by its root alone or by its full formatted CNPJ with
            // branch 0001. Both must match.
            Assert.True(cnpj.IsBranchOf("11.222.333"));
            Assert.True(cnpj.IsBranchOf("11.222.333/0001-81"));
            Assert.False(cnpj.IsBranchOf("11.222.334"));
            CPFCNPJ cpfCnpj = CPFCNPJ.Parse("11.222.333/0256-80");
            Assert.True(cpfCnpj.IsBranchOf("11.222.333"));
            Assert.True(cpfCnpj.IsBranchOf("11.222.333/0001-81"));
            Assert.False(cpfCnpj.IsBranchOf("11.222.334"));
            // A CPF is never a branch, even when its root equals the argument.
            Assert.False(CPFCNPJ.Parse("111.444.777-35").IsBranchOf("111444777"));
            // A full CNPJ that lost its leading zeros, as a number column gives it.
            Assert.True(CNPJ.Parse("01.222.333/0002-09").IsBranchOf("1222333000128"));
            Assert.True(CPFCNPJ.Parse("01.222.333/0002-09").IsBranchOf("1222333000128"));
        }

        [Fact]
        public void Registrado_TellsTheRegionOfACpf()
        {
            Assert.Equal("PR ou (or) SC", CPF.Parse("123.456.789-09").Registrado);
            Assert.Equal("PR ou (or) SC", CPFCNPJ.Parse("123.456.789-09").Registrado);
            Assert.Null(CPFCNPJ.Parse("11.222.333/0001-81").Registrado);
        }

        [Fact]
        public void Conversions_KeepNumberValidityAndKind()
        {
            // Converting keeps the digits and the kind exactly, even when the check digits are
            // wrong.
            CPFCNPJ fromCpf = CPFCNPJ.ParseCPF(CPF.Parse("111.444.777-36"));
            Assert.Equal("11144477736", fromCpf.ToString());
            Assert.False(fromCpf.IsValid);
            Assert.True(fromCpf.IsCPF);

            CPFCNPJ fromCnpj = CPFCNPJ.ParseCNPJ(CNPJ.Parse("11.222.333/0256-80"));
            Assert.Equal("011222333025680", fromCnpj.ToString());
            Assert.True(fromCnpj.IsValid);
            Assert.True(fromCnpj.IsCNPJ);

            CPF cpf = CPF.ParseCPFCNPJ(CPFCNPJ.Parse("111.444.777-35"));
            Assert.Equal("11144477735", cpf.ToString());
            Assert.True(cpf.IsValid);

            // IsFilial here is read from the branch digits alone, since the number is invalid.
            CNPJ cnpj = CNPJ.ParseCPFCNPJ(CPFCNPJ.Parse("11.222.333/0256-82"));
            Assert.Equal("011222333025682", cnpj.ToString());
            Assert.False(cnpj.IsValid);
            Assert.True(cnpj.IsFilial);
        }

        [Fact]
        public void Storage_WritesAndReadsBackTheSameValue()
        {
            CPF cpf = CPF.Parse("111.444.777-35");
            byte[] stored = Write(cpf);
            // Eleven digits fit in 5 bytes, because 10^11 is less than 2^40. Fifteen digits fit in
            // 7, because 10^15 is less than 2^56. CPFCNPJ uses 7 bytes for both kinds, and IsCPF
            // survives the round trip.
            Assert.Equal(5, stored.Length);
            Assert.Equal(cpf.ToString(), Read<CPF>(stored).ToString());
            Assert.True(Read<CPF>(stored).IsValid);

            stored = Write(CNPJ.Parse("11.222.333/0256-82"));
            Assert.Equal(7, stored.Length);
            Assert.Equal("011222333025682", Read<CNPJ>(stored).ToString());
            Assert.False(Read<CNPJ>(stored).IsValid);

            foreach (string text in new[] { "111.444.777-35", "11.222.333/0256-80" })
            {
                CPFCNPJ value = CPFCNPJ.Parse(text);
                stored = Write(value);
                Assert.Equal(7, stored.Length);
                CPFCNPJ loaded = Read<CPFCNPJ>(stored);
                Assert.Equal(value.ToString(), loaded.ToString());
                Assert.Equal(value.IsCPF, loaded.IsCPF);
                Assert.True(loaded.IsValid);
            }

            // Byte-ordered: the stored bytes of two valid CPFs sort as their numbers do.
            IStructuralComparable smaller = Write(CPF.Parse("111.444.777-35"));
            // A byte array compares element by element with the given comparer. Two arrays of the
            // same length therefore order by their first differing byte, and 111… must come before
            // 529….
            Assert.True(smaller.CompareTo(Write(CPF.Parse("529.982.247-25")), Comparer<byte>.Default) < 0);
        }

        // A null value is null, prints as "" and stays null through Write and Read.
        private static void AssertStaysNull<T>(T value) where T : INullable, IBinarySerialize, new()
        {
            Assert.True(value.IsNull);
            // A null value prints as an empty string, not as NULL.
            Assert.Equal("", value.ToString());
            Assert.True(Read<T>(Write(value)).IsNull);
        }

        [Fact]
        public void SqlNull_StaysNull()
        {
            // Parsing SqlString.Null and the static Null must both give a value that is null.
            AssertStaysNull(CPF.Parse(SqlString.Null));
            AssertStaysNull(CPF.Null);
            AssertStaysNull(CNPJ.Parse(SqlString.Null));
            AssertStaysNull(CNPJ.Null);
            AssertStaysNull(CPFCNPJ.Parse(SqlString.Null));
            AssertStaysNull(CPFCNPJ.Null);
        }
    }
}
