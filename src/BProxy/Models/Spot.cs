namespace BProxy.Models
{
    // Latest prices and swap rates of one traded symbol
    public class Spot
    {
        public string Token;
        public long cTraderSymbolID;
        public int Decimals;
        public double MinPrice;
        public double bidPrice;
        public double askPrice;
        public bool BidPriceInit = true; // The first price is taken unchecked
        public bool AskPriceInit = true;
        public double LongSwap;
        public double ShortSwap;
    }
}
