namespace Sellaren.Layout;

/// <summary>Which money a readout shows.</summary>
public enum MoneyReadoutSource
{
    Credit,
    Bank,
}
