namespace MelveVo.Plugin.Tax.CaliforniaTax.Domain;

/// <summary>
/// Represents a California tax rate lookup result
/// </summary>
public class CaliforniaTaxRate
{
    private decimal _taxRate;
    private bool _found;

    public decimal TaxRate
    {
        get => _taxRate;
        set
        {
            _taxRate = value;
            _found = true;
        }
    }

    public string Message { get; set; }

    public List<string> Errors { get; set; } = new();

    /// <summary>A rate was set and no error was added</summary>
    public bool Success => _found && !Errors.Any();

    public bool IsFallback { get; set; }

    public void AddError(string error) => Errors.Add(error);
}
