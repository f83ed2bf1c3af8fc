/*
 * Fields named to match the JSON that Google.Protobuf's ToString() prints for the two symbol
 * responses, keeping only symbol IDs, names and the long and short swap rates.
 */
using System.Collections.Generic;

namespace BProxy.Models
{
    // Names as ProtoOASymbolsListRes.ToString() prints them
    public class Symbollist
    {
        public List<Symbol> symbol;
    }

    public class Symbol
    {
        public long symbolId;
        public string symbolName;
    }

    // Names as ProtoOASymbolByIdRes.ToString() prints them
    public class SymbolByID
    {
        public List<SymbolFull> symbol;
    }

    public class SymbolFull
    {
        public long symbolId;
        public double swapLong;
        public double swapShort;
    }
}
