namespace TALRANIA.ProtocolFraming.IqpFraming
{
    /// <summary>
    /// The top-20 rankings; each one is sent, and answered, as its one-character code.
    /// </summary>
    public enum EnumTop20Type : ushort
    {
        NONE = 0,
        Financial_Banks = 'F',
        General_Industry = 'G',
        Real_State = 'R',
        Top_Trading_Value_goes_1 = 'V',
        Top_Trading_Volume_goes_1 = 'O',
        Top_Trading_Frequency_goes_1 = 'Q',
        Top_Gainers_goes_1 = '+',
        Top_Loosers_goes_1 = '-',
        Most_Active_goes_1 = 'A',
        NotaVerde = 'H',
        NotaMerah = 'M',
        Infrastructures_and_Utilities = 'I',
        Mining = 'N',
        MostBuy = 'B',
        MostSell = 'S',
        MostLB_Val = 'L',
        MostLS_Val = 'X'
    }
}
