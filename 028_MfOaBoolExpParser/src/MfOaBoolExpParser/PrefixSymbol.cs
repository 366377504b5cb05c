using System;

namespace MfOaBoolExpParser
{
    /// <summary>
    /// One encoded term such as "F2" found in the encoded expression: its start, its length
    /// (letter plus digits) and its text.
    /// </summary>
    class PrefixSymbol
    {
        public int Start { get; set; }

        public int Length { get; set; }

        public String Symbol { get; set; }

        public PrefixSymbol(int start, int length, String symbol)
        {
            this.Start = start;
            this.Length = length;
            this.Symbol = symbol;
        }
    }
}
