namespace FMBrowser.Services;

/// <summary>The states of the United States, by postal code and by name.</summary>
internal static class UsStates
{
    private static readonly (string Code, string Name)[] States =
    [
        ("AL", "Alabama"), ("AK", "Alaska"), ("AZ", "Arizona"), ("AR", "Arkansas"), ("CA", "California"),
        ("CO", "Colorado"), ("CT", "Connecticut"), ("DE", "Delaware"), ("DC", "District of Columbia"),
        ("FL", "Florida"), ("GA", "Georgia"), ("HI", "Hawaii"), ("ID", "Idaho"), ("IL", "Illinois"),
        ("IN", "Indiana"), ("IA", "Iowa"), ("KS", "Kansas"), ("KY", "Kentucky"), ("LA", "Louisiana"),
        ("ME", "Maine"), ("MD", "Maryland"), ("MA", "Massachusetts"), ("MI", "Michigan"), ("MN", "Minnesota"),
        ("MS", "Mississippi"), ("MO", "Missouri"), ("MT", "Montana"), ("NE", "Nebraska"), ("NV", "Nevada"),
        ("NH", "New Hampshire"), ("NJ", "New Jersey"), ("NM", "New Mexico"), ("NY", "New York"),
        ("NC", "North Carolina"), ("ND", "North Dakota"), ("OH", "Ohio"), ("OK", "Oklahoma"), ("OR", "Oregon"),
        ("PA", "Pennsylvania"), ("RI", "Rhode Island"), ("SC", "South Carolina"), ("SD", "South Dakota"),
        ("TN", "Tennessee"), ("TX", "Texas"), ("UT", "Utah"), ("VT", "Vermont"), ("VA", "Virginia"),
        ("WA", "Washington"), ("WV", "West Virginia"), ("WI", "Wisconsin"), ("WY", "Wyoming"),
        ("PR", "Puerto Rico"),
    ];

    /// <summary>Every state's name, for the station editor's list.</summary>
    public static IEnumerable<string> All => States.Select(s => s.Name);

    /// <summary>
    /// A state's name from what a listing gives: its name in any case, its postal code, or
    /// failing both the ISO subdivision. "ca" gives "California"; "", "US-NY" gives "New York";
    /// null when neither places it.
    /// </summary>
    public static string? Find(string state, string subdivision)
    {
        var text = state.Trim();
        foreach (var (code, name) in States)
        {
            if (text.Equals(code, StringComparison.OrdinalIgnoreCase) || text.Equals(name, StringComparison.OrdinalIgnoreCase))
                return name;
        }
        var sub = subdivision.Trim();
        return sub.StartsWith("US-", StringComparison.OrdinalIgnoreCase)
            ? States.FirstOrDefault(s => s.Code.Equals(sub[3..], StringComparison.OrdinalIgnoreCase)).Name
            : null;
    }
}
