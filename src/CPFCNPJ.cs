/*
 * Packs a Brazilian CPF or CNPJ into seven bytes for a SQL Server user-defined type: a four-byte
 * sequential number, a two-byte branch number and one byte holding both check digits. Spare high
 * bits carry state: in the first sequential byte, 128 marks a valid number and 64 a null instance;
 * in the first branch byte, 64 marks a CPF. Parse strips separators, zero-pads and splits the
 * digits, hands each part to Functionalities as a binary string, and compares the stored check
 * digits with computed ones. ParseCPF and ParseCNPJ take the parts from CPF and CNPJ values
 * instead. The GetString helpers remove the flag bits from a copy before printing padded decimal
 * text. Read and Write pass the raw fields to Functionalities, and Initialize must run before any
 * flag property, since each one indexes the arrays.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;

namespace MireRex.DataTypes
{
    /// <summary>
    /// Represents a 7-byte CPF or CNPJ.
    /// </summary>
    [Serializable()]
    [SqlUserDefinedType(Format.UserDefined, IsByteOrdered = true, MaxByteSize = 7)]
    public partial struct CPFCNPJ : INullable, IBinarySerialize
    {
        #region Members
        
        /// <summary>
        /// Holds the nine-digit sequential number in four bytes, and its first byte also carries
        /// two flags: 128 for a valid number and 64 for a null instance. Because 999999999 is below
        /// 2^30 (1073741824), the number never needs the two top bits of its 32-bit form.
        /// </summary>
        private byte[] _sequential;
        /// <summary>
        /// Holds the four-digit CNPJ branch number in two bytes. Because 9999 is below 16384, bit
        /// 64 of the first byte is free, and it marks a CPF. Parse and ParseCPF leave zeros here
        /// for a CPF, apart from that flag.
        /// </summary>
        private byte[] _branch;
        /// <summary>
        /// Holds both check digits as one number from 0 to 99, for example 90 for a CNPJ ending in
        /// -90. Together with the four and two bytes above, this makes the 7 bytes of MaxByteSize.
        /// </summary>
        private byte _validationDigits;

        #endregion
        #region Properties

        /// <summary>
        /// CNPJ's and CPF's check digit regardless of its format.
        /// Ex.: returns 10 regardless of being 123.456.789-1O or 123456789-10
        /// </summary>
        public string DigitoVerificacao
        {
            get
            {                
                // Does not check IsNull, so an instance built by Null yields 00 here.
                return GetStringDigits();
            }
        }

        /// <summary>
        /// Branch office or head office in base 10 format, zero padded, for CNPJ. Returns null for CPF.
        /// Ex: 0001 regardless of being 12.345.678/0001-90 or 12345678000190;
        /// </summary>
        public string Filial
        {
            get
            {
                string ReturnValue;

                ReturnValue = null;
                // IsCNPJ is false for a null instance, so a null value also yields null here.
                if (this.IsCNPJ)
                {
                    ReturnValue = GetStringBranch();
                }

                return ReturnValue;
            }
        }

        public bool IsCNPJ
        {
            get
            {
                bool ReturnValue = false;
                // A null instance is neither CNPJ nor CPF. Otherwise bit 64 of the first branch
                // byte decides, and a clear bit means CNPJ.
                if (!this.IsNull)
                {
                    if (_branch[0] < 64)
                    {
                        ReturnValue = true;
                    }
                }
                return ReturnValue;
            }
            internal set
            {
                // Does nothing while IsNull is true, so the null flag must already be cleared for
                // the type to be recorded. Setting true clears bit 64 and setting false sets it;
                // the other bits of the byte are kept.
                if (!this.IsNull)
                {
                    byte _BranchBit = _branch[0];
                    if (value)
                    {
                        if (_BranchBit >= 64)
                        {
                            _BranchBit -= 64;
                        }
                    }
                    else
                    {
                        if (_BranchBit < 64)
                        {
                            _BranchBit += 64;
                        }
                    }
                    // The array is changed in place, so anything else holding the same array
                    // reference sees the new flag.
                    _branch[0] = _BranchBit;
                }
            }
        }

        public bool IsCPF
        {
            get
            {
                bool ReturnValue = false;
                // For a non-null instance this is always the opposite of IsCNPJ, since both read
                // the same bit.
                if (!this.IsNull)
                {
                    if (_branch[0] >= 64)
                    {
                        ReturnValue = true;
                    }
                }
                return ReturnValue;
            }
            internal set
            {
                // Mirrors the IsCNPJ setter: true sets bit 64, false clears it, and nothing
                // changes on a null instance.
                if (!this.IsNull)
                {
                    byte _BranchBit = _branch[0];
                    if (value)
                    {
                        if (_BranchBit < 64)
                        {
                            _BranchBit += 64;
                        }
                    }
                    else
                    {
                        if (_BranchBit >= 64)
                        {
                            _BranchBit -= 64;
                        }
                    }
                    _branch[0] = _BranchBit;
                }
            }
        }

        /// <summary>
        /// Indicates wether or not is branch office for a CNPJ. For most cases IsFilial is not IsMatriz.
        /// </summary>
        public bool IsFilial
        {
            get
            {
                // A null instance or a CPF answers false. A CNPJ branch of 0000 gives 0, so it
                // counts as neither branch nor head office, which is why IsFilial and IsMatriz are
                // not strict opposites.
                bool ReturnValue = false;
                if (this.IsCNPJ)
                {
                    if (!this.IsNull)
                    {
                        // Reads the two bytes as one number, high byte times 256 plus low byte;
                        // the CPF bit is already clear for a CNPJ. Branch 0001 gives 1, so any
                        // number above 1 counts as a branch office.
                        if ((Convert.ToInt32(_branch[0]) * 256 + Convert.ToInt32(_branch[1])) > 1)
                        {
                            ReturnValue = true;
                        }
                    }
                }
                return ReturnValue;
            }
        }

        /// <summary>
        /// Indicates wether or not is head office for a CNPJ. For most cases IsMatriz is not IsFilial.
        /// </summary>
        public bool IsMatriz
        {
            get
            {
                bool ReturnValue = false;
                if (this.IsCNPJ)
                {
                    if (!this.IsNull)
                    {
                        // Branch 0001 stores bytes 0 and 1, which read as exactly 1.
                        if ((Convert.ToInt32(_branch[0]) * 256 + Convert.ToInt32(_branch[1])) == 1)
                        {
                            ReturnValue = true;
                        }
                    }
                }
                return ReturnValue;
            }
        }

        /// <summary>
        /// Indicates whether this instance of CPFCNPJ holds no value.
        /// </summary>
        public bool IsNull
        {
            get
            {
                // Bit 128, the valid flag, is subtracted first so it cannot hide the test on bit
                // 64. Example: a first byte of 135 drops to 7, which is below 64, so the instance
                // is not null.
                bool ReturnValue = true;
                // Needs _sequential allocated. A default-constructed struct has it null and this
                // line then throws, which is why Null and Read call Initialize first.
                byte UpperBit_1 = _sequential[0];
                if (UpperBit_1 >= 128)
                {
                    UpperBit_1 -= 128;
                }
                if (UpperBit_1 < 64)
                {
                    ReturnValue = false;
                }
                return ReturnValue;
            }
            internal set
            {
                // Takes the valid bit off, toggles bit 64, then puts the valid bit back, so
                // changing nullness never changes validity.
                bool ValidValue = false;
                byte UpperBit_1 = _sequential[0];
                if (UpperBit_1 >= 128)
                {
                    ValidValue = true;
                    UpperBit_1 -= 128;
                }
                if (value)
                {
                    if (UpperBit_1 < 64)
                    {
                        UpperBit_1 += 64;
                    }
                }
                else
                {
                    if (UpperBit_1 >= 64)
                    {
                        UpperBit_1 -= 64;
                    }
                }
                if (ValidValue)
                {
                    UpperBit_1 += 128;
                }
                _sequential[0] = UpperBit_1;
            }
        }

        /// <summary>
        /// Indicates if this instance of CPFCNPJ is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool ReturnValue = false;
                // Parse sets this bit when the stored check digits equal the computed ones;
                // ParseCPF and ParseCNPJ copy it from the source value.
                if (_sequential[0] >= 128)
                {
                    ReturnValue = true;
                }
                return ReturnValue;
            }
            internal set
            {
                // Adds or removes 128 only when the bit is in the other state, so repeated calls
                // leave the byte unchanged.
                if (value)
                {
                    if (_sequential[0] < 128)
                    {
                        _sequential[0] += 128;
                    }
                }
                else
                {
                    if (_sequential[0] >= 128)
                    {
                        _sequential[0] -= 128;
                    }
                }
            }
        }

        public static CPFCNPJ Null
        {
            get
            {
                CPFCNPJ empty;

                // new CPFCNPJ() leaves both arrays null. Initialize allocates them and raises the
                // null flag, so each call returns a separately allocated null value that callers
                // can fill without affecting others.
                empty = new CPFCNPJ();
                empty.Initialize();

                return empty;
            }
        }

        /// <summary>
        /// States in which a CPF may have been registered. Returns null for CNPJ.
        /// </summary>
        public string Registrado
        {
            get
            {
                string ReturnValue = null;
                short LastDigitSequencial = -1;
                
                try
                {
                    if (this.IsCPF)
                    {
                        if (!this.IsNull)
                        {
                            // Takes the ninth digit of the zero-padded sequential number. For
                            // 123456789 that is 9, which the switch below maps to PR or SC; each
                            // digit from 0 to 9 has its own case.
                            LastDigitSequencial = Convert.ToInt16(this.Sequencial.Substring(8, 1));

                            switch (LastDigitSequencial)
                            {
                                case 0:
                                    ReturnValue = "RS";
                                    break;
                                case 1:
                                    ReturnValue = "DF, GO, MS ou (or) TO";
                                    break;
                                case 2:
                                    ReturnValue = "AC, AM, AP, PA, RO ou (or) RR";
                                    break;
                                case 3:
                                    ReturnValue = "CE, MA ou (or) PI";
                                    break;
                                case 4:
                                    ReturnValue = "AL, PB, PE ou (or) RN";
                                    break;
                                case 5:
                                    ReturnValue = "BA ou (or) SE";
                                    break;
                                case 6:
                                    ReturnValue = "MG";
                                    break;
                                case 7:
                                    ReturnValue = "ES ou (or) RJ";
                                    break;
                                case 8:
                                    ReturnValue = "SP";
                                    break;
                                case 9:
                                    ReturnValue = "PR ou (or) SC";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return ReturnValue;                     
            }
        }

        /// <summary>
        /// Sequential Number in base 10 zero padded for the customer.
        /// </summary>
        public string Sequencial
        {
            get
            {
                // Removes the valid and null flags before converting, so a null instance built by
                // Null yields 000000000, not null.
                return GetStringSequencial();
            }
        }

        /// <summary>
        /// These return and replace the raw arrays, flag bits included, so writes through them
        /// change this instance.
        /// </summary>
        internal byte[] Branch
        {
            get { return _branch; }
            set { _branch = value; }
        }

        internal byte[] Sequential
        {
            get { return _sequential; }
            set { _sequential = value; }
        }

        internal byte ValidationDigits
        {
            get { return _validationDigits; }
            set { _validationDigits = value; }
        }

        #endregion 
        #region Methods

        /// <summary>
        /// Determines wether or not a CNPJ is branch from a head office.
        /// </summary>
        /// <param name="SequencialCNPJ">Sequential CNPJ.</param>
        /// <returns>Returns True if SequencialCNPJ is the header of this. Returns False if is not. Returns False if this is not a CNPJ.</returns>

        [SqlMethod(OnNullCall = false)]
        public bool IsBranchOf(SqlString SequencialCNPJ)
        {
            bool ReturnValue = false;
            Functionalities F = null;
            byte[] _Sequential = null;
            byte[] _Comparing = null;

            try
            {
                // Answers false without error when this is a CPF, when it is null, or when the
                // argument is SQL NULL.
                if (this.IsCNPJ)
                {
                    if (!this.IsNull)
                    {
                        if (!SequencialCNPJ.IsNull)
                        {
                            _Sequential = new byte[4];
                            _Comparing = new byte[4];

                            // Strips the same separators as Parse, so formatted and plain input
                            // compare alike.
                            SequencialCNPJ = SequencialCNPJ.ToString().Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", "");

                            if (SequencialCNPJ.ToString().Length > 11)
                            {
                                // A full CNPJ gets the same leading zeros that Parse adds, up to
                                // 15 digits. This keeps the digit positions the same:
                                // 12345678000190 becomes 012345678000190, whose first nine digits
                                // are 012345678.
                                SequencialCNPJ = SequencialCNPJ.ToString().PadLeft(15, '0');
                            }

                            // Keeps only the first nine digits, the sequential part, which drops
                            // the branch and check digits after the padding above. A 10- or
                            // 11-digit string is cut the same way without padding.
                            if (SequencialCNPJ.ToString().Length > 9)
                            {
                                SequencialCNPJ = (SequencialCNPJ.ToString().Substring(0, 9));
                            }

                            // A shorter number gets leading zeros up to nine digits: 12345678
                            // becomes 012345678.
                            if (SequencialCNPJ.ToString().Length < 9)
                            {
                                SequencialCNPJ = ("000000000" + SequencialCNPJ.ToString());
                                SequencialCNPJ = (SequencialCNPJ.ToString().Substring(SequencialCNPJ.ToString().Length - 9, 9));
                            }

                            // Works on a copy so the flag bits can be cleared without touching
                            // this instance. The 128 and 64 subtractions leave just the number, as
                            // in GetStringSequencial.
                            Array.Copy(_sequential, 0, _Sequential, 0, _sequential.Length);

                            if (_Sequential[0] >= 128)
                            {
                                _Sequential[0] -= 128;
                            }

                            if (_Sequential[0] >= 64)
                            {
                                _Sequential[0] -= 64;
                            }

                            F = new Functionalities();

                            // Builds the comparison bytes the same way Parse builds _sequential,
                            // from the 32-character binary form of the nine-digit number, so equal
                            // numbers give equal arrays.
                            F.GetBytes(ref _Comparing, Convert.ToString(Convert.ToInt32(SequencialCNPJ.ToString().Substring(0, 9)), 2).PadLeft(32, '0'));

                            F.Dispose();

                            // Comparing the Base64 text of both four-byte arrays acts as a
                            // byte-by-byte equality test.
                            if (Convert.ToBase64String(_Sequential) == Convert.ToBase64String(_Comparing))
                            {
                                ReturnValue = true;
                            }

                            GC.ReRegisterForFinalize(_Sequential);
                            GC.ReRegisterForFinalize(_Comparing);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ReturnValue = false;
                throw ex;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Returns an instance of CPFCNPJ by using a string.
        /// </summary>
        /// <param name="Value">String to parse.</param>
        /// <returns>An instance of CPFCNPJ.</returns>
        public static CPFCNPJ Parse(SqlString Value)
        {
            // Starts from a fresh null value whose arrays the steps below fill; SQL NULL input
            // returns it unchanged.
            CPFCNPJ ReturnValue = CPFCNPJ.Null;
            Functionalities F = null;

            try
            {
                if (!Value.IsNull)
                {
                    F = new Functionalities();

                    // Only dots, slashes, dashes and spaces are removed. A letter left in a digit
                    // position makes Convert.ToInt32 throw.
                    Value = Value.ToString().Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", "");

                    // More than 11 digits means a CNPJ, which is padded to 15 so its parts sit at
                    // fixed offsets. For example, 12345678000190 becomes 012345678000190, giving
                    // sequential 012345678, branch 0001 and digits 90. Anything shorter is a CPF
                    // padded to 11: 12345678909 gives sequential 123456789 and digits 09.
                    if (Value.ToString().Length > 11)
                    {
                        Value = Value.ToString().PadLeft(15, '0');
                    }
                    else
                    {
                        Value = Value.ToString().PadLeft(11, '0');
                    }

                    // Each part goes to Functionalities.GetBytes as a zero-padded binary string
                    // sized to its field: 8 characters for the digit byte, 16 for the branch and
                    // 32 for the sequential number.
                    if (Value.ToString().Length > 11)
                    {
                        F.GetBytes(ref ReturnValue._validationDigits, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(13, 2)), 2).PadLeft(8, '0'));
                    }
                    else
                    {
                        F.GetBytes(ref ReturnValue._validationDigits, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(9, 2)), 2).PadLeft(8, '0'));
                    }

                    // Only a CNPJ fills the branch; a CPF keeps the two zero bytes from Null.
                    if (Value.ToString().Length > 11)
                    {
                        F.GetBytes(ref ReturnValue._branch, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(9, 4)), 2).PadLeft(16, '0'));
                    }
                    F.GetBytes(ref ReturnValue._sequential, Convert.ToString(Convert.ToInt32(Value.ToString().Substring(0, 9)), 2).PadLeft(32, '0'));

                    // A mismatch between the stored and computed check digits still returns a
                    // value, just with IsValid false.
                    if (Value.ToString().Length > 11)
                    {
                        if (ReturnValue._validationDigits == F.GetVerificationDigitCNPJ(Value.ToString()))
                        {
                            ReturnValue.IsValid = true;
                        }
                        else
                        {
                            ReturnValue.IsValid = false;
                        }

                        ReturnValue.IsCNPJ = true;
                    }
                    else
                    {
                        if (ReturnValue._validationDigits == F.GetVerificationDigitCPF(Value.ToString()))
                        {
                            ReturnValue.IsValid = true;
                        }
                        else
                        {
                            ReturnValue.IsValid = false;
                        }

                        ReturnValue.IsCPF = true;
                    }

                    F.Dispose();
                    // The IsNull setter restores bit 128 after clearing bit 64, so the validity
                    // set above survives this step.
                    ReturnValue.IsNull = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Returns an instance of CPFCPFCNPJ by using a CPF object.
        /// </summary>
        /// <param name="Value">CPF to parse.</param>
        /// <returns>An instance of CPFCNPJ.</returns>
        public static CPFCNPJ ParseCPF(CPF Value)
        {
            // Takes the sequential array and check digits from the CPF value and keeps the zero
            // branch of a fresh null value. The flag setters below then write into the array that
            // Value.Sequential returned.
            CPFCNPJ ReturnVal = CPFCNPJ.Null;

            try
            {
                if (!Value.IsNull)
                {
                    ReturnVal._validationDigits = Value.ValidationDigits;
                    ReturnVal._sequential= Value.Sequential;
                    ReturnVal.IsValid = Value.IsValid;
                    ReturnVal.IsCPF = true;
                    ReturnVal.IsNull = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ReturnVal;
        }

        /// <summary>
        /// Returns an instance of CPFCPFCNPJ by using a CNPJ object.
        /// </summary>
        /// <param name="Value">CNPJ to parse.</param>
        /// <returns>An instance of CPFCNPJ.</returns>
        public static CPFCNPJ ParseCNPJ(CNPJ Value)
        {
            // Works like ParseCPF, but also takes the branch array, since a CNPJ carries one.
            CPFCNPJ ReturnVal = CPFCNPJ.Null;

            try
            {
                if (!Value.IsNull)
                {
                    ReturnVal._validationDigits = Value.ValidationDigits;
                    ReturnVal._branch = Value.Branch;
                    ReturnVal._sequential = Value.Sequential;
                    ReturnVal.IsValid = Value.IsValid;
                    ReturnVal.IsCNPJ= true;
                    ReturnVal.IsNull = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ReturnVal;
        }

        /// <summary>
        /// Reads the serialized object.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Functionalities F = null;

            try
            {
                // A missing reader throws ArgumentException with an empty message.
                if (reader == null)
                {
                    throw new System.ArgumentException(String.Empty);
                }

                // A struct built without Initialize has null arrays, and IsNull would fail on
                // them, so they are allocated and the null flag is raised first.
                if (_sequential == null)
                {
                    this.Initialize();
                }

                // Only a null instance is filled; reading into a non-null instance leaves its
                // fields as they are.
                if (this.IsNull)
                {
                    F = new Functionalities();

                    F.Read(ref reader, ref _sequential, ref _branch, ref _validationDigits);

                    F.Dispose();

                    // The two bytes are non-negative, so their sum is zero only when both are
                    // zero; such a branch is taken as a CPF and gets the CPF mark. A missing
                    // branch array is replaced by two zero bytes and marked the same way. Any
                    // other branch is kept as read, so its first byte decides between CPF and
                    // CNPJ.
                    if (_branch != null)
                    {
                        if ((Convert.ToInt16(_branch[0]) + Convert.ToInt16(_branch[1])) == 0)
                        {
                            this.IsCPF = true;
                        }
                    }
                    else
                    {
                        _branch = new byte[2];
                        this.IsCPF = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Converts an instance of CPFCNPJ to a Decimal.
        /// </summary>
        /// <returns>The CPF or CNPJ as a number.</returns>

        [SqlMethod(OnNullCall = false)]
        public decimal ToNumber()
        {
            decimal ReturnValue = new decimal(0);

            try
            {
                // Parses the unformatted digits, so leading zeros drop: 00100000018 gives
                // 100000018.
                ReturnValue = Convert.ToDecimal(this.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Converts CPF or CNPJ to string without formatting.
        /// </summary>
        /// <returns>Returns CPF or CNPJ as a non separated string (ex.: 10000000018).</returns>

        [SqlMethod(OnNullCall = false)]
        public override string ToString()
        {                
            // Gives 11 digits for a CPF and 15 for a CNPJ from Parse, including the leading zero
            // Parse pads on. A null instance gives an empty string.
            return (GetString(false));
        }

        /// <summary>
        /// Converts CPF or CNPJ to string with formatting.
        /// </summary>
        /// <returns>Returns CPF or CNPJ as a dot and dash separated string (ex.: 001.000.000-18). Returns empty string ("") if the instance is null.</returns>

        [SqlMethod(OnNullCall = false)]
        public string ToFormmatedString()
        {
            return (GetString(true));
        }

        /// <summary>
        /// Writes the serialized object.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            Functionalities F = null;

            try
            {
                if (writer == null)
                {
                    throw new System.ArgumentException(String.Empty);
                }

                F = new Functionalities();
                // Passes the three fields raw, flag bits included, in the same order Read receives
                // them: sequential, branch, then check digits.
                F.write(ref writer, _sequential, _branch, _validationDigits);
                F.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns Formatted or non formatted string.
        /// </summary>
        /// <param name="Formatted">Indicates wether or not the string is formatted.</param>
        private string GetString(bool Formatted)
        {
            StringBuilder _NotFormatted = null;
            StringBuilder _Reply = null;
            Functionalities F = null;

            try
            {
                if (!this.IsNull)
                {
                    F = new Functionalities();
                    _NotFormatted = new StringBuilder();

                    // Builds the plain digits as sequential, then the branch for a CNPJ, then the
                    // check digits, sharing one Functionalities object and disposing it once.
                    _NotFormatted.Append(GetStringSequencial(F));

                    if (this.IsCNPJ)
                    {
                        _NotFormatted.Append(GetStringBranch(F));
                    }

                    _NotFormatted.Append(GetStringDigits(F));

                    F.Dispose();

                    if (!Formatted)
                    {
                        _Reply = _NotFormatted;
                    }
                    else
                    {
                        _Reply = new StringBuilder();

                        // CNPJ text has 15 digits, so its first group has three digits:
                        // 012345678000190 becomes 012.345.678/0001-90.
                        if (this.IsCNPJ)
                        {
                            _Reply.Append(_NotFormatted.ToString().Substring(0, 3));
                            _Reply.Append(".");
                            _Reply.Append(_NotFormatted.ToString().Substring(3, 3));
                            _Reply.Append(".");
                            _Reply.Append(_NotFormatted.ToString().Substring(6, 3));
                            _Reply.Append("/");
                            _Reply.Append(_NotFormatted.ToString().Substring(9, 4));
                            _Reply.Append("-");
                            _Reply.Append(_NotFormatted.ToString().Substring(13, 2));
                        }
                        else
                        {
                            // For a CPF, 12345678909 becomes 123.456.789-09.
                            _Reply.Append(_NotFormatted.ToString().Substring(0, 3));
                            _Reply.Append(".");
                            _Reply.Append(_NotFormatted.ToString().Substring(3, 3));
                            _Reply.Append(".");
                            _Reply.Append(_NotFormatted.ToString().Substring(6, 3));
                            _Reply.Append("-");
                            _Reply.Append(_NotFormatted.ToString().Substring(9, 2));
                        }
                    }
                }
                else
                {
                    // A null instance yields an empty string, both plain and formatted.
                    _Reply = new StringBuilder();
                }
            }
            catch (Exception ex)
            {
                _Reply = new StringBuilder();
                throw ex;
            }

            return _Reply.ToString();
        }

        /// <summary>
        /// Returns Branch in a base 10 string, zero padded. Returns null if this is not a CNPJ.
        /// </summary>
        /// <param name="fFunc"></param>
        private string GetStringBranch(Functionalities fFunc = null)
        {
            string ReturnValue = null;
            bool _hasFunc = false;

            try
            {
                if (this.IsCNPJ)
                {
                    // Creates and disposes its own Functionalities only when the caller passed
                    // none, so a caller's object is never disposed here.
                    if (fFunc == null)
                    {
                        fFunc = new Functionalities();
                        _hasFunc = true;
                    }

                    // Needs no flag stripping, because IsCNPJ already means bit 64 is clear. For
                    // example, bytes 0 and 1 read as 1 and print as 0001.
                    ReturnValue = Convert.ToInt32(fFunc.ConvertBytesToBits(_branch), 2).ToString().PadLeft(4, '0');

                    if (_hasFunc)
                    {
                        fFunc.Dispose();
                    }
                }

                GC.ReRegisterForFinalize(_hasFunc);
            }
            catch (Exception ex)
            {
                ReturnValue = null;
                throw ex;
            }

            return ReturnValue;
        }

        private string GetStringDigits(Functionalities fFunc = null)
        {
            string ReturnValue = null;
            bool _hasFunc = false;

            try
            {
                if (fFunc == null)
                {
                    fFunc = new Functionalities();
                    _hasFunc = true;
                }

                // The single byte goes to binary text and back to a number, padded to two places:
                // 9 prints as 09.
                ReturnValue = Convert.ToInt32(fFunc.ConvertBytesToBits(_validationDigits), 2).ToString().PadLeft(2, '0');

                if (_hasFunc)
                {
                    fFunc.Dispose();
                }

                GC.ReRegisterForFinalize(_hasFunc);
            }
            catch (Exception ex)
            {
                ReturnValue = null;
                throw ex;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Returns base 10 string, zero padded.
        /// </summary>
        /// <param name="fFunc"></param>
        private string GetStringSequencial(Functionalities fFunc = null)
        {
            string ReturnValue = null;
            bool _hasFunc = false;
            byte[] _Sequential = null;

            try
            {
                if (fFunc == null)
                {
                    fFunc = new Functionalities();
                    _hasFunc = true;
                }

                // Strips the flags from a copy, since subtracting from _sequential itself would
                // change the stored state.
                _Sequential = new byte[_sequential.Length];

                Array.Copy(_sequential, _Sequential, _sequential.Length);

                // Flags only ever add 128 and 64 to the first byte, so subtracting each flag that
                // is set restores the bytes that hold the number.
                if(this.IsValid)
                {
                    _Sequential[0] -= 128;
                }

                if(this.IsNull)
                {
                    _Sequential[0] -= 64;
                }

                // The four bytes are read as one binary number and padded to nine digits: 12345678
                // prints as 012345678.
                ReturnValue = Convert.ToInt32(fFunc.ConvertBytesToBits(_Sequential), 2).ToString().PadLeft(9, '0');

                GC.ReRegisterForFinalize(_Sequential);

                if (_hasFunc)
                {
                    fFunc.Dispose();
                }

                GC.ReRegisterForFinalize(_hasFunc);
            }
            catch (Exception ex)
            {
                ReturnValue = null;
                throw ex;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Initiates an instance of CPFCNPJ.
        /// </summary>
        internal void Initialize()
        {
            try
            {
                // Allocates only missing arrays, so calling this on a filled instance keeps its
                // bytes but still raises the null flag.
                if (_sequential == null)
                {
                    _sequential= new byte[4];
                }

                if (_branch == null)
                {
                    _branch = new byte[2];
                }

                // Must follow the allocation, since the IsNull setter reads and writes
                // _sequential[0].
                this.IsNull = true;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
