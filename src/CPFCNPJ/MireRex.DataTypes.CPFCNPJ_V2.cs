/*
 * Defines two SQL Server CLR user-defined types that store Brazilian taxpayer numbers in compact
 * binary form: CPF as 5 bytes and CNPJ as 7. Each type keeps the nine-digit base as a big-endian
 * 32-bit integer whose top two bits double as flags (128 means the check digits matched, 64 means
 * null). The two check digits are kept as one byte and, for CNPJ, the four-digit branch as a
 * big-endian 16-bit value. Parse strips separators, turns each digit group into bytes through the
 * internal Functionalities helper, recomputes the check digits to set the valid flag, and clears
 * the null flag last. The string getters reverse this by masking the flags off a copy. Read and
 * Write also go through Functionalities, which lays out the bytes as base, digits, then branch, so
 * the byte-ordered form sorts first by the flag bits and then by base number.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using MireRex.DataTypes;

#region CPF

/// <summary>
/// MaxByteSize 5 matches the five bytes Write emits (4 base plus 1 digit byte). Because the type is
/// byte ordered, SQL Server compares the serialized bytes directly, so valid values sort after
/// invalid ones before the base number is compared.
/// </summary>
[Serializable]
[SqlUserDefinedType(Format.UserDefined,
                    IsByteOrdered = true,
                    MaxByteSize = 5)]
public struct CPF : INullable, IBinarySerialize
{
    /// <summary>
    /// Four bytes holding the nine-digit base, most significant byte first. 999,999,999 needs only
    /// 30 bits, which frees bits 128 and 64 of byte 0 for the valid and null flags.
    /// </summary>
    private Byte[] _sequential;
    /// <summary>
    /// Both check digits as one number, first times 10 plus second, so 0 to 99; "09" is stored as
    /// 9.
    /// </summary>
    private byte _validationDigits;

    public string DigitoVerificacao
    {
        get
        {
            return this.GetStringDigits();
        }
    }

    /// <summary>
    /// Masks off bit 128, then reports bit 64. It needs _sequential to be allocated, as Null,
    /// Initialize and Read arrange.
    /// </summary>
    public bool IsNull
    {
        get
        {
            bool isNull = true;
            byte sequentialConnect = this._sequential[0];

            if (!(sequentialConnect < 128)) // Bit mais significativo em 1
            {
                sequentialConnect = (byte)(sequentialConnect - 128); // Setar para 0
            }

            if (!(sequentialConnect >= 64)) // Segundo bit em 0
            {
                isNull = false; // Não foi definido "NUll" para esta variável
            }

            return isNull;
        }
        // Sets or clears bit 64 while keeping bit 128: the valid bit is removed first and added
        // back at the end. For example, 0x87 (valid, not null) with value true goes 0x07, 0x47,
        // 0xC7.
        internal set
        {
            bool isValid = false;

            byte sequentialConnect = this._sequential[0];

            if (!(sequentialConnect < 128)) // Bit mais significativo em 1
            {
                isValid = true;
                sequentialConnect = (byte)(sequentialConnect - 128);
            }

            if (value) // Valor de valid foi passado true.
            {
                if (!(sequentialConnect >= 64)) // Segundo bit em 0
                {
                    sequentialConnect = (byte)(sequentialConnect + 64);
                }
            }
            else
            {
                if (!(sequentialConnect < 64)) // Segundo bit em 1
                {
                    sequentialConnect = (byte)(sequentialConnect - 64);
                }
            }

            if (isValid) // Configurar o Bit mais significativo para como estava anteriormente
            {
                sequentialConnect = (byte)(sequentialConnect + 128);
            }

            this._sequential[0] = sequentialConnect;
        }
    }

    // No bits em 1
    /// <summary>
    /// Representa a validação do CPF, retorna true se o CPF é valido. Retorna false caso contrário.
    /// </summary>
    public bool IsValid
    {
        get
        {
            bool isValid = false;
            if (!(this._sequential[0] < 128))
            {
                isValid = true;
            }
            return isValid;
        }

        // Adds or removes 128 only when the bit is not already in the requested state, so repeated
        // calls leave the byte unchanged and bit 64 and the base bits are never touched.
        internal set
        {
            if (value)
            {
                if (!(this._sequential[0] >= 128))
                {
                    this._sequential[0] = (byte)(this._sequential[0] + 128);
                }
            }
            else
            {
                if (!(this._sequential[0] < 128))
                {
                    this._sequential[0] = (byte)(this._sequential[0] - 128);
                }
            }
        }
    }

    /// <summary>
    /// Each call builds a new struct whose array is null, so Initialize allocates a fresh zeroed
    /// 4-byte array and sets only bit 64; no two Null values share storage.
    /// </summary>
    public static CPF Null
    {
        get
        {
            CPF h = new CPF();
            h.Initialize();
            return h;
        }
    }

    /// <summary>
    /// Maps the ninth base digit to the states in its fiscal region. For example, base "123456789"
    /// ends in 9 and gives "PR ou (or) SC". Returns null for a null value.
    /// </summary>
    public string Registrado
    {
        get
        {
            string uf = null;
            Int16 sequentialDigit = -1;

            try
            {
                if (!this.IsNull)
                {
                    sequentialDigit = Convert.ToInt16(this.Sequencial.Substring(8, 1));

                    switch (sequentialDigit)
                    {
                        case 0:
                            uf = "RS";
                            break;
                        case 1:
                            uf = "DF, GO, MS ou (or) TO";
                            break;
                        case 2:
                            uf = "AC, AM, AP, PA, RO ou (or) RR";
                            break;
                        case 3:
                            uf = "CE, MA ou (or) PI";
                            break;
                        case 4:
                            uf = "AL, PB, PE ou (or) RN";
                            break;
                        case 5:
                            uf = "BA ou (or) SE";
                            break;
                        case 6:
                            uf = "MG";
                            break;
                        case 7:
                            uf = "ES ou (or) RJ";
                            break;
                        case 8:
                            uf = "SP";
                            break;
                        case 9:
                            uf = "PR ou (or) SC";
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return uf;
        }
    }

    /// <summary>
    /// The nine-digit base, zero-padded, with both flag bits removed.
    /// </summary>
    public string Sequencial
    {
        get
        {
            return this.GetStringSequencial();
        }
    }

    /// <summary>
    /// Exposes the stored array itself, flag bits included; the getter hands out the reference, so
    /// writes through it change this value.
    /// </summary>
    internal byte[] Sequential
    {
        get
        {
            return _sequential;
        }

        set
        {
            _sequential = value;
        }
    }

    internal byte ValidationDigits
    {
        get
        {
            return _validationDigits;
        }

        set
        {
            _validationDigits = value;
        }
    }

    /// <summary>
    /// Parses any string, including one whose check digits do not match; IsValid records the match
    /// instead of rejecting the input. SQL NULL returns the Null instance.
    /// </summary>
    public static CPF Parse(SqlString Value)
    {
        CPF obj = Null;
        Functionalities fFunc = null;

        try
        {
            if (!Value.IsNull)
            {
                fFunc = new Functionalities();
                // Separators are removed and the digits left-padded to 11, so "123.456.789-09"
                // becomes "12345678909". Any other non-digit character left over makes
                // Convert.ToInt32 throw below.
                Value = Value.ToString().Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", "").PadLeft(11, '0');
                // The last two characters become one byte: "09" gives 9, the bit string
                // "00001001", and the byte 9.
                fFunc.GetBytes(ref obj._validationDigits, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(9, 2)), 2).PadLeft(8, '0'));
                // The first nine characters become 32 bits split into four bytes; 123456789 gives
                // 07 5B CD 15. This overwrites byte 0 and with it the null bit that Null set,
                // which is why both flags are set only after this step.
                fFunc.GetBytes(ref obj._sequential, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(0, 9)), 2).PadLeft(32, '0'));

                // Verificar se os dígitos de validação convidem com os números sequenciais
                if (obj._validationDigits == fFunc.GetVerificationDigitCPF(Value.ToString()))
                {
                    // For 123456789 the recomputed value is 9, equal to the stored 9, so the flag
                    // is set.
                    obj.IsValid = true;
                }
                else
                {
                    obj.IsValid = false;
                }

                fFunc.Dispose();
                // Clears bit 64 through the setter so the valid bit written just above is kept.
                obj.IsNull = false;
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return obj;
    }

    /// <summary>
    /// Builds a CPF from the combined type's raw fields. The flags are applied after the array is
    /// assigned because they live in that array's first byte. A null argument gives the Null
    /// instance.
    /// </summary>
    public static CPF ParseCPFCNPJ(CPFCNPJ Value)
    {
        CPF obj = Null;

        try
        {
            if (!Value.IsNull)
            {
                // Copiar os valores de necessários do argumento
                obj._validationDigits = Value.ValidationDigits;
                obj._sequential = Value.Sequential;
                obj.IsValid = Value.IsValid;

                obj.IsNull = false;
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }

        return obj;
    }

    /// <summary>
    /// Fills the fields only while the current value is null. Both flags come back from the stored
    /// first byte, so no recomputation happens here.
    /// </summary>
    public void Read(BinaryReader reader)
    {
        Functionalities fFunc = null;

        try
        {
            if (reader == null) { 
                throw new ArgumentException(string.Empty);
            }

            // Setar valores como nulo
            if (_sequential == null)
            {
                // Allocating the 4-byte buffer and setting bit 64 here makes the IsNull test below
                // true and gives the helper an array to copy into.
                this.Initialize();
            }

            if (this.IsNull)
            {
                fFunc = new Functionalities();
                // Uses the helper's CPF overload, which passes no branch array; a 5-byte record
                // never reaches the branch copy.
                fFunc.Read(ref reader, 
                    ref this._sequential, 
                    ref this._validationDigits);
                fFunc.Dispose();
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Returns the eleven digits as a number, so leading zeros are lost: "01234567890" becomes
    /// 1234567890.
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public decimal ToNumber()
    {
        decimal retorno = new decimal(0);
        try
        {
            retorno = Convert.ToDecimal(this.ToString());
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return retorno;
    }

    /// <summary>
    /// The eleven digits, base then check digits, unformatted; a null value yields an empty string.
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public override String ToString()
    {
        return this.GetString(false);
    }

    /// <summary>
    /// Uses the 3.3.3-2 mask, for example "123.456.789-09".
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public String ToFormmatedString()
    {
        return this.GetString(true);
    }

    /// <summary>
    /// Writes five bytes: the four base bytes with their flag bits, then the digit byte, which
    /// matches MaxByteSize and what Read copies back.
    /// </summary>
    public void Write(BinaryWriter writer) 
    {
        Functionalities fFunc = null;

        try
        {
            if (writer == null) {
                throw new ArgumentException(string.Empty);
            }

            fFunc = new Functionalities();
            fFunc.write(ref writer, this._sequential, this._validationDigits);
            fFunc.Dispose();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Shares one helper instance across both digit getters and disposes it once. A null value
    /// returns an empty string rather than null.
    /// </summary>
    private string GetString(bool Formatted)
    {
        StringBuilder str = null;
        StringBuilder strRetorno = null;
        Functionalities fFucData = null;

        try
        {
            if (!this.IsNull)
            {
                fFucData = new Functionalities();
                str = new StringBuilder();
                str.Append(this.GetStringSequencial(fFucData));
                str.Append(this.GetStringDigits(fFucData));
                fFucData.Dispose();

                if (!Formatted)
                {
                    strRetorno = str;
                }
                else
                {
                    strRetorno = new StringBuilder();
                    // Slices the eleven-character string into the groups 0–2, 3–5, 6–8 and 9–10.
                    strRetorno.Append(str.ToString().Substring(0, 3));
                    strRetorno.Append(".");
                    strRetorno.Append(str.ToString().Substring(3, 3));
                    strRetorno.Append(".");
                    strRetorno.Append(str.ToString().Substring(6, 3));
                    strRetorno.Append("-");
                    strRetorno.Append(str.ToString().Substring(9, 2));
                }
            }
            else
            {
                strRetorno = new StringBuilder();
            }
        }
        catch (Exception ex)
        {
            strRetorno = new StringBuilder();
            throw ex;
        }

        return strRetorno.ToString();
    }

    /// <summary>
    /// Called without a helper, it creates and disposes its own. For example, byte 9 gives
    /// "00001001", then 9, then "09".
    /// </summary>
    private String GetStringDigits(Functionalities fFunc = null)
    {
        String str = null;
        bool freeData = false;
        try
        {
            if (fFunc == null)
            {
                fFunc = new Functionalities();
                freeData = true;
            }

            str = Convert.ToInt32(fFunc.ConvertBytesToBits(this._validationDigits), 2).ToString().PadLeft(2, '0');

            if (freeData)
            {
                fFunc.Dispose();
            }

            GC.ReRegisterForFinalize(freeData);
        }
        catch (Exception ex)
        {
            str = null;
            throw ex;
        }

        return str;
    }

    /// <summary>
    /// Works on a copy so that removing the flag bits does not change the stored value.
    /// </summary>
    private String GetStringSequencial(Functionalities fFunc = null)
    {
        String str = null;
        bool needToFree = false;
        Byte[] temp = null;

        try
        {
            if (fFunc == null)
            {
                fFunc = new Functionalities();
                needToFree = true;
            }

            temp = new Byte[this._sequential.Length];

            Array.Copy(this._sequential, temp, this._sequential.Length);

            // Setar para que fique como estava original
            if (this.IsValid)
            {
                // A valid value's first byte 0x87 becomes 0x07, leaving only base bits.
                temp[0] -= 128;
            }

            if (this.IsNull)
            {
                // On a Null instance the first byte 0x40 becomes 0, so Sequencial reads
                // "000000000".
                temp[0] -= 64;
            }

            // With both flags removed the top two bits are zero, so the 32-bit string parses as a
            // non-negative int of at most nine digits.
            str = Convert.ToInt32(fFunc.ConvertBytesToBits(temp), 2).ToString().PadLeft(9, '0');

            GC.ReRegisterForFinalize(temp);

            if (needToFree)
            {
                fFunc.Dispose();
            }
            GC.ReRegisterForFinalize(needToFree);
        }
        catch (Exception ex)
        {
            str = null;
            throw ex;
        }

        return str;
    }

    /// <summary>
    /// Allocates only when the array is missing. Otherwise the existing bytes are kept and only bit
    /// 64 is set, so calling it on a parsed value marks it null but keeps its base and valid bit.
    /// </summary>
    internal void Initialize()
    {
        try
        {
            if (_sequential == null)
            {
                _sequential = new Byte[4];
            }
            this.IsNull = true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}

#endregion

#region CNPJ

/// <summary>
/// Same scheme as CPF plus a two-byte branch; MaxByteSize 7 matches the seven bytes Write emits.
/// Byte ordering compares flags, then base, then digits, then branch.
/// </summary>
[Serializable]
[SqlUserDefinedType(Format.UserDefined, 
                    IsByteOrdered = true, 
                    MaxByteSize = 7)]
public struct CNPJ : INullable, IBinarySerialize
{
    /// <summary>
    /// Four bytes of nine-digit base with the same flag bits in byte 0 as CPF.
    /// </summary>
    private Byte[] _sequential;
    /// <summary>
    /// The four-digit branch, at most 9999, as a big-endian 16-bit value; 0001 is stored as 00 01.
    /// </summary>
    private Byte[] _branch;
    /// <summary>
    /// Both check digits as first times 10 plus second; "81" is stored as 81.
    /// </summary>
    private byte _validationDigits;

    public string DigitoVerificacao
    {
        get
        {
            return this.GetStringDigits();
        }
    }

    /// <summary>
    /// The branch as four zero-padded digits, for example "0001".
    /// </summary>
    public string Filial
    {
        get
        {
            return this.GetStringBranch();
        }
    }

    /// <summary>
    /// True only for branch numbers above 1, read big-endian from the two bytes; 0002 gives 0*256+2
    /// = 2. A null value returns false.
    /// </summary>
    public bool IsFilial
    {
        get
        {
            bool IsFilial = false;

            if (!this.IsNull)
            {
                if (Convert.ToInt32(this._branch[0]) * 256 + Convert.ToInt32(this._branch[1]) > 1)
                {
                    IsFilial = true;
                }
            }

            return IsFilial;
        }
    }
    /// <summary>
    /// True only for branch number exactly 1; branch 0000 makes both this and IsFilial false.
    /// </summary>
    public bool IsMatriz
    {
        get
        {
            bool IsMatriz = false;

            if (!this.IsNull)
            {
                if (Convert.ToInt32(this._branch[0]) * 256 + Convert.ToInt32(this._branch[1]) == 1)
                {
                    IsMatriz = true;
                }
            }

            return IsMatriz;
        }
    }

    /// <summary>
    /// Masks off bit 128 and reports bit 64; it requires _sequential to be allocated.
    /// </summary>
    public bool IsNull
    {
        get
        {
            bool isNull = true;
            byte sequentialConnect = this._sequential[0];

            if (!(sequentialConnect < 128)) // Bit mais significativo em 1
            {
                sequentialConnect = (byte)(sequentialConnect - 128); // Setar para 0
            }

            if (!(sequentialConnect >= 64)) // Segundo bit em 0
            {
                isNull = false; // Não foi definido "NUll" para esta variável
            }

            return isNull;
        }
        // Same as CPF: the valid bit is removed, bit 64 is set or cleared, then the valid bit is
        // restored.
        internal set
        {
            bool isValid = false;
            byte sequentialConnect = this._sequential[0];

            if (!(sequentialConnect < 128)) // Bit mais significativo em 1
            {
                isValid = true;
                sequentialConnect = (byte)(sequentialConnect - 128);
            }

            if (value) // Valor de valid foi passado true.
            {
                if (!(sequentialConnect >= 64)) // Segundo bit em 0
                {
                    sequentialConnect = (byte)(sequentialConnect + 64);
                }
            }
            else
            {
                if (!(sequentialConnect < 64)) // Segundo bit em 1
                {
                    sequentialConnect = (byte)(sequentialConnect - 64);
                }
            }

            if (isValid) // Configurar o Bit mais significativo para como estava anteriormente
            {
                sequentialConnect = (byte)(sequentialConnect + 128);
            }

            this._sequential[0] = sequentialConnect;
        }
    }

    public bool IsValid
    {
        get
        {
            bool isValid = false;

            if (!(this._sequential[0] < 128))
            {
                isValid = true;
            }

            return isValid;
        }
        // Adds or removes 128 only when needed, leaving the null bit and the base bits intact.
        internal set
        {
            if (value)
            {
                if (!(this._sequential[0] >= 128))
                {
                    this._sequential[0] = (byte)(this._sequential[0] + 128);
                }
            }
            else
            {
                if (!(this._sequential[0] < 128))
                {
                    this._sequential[0] = (byte)(this._sequential[0] - 128);
                }
            }
        }
    }

    /// <summary>
    /// Allocates fresh 4-byte base and 2-byte branch arrays through Initialize and sets only the
    /// null bit.
    /// </summary>
    public static CNPJ Null
    {
        get
        {
            CNPJ h = new CNPJ();
            h.Initialize();
            return h;
        }
    }

    public string Sequencial
    {
        get
        {
            return this.GetStringSequencial();
        }
    }

    /// <summary>
    /// Returns the stored branch array reference itself; writes through it change this value.
    /// </summary>
    internal byte[] Branch
    {
        get
        {
            return _branch;
        }

        set
        {
            _branch = value;
        }
    }

    internal byte[] Sequential
    {
        get
        {
            return _sequential;
        }

        set
        {
            _sequential = value;
        }
    }

    internal byte ValidationDigits
    {
        get
        {
            return _validationDigits;
        }

        set
        {
            _validationDigits = value;
        }
    }

    /// <summary>
    /// Compares only the nine-digit base, so it is true for any branch of the same company, head
    /// office and this value included. A null instance or a null argument yields false.
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public bool IsBranchOf(SqlString SequencialCNPJ) {
        bool result = false;
        Functionalities Func = null;
        Byte[] Original = null;
        Byte[] Comparing = null;

        try
        {
            if (!this.IsNull && !SequencialCNPJ.IsNull){
                
                Original = new byte[4];
                Comparing = new byte[4];

                // Remover caracteres indesejados
                SequencialCNPJ = SequencialCNPJ.ToString().Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", "");
                
                // A full number of 12 to 14 digits is left-padded to 15 as Parse does, so that its
                // first 9 characters are the base. For example, "11222333000181" becomes base
                // "011222333".
                if (SequencialCNPJ.ToString().Length > 11){
                    SequencialCNPJ = SequencialCNPJ.ToString().PadLeft(15, '0');
                }

                // Strings of 10 or 11 characters are not padded above and simply keep their first
                // nine characters.
                if (SequencialCNPJ.ToString().Length > 9){
                    SequencialCNPJ = SequencialCNPJ.ToString().Substring(0, 9);
                }

                if (SequencialCNPJ.ToString().Length < 9){

                    // Shorter input is left-padded to nine: "11222333" becomes "011222333".
                    SequencialCNPJ = "000000000" + SequencialCNPJ.ToString();
                    SequencialCNPJ = SequencialCNPJ.ToString().Substring(SequencialCNPJ.ToString().Length - 9, 9);
                }

                // Copies the stored base and strips both flag bits so that only the number is
                // compared.
                Array.Copy(this._sequential, 0, Original, 0, this._sequential.Length);

                if (Original[0] >= 128) {
                    Original[0] -= 128;
                }

                if (Original[0] >= 64) {
                    Original[0] -= 64;
                }
                
                Func = new Functionalities();
                // Encodes the argument exactly as Parse does, 32 bits into four bytes, so equal
                // bases give equal arrays.
                Func.GetBytes(ref Comparing, Convert.ToString(Convert.ToInt32(SequencialCNPJ.ToString().Substring(0, 9)), 2).PadLeft(32, '0') );
                Func.Dispose();

                // The two Base64 strings are equal exactly when all four bytes match.
                if (Convert.ToBase64String(Original) == Convert.ToBase64String(Comparing)) {
                    result = true;
                }

                GC.ReRegisterForFinalize(Original);
                GC.ReRegisterForFinalize(Comparing);
            }
        }
        catch (Exception ex)
        {
            result = false;
            throw ex;
        }

        return result;
    }

    /// <summary>
    /// Pads to 15 so the base is nine characters with a leading zero: "11.222.333/0001-81" becomes
    /// "011222333000181". Mismatched check digits still parse and only leave IsValid false.
    /// </summary>
    public static CNPJ Parse(SqlString Value)
    {
        CNPJ obj = Null;
        Functionalities fFunc = null;

        try
        {
            if (!Value.IsNull)
            {
                fFunc = new Functionalities();

                Value = Value.ToString().Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", "").PadLeft(15, '0');

                // Characters 13–14 are the check digits: "81" gives byte 81.
                fFunc.GetBytes(ref obj._validationDigits, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(13, 2)), 2).PadLeft(8, '0'));
                // Characters 9–12 are the branch: "0001" becomes 16 bits stored as 00 01.
                fFunc.GetBytes(ref obj._branch, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(9, 4)), 2).PadLeft(16, '0'));
                // Characters 0–8 are the base; this overwrites byte 0 and its null bit, so the
                // flags are set afterwards.
                fFunc.GetBytes(ref obj._sequential, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(0, 9)), 2).PadLeft(32, '0'));

                // Verificar se os dígitos de validação convidem com os números sequenciais
                if (obj._validationDigits == fFunc.GetVerificationDigitCNPJ(Value.ToString()))
                {
                    // For 11222333000181 the recomputed value is 81, equal to the stored 81, so
                    // the flag is set.
                    obj.IsValid = true;
                }
                else
                {
                    obj.IsValid = false;
                }
                fFunc.Dispose();

                obj.IsNull = false;
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }

        return obj;
    }

    /// <summary>
    /// Copies base, branch and digits from the combined type, then applies the flags to the
    /// assigned base array. A null argument gives the Null instance.
    /// </summary>
    public static CNPJ ParseCPFCNPJ(CPFCNPJ Value)
    {
        CNPJ obj = Null;

        try
        {
            if (!Value.IsNull)
            {
                // Copiar os valores de necessários do argumento
                obj._validationDigits = Value.ValidationDigits;
                obj._branch = Value.Branch;
                obj._sequential = Value.Sequential;
                obj.IsValid = Value.IsValid;

                obj.IsNull = false;
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }

        return obj;
    }

    /// <summary>
    /// Fills the fields only while the value is null. Initialize allocates both buffers first,
    /// since the helper copies into the branch array whenever more than five bytes arrive.
    /// </summary>
    public void Read(BinaryReader reader)
    {
        Functionalities fFunc = null;

        try
        {
            if (reader == null) { 
                throw new ArgumentException(string.Empty);
            }

            // Setar valores como nulo
            if (this._sequential == null)
            {
                this.Initialize();
            }

            if (this.IsNull)
            {
                fFunc = new Functionalities();
                fFunc.Read(ref reader, 
                    ref this._sequential, 
                    ref this._branch, 
                    ref this._validationDigits);
                fFunc.Dispose();
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Returns the fifteen-digit string as a number; the padding zero and any leading zeros vanish,
    /// so "011222333000181" gives 11222333000181.
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public decimal ToNumber()
    {
        decimal retorno = new decimal(0);
        try
        {
            retorno = Convert.ToDecimal(this.ToString());
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return retorno;
    }

    [SqlMethod(OnNullCall = false)]
    public override String ToString()
    {
        return this.GetString(false);
    }

    /// <summary>
    /// Gives "011.222.333/0001-81" for the example above, the leading zero coming from the
    /// nine-digit base.
    /// </summary>
    [SqlMethod(OnNullCall = false)]
    public String ToFormmatedString()
    {
        return this.GetString(true);
    }

    /// <summary>
    /// Writes seven bytes: the four base bytes with flags, the digit byte, then the two branch
    /// bytes.
    /// </summary>
    public void Write(BinaryWriter writer) 
    {
        Functionalities fFunc = null;

        try
        {
            if (writer == null) { 
                throw new ArgumentException(string.Empty);
            }

            fFunc = new Functionalities();

            fFunc.write(ref writer, 
                this._sequential, 
                this._branch, 
                this._validationDigits);

            fFunc.Dispose();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Builds base (9) plus branch (4) plus digits (2), fifteen characters in all, with one shared
    /// helper; a null value returns an empty string.
    /// </summary>
    private String GetString(bool Formatted)
    {
        StringBuilder str = null;
        StringBuilder strRetorno = null;
        Functionalities fFucData = null;

        try
        {
            if (!this.IsNull)
            {
                fFucData = new Functionalities();

                str = new StringBuilder();
                str.Append(this.GetStringSequencial(fFucData));
                str.Append(this.GetStringBranch(fFucData));
                str.Append(this.GetStringDigits(fFucData));
                fFucData.Dispose();

                if (!Formatted)
                {
                    strRetorno = str;
                }
                else
                {
                    strRetorno = new StringBuilder();
                    strRetorno.Append(str.ToString().Substring(0, 3));
                    strRetorno.Append(".");
                    strRetorno.Append(str.ToString().Substring(3, 3));
                    strRetorno.Append(".");
                    strRetorno.Append(str.ToString().Substring(6, 3));
                    strRetorno.Append("/");
                    strRetorno.Append(str.ToString().Substring(9, 4));
                    strRetorno.Append("-");
                    strRetorno.Append(str.ToString().Substring(13, 2));
                }

            }
            else
            {
                strRetorno = new StringBuilder();
            }
        }
        catch (Exception ex)
        {
            strRetorno = new StringBuilder();
            throw ex;
        }

        return strRetorno.ToString();
    }

    /// <summary>
    /// Reads the two branch bytes as one 16-bit binary string; 00 01 gives "0001".
    /// </summary>
    private String GetStringBranch(Functionalities fFunc = null)
    {
        String str = null;
        bool freeData = false;
        try
        {
            if (fFunc == null)
            {
                fFunc = new Functionalities();
                freeData = true;
            }

            str = Convert.ToInt32(fFunc.ConvertBytesToBits(this._branch), 2).ToString().PadLeft(4, '0');

            if (freeData)
            {
                fFunc.Dispose();
            }

            GC.ReRegisterForFinalize(freeData);
        }
        catch (Exception ex)
        {
            str = null;
            throw ex;
        }

        return str;
    }

    /// <summary>
    /// Byte 81 gives "01010001", then 81, then "81"; values below 10 get a leading zero.
    /// </summary>
    private String GetStringDigits(Functionalities fFunc = null)
    {
        String str = null;
        bool freeData = false;
        try
        {
            if (fFunc == null)
            {
                fFunc = new Functionalities();
                freeData = true;
            }

            str = Convert.ToInt32(fFunc.ConvertBytesToBits(this._validationDigits), 2).ToString().PadLeft(2, '0');

            if (freeData)
            {
                fFunc.Dispose();
            }

            GC.ReRegisterForFinalize(freeData);
        }
        catch (Exception ex)
        {
            str = null;
            throw ex;
        }

        return str;
    }

    private String GetStringSequencial(Functionalities fFunc = null)
    {
        String str = null;
        bool needToFree = false;
        Byte[] temp = null;

        try
        {
            if (fFunc == null)
            {
                fFunc = new Functionalities();

                needToFree = true;
            }

            // Works on a copy so the stored flags survive.
            temp = new Byte[this._sequential.Length];

            Array.Copy(this._sequential, temp, this._sequential.Length);

            // Setar para que fique como estava original
            if (this.IsValid)
            {
                temp[0] -= 128;
            }

            if (this.IsNull)
            {
                temp[0] -= 64;
            }

            str = Convert.ToInt32(fFunc.ConvertBytesToBits(temp), 2).ToString().PadLeft(9, '0');

            GC.ReRegisterForFinalize(temp);

            if (needToFree)
            {
                fFunc.Dispose();
            }

            GC.ReRegisterForFinalize(needToFree);
        }
        catch (Exception ex)
        {
            str = null;
            throw ex;
        }

        return str;
    }

    /// <summary>
    /// Allocates each array only if missing and then sets bit 64, keeping any existing base, branch
    /// and valid bit.
    /// </summary>
    internal void Initialize()
    {
        try
        {
            if (_sequential == null)
            {
                _sequential = new Byte[4];
            }
            if (_branch == null)
            {
                _branch = new Byte[2];
            }
            this.IsNull = true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}

#endregion

#region Functionalities

namespace MireRex.DataTypes
{
    /// <summary>
    /// Holds no fields, so each instance is interchangeable; callers create one per operation and
    /// call Dispose when done.
    /// </summary>
    class Functionalities
    {
        /// <summary>
        /// Reads only the first eight characters, most significant bit first: position 0 weighs 128
        /// and position 7 weighs 1, so "00001001" gives 9. Input shorter than eight characters
        /// fails on the array index.
        /// </summary>
        internal byte ConvertBitsToBytes(String bits)
        {
            byte converted = 0;
            char[] tempStr = bits.ToCharArray();

            for (int Position = 7; Position >= 0; Position--)
            {
                converted += (byte)(GetMultiplier(Position + 1) * Convert.ToInt16(tempStr[Position].ToString()));
            }

            GC.ReRegisterForFinalize(tempStr);

            return converted;
        }

        /// <summary>
        /// Concatenates each byte's eight bits in array order, so byte 0 becomes the most
        /// significant part of the result.
        /// </summary>
        internal String ConvertBytesToBits(Byte[] value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Byte temp in value)
            {
                sb.Append(this.ConvertBytesToBits(temp));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Always eight characters: 9 gives "00001001".
        /// </summary>
        internal String ConvertBytesToBits(Byte value)
        {
            String binary = null;

            binary = Convert.ToString(value, 2).PadLeft(8, '0');

            return binary;
        }

        internal void Dispose()
        {
            GC.ReRegisterForFinalize(this);
        }

        /// <summary>
        /// Splits the bit string into eight-character chunks from the right and stores them from
        /// the last array slot backwards. For example, a 32-character string fills slots 3, 2, 1
        /// and 0, which makes the array big-endian. Callers pad to 16 or 32 so the length is a
        /// multiple of 8.
        /// </summary>
        internal void GetBytes(ref Byte[] allocation, String value)
        {
            int posAllocation = 0;
            int posValue = 0;

            if (value.Length > 8)
            {
                posValue = value.Length - 8;
                posAllocation = allocation.Length - 1;

                while (posValue >= 0)
                {
                    GetBytes(ref allocation[posAllocation], value.Substring(posValue, 8));
                    posValue -= 8;
                    posAllocation -= 1;
                }
            }
            else
            {
                // A string of eight characters or fewer is written to slot 0 only.
                GetBytes(ref allocation[posAllocation], value);
            }

            GC.ReRegisterForFinalize(posAllocation);
            GC.ReRegisterForFinalize(posValue);
        }

        internal void GetBytes(ref Byte allocation, String value)
        {
            allocation = this.ConvertBitsToBytes(value);
        }

        /// <summary>
        /// Returns both CNPJ check digits as first times 10 plus second, using the first twelve
        /// digits and ignoring any digits already present. For 11222333000181 the first pass sums
        /// 102, and 102 mod 11 = 3 gives 8. The second pass sums 104 plus 8*2 = 120, and 120 mod 11
        /// = 10 gives 1, so the result is 81.
        /// </summary>
        internal byte GetVerificationDigitCNPJ(String CNPJ)
        {
            byte digit = 0;
            byte multiplier = 6;
            int sum = 0;
            int pos = 0;

            try
            {
                // Keeps the last fourteen characters, which drops the padding zero that Parse
                // adds; shorter input is zero-padded through Int64, which throws on non-digits.
                if (CNPJ.Length > 14)
                {
                    CNPJ = CNPJ.Substring(CNPJ.Length - 14);
                }

                if (CNPJ.Length < 14)
                {
                    CNPJ = String.Format("{0:00000000000000}", Convert.ToInt64(CNPJ));
                }

                // The multiplier is decremented before use and wraps from 2 to 9, giving weights
                // 5,4,3,2,9,8,7,6,5,4,3,2.
                while (pos < 12)
                {
                    if (multiplier == 2)
                    {
                        multiplier = 9;
                    }
                    else
                    {
                        multiplier -= 1;
                    }

                    sum += Convert.ToInt32(CNPJ.Substring(pos, 1)) * multiplier;
                    pos += 1;
                }

                sum %= 11;

                // A remainder of 0 or 1 gives digit 0; otherwise the digit is 11 minus the
                // remainder.
                if (sum > 1)
                {
                    digit = Convert.ToByte(11 - sum);
                }
                else
                {
                    digit = 0;
                }

                // Starting one higher shifts the weights to 6,5,4,3,2,9,8,7,6,5,4,3.
                multiplier = 7;
                sum = 0;
                pos = 0;

                while (pos < 12)
                {
                    if (multiplier == 2)
                    {
                        multiplier = 9;
                    }
                    else
                    {
                        multiplier -= 1;
                    }

                    sum += Convert.ToInt32(CNPJ.Substring(pos, 1)) * multiplier;
                    pos += 1;
                }

                // After the loop the multiplier is 3, so this makes it 2, the weight for the first
                // check digit.
                multiplier -= 1;
                sum += digit * multiplier;

                // Moves the first digit into the tens place before the second is added; a
                // remainder of 0 or 1 leaves the units at 0.
                digit = Convert.ToByte(digit * 10);
                sum %= 11;

                if (sum > 1)
                {
                    digit = Convert.ToByte(digit + (11 - sum));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return digit;
        }

        /// <summary>
        /// Returns both CPF check digits as one number, first times 10 plus second. The loops cover
        /// the nine base digits, index 0 to 8, weighted 10 down to 2 in the first pass and 11 down
        /// to 3 in the second.
        /// </summary>
        internal byte GetVerificationDigitCPF(String CPF)
        {
            byte digit = 0;
            byte multiplier = 10;
            int sum = 0;
            int pos = 0;

            try
            {
                // Normalizes to eleven characters: longer input keeps its last eleven, shorter
                // input is zero-padded through Int64.
                if (CPF.Length > 11)
                {
                    CPF = CPF.Substring(CPF.Length - 11);
                }

                if (CPF.Length < 11)
                {
                    CPF = String.Format("{0:00000000000}", Convert.ToInt64(CPF));
                }

                // Primeira Referência
                while (pos < 9)
                {
                    // For 123456789 this sums to 210; 210 mod 11 = 1, so the first digit is 0.
                    sum += Convert.ToInt32(CPF.Substring(pos, 1)) * (multiplier - pos);
                    pos += 1;
                }

                sum %= 11;

                if (sum >= 2)
                {
                    digit = Convert.ToByte(11 - sum);
                }
                else
                {
                    digit = 0;
                }

                multiplier = 11;
                sum = 0;
                pos = 0;

                while (pos < 9)
                {
                    // For 123456789 this sums to 255; adding 0*2 and taking mod 11 leaves 2, so
                    // the second digit is 9 and the result is 9, read as "09".
                    sum += Convert.ToInt32(CPF.Substring(pos, 1)) * (multiplier - pos);
                    pos += 1;
                }

                // Weight 2 is added for the computed first digit.
                sum += digit * 2;
                digit = Convert.ToByte(digit * 10);
                sum %= 11;
                if (sum >= 2)
                {
                    digit = Convert.ToByte(digit + (11 - sum));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return digit;
        }

        /// <summary>
        /// Maps positions 1 to 8 to 128 down to 1, that is 2 to the power (8 − position); any other
        /// position gives 0.
        /// </summary>
        internal byte GetMultiplier(int Poistion)
        {
            byte Multiplier = 0;

            switch (Poistion)
            {
                case 1:
                    Multiplier = 128;
                    break;
                case 2:
                    Multiplier = 64;
                    break;
                case 3:
                    Multiplier = 32;
                    break;
                case 4:
                    Multiplier = 16;
                    break;
                case 5:
                    Multiplier = 8;
                    break;
                case 6:
                    Multiplier = 4;
                    break;
                case 7:
                    Multiplier = 2;
                    break;
                case 8:
                    Multiplier = 1;
                    break;
            }

            return Multiplier;
        }

        #region Métodos de CPF

        /// <summary>
        /// Delegates with a null branch array, which the shared reader leaves alone as long as a
        /// record has no more than five bytes.
        /// </summary>
        internal void Read(ref BinaryReader Stream, 
                    ref Byte[] Sequencial,
                    ref Byte Digit)
        {
            Byte[] Branch = null;
            try
            {
                Read(ref Stream, ref Sequencial, ref Branch, ref Digit);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Métodos de CNPJ

        /// <summary>
        /// Rewinds the underlying stream to position 0, so the record is always read from the
        /// start, and copies into caller-provided arrays that must already be allocated.
        /// </summary>
        internal void Read(ref BinaryReader Stream, 
                    ref Byte[] Sequencial,
                    ref Byte[] Branch,
                    ref Byte Digit)
        {
            Byte[] bytes = null;
            int readed = 0;
            bool exitReaded = false;
            try
            {
                // Instanciar a variável BYTES
                bytes = new Byte[7];

                // Voltar a stream par o zero
                Stream.BaseStream.Position = 0;
                Stream.BaseStream.Flush();

                // Accumulates bytes read into a 7-byte buffer and stops once between 1 and 7 bytes
                // have arrived.
                while (readed >= 0 && !exitReaded)
                {
                    readed += Stream.Read(bytes, 0, bytes.Length);

                    if (readed > 0 && readed <= bytes.Length)
                    {
                        exitReaded = true;
                    }
                }

                GC.ReRegisterForFinalize(exitReaded);
                GC.ReRegisterForFinalize(readed);

                // The layout mirrors write: bytes 0–3 are the base with flags and byte 4 is the
                // digit byte.
                Array.Copy(bytes, 0, Sequencial, 0, 4);
                Digit = bytes[4];
                // Bytes 5–6 hold the branch and are copied only when more than five bytes were
                // read, as with a 7-byte CNPJ record.
                if (readed > 5)
                {
                    Array.Copy(bytes, 5, Branch, 0, 2);
                }

                GC.ReRegisterForFinalize(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Escrita 
        /// <summary>
        /// Delegates with a null branch so the shared writer emits the 5-byte CPF layout.
        /// </summary>
        internal void write(ref BinaryWriter Stream, 
                    Byte[] Sequencial, 
                    Byte Digit)
        {
            Byte[] Branch = null;

            try
            {
                write(ref Stream, Sequencial, Branch, Digit);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the record in the order base, digit byte, then optional branch. The same order is
        /// what Read expects and what byte-ordered comparison follows.
        /// </summary>
        internal void write(ref BinaryWriter Stream, 
                                Byte[] Sequencial, 
                                Byte[] Branch, 
                                Byte Digit)
        {
            Byte[] bytes = null;

            try
            {
                // Verificar se branch e setada
                if (Branch != null)
                {
                    // Seven bytes when a branch array is given and five otherwise; this choice
                    // alone separates the CNPJ and CPF formats.
                    bytes = new Byte[7];
                }
                else
                {
                    bytes = new Byte[5];
                }

                Array.Copy(Sequencial, 0, bytes, 0, 4);
                bytes[4] = Digit;

                if (Branch != null)
                {
                    Array.Copy(Branch, 0, bytes, 5, 2);
                }

                // Writes the whole record in one call, at the writer's current position.
                Stream.Write(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
#endregion
