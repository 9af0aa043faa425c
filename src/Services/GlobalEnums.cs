namespace ObtaZo.Services
{
    /// <summary>
    /// Auth styles for CLOB (Order Book) API calls.
    /// </summary>
    public enum ClobAuthStyle
    {
        Balance,
        Data,
        Trading,
        ClobOrder
    }

    public enum ServiceStatus 
    { 
        Checking, 
        Online, 
        Offline, 
        Error 
    }
}
