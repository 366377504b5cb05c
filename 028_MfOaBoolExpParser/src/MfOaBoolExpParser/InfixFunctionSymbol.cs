using System;

namespace MfOaBoolExpParser
{
    /// <summary>
    /// One comparison such as "V0==S1" found in the encoded expression: where it stands, its
    /// operator, its two operand terms and their numbers.
    /// </summary>
    class InfixFunctionSymbol
    {
        public int Start { get; set; }

        public int Length { get; set; }

        public String Operator { get; set; }

        public String LeftObject { get; set; }

        public String RightObject { get; set; }

        public int LeftNum { get; set; }

        public int RightNum { get; set; }

        public InfixFunctionSymbol(int start, int length, String op, String leftObject, String rightObject, int leftNum, int rightNum)
        {
            this.Start = start;
            this.Length = length;
            this.Operator = op;
            this.LeftObject = leftObject;
            this.RightObject = rightObject;
            this.LeftNum = leftNum;
            this.RightNum = rightNum;
        }
    }
}
